/*
 * Command "L" logs a client in. The first header field is the login ID. Under objLock an
 * AClientInfo is added to loginedItems when none has that ListCode, and the login ID is then
 * mapped to this session in ClientAndSession, including when the entry already existed. The reply
 * is Command.Success plus fixed text. FinalProcess builds "L" plus the response header.
 */
using FileServer;
using SuperSocket.ProtoBase;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;
using System;
using System.Linq;

namespace LanvoZa
{
    public class Login : Command
    {
        public override string CommandName
        {
            get { return "L"; }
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
            string result = "L";

            var pck = packageInfo as ClientPackageInfo;
            if (pck != null)
            {
                result += pck.Header;
            }

            return result;
        }

        public override void ExecuteCommand(BinaryAppSession session, BinaryWithHeaderRequestInfo requestInfo)
        {
            var datas = requestInfo.Header.Split(Command.Separator);
            string loginID = datas[0];
            AClientInfo clientItem = null;
            lock (IntegratedServer.objLock)
            {
                // SingleOrDefault throws if more than one entry shares this ListCode; the
                // check-then-add under the lock keeps this path from adding a second one.
                clientItem = IntegratedServer.loginedItems.SingleOrDefault(X => X.ListCode == loginID);
                if (clientItem == null)
                {
                    // The entry's text joins header and body with the separator, so unlike
                    // ClientRegister it also carries the body's fields.
                    clientItem = new AClientInfo(requestInfo.Header + Command.Separator + requestInfo.Body.ToUTF8String(), IntegratedServer.loginedItems.Count, loginID, session.SessionID);//根据用户的登入唯一识别码
                    IntegratedServer.loginedItems.Add(clientItem);
                    BinaryAppServer appserver = session.AppServer as BinaryAppServer;
                    appserver?.RefreshClient(IntegratedServer.loginedItems.ToList());
                }

                // This runs for existing entries too, so a repeated login moves delivery to the
                // newest session. PushMessage and SendMessages find target sessions through this
                // map.
                IntegratedServer.ClientAndSession.AddOrUpdate(loginID, session.SessionID, (key, value) => session.SessionID);
                Logger.Info("++++++++++Session Login: " + session.SessionID);
            }
            // The reply is sent only while connected, and a failed TrySend is ignored.
            if (session.Connected)
            {
                string reply = Command.Success + "不关闭";
                if (session.TrySend(reply))
                {
                }
            }

        }
    }
}
