/*
 * Serves one accepted TCP connection for a TCPIPServerSource: the constructor builds a data
 * handler from each of the server's templates and starts a background thread that reads the
 * socket. The thread registers the client with the server, decodes each received chunk with the
 * server's encoding and raises DataReceived for it, and on close unregisters, which removes and
 * disposes those handlers. Replies go back on the same connection through Destination.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Sydevan.ALDETIX
{
    public class TCPIPClientSource : IDataSource, IDisposable
    {
        const int TCPIPBUFFERSIZE = 4096;
        private TcpClient tcpClient;
        private NetworkStream clientStream;
        private TCPIPServerSource serverSource;
        private Thread clientThread;
        private ICollection<DataHandler> dataHandlers;
        private IPEndPoint remoteEndPoint;

        public TCPIPClientSource(TcpClient tcpClient, TCPIPServerSource serverSource)
        {
            // If any setup step fails, the exception is swallowed and clientThread is left null,
            // so Stop will not close the connection.
            try
            {
                this.serverSource = serverSource;
                this.tcpClient = tcpClient;
                remoteEndPoint = (IPEndPoint)tcpClient.Client.RemoteEndPoint;
                DataReceived += new DataReceivedEvent(DebugWrite);
                dataHandlers = new List<DataHandler>();
                foreach (var t in serverSource.DataHandlerTemplates)
                {
                    // Handlers are made before the thread starts so RegisterClient can add them to
                    // the server's collection.
                    dataHandlers.Add(t.CreateInstance(this, serverSource.Logger));
                }
                clientThread = new Thread(new ThreadStart(HandleClientData));
                clientThread.IsBackground = true;
                clientThread.Name = String.Format("TCPIPClientSourceThread for remote client: {0}", RemoteEndPoint);
                clientThread.Start();
            }
            catch (Exception) { clientThread = null; }
        }

        public string Name
        {
            get
            {
                return String.Format("{0} ({1})", serverSource.Name, RemoteEndPoint.Address);
            }
        }

        public string Info
        {
            get
            {
                if (!this.IsStarted)
                    return string.Empty;
                return remoteEndPoint.ToString();
            }
        }

        private void DebugWrite(string message)
        {
        }

        public ICollection<DataHandler> DataHandlers
        {
            get { return dataHandlers; }
        }

        public IPEndPoint RemoteEndPoint
        {
            get { return remoteEndPoint; }
        }

        public TCPIPServerSource ServerSource
        {
            get { return this.serverSource; }
        }

        public bool IsStarted
        {
            // Always true; the life of the connection is governed by the reading thread instead.
            get { return true; }
        }

        public void Start() { }

        public void Stop()
        {
            if (clientThread != null)
            {
                // Closing the client makes the blocking Read in HandleClientData throw, which ends
                // the thread through its finally block.
                tcpClient.Close();
            }
        }

        public event DataReceivedEvent DataReceived;

        public void OnDataReceived(string data)
        {
            if (this.DataReceived != null && !string.IsNullOrEmpty(data))
            {
                this.DataReceived(data);
            }
        }

        private void HandleClientData()
        {
            serverSource.RegisterClient(this);
            try
            {
                clientStream = tcpClient.GetStream();
                byte[] buffer = new byte[TCPIPBUFFERSIZE];
                char[] charbuffer = new char[TCPIPBUFFERSIZE];
                int bytesRead, charsDecoded;
                // One Decoder is kept for the whole connection, so a multi-byte character split
                // across two reads is completed on the next read rather than lost.
                var decoder = serverSource.DataEncoding.GetDecoder();
                for (;;)
                {
                    // Read blocks until data arrives, returns at most 4096 bytes, and returns 0
                    // once the remote side closes.
                    bytesRead = clientStream.Read(buffer, 0, buffer.Length);
                    if (bytesRead == 0)
                        break; // End of data
                    charsDecoded = decoder.GetChars(buffer, 0, bytesRead, charbuffer, 0);

                    string message = new string(charbuffer, 0, charsDecoded);
                    // Messages follow socket read boundaries, so one line sent by the client may
                    // arrive as several messages, or several lines as one.
                    OnDataReceived(message);
                }
            }
            catch (Exception) { }
            finally
            {
                // Runs on normal end and on any error, so the server drops this client and
                // disposes its handlers in both cases.
                serverSource.UnRegisterClient(this);
                tcpClient.Close();
                clientThread = null;
            }
        }

        #region ITwoWayDataSource

        public bool IsTwoWay { get { return true; } }
        public IDataDestination Destination
        {
            get
            {
                // Each access builds a new destination that writes to this same connection with
                // the server's encoding.
                return new TCPIPDestination(this.Name, tcpClient, serverSource.DataEncoding.WebName);
            }
        }

        #endregion

        public override string ToString()
        {
            return string.Format("TCPClientSource : {0}", this.RemoteEndPoint);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
