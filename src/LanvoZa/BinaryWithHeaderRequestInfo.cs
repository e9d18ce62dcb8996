using SuperSocket.ProtoBase;
using SuperSocket.SocketBase.Protocol;

namespace LanvoZa
{
    /// <summary>
    /// A request as the server runs it: the command's key, the header text and the body's bytes.
    /// </summary>
    public class BinaryWithHeaderRequestInfo : IRequestInfo
    {
        public BinaryWithHeaderRequestInfo(string key, string header)
            : this(key, header, null)
        {
        }

        public BinaryWithHeaderRequestInfo(string key, string header, byte[] body)
        {
            Key = key;
            Header = header;
            Body = body;
        }

        public string Key { get; private set; }

        public string Header { get; private set; }

        public byte[] Body { get; private set; }
    }

    /// <summary>
    /// An answer as the client side reads it.
    /// </summary>
    public class ClientPackageInfo : IPackageInfo
    {
        public string Key { get; set; }

        public string Header { get; set; }

        public byte[] Body { get; set; }
    }
}
