/*
 * Command "QT_U" removes entries for the same client ID logged in under another login ID. The
 * first header field is the login ID to keep and the second is the client ID. Every loginedItems
 * entry whose sClientID matches but whose ListCode differs is sent "exit", removed and the client
 * list refreshed. Base execution runs afterwards.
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
    public class KickDuplicateUser : Command
    {
        public override string CommandName
        {
            get { return "QT_U"; }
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
            string loginID = datas[0];
            // The header needs at least two separator-delimited fields, or this index throws
            // before the lock is taken.
            string ClientID = datas[1];


            lock (IntegratedServer.objLock)
            {
                for (int i = 0; i < IntegratedServer.loginedItems.Count; i++)
                {
                    string sServerClientID = IntegratedServer.loginedItems[i].sClientID;
                    if (IntegratedServer.loginedItems[i].ListCode != loginID && sServerClientID == ClientID)
                    {
                        // The target is the sessionID stored in the entry when it was created by
                        // Login or ClientRegister.
                        var target = session.AppServer.GetSessionByID(IntegratedServer.loginedItems[i].sessionID);
                        target?.Send("exit");
                        IntegratedServer.loginedItems.RemoveAt(i);
                        IntegratedServer.RefreshClients();
                        // Stepping back after RemoveAt re-examines the entry that moved into slot
                        // i.
                        i--;
                    }
                }
            }

            base.ExecuteCommand(session, requestInfo);
        }
    }
}
