// Part of the device stand-ins: the TCP listener that EnkeyDevice and TdsServer share.
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs.Devices
{
    /// <summary>
    /// A TCP server on 127.0.0.1 that serves each connection on a thread of its own.
    /// </summary>
    public abstract class LoopbackServer
    {
        private readonly TcpListener listener;

        protected LoopbackServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        protected abstract void Serve(NetworkStream stream);

        private void Listen()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    using (client)
                    {
                        Serve(client.GetStream());
                    }
                }) { IsBackground = true }.Start();
            }
        }
    }
}
