/*
 * Sends encoded text over a TCP connection and can read back one reply. The client is either
 * created and connected on demand from the stored remote end point, or an already connected
 * TcpClient is adopted. The end point is kept so that a lost connection can be reopened. Every
 * send goes through SendReceiveData under one lock. Because the lock is re-entrant, SendData
 * holding it while calling SendReceiveData does not block.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using Sydevan.ALDETIX.Properties;
using System.Threading;

namespace Sydevan.ALDETIX
{
    public class TCPIPDestination : IDataDestination, IDisposable
    {
        /// <summary>
        /// Defaults: a reply may be up to 5000 bytes and is waited for 500 milliseconds.
        /// </summary>
        private const int REPLY_BUFFERSIZE_DEFAULT = 5000;
        private const int REPLY_TIME_DEFAULT = 500;

        IPEndPoint remoteEndPoint;
        Encoding encoding;
        TcpClient tcpClient;
        int replyBufferSize;
        int replyTime;
        private readonly object thisLock = new object();

        public TCPIPDestination(string name, string remoteIP, int remoteTCP, string encodingName, int replyBufferSize = REPLY_BUFFERSIZE_DEFAULT, int replyTime = REPLY_TIME_DEFAULT)
        {
            // IPAddress.Parse needs a literal address, not a host name, and throws FormatException
            // otherwise.
            remoteEndPoint = new IPEndPoint(IPAddress.Parse(remoteIP), remoteTCP);
            encoding = Encoding.GetEncoding(encodingName);
            Name = name;
            this.replyBufferSize = replyBufferSize;
            this.replyTime = replyTime;
        }

        public TCPIPDestination(string name, TcpClient tcpClient, string encodingName, int replyBufferSize = REPLY_BUFFERSIZE_DEFAULT, int replyTime = REPLY_TIME_DEFAULT)
        {
            this.tcpClient = tcpClient;
            // The end point is read from the adopted socket so that Open can reconnect to the same
            // peer after Close.
            this.remoteEndPoint = (IPEndPoint)tcpClient.Client.RemoteEndPoint;
            encoding = Encoding.GetEncoding(encodingName);
            Name = name;
            this.replyBufferSize = replyBufferSize;
            this.replyTime = replyTime;
        }


        public string Name { get; set; }
        public Encoding DataEncoding { get { return encoding; } }


        public virtual void SendData(string data)
        {   
            lock (thisLock)
            {
                SendReceiveData(data, false);
            }
        }

        public void SendMultiData(params object[] datas)
        {
            SendData(string.Concat(datas));
        }

        public virtual string SendReceiveData(string data, bool getReply = true)
        {
            lock (thisLock)
            {
                if (IsOpen)
                {
                    return SendReceiveBytes(data, getReply);
                }
                else
                {
                    Open();
                    return SendReceiveBytes(data, getReply);
                }
            }
        }

        private string SendReceiveBytes(string data, bool getReply)
        {
            NetworkStream stream = tcpClient.GetStream();
            byte[] sendBytes = encoding.GetBytes(data);
            stream.Write(sendBytes, 0, sendBytes.Length);
            if (getReply)
            {
                byte[] receiveBytes = new byte[replyBufferSize];
                int bytes = 0;
                // A single fixed wait, then at most one Read of up to replyBufferSize bytes. If
                // nothing is available the result is an empty string, and bytes beyond the buffer
                // or arriving later stay in the stream for the next call that reads a reply.
                Thread.Sleep(replyTime);
                if (stream.DataAvailable)
                {
                    

                        bytes = stream.Read(receiveBytes, 0, replyBufferSize);
                    
                }
               return encoding.GetString(receiveBytes, 0, bytes);
            }
            return string.Empty;
            
        }

        private void Close()
        {
            if (tcpClient != null)
            {
                tcpClient.Close();
                // Nulling the field makes IsOpen false, so the next send builds a new client.
                tcpClient = null;
            }
        }
        public void Open()
        {
            // If already connected then return
            if (tcpClient != null && tcpClient.Connected == true)
                return;
            // A client that lost its connection is closed before it is replaced.
            Close();
            tcpClient = new TcpClient();
            tcpClient.Connect(remoteEndPoint);        
        }

        bool IsOpen
        {
            get {
                // TcpClient.Connected reflects the last socket operation, so a dropped peer still
                // shows as connected until a write fails.
                return (tcpClient != null && tcpClient.Connected == true);
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
