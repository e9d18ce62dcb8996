/*
 * Command "M" stores messages and pushes them to logged-in clients. ExecuteCommand turns a 5- or
 * 6-field header into one message, or an 8- or 9-field header into one message per target. It
 * refreshes messages, acknowledges the sender with the command name and Command.Success, then for
 * each logged-in entry fetches matching messages and sends them to its mapped session. Each push
 * is three sends: the name, the UTF-8 byte length plus separator, then the text. On the client
 * side, ProcessResponse reassembles that length-prefixed text across calls using allBuffer and
 * fileLength.
 */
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
using FileServer;

namespace LanvoZa
{
    public class PushMessage : Command
    {
        public override string CommandName
        {
            get { return "M"; }
        }

        public override IRequestInfo ProcessRequest(byte[] data)
        {
            return base.ProcessRequest(data);
        }
        /// <summary>
        /// These fields persist between ProcessResponse calls on the same instance. A fileLength of
        /// 0 means no length prefix has been read yet.
        /// </summary>
        private int fileLength = 0;
        List<byte> allBuffer = new List<byte>();
        public override IPackageInfo ProcessResponse(byte[] data)
        {
            if (data.Length < 1)
                return NullPackageInfo;

            // A bare Success acknowledgement is recognised before anything is buffered.
            if (data.Length == Command.Success.Length && data.ToUTF8String() == Command.Success)
            {
                return new ClientPackageInfo { Key = CommandName, Header = Command.Success, Body = null };
            }

            allBuffer.AddRange(data);

            if (fileLength == 0)
            {
                int c = 0;
                // Only the first five bytes are examined, so a length of up to five digits is read
                // whole. For example, "12|" followed by data parses 12 and strips 3 bytes.
                if (data.Length > 5)
                {
                    c = 5;
                }
                else
                {
                    c = data.Length;
                }
                string[] str = data.Sub(0, c).ToUTF8String().Split(Command.Separator);
                // If the prefix does not parse, fileLength stays 0 and the check below passes at
                // once, returning whatever is buffered.
                int.TryParse(str[0], out fileLength);
                // The digits are ASCII, so their character count equals their byte count.
                allBuffer.RemoveRange(0, str[0].Length + Command.Separator.ToString().Length);
            }

            // A partial body returns NullPackageInfo and stays buffered for the next chunk. The
            // count compared is in bytes, matching the byte length sent by ExecuteCommand.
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

            var data = requestInfo.Header.Split(Command.Separator);
            if (data.Length == 5 || data.Length == 6)
            {
                // The active time is taken from the sixth field when present, and is 0 otherwise.
                Message.AddMessage(new MesDetail { fs消息ID = data[0], fs消息类型 = data[1], fs隶属机构 = data[2], fs消息内容 = data[3], fiActiveTime = data.Length == 6 ? data[5].toDouble() : 0 });
            }
            else if (data.Length == 8 || data.Length == 9)
            {
                //新增
                var keys = data[6].Split(',');//要发送的终端
                // Targets and message IDs are paired by index, so this list needs at least as many
                // entries as the target list, or indexing it throws.
                var messes = data[7].Split(',');//要发送的信息

                //处理需要发送的数据
                for (int i = 0; i < keys.Length; i++)
                {
                    MesDetail item = new MesDetail();

                    item.fs消息ID = data[0];
                    item.fs消息类型 = data[1];
                    item.fs隶属机构 = data[2];
                    item.fs消息内容 = data[3];
                    // A sixth field of "1" addresses users; any other value addresses clients.
                    item.eMsg = data[5] == "1" ? EMsgRec.User : EMsgRec.Client;
                    item.fs分发对象ID = keys[i];
                    item.fs分发消息ID = messes[i];
                    item.fd发送时间 = DateTime.Now;
                    item.fiActiveTime = data.Length == 9 ? data[8].toDouble() : 0;

                    Message.AddMessage(item);

                }
            }

            IntegratedServer.RefreshMessages();

            session.Send(CommandName);
            session.Send(Command.Success);
            // Distribution walks a ToList copy of loginedItems.
            var items = IntegratedServer.loginedItems.ToList();
            for (int i = 0; i < items.Count; i++)
            {
                string lcode = items[i].ListCode;
                string sessionid = items[i].sessionID;
                // The ListCode is split on '_', with the user ID second and the client ID third.
                // For example, "a_u1_c9" gives "u1" and "c9"; fewer than three parts makes
                // indexing throw.
                string strUserID = lcode.Split('_')[1] ?? "";
                string strClientID = lcode.Split('_')[2] ?? "";
                string ssm消息类型 = data[1] ?? "";
                string orgid = data[2] ?? "";
                // The request's message type and organisation, with this entry's user and client
                // IDs, select the messages for that entry.
                StringBuilder result = Message.GetMessage(ssm消息类型, orgid, strUserID, strClientID);
                // Entries without a session mapping, such as those registered through command C,
                // receive no push.
                if (IntegratedServer.ClientAndSession.ContainsKey(lcode))
                {
                    var DistributeSession = session.AppServer.GetSessionByID(IntegratedServer.ClientAndSession[lcode]);
                    if (result.Length > 0)
                    {
                        DistributeSession?.Send(this.CommandName);
                        // The prefix counts UTF-8 bytes, not characters. For example, two Chinese
                        // characters count as 6, which is what ProcessResponse compares against
                        // allBuffer.Count.
                        DistributeSession?.Send(result.ToString().ToUTF8Bytes().Length.ToString() + Command.Separator);
                        DistributeSession?.Send(result.ToString());
                    }

                }
            }
        }
    }
}
