/*
 * Listens for TCP connections on the configured port on every local address and turns each
 * accepted one into a TCPIPClientSource, up to a connection limit. Callers fill
 * DataHandlerTemplates and set Logger before clients connect, because each client builds its
 * handlers from them when it is created. Clients register and unregister themselves under a lock
 * on clientSources, keeping DataHandlers as the combined, observable set of handlers of all live
 * connections. Stop closes every client and the listener, which ends the listening thread and lets
 * Start run again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Sydevan.ALDETIX
{
    public class TCPIPServerSource : ISource, IDisposable
    {
        ICollection<DataHandlerTemplate> dataHandlerTemplates;
        IPEndPoint localEndPoint;
        int maxConnections;
        Encoding encoding;

        Thread listenThread;
        ICollection<TCPIPClientSource> clientSources;
        ObservableCollection<DataHandler> dataHandlers;
        TcpListener listener;
        string name;
        Logger logger;

        public TCPIPServerSource(int port, int maxConnections, string encodingName, string name)
        {
            this.dataHandlerTemplates = new List<DataHandlerTemplate>();
            this.maxConnections = maxConnections;
            // An unknown encoding name makes construction throw.
            this.encoding = Encoding.GetEncoding(encodingName);
            listenThread = null;
            localEndPoint = new IPEndPoint(IPAddress.Any, port); // Any IP but user specified port
            clientSources = new ObservableCollection<TCPIPClientSource>();
            dataHandlers = new ObservableCollection<DataHandler>();
            this.name = name;
        }

        public ObservableCollection<DataHandler> DataHandlers { get { return this.dataHandlers; } }
        public ICollection<DataHandlerTemplate> DataHandlerTemplates { get { return dataHandlerTemplates; } }
        public Logger Logger { get { return this.logger; } set { logger = value; } }

        #region ISource

        public string Name
        {
            get { return this.name; }
        }

        public string Info
        {
            get
            {
                if (!this.IsStarted || localEndPoint == null)
                    return string.Empty;
                return localEndPoint.Port.ToString();
            }
        }

        public IPEndPoint LocalEndPoint
        {
            get { return localEndPoint; }
        }

        public ICollection<TCPIPClientSource> TCPIPClientSources
        {
            get { return this.clientSources; }
        }

        public Encoding DataEncoding { get { return this.encoding; } }
        
        public int MaxConnections { get { return maxConnections; } }

        public bool IsStarted
        {
            get { return listenThread != null && listenThread.IsAlive; }
        }

        /// <summary>
        /// A second Start while a listening thread exists does nothing.
        /// </summary>
        public void Start()
        {
            if (listenThread == null)
            {
                listenThread = new Thread(new ThreadStart(ListenForClients));
                listenThread.IsBackground = true;
                listenThread.Name = String.Format("TCPIPServerSourceThread listening on: {0}", LocalEndPoint);
                listenThread.Start();
            }
        }

        public void Stop()
        {
            if (listenThread != null)
            {
                // A copy, taken under the lock that registration uses, is iterated because clients
                // remove themselves from the collection as they close.
                List<TCPIPClientSource> clients;
                lock (clientSources)
                    clients = clientSources.ToList();
                clients.ForEach(delegate(TCPIPClientSource s) { s.Stop(); });
                // Stopping the listener makes the blocking AcceptTcpClient throw, which ends
                // ListenForClients.
                listener.Stop();
            }
        }

        public void RegisterClient(TCPIPClientSource clientSource)
        {
            // Shares this lock with UnRegisterClient and with the snapshot taken in Stop, so the
            // client list and the handler collection change together.
            lock (this.clientSources)
            {
                this.clientSources.Add(clientSource);
                foreach (var dataHandler in clientSource.DataHandlers)
                {
                    this.dataHandlers.Add(dataHandler);
                }
            }
        }

        public void UnRegisterClient(TCPIPClientSource clientSource)
        {
            lock (this.clientSources)
            {
                this.clientSources.Remove(clientSource);
                foreach (var dataHandler in clientSource.DataHandlers)
                {
                    this.dataHandlers.Remove(dataHandler);
                    // Handlers are disposed as they leave, so they are not used again after their
                    // connection ends.
                    dataHandler.Dispose();
                }
            }
        }

        public override string ToString()
        {
            return string.Format("TCPServerSource : {0}", LocalEndPoint);
        }

        #endregion

        private void ListenForClients()
        {
            listener = new TcpListener(LocalEndPoint);
            try
            {
                listener.Start();
                for (;;)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    // The count covers registered clients, and a client registers from its own
                    // thread rather than here. With a limit of 10 and 10 registered clients, the
                    // next connection is closed at once.
                    if (TCPIPClientSources.Count < maxConnections)
                    {
                        // No reference is stored here; the object lives on through its own thread
                        // and its registration with this server.
                        new TCPIPClientSource(client, this);
                    }
                    else
                    {
                        client.Close();
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                listener.Stop();
                // Clearing these lets a later Start create a new thread and listener, and
                // IsStarted and Info report stopped from here on.
                listenThread = null;
                listener = null;
            }
        }

        #region IDisposable

        public void Dispose()
        {
            Stop();
        }

        #endregion
    }
}
