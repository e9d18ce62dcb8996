/*
 * Command "QT_C" signs out other clients of the same user. It takes the user ID from the second
 * '_'-separated part of the header and a cookie from the body. Every loginedItems entry with that
 * sUserID and a different sClientID is sent "exit" through the session mapped in ClientAndSession,
 * then removed, and the client list is refreshed. Base execution runs afterwards.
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
    public class KickDuplicateClient : Command
    {
        public override string CommandName
        {
            get { return "QT_C"; }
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

            var datas = requestInfo.Header;
            string cookie = requestInfo.Body.ToUTF8String();

            // The header needs at least one '_' or indexing throws. For example, "x_42_y" gives
            // user ID "42".
            string userid = datas.Split('_')[1];

            lock (IntegratedServer.objLock)
            {
                for (int i = 0; i < IntegratedServer.loginedItems.Count; i++)
                {
                    string sServerUserID = IntegratedServer.loginedItems[i].sUserID;
                    string sClientID = IntegratedServer.loginedItems[i].sClientID;
                    if (userid == sServerUserID && sClientID != cookie)
                    {
                        // A client registered with C has no login, so no session is mapped to it.
                        string sessionID;
                        // The session is found through the ClientAndSession mapping by ListCode,
                        // not through the entry's own sessionID as in KickDuplicateUser.
                        IntegratedServer.ClientAndSession.TryGetValue(IntegratedServer.loginedItems[i].ListCode, out sessionID);
                        var target = session.AppServer.GetSessionByID(sessionID);
                        target?.Send("exit");
                        IntegratedServer.loginedItems.RemoveAt(i);
                        // The refresh runs once per removed entry, still inside objLock.
                        IntegratedServer.RefreshClients();
                        // RemoveAt shifts the next entry into slot i, so stepping back ensures
                        // that entry is checked too.
                        i--;
                    }
                }
            }

            base.ExecuteCommand(session, requestInfo);
        }
    }
}
