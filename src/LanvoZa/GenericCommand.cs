/*
 * Command "G" adds no behaviour of its own. Request parsing, response parsing, final processing
 * and execution each pass straight to the Command base class, so any change in behaviour must be
 * made there or by overriding here.
 */
using SuperSocket.ProtoBase;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;

namespace LanvoZa
{
    public class GenericCommand : Command
    {
        public override string CommandName
        {
            get { return "G"; }
        }

        public override IRequestInfo ProcessRequest(byte[] data)
        {
            return base.ProcessRequest(data);
        }

        public override IPackageInfo ProcessResponse(byte[] data)
        {
            return base.ProcessResponse(data);
        }

        public override string FinalProcess(IPackageInfo packageInfo)
        {
            return base.FinalProcess(packageInfo);
        }

        public override void ExecuteCommand(BinaryAppSession session, BinaryWithHeaderRequestInfo requestInfo)
        {
            base.ExecuteCommand(session, requestInfo);
        }
    }
}
