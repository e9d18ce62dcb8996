using LanvoZa;
using System;
using System.IO;
using System.Text;
using Xunit;

namespace FileServer.Tests
{
    /// <summary>
    /// The client side of the commands and the shared code the commands rest on.
    /// </summary>
    public class SharedCodeTests
    {
        private static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        [Fact]
        public void ClientSideTurnsAnswersIntoPackagesAndFinalStrings()
        {
            Assert.Null(new GenericCommand().ProcessResponse(new byte[0]));
            var login = new Login();
            Assert.Equal("L" + Command.Success + "不关闭", login.FinalProcess(login.ProcessResponse(Bytes(Command.Success + "不关闭"))));

            var version = new GetFilesVersionCommand();
            Assert.Equal("abc", version.FinalProcess(version.ProcessResponse(Bytes("3*abc"))));
            Assert.Null(version.ProcessResponse(Bytes("4*abc")));

            var upload = new UploadFile();
            Assert.Equal("a_1.txt", upload.FinalProcess(upload.ProcessResponse(Bytes(Command.Success + "|a_1.txt"))));
            Assert.Equal("传输内容校验失败", upload.FinalProcess(upload.ProcessResponse(Bytes("传输内容校验失败"))));

            var push = new PushMessage();
            Assert.Null(push.ProcessResponse(Bytes("6|")));
            var package = (ClientPackageInfo)push.ProcessResponse(Bytes("ab|cd|"));
            Assert.Equal("ab|cd|", package.Body.ToUTF8String());
            Assert.Equal(Command.Success, ((ClientPackageInfo)new SendMessages().ProcessResponse(Bytes(Command.Success))).Header);
        }

        [Fact]
        public void CommonMakesFramesFormatsValuesAndWritesTheLog()
        {
            Assert.Equal("0004abcd0004efgh0002ij", Encoding.ASCII.GetString(Common.GetBytes("abcdefghij", 4)));
            Assert.Empty(Common.GetBytes("", 4));
            Assert.Equal("3 MB", Common.toSize(3 * 1024 * 1024));
            Assert.Equal(2.5, "2.5".toDouble());
            Assert.Equal(0, "x".toDouble());

            string log = AppDomain.CurrentDomain.BaseDirectory + "服务器日志\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            string mark = Guid.NewGuid().ToString();
            Common.WriteLog(mark, false);
            Common.WriteLog(mark + "写入");
            string text = File.ReadAllText(log);
            Assert.Contains(mark + "写入", text);
            Assert.DoesNotContain(mark + "\r\n", text);
        }

        [Fact]
        public void MessagesReachOnlyTheirRecipientsWhileActive()
        {
            Message.AddMessage(new MesDetail { fs分发消息ID = "n1", fs消息类型 = "nt", fs隶属机构 = "norg", fs消息内容 = "给终端", eMsg = EMsgRec.Client, fs分发对象ID = "nc" });
            Message.AddMessage(new MesDetail { fs消息ID = "n2", fs消息类型 = "nt", fs隶属机构 = "norg", fs消息内容 = "过期", fiActiveTime = 1, fd发送时间 = DateTime.Now.AddHours(-2) });

            Assert.Equal("n1|给终端|nt|", Message.GetMessage("nt", "norg", "nu", "nc").ToString());
            Assert.Equal("", Message.GetMessage("nt", "norg", "nu", "other").ToString());
            Assert.Equal("", Message.GetMessage("other", "norg", "nu", "nc").ToString());
            Assert.Equal("n1|给终端|nt|", Message.GetMessage("norg", "nu", "nc").ToString());
            Assert.Equal("4", Message.listMessage["n2_norg"].fs状态);

            Message.RevokeMessage("n2");
            Assert.False(Message.listMessage.ContainsKey("n2_norg"));
        }
    }
}
