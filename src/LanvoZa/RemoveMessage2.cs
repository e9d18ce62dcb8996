/*
 * Command "R" removes a message. When the second header field is non-empty it calls
 * Message.RemoveMessageNew with the first and third fields, otherwise Message.RemoveMessage with
 * the same fields. It then replies with the command name and Command.Success.
 */
using SuperSocket.ProtoBase;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;
using System;
using FileServer;

namespace LanvoZa
{
    public class RemoveMessage2 : Command
    {
        public override string CommandName
        {
            get
            {
                return "R";
            }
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

            var datas = requestInfo.Header.Split(Command.Separator);
            // The header needs three fields, or indexing throws before anything is removed.
            if (datas[1] != "")
            {
                Message.RemoveMessageNew(datas[0], datas[2]);
            }
            else
            {
                Message.RemoveMessage(datas[0], datas[2]);
            }
            session.Send(CommandName);
            session.Send(Command.Success);
        }
    }
}
