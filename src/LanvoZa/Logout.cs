/*
 * Command "T" logs a client out. The whole header is the login ID. Under objLock the first
 * matching loginedItems entry is removed along with its ClientAndSession mapping, and clients are
 * refreshed. The command name is sent back whether or not an entry was found.
 */
using SuperSocket.ProtoBase;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;
using System.Collections.Generic;
using System.Linq;
using FileServer;

namespace LanvoZa
{
    public class Logout : Command
    {
        public override string CommandName
        {
            get { return "T"; }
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
            string loginID = requestInfo.Header;

            lock (IntegratedServer.objLock)
            {

                // Find searches a copy and returns the first match. Remove then deletes that same
                // object from the shared list, so at most one entry goes per request.
                AClientInfo item = IntegratedServer.loginedItems.ToList().Find(A => A.ListCode == loginID);
                if (item != null)
                {
                    IntegratedServer.loginedItems.Remove(item);
                    string strSession;
                    // The mapping is removed by the entry's ListCode, which equals loginID here.
                    IntegratedServer.ClientAndSession.TryRemove(item.ListCode, out strSession);
                    IntegratedServer.RefreshClients();
                }
            }
            // The acknowledgement is sent after the lock has been released.
            session.Send(CommandName);

        }
    }
}
