using FileServer;
using SuperSocket.SocketBase;

namespace LanvoZa
{
    /// <summary>
    /// Sends each text as frames: 4 ASCII digits giving the byte count, then the bytes.
    /// </summary>
    public class BinaryAppSession : AppSession<BinaryAppSession, BinaryWithHeaderRequestInfo>
    {
        /// <summary>
        /// The most bytes that 4 digits can count.
        /// </summary>
        public const int FrameLength = 9999;

        public override bool TrySend(string message)
        {
            byte[] data = Common.GetBytes(message, FrameLength);
            Send(data, 0, data.Length);
            return Connected;
        }
    }
}
