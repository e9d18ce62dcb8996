// Stand-in for SuperSocket (SuperSocket.SocketEngine), which no registry here serves: the TCP
// listener behind AppServer, on System.Net.Sockets.
using SuperSocket.SocketBase.Config;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SuperSocket.SocketEngine
{
    /// <summary>
    /// Accepts connections on one listener and hands each to the server on a thread of its own.
    /// </summary>
    internal class SocketListener
    {
        private TcpListener listener;

        public bool Start(ListenerConfig config, Action<TcpClient> onAccepted)
        {
            try
            {
                IPAddress address = string.Equals(config.Ip, "Any", StringComparison.OrdinalIgnoreCase) ? IPAddress.Any : IPAddress.Parse(config.Ip);
                listener = new TcpListener(address, config.Port);
                listener.Start();
            }
            catch (Exception)
            {
                listener = null;
                return false;
            }

            TcpListener current = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = current.AcceptTcpClient();
                        new Thread(() => onAccepted(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        public void Stop()
        {
            listener?.Stop();
        }
    }
}
