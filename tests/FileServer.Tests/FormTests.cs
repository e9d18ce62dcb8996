/*
 * Drives the main window from xUnit tests. TestForm runs the form on its own STA thread with a
 * message loop, records text instead of showing it, and sends every read and click to that thread
 * through Invoke. Each FormTests instance picks a free port and empties the logged-in items before
 * a test opens the window, so the window's listener starts on that port. Tests then talk to the
 * server through Client sockets, check the per-type lines the window draws and what their buttons
 * report, and close the window in finally so its thread ends.
 */
using LanvoZa;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FileServer.Tests
{
    /// <summary>
    /// The main window on a UI thread of its own; what it would show in a message box is kept.
    /// </summary>
    public class TestForm : MainForm
    {
        /// <summary>
        /// Holds each text passed to ShowText, in order. The UI thread writes it, and Invoke-based
        /// clicks have returned before tests read it.
        /// </summary>
        public readonly List<string> Boxes = new List<string>();

        /// <summary>
        /// Replaces the dialog so a click never blocks the UI thread and its text can be asserted.
        /// </summary>
        protected override void ShowText(string text)
        {
            Boxes.Add(text);
        }

        /// <summary>
        /// Builds the form on a new thread and blocks until its Shown event fires. The test fails
        /// if that takes more than 30 seconds.
        /// </summary>
        public static TestForm Open()
        {
            TestForm form = null;
            var shown = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                // The form is assigned before Shown can fire, so the caller sees it once WaitOne
                // returns.
                form = new TestForm();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            // Windows Forms needs a single-threaded apartment. The background flag keeps a stuck
            // loop from holding the test process open.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(shown.WaitOne(30000));
            return form;
        }

        public string LineText(AEMessageType type)
        {
            // Runs on the UI thread because the form owns server.list. Find takes the first line
            // of the type, and GetMessage rebuilds its text on each call.
            return (string)Invoke(new Func<string>(() => server.list.Find(A => A.msgType == type).GetMessage()));
        }

        public void ClickButton(AEMessageType type, bool second = false)
        {
            Invoke(new Action(() =>
            {
                RectangleF rect = server.list.Find(A => A.msgType == type).rectf;
                // Clicks the line's vertical middle, 40 pixels left of its right edge for the
                // first button or 130 for the second. A line whose rect ends at x=500 is clicked
                // at 460 or 370.
                OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, (int)rect.Right - (second ? 130 : 40), (int)(rect.Y + rect.Height / 2), 0));
            }));
        }

        public List<AEMessageType> Types()
        {
            return (List<AEMessageType>)Invoke(new Func<List<AEMessageType>>(() => server.list.Select(A => A.msgType).ToList()));
        }

        /// <summary>
        /// Hides Form.Close so a test thread can close the form; base.Close runs on the UI thread
        /// and ends Application.Run.
        /// </summary>
        public new void Close()
        {
            Invoke(new Action(base.Close));
        }
    }

    public class FormTests
    {
        public FormTests()
        {
            // The port and the login table are static and shared, so each test gets a fresh port
            // and an empty table.
            Common.viPort = Client.FreePort();
            IntegratedServer.loginedItems.Clear();
        }

        [Fact]
        public void WindowShowsALinePerTypeAndStartsTheServer()
        {
            TestForm form = TestForm.Open();
            try
            {
                // Expects one line per enum member, in declaration order.
                Assert.Equal(Enum.GetNames(typeof(AEMessageType)), form.Types().Select(T => T.ToString()));
                Assert.Equal("监听服务启动成功,端口：" + Common.viPort, form.LineText(AEMessageType.监听));
                Assert.Equal("当前在线客户端终端个数：0", form.LineText(AEMessageType.在线终端));
                Assert.Equal("Garlarel Integrated Server V11.4.0.4", (string)form.Invoke(new Func<string>(() => form.Text)));
                // With the listener running, its button records no text.
                form.ClickButton(AEMessageType.监听);
                Assert.Empty(form.Boxes);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void ListenerReasonIsShownWhenThePortIsTaken()
        {
            // Holds the port before the window opens, so the listener cannot start.
            var taken = new TcpListener(IPAddress.Any, Common.viPort);
            taken.Start();
            TestForm form = TestForm.Open();
            try
            {
                Assert.Equal("监听服务启动失败,端口：" + Common.viPort, form.LineText(AEMessageType.监听));
                form.ClickButton(AEMessageType.监听);
                // Single also proves that exactly one text was recorded.
                Assert.StartsWith("监听启动失败：IntegratedServer状态", form.Boxes.Single());
            }
            finally
            {
                form.Close();
                taken.Stop();
            }
        }

        [Fact]
        public void OnlineLineFollowsLoginsAndItsButtonsShowAndDropClients()
        {
            TestForm form = TestForm.Open();
            try
            {
                using (var first = new Client(Common.viPort))
                using (var second = new Client(Common.viPort))
                {
                    // Each login waits for its answer, so the count read afterwards includes both.
                    first.Send("L", "F1_fu1_fc|KEY|fu1|code|用户一|fc|终端|127.0.0.1|org|机构|d1", "部门");
                    first.Read();
                    second.Send("L", "F2_fu2_fc|KEY|fu2|code|用户二|fc|终端|127.0.0.1|org|机构|d1", "部门");
                    second.Read();
                    Assert.Equal("当前在线客户端终端个数：2", form.LineText(AEMessageType.在线终端));

                    // The quit sent by the first client removes the second login: the second
                    // client is told exit, and the remaining entry shows 用户一. The first client
                    // must read up to Success before the count is checked.
                    first.Send("QT_U", "F1_fu1_fc|fc", "");
                    Assert.Equal("exit", second.Read());
                    first.ReadUntil(Command.Success);
                    Assert.Equal("当前在线客户端终端个数：1", form.LineText(AEMessageType.在线终端));

                    form.ClickButton(AEMessageType.在线终端);
                    Assert.Contains("用户一", form.Boxes.Single());

                    // The second button drops the remaining client. The first client then reads
                    // exit, and the login table is left empty.
                    form.ClickButton(AEMessageType.在线终端, true);
                    Assert.Equal("exit", first.Read());
                    Assert.Equal("当前在线客户端终端个数：0", form.LineText(AEMessageType.在线终端));
                    Assert.Empty(IntegratedServer.loginedItems);
                }
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void UploadsSessionsAndMessagesShowInTheirLines()
        {
            TestForm form = TestForm.Open();
            // RootFilePath is static. It points at a unique temp folder, so the upload lands there
            // and is deleted in finally.
            string root = IntegratedServer.RootFilePath = Path.Combine(Path.GetTempPath(), "fs-form-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var client = new Client(Common.viPort))
                {
                    client.Send("L", "W1_wu_wc|KEY|wu|code|用户|wc|终端|127.0.0.1|worg|机构|d1", "部门");
                    client.Read();
                    client.Send("UF", "\\up\\form.txt|终端1|md5|2020-01-02 03:04:05|3|abc");
                    // The upload answer is Success followed by "|". Reading up to it ensures the
                    // upload record exists before the line is read.
                    client.ReadUntil(Command.Success + "|");
                    Assert.Equal("当前升级文件上传记录数：1", form.LineText(AEMessageType.文件上传));
                    form.ClickButton(AEMessageType.文件上传);
                    Assert.Contains("文件地址：\\up\\form.txt 终端：终端1", form.Boxes.Last());

                    // This window's log counts one record, and that record reports the new
                    // connection.
                    Assert.Equal("当前服务运行日志记录数：1", form.LineText(AEMessageType.日志));
                    form.ClickButton(AEMessageType.日志);
                    Assert.Contains("新连接：", form.Boxes.Last());

                    // listMessage is static and may hold other tests' messages, so the expected
                    // count is relative to the count before sending.
                    int count = Message.listMessage.Count;
                    client.Send("M", "w1|wt|worg|窗口消息|x", "");
                    // Waits for the message to come back to the sender before the line is read.
                    client.ReadUntil("w1|窗口消息|wt|");
                    Assert.Equal("当前有待处理的消息数量：" + (count + 1), form.LineText(AEMessageType.消息));
                    form.ClickButton(AEMessageType.消息);
                    Assert.Contains("w1  wt  worg  窗口消息", form.Boxes.Last());
                }
            }
            finally
            {
                form.Close();
                Directory.Delete(root, true);
            }
        }
    }
}
