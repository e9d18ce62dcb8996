/*
 * Runs the file server inside a window that shows one status line per message type. OnLoad builds
 * the lines in the server's list, subscribes the form's handlers to IntegratedServer's static
 * events and starts listening. OnFormClosed detaches the handlers and stops the server. Server
 * events rewrite a line's text or open a dialog. Mouse handlers set the focus flags that OnPaint
 * reads when it draws each line's buttons. A click runs the line's DoIt and shows any non-empty
 * answer.
 */
using LanvoZa;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace FileServer
{
    /// <summary>
    /// The main window: runs the server on Common.viPort and draws one status line per
    /// AEMessageType with its button; the lines follow the server's events.
    /// </summary>
    public class MainForm : Form
    {
        private const int viButtonWidth = 80;
        private const int viButtonHeight = 28;
        private const int viButtonGap = 10;

        protected IntegratedServer server;
        private readonly List<string> uploadLogs = new List<string>();
        private readonly List<string> serverLogs = new List<string>();

        public MainForm()
        {
            // The height leaves room for eight lines of Common.viHeight below Common.viTop, with
            // Common.viLeft as the bottom margin.
            ClientSize = new Size(760, Common.viTop + 8 * Common.viHeight + Common.viLeft);
            BackColor = Color.White;
            DoubleBuffered = true;
            StartPosition = FormStartPosition.CenterScreen;
        }

        protected override void OnLoad(EventArgs e)
        {
            // Set before any AMainMessage is made below, so it holds the width fixed in the
            // constructor.
            Common.viWidth = ClientSize.Width;
            IntegratedServer.RootFilePath = Application.StartupPath;
            server = new IntegratedServer(this);
            foreach (AEMessageType type in Enum.GetValues(typeof(AEMessageType)))
            {
                // Numbers the lines from 1 in enum order: the first value gets 1, the second 2,
                // and so on, because Count grows by one each pass.
                server.list.Add(new AMainMessage(type, server.list.Count + 1));
            }

            IntegratedServer.OnRefreshClientList += RefreshClientList;
            IntegratedServer.OnRefreshClientDetails += RefreshClientDetails;
            IntegratedServer.OnDropClients += DropClients;
            IntegratedServer.OnRefreshMessages += RefreshMessages;
            IntegratedServer.OnShowMessages += ShowMessages;
            IntegratedServer.OnInsertUploadLogs += InsertUploadLogs;
            IntegratedServer.OnShowUploadLogs += ShowUploadLogs;
            IntegratedServer.OnInsertServerLogs += InsertServerLogs;
            IntegratedServer.OnShowServerLogs += ShowServerLogs;

            // errorMessage is copied right after Start, so it holds whatever that call left there.
            Common.fbListen = server.Start("Any", 1024, Common.viPort);
            Common.fsListenmsg = server.errorMessage;
            Text = server.Name();
            base.OnLoad(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The events are static and hold delegates to this form, so without these removals the
            // server would keep calling a closed form's handlers.
            IntegratedServer.OnRefreshClientList -= RefreshClientList;
            IntegratedServer.OnRefreshClientDetails -= RefreshClientDetails;
            IntegratedServer.OnDropClients -= DropClients;
            IntegratedServer.OnRefreshMessages -= RefreshMessages;
            IntegratedServer.OnShowMessages -= ShowMessages;
            IntegratedServer.OnInsertUploadLogs -= InsertUploadLogs;
            IntegratedServer.OnShowUploadLogs -= ShowUploadLogs;
            IntegratedServer.OnInsertServerLogs -= InsertServerLogs;
            IntegratedServer.OnShowServerLogs -= ShowServerLogs;
            server.Stop();
            base.OnFormClosed(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (AMainMessage item in server.list)
            {
                // The title, up to the colon, and the value after it have brushes of their own.
                string text = item.GetMessage();
                // IndexOf returns -1 when the text has no full-width colon, so the title is empty
                // and the whole text is drawn as the value.
                string title = text.Substring(0, text.IndexOf('：') + 1);
                g.DrawString(title, item.font_main, item.soldTitle, item.rectf, item.str);
                RectangleF rectText = item.rectf;
                rectText.X += StaticInfo.getSize(g, title, item.font_main).Width;
                // The value ends at the second button's left edge even on lines with one button.
                // With rectf.Right = 700, that edge is 700 - 2*80 - 10 = 530.
                rectText.Width = ButtonRect(item, 2).X - rectText.X;
                g.DrawString(text.Substring(title.Length), item.font_main, item.soldText, rectText, item.str);

                DrawButton(g, ButtonRect(item, 1), item.GetDoText(), item.vbFocus);
                if (item.msgType == AEMessageType.在线终端)
                {
                    DrawButton(g, ButtonRect(item, 2), "全部下线", item.vbExitFocus);
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // HitButton also sets every line's focus flags, so the repaint requested here shows
            // the hovered button highlighted.
            Cursor = HitButton(e.Location) == null ? Cursors.Default : Cursors.Hand;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // (-1, -1) lies outside the client area, so this clears the focus flag of every button
            // that does not reach it.
            HitButton(new Point(-1, -1));
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            AMainMessage item = HitButton(e.Location);
            if (item != null)
            {
                string result = item.DoIt();
                // An empty answer means there is nothing to report, so no dialog opens.
                if (result != "")
                {
                    ShowText(result);
                }
            }
        }

        protected virtual void ShowText(string text)
        {
            MessageBox.Show(this, text, Text);
        }

        /// <summary>
        /// The line's first button at its right end; the second stands left of it.
        /// </summary>
        private static Rectangle ButtonRect(AMainMessage item, int index)
        {
            // For index 1, X is Right - 80. For index 2, X is Right - 170, which leaves a 10-pixel
            // gap before the first button. Y centres the 28-pixel button: with a line height of 40
            // it sits 6 pixels below rectf.Y.
            return new Rectangle((int)item.rectf.Right - index * viButtonWidth - (index - 1) * viButtonGap, (int)(item.rectf.Y + (item.rectf.Height - viButtonHeight) / 2), viButtonWidth, viButtonHeight);
        }

        /// <summary>
        /// Marks the button under the point as focused and returns its line, or null.
        /// </summary>
        private AMainMessage HitButton(Point point)
        {
            AMainMessage hit = null;
            foreach (AMainMessage item in server.list)
            {
                // Every line's flags are rewritten, including lines the point misses, so at most
                // the buttons under the point stay focused. If several lines match, the last one
                // is returned.
                item.vbFocus = ButtonRect(item, 1).Contains(point);
                // Only the 在线终端 line has a second button, so only it can set vbExitFocus.
                item.vbExitFocus = item.msgType == AEMessageType.在线终端 && ButtonRect(item, 2).Contains(point);
                if (item.vbFocus || item.vbExitFocus)
                {
                    hit = item;
                }
            }
            return hit;
        }

        private void DrawButton(Graphics g, Rectangle rect, string text, bool focus)
        {
            // The brush and pen are disposed after the fill and border are drawn. The text is
            // drawn afterwards, on top of the filled shape.
            using (GraphicsPath path = StaticInfo.GetRoundRectangle(rect, 4))
            using (SolidBrush back = new SolidBrush(focus ? StaticInfo.vc按钮背景_焦点 : StaticInfo.vc按钮背景_正常))
            using (Pen border = new Pen(focus ? StaticInfo.vc按钮边框_焦点 : StaticInfo.vc按钮边框_正常))
            {
                g.FillPath(back, path);
                g.DrawPath(border, path);
            }
            TextRenderer.DrawText(g, text, Font, rect, focus ? StaticInfo.vc按钮字体_焦点 : StaticInfo.vc按钮字体_正常, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        private AMainMessage Line(AEMessageType type)
        {
            // Returns null for a type that has no line. OnLoad adds every enum value before
            // subscribing the handlers, so each handler's lookup finds its line.
            return server.list.Find(A => A.msgType == type);
        }

        private void RefreshClientList(List<AClientInfo> clientInfos)
        {
            AMainMessage line = Line(AEMessageType.在线终端);
            line.vsMessageText = "当前在线客户端终端个数：" + clientInfos.Count;
            // The line counts as active only while at least one client is online.
            line.IsActive = clientInfos.Count > 0;
            Invalidate();
        }

        private void RefreshClientDetails(List<AClientInfo> clientInfos)
        {
            // One line per client, with its user, client name, IP and InitTime separated by two
            // spaces.
            ShowText(string.Join(Environment.NewLine, clientInfos.Select(A => A.sUserName + "  " + A.sClientName + "  " + A.sClientIP + "  " + A.InitTime)));
        }

        /// <summary>
        /// Sends each client "exit" and takes it off the online list, as the QT_ commands do.
        /// </summary>
        private void DropClients(List<AClientInfo> clientInfos)
        {
            foreach (AClientInfo item in clientInfos)
            {
                // A session that is no longer found gives null and no send, but the client is
                // still removed from the list.
                IntegratedServer.binaryAppServer.GetSessionByID(item.sessionID)?.Send("exit");
                IntegratedServer.loginedItems.Remove(item);
            }
            // Called once, after every client in the list has been removed.
            IntegratedServer.RefreshClients();
        }

        private void RefreshMessages()
        {
            // Clears the message line's text, then repaints.
            Line(AEMessageType.消息).vsMessageText = "";
            Invalidate();
        }

        private void ShowMessages()
        {
            string text;
            // The join enumerates listMessage while Message.obj is held. The dialog opens only
            // after the lock is released, so it never blocks other users of the lock.
            lock (Message.obj)
            {
                text = string.Join(Environment.NewLine, Message.listMessage.Values.Select(A => A.fs消息ID + "  " + A.fs消息类型 + "  " + A.fs隶属机构 + "  " + A.fs消息内容));
            }
            ShowText(text);
        }

        private void InsertUploadLogs(string log)
        {
            AddLog(uploadLogs, AEMessageType.文件上传, "当前升级文件上传记录数：", log);
        }

        private void ShowUploadLogs()
        {
            ShowText(string.Join(Environment.NewLine, uploadLogs));
        }

        private void InsertServerLogs(string log)
        {
            AddLog(serverLogs, AEMessageType.日志, "当前服务运行日志记录数：", log);
        }

        private void ShowServerLogs()
        {
            ShowText(string.Join(Environment.NewLine, serverLogs));
        }

        private void AddLog(List<string> logs, AEMessageType type, string title, string log)
        {
            // Each entry is stamped with the current local time. No entry is removed here, so the
            // line shows the running total; after the third server log it reads 当前服务运行日志记录数：3.
            logs.Add(DateTime.Now + "  " + log);
            Line(type).vsMessageText = title + logs.Count;
            Invalidate();
        }
    }
}
