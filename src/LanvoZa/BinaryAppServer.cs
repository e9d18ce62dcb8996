using FileServer;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanvoZa
{
    public class BinaryAppServer : AppServer<BinaryAppSession, BinaryWithHeaderRequestInfo>
    {
        /// <summary>
        /// The command classes by CommandName.
        /// </summary>
        private static readonly Dictionary<string, Type> commandTypes = typeof(Command).Assembly.GetTypes()
            .Where(T => !T.IsAbstract && typeof(Command).IsAssignableFrom(T))
            .ToDictionary(T => ((Command)Activator.CreateInstance(T)).CommandName);

        public event IntegratedServer.RefreshClientList OnRefreshClient;

        /// <summary>
        /// Raised when a client joins the online list.
        /// </summary>
        public void RefreshClient(List<AClientInfo> clients)
        {
            OnRefreshClient?.Invoke(clients);
        }

        protected override IReceiveFilter<BinaryWithHeaderRequestInfo> CreateReceiveFilter(BinaryAppSession session)
        {
            return new FrameReceiveFilter();
        }

        /// <summary>
        /// Reads frames (4 ASCII digits giving the byte count, then the bytes). A request's first
        /// frame is the command's key; each later frame goes to ProcessRequest of a new instance
        /// of that command until it returns the request.
        /// </summary>
        private class FrameReceiveFilter : IReceiveFilter<BinaryWithHeaderRequestInfo>
        {
            private readonly List<byte> buffer = new List<byte>();
            private ICommand command;

            public IEnumerable<BinaryWithHeaderRequestInfo> Filter(byte[] data, int length)
            {
                buffer.AddRange(data, length);
                while (buffer.Count >= 4)
                {
                    int frameLength = int.Parse(Encoding.ASCII.GetString(buffer.GetRange(0, 4).ToArray()));
                    if (buffer.Count < 4 + frameLength)
                        break;

                    byte[] frame = buffer.GetRange(4, frameLength).ToArray();
                    buffer.RemoveRange(0, 4 + frameLength);
                    if (command == null)
                    {
                        command = (ICommand)Activator.CreateInstance(commandTypes[frame.ToUTF8String()]);
                        continue;
                    }

                    var request = command.ProcessRequest(frame) as BinaryWithHeaderRequestInfo;
                    if (request != null)
                    {
                        command = null;
                        yield return request;
                    }
                }
            }
        }
    }
}
