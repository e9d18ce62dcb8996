/*
 * Command "GT" lets a client fetch pending messages. The header is a ListCode and the body a
 * comma-separated list of message types. For the matching entry it gathers Message.GetMessage
 * results for each type using the entry's organisation, user and client IDs. It sends them as
 * name, byte length plus separator, and text to the session mapped in ClientAndSession. The
 * requester then receives the command name and Command.Success. ProcessResponse reassembles pushes
 * with the same length framing as PushMessage.
 */
using FileServer;
using SuperSocket.ProtoBase;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanvoZa
{
    public class SendMessages : Command
    {
        public override string CommandName
        {
            get { return "GT"; }
        }

        /// <summary>
        /// The buffer and expected length persist between ProcessResponse calls; a fileLength of 0
        /// means the next chunk begins with a length prefix.
        /// </summary>
        private int fileLength = 0;
        List<byte> allBuffer = new List<byte>();
        public override IRequestInfo ProcessRequest(byte[] data)
        {
            return base.ProcessRequest(data);
        }

        public override IPackageInfo ProcessResponse(byte[] data)
        {
            if (data.Length < 1)
                return NullPackageInfo;

            // A bare Success acknowledgement is answered without touching the buffer.
            if (data.Length == Command.Success.Length && data.ToUTF8String() == Command.Success)
            {
                return new ClientPackageInfo { Key = CommandName, Header = Command.Success, Body = null };
            }

            allBuffer.AddRange(data);

            if (fileLength == 0)
            {
                int c = 0;
                if (data.Length > 5)
                {
                    c = 5;
                }
                else
                {
                    c = data.Length;
                }
                string[] str = data.Sub(0, c).ToUTF8String().Split(Command.Separator);
                int.TryParse(str[0], out fileLength);
                allBuffer.RemoveRange(0, str[0].Length + Command.Separator.ToString().Length);
            }

            // Until the buffered byte count reaches the prefix, the chunk is held and
            // NullPackageInfo is returned.
            if (allBuffer.Count < fileLength)
            {
                return NullPackageInfo;
            }

            // The next message starts with its own length.
            byte[] body = allBuffer.ToArray();
            allBuffer.Clear();
            fileLength = 0;
            return new ClientPackageInfo
            {
                Key = this.CommandName,
                Header = "不关闭",
                Body = body,

            };
        }

        public override string FinalProcess(IPackageInfo packageInfo)
        {
            return base.FinalProcess(packageInfo);
        }

        public override void ExecuteCommand(BinaryAppSession session, BinaryWithHeaderRequestInfo requestInfo)
        {
            string listCode = requestInfo.Header;
            string cookie = requestInfo.Body.ToUTF8String();
            // The lookup uses a copy of loginedItems taken without objLock.
            AClientInfo item = IntegratedServer.loginedItems.ToList().Find(A => A.ListCode == listCode);
            if (item != null)
            {
                string userid = item.sUserID ?? "";
                string clientid = item.sClientID ?? "";
                string orgid = item.sOrgID ?? "";
                StringBuilder result = new StringBuilder();
                // Empty types, such as the one after a trailing comma in "a,b,", are skipped.
                for (int i = 0; i < cookie.Split(',').Length; i++)
                {
                    if (cookie.Split(',')[i] != "")
                    {
                        var ssm消息类型 = cookie.Split(',')[i];
                        result.Append(Message.GetMessage(ssm消息类型, orgid, userid, clientid));
                    }
                }

                // Messages go to the session mapped for this ListCode, which may differ from the
                // session that asked.
                if (IntegratedServer.ClientAndSession.ContainsKey(item.ListCode))
                {
                    var DistributeSession = session.AppServer.GetSessionByID(IntegratedServer.ClientAndSession[item.ListCode]);
                    if (result.Length > 0)
                    {
                        DistributeSession?.Send(CommandName);
                        // The length is in UTF-8 bytes, matching the byte count ProcessResponse
                        // waits for.
                        DistributeSession?.Send(result.ToString().ToUTF8Bytes().Length.ToString() + Command.Separator);
                        DistributeSession?.Send(result.ToString());
                    }

                }
            }

            // The acknowledgement is sent even when no entry matched.
            session.Send(CommandName);
            session.Send(Command.Success);
        }

    }
}
