// Stand-in for a bootloader device (not the real device): serves a BootloaderDevice over TCP.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NLog;

namespace DeviceStandIn
{
    /// <summary>
    /// Listens on a TCP address and port and serves one client at a time with the device stand-in;
    /// the device keeps its state from one client to the next.
    /// </summary>
    public class DeviceServer : IDisposable
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly TcpListener _listener;
        private Thread _thread;
        private volatile bool _stopping;

        public BootloaderDevice Device { get; private set; }

        /// <summary>Gets the port listened on (the one the system chose when port 0 was given).</summary>
        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public DeviceServer(BootloaderDevice device, IPAddress address, int port)
        {
            Device = device;
            _listener = new TcpListener(address, port);
        }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(AcceptClients) { IsBackground = true, Name = "DeviceStandIn" };
            _thread.Start();
        }

        public void Stop()
        {
            _stopping = true;
            _listener.Stop();
            Device.Stop();
            if (_thread != null)
            {
                _thread.Join(2000);
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void AcceptClients()
        {
            while (!_stopping)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                using (client)
                {
                    client.NoDelay = true;
                    _logger.Info("Client {0} connected.", client.Client.RemoteEndPoint);
                    if (!_stopping)
                    {
                        Device.Serve(client.GetStream());
                    }
                    _logger.Info("Client disconnected.");
                }
            }
        }
    }
}
