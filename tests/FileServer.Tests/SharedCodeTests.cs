/*
 * Exercises client-side command parsers and static helpers without a running server.
 * ProcessResponse returns a package, or null while more bytes are awaited, and FinalProcess turns
 * a package into the string callers get. The message tests share the static Message.listMessage
 * with other tests, so they use their own ids and revoke what they add. Further tests cover frame
 * splitting, number formatting, the daily log, the update folder line, byte reading and the
 * locked-file fallback.
 */
using LanvoZa;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FileServer.Tests
{
    /// <summary>
    /// The client side of the commands and the shared code the commands rest on.
    /// </summary>
    public class SharedCodeTests
    {
        /// <summary>
        /// Answers are fed as UTF-8, matching the ToUTF8String used to read bodies back.
        /// </summary>
        private static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        [Fact]
        public void ClientSideTurnsAnswersIntoPackagesAndFinalStrings()
        {
            // An empty answer gives no package.
            Assert.Null(new GenericCommand().ProcessResponse(new byte[0]));
            var login = new Login();
            // Login's final string is the command name L followed by the answer text.
            Assert.Equal("L" + Command.Success + "不关闭", login.FinalProcess(login.ProcessResponse(Bytes(Command.Success + "不关闭"))));

            var version = new GetFilesVersionCommand();
            // The number before the star is the body length: 3 with "abc" completes the body,
            // while 4 with only three bytes gives null.
            Assert.Equal("abc", version.FinalProcess(version.ProcessResponse(Bytes("3*abc"))));
            Assert.Null(version.ProcessResponse(Bytes("4*abc")));

            var upload = new UploadFile();
            Assert.Equal("a_1.txt", upload.FinalProcess(upload.ProcessResponse(Bytes(Command.Success + "|a_1.txt"))));
            Assert.Equal("传输内容校验失败", upload.FinalProcess(upload.ProcessResponse(Bytes("传输内容校验失败"))));

            var push = new PushMessage();
            // "6|" announces a six-byte body and returns null, and "ab|cd|" is exactly six bytes,
            // so it completes the body. The same holds for "3|" followed by "xyz".
            Assert.Null(push.ProcessResponse(Bytes("6|")));
            var package = (ClientPackageInfo)push.ProcessResponse(Bytes("ab|cd|"));
            Assert.Equal("ab|cd|", package.Body.ToUTF8String());
            Assert.Null(push.ProcessResponse(Bytes("3|")));
            Assert.Equal("xyz", ((ClientPackageInfo)push.ProcessResponse(Bytes("xyz"))).Body.ToUTF8String());

            var messages = new SendMessages();
            // A bare Success comes back at once as the header. The unchecked "2|" plus "ab" is a
            // complete cycle, and the next prefix then works the same way, so state resets after
            // each body.
            Assert.Equal(Command.Success, ((ClientPackageInfo)messages.ProcessResponse(Bytes(Command.Success))).Header);
            messages.ProcessResponse(Bytes("2|"));
            messages.ProcessResponse(Bytes("ab"));
            Assert.Null(messages.ProcessResponse(Bytes("3|")));
            Assert.Equal("xyz", ((ClientPackageInfo)messages.ProcessResponse(Bytes("xyz"))).Body.ToUTF8String());
        }

        [Fact]
        public void CommonMakesFramesFormatsValuesAndWritesTheLog()
        {
            // Splits text into chunks of the given size, each led by its length as four digits:
            // "abcdefghij" with 4 gives abcd, efgh and a final 2-byte chunk, ij. Empty text gives
            // no bytes.
            Assert.Equal("0004abcd0004efgh0002ij", Encoding.ASCII.GetString(Common.GetBytes("abcdefghij", 4)));
            Assert.Empty(Common.GetBytes("", 4));
            Assert.Equal("3 MB", Common.toSize(3 * 1024 * 1024));
            Assert.Equal(2.5, "2.5".toDouble());
            // Text that cannot be parsed yields 0 instead of throwing.
            Assert.Equal(0, "x".toDouble());

            // One log file per day, under the application folder.
            string log = AppDomain.CurrentDomain.BaseDirectory + "服务器日志\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            string mark = Guid.NewGuid().ToString();
            Common.WriteLog(mark, false);
            Common.WriteLog(mark + "写入");
            string text = File.ReadAllText(log);
            Assert.Contains(mark + "写入", text);
            // The call with false leaves no mark followed by CRLF in the file, while the default
            // call writes its text.
            Assert.DoesNotContain(mark + "\r\n", text);
        }

        [Fact]
        public void MessagesReachOnlyTheirRecipientsWhileActive()
        {
            // n1 is addressed to client nc and has no active time. n2 has an active time of 1 and
            // a send time two hours back.
            Message.AddMessage(new MesDetail { fs分发消息ID = "n1", fs消息类型 = "nt", fs隶属机构 = "norg", fs消息内容 = "给终端", eMsg = EMsgRec.Client, fs分发对象ID = "nc" });
            Message.AddMessage(new MesDetail { fs消息ID = "n2", fs消息类型 = "nt", fs隶属机构 = "norg", fs消息内容 = "过期", fiActiveTime = 1, fd发送时间 = DateTime.Now.AddHours(-2) });

            // Each match is returned as id|content|type|. A different client or type yields an
            // empty string.
            Assert.Equal("n1|给终端|nt|", Message.GetMessage("nt", "norg", "nu", "nc").ToString());
            Assert.Equal("", Message.GetMessage("nt", "norg", "nu", "other").ToString());
            Assert.Equal("", Message.GetMessage("other", "norg", "nu", "nc").ToString());
            // The three-argument overload does not filter by type.
            Assert.Equal("n1|给终端|nt|", Message.GetMessage("norg", "nu", "nc").ToString());
            // n2 is keyed by its id and organisation joined with "_", and after the reads it holds
            // state "4".
            Assert.Equal("4", Message.listMessage["n2_norg"].fs状态);

            Message.RevokeMessage("n2");
            Assert.False(Message.listMessage.ContainsKey("n2_norg"));
        }

        [Fact]
        public void MessageStoreStaysWholeWhileAnotherThreadAdds()
        {
            // All 2000 entries share message id c1 but have distinct distribution ids, so each is
            // stored separately.
            for (int i = 0; i < 2000; i++)
            {
                Message.AddMessage(new MesDetail { fs消息ID = "c1", fs分发消息ID = "c1-" + i, fs消息类型 = "ct", fs隶属机构 = "corg", eMsg = EMsgRec.Client, fs分发对象ID = "cc" });
            }
            bool adding = true;
            // While the reads run, this thread keeps inserting c2 entries. The reads must still
            // count exactly 2000 c1 entries, and none of them may fail.
            var adder = new Thread(() =>
            {
                for (int i = 0; adding; i++)
                {
                    Message.AddMessage(new MesDetail { fs消息ID = "c2", fs分发消息ID = "c2-" + i, fs隶属机构 = "corg", eMsg = EMsgRec.Client });
                }
            });
            adder.Start();
            try
            {
                Assert.Equal(2000, Regex.Matches(Message.GetMessage("ct", "corg", "cu", "cc").ToString(), "c1-").Count);
                Assert.Equal(2000, Regex.Matches(Message.GetMessage("corg", "cu", "cc").ToString(), "c1-").Count);
                Message.RevokeMessage("c1");
            }
            finally
            {
                // The adder is stopped and joined before c2 is revoked, so no c2 entry can arrive
                // after the revoke.
                adding = false;
                adder.Join();
                Message.RevokeMessage("c2");
            }
            Assert.DoesNotContain(Message.listMessage.Values, D => D.fs消息ID == "c1" || D.fs消息ID == "c2");
        }

        [Fact]
        public void UpdateFolderLineCountsTheFolderOnceOnEachRebuild()
        {
            string folder = Path.Combine(Application.StartupPath, IntegratedServer.UpdateFileFolder);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "line.txt"), "abc");
            try
            {
                // Clearing vsMessageText forces a rebuild, and the rebuilt text must match the
                // first. The folder is counted once per rebuild, not added to the previous count.
                var line = new AMainMessage(AEMessageType.升级目录, 1);
                string text = line.GetMessage();
                line.vsMessageText = "";
                Assert.Equal(text, line.GetMessage());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ToInt32KeepsItsInputAndWriteFileExFallsBackBesideALockedFile()
        {
            byte[] bytes = new byte[] { 0, 0, 1, 2, 9 };
            // Reads the first four bytes big-endian: 0,0,1,2 is 0x0102 = 258, and the trailing 9
            // is ignored. The second call proves the array is unchanged.
            Assert.Equal(258, bytes.ToInt32());
            Assert.Equal(258, bytes.ToInt32());

            string path = Path.Combine(Path.GetTempPath(), "fs-locked-" + Guid.NewGuid().ToString("N") + ".txt");
            string fallback;
            // The file is held open with no sharing, so WriteFileEx cannot write the path itself.
            using (new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                fallback = Helper.WriteFileEx(path, Bytes("abc"));
            }
            // WriteFileEx returns the name of the file that got the bytes, which sits in the same
            // directory as the locked file.
            string written = Path.Combine(Path.GetDirectoryName(path), fallback);
            Assert.Equal("abc", File.ReadAllText(written));
            File.Delete(written);
            File.Delete(path);
        }
    }
}
