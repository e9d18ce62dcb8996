/*
 * Models one row of a status list. Each instance holds a message type, the rectangle, brushes and
 * font used to draw the row, and the text it shows. GetMessage builds that text once per type from
 * application state: the startup path, update-folder totals, connection and listener flags, and
 * the pending message count. As a side effect it sets IsActive and the brush colors. DoIt performs
 * the row's action, either returning a failure reason or opening a folder or raising an
 * IntegratedServer UI callback, and GetDoText supplies the matching action label. Text is cached
 * in vsMessageText, so it is rebuilt only after that field is cleared.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using LanvoZa;
using FileServer;

namespace FileServer
{
    public class AMainMessage
    {

        /// <summary>
        /// Selects the branch that GetMessage, DoIt and GetDoText take; the constructor overwrites
        /// this default.
        /// </summary>
        public AEMessageType msgType = AEMessageType.路径;
        public RectangleF rectf = new RectangleF();
        public StringFormat str = new StringFormat();
        /// <summary>
        /// Title brush; GetMessage switches it between black, this dark gray and red to flag a
        /// problem.
        /// </summary>
        public SolidBrush soldTitle = new SolidBrush(Color.FromArgb(51, 51, 51));
        /// <summary>
        /// Text brush; GetMessage turns it red when the update folder exceeds 500 MB and restores
        /// this blue otherwise.
        /// </summary>
        public SolidBrush soldText = new SolidBrush(Color.FromArgb(25, 122, 232));
        public Font font_main = new Font("微软雅黑", 11.5f, FontStyle.Regular);
        /// <summary>
        /// Set by GetMessage to mark rows that need attention: a failed connection or listener, or
        /// pending messages. The path and update-folder rows are set active whenever their text is
        /// built.
        /// </summary>
        public bool IsActive = false;
        public bool vbFocus = false;
        public bool vbExitFocus = false;
        /// <summary>
        /// Cached display text; every GetMessage branch builds text only while this is empty, so
        /// clearing it forces the next call to recompute.
        /// </summary>
        public string vsMessageText = "";
        public bool vbRefshText = false;
        /// <summary>
        /// Running totals filled by GetFilesCount; they accumulate across calls, so GetMessage
        /// zeroes them before counting.
        /// </summary>
        public long filesCount = 0;
        public long filesSize = 0;

        /// <summary>
        /// count is the 1-based row position: for count 3 the row starts at viTop + 2 * viHeight.
        /// The width leaves a viLeft margin on both sides.
        /// </summary>
        public AMainMessage(AEMessageType type, int count)
        {
            msgType = type;
            rectf.X = Common.viLeft;
            rectf.Y = Common.viTop + (count - 1) * Common.viHeight;
            rectf.Height = Common.viHeight;
            rectf.Width = Common.viWidth - Common.viLeft * 2;
            // Left-aligned text, vertically centered within the row height.
            str.Alignment = StringAlignment.Near;
            str.LineAlignment = StringAlignment.Center;
        }

        /// <summary>
        /// Recursively walks dirPath, adding one to the count and each file's length to the size,
        /// and skips three file names compared case-insensitively. A failure, such as an unreadable
        /// folder, is logged and ends only the walk of that directory; because each recursive call
        /// has its own try, the parent still continues with its next subdirectory.
        /// </summary>
        public void GetFilesCount(string dirPath)
        {
            try
            {
                DirectoryInfo diDir = new DirectoryInfo(dirPath);
                FileInfo[] fiFiles = diDir.GetFiles();
                foreach (FileInfo file in fiFiles)
                {
                    if (file.Name.ToLower() == "system.ini" || file.Name.ToLower() == "ahcsystem.ini" || file.Name.ToLower() == "amsversioncheck.exe")
                    {
                        continue;
                    }

                    filesCount += 1;
                    filesSize += file.Length;
                }

                // Subdirectories are visited after this level's files, so the totals cover the
                // whole tree.
                DirectoryInfo[] di = diDir.GetDirectories();
                foreach (DirectoryInfo diParent in di)
                {
                    GetFilesCount(diParent.FullName);
                }

            }
            catch (Exception ex)
            {
                Common.WriteLog("GetFilesCount错误：" + ex.Message, true);
            }
        }

        /// <summary>
        /// An exception returns an error text without storing it, so the next call tries to build
        /// the text again.
        /// </summary>
        public string GetMessage()
        {
            try
            {
                switch (msgType)
                {
                    case AEMessageType.路径:
                        IsActive = true;
                        if (vsMessageText == "")
                        {
                            vsMessageText = "服务路径：" + Application.StartupPath ?? "";
                        }
                        break;
                    case AEMessageType.升级目录:
                        if (vsMessageText == "")
                        {
                            // Zeroed first because GetFilesCount only adds to these fields.
                            filesCount = 0;
                            filesSize = 0;
                            if (Directory.Exists(Application.StartupPath + "\\" + IntegratedServer.UpdateFileFolder))
                            {
                                soldTitle.Color = Color.Black;
                                GetFilesCount(Application.StartupPath + "\\" + IntegratedServer.UpdateFileFolder);
                            }
                            else
                            {
                                soldTitle.Color = Color.Red;
                            }

                            IsActive = true;

                            // Integer division converts bytes to whole megabytes. 524,288,000
                            // bytes is exactly 500 and stays normal, while 525,336,576 bytes is
                            // 501 and turns both brushes red.
                            if (filesSize / 1024 / 1024 > 500)
                            {
                                soldTitle.Color = Color.Red;
                                soldText.Color = Color.Red;
                            }
                            else
                            {
                                // A missing folder keeps its red title.
                                soldTitle.Color = soldTitle.Color == Color.Red ? Color.Red : Color.FromArgb(51, 51, 51);
                                soldText.Color = Color.FromArgb(25, 122, 232);
                            }

                            vsMessageText = "升级目录文件个数：" + filesCount + "   " + Common.toSize(filesSize);
                        }
                        break;
                    case AEMessageType.在线终端:
                        if (vsMessageText == "")
                        {
                            vsMessageText = "当前在线客户端终端个数：0";
                            IsActive = false;
                        }
                        break;
                    case AEMessageType.消息:
                        if (vsMessageText == "")
                        {
                            // The count is captured when the text is first built; later changes to
                            // listMessage appear only after vsMessageText is cleared.
                            vsMessageText = "当前有待处理的消息数量：" + Message.listMessage.Count;
                            IsActive = Message.listMessage.Count > 0 ? true : false;
                        }
                        break;
                    case AEMessageType.文件上传:
                        if (vsMessageText == "")
                        {
                            vsMessageText = "当前升级文件上传记录数：0";
                        }
                        break;
                    case AEMessageType.日志:
                        if (vsMessageText == "")
                        {
                            vsMessageText = "当前服务运行日志记录数：0";
                        }
                        break;
                    case AEMessageType.状态:
                        if (vsMessageText == "")
                        {
                            StringBuilder sb = new StringBuilder();
                            IsActive = false;
                            soldTitle.Color = Color.Black;
                            // The connection flag decides both the wording and the warning state.
                            // A failure marks the row active and paints the title red, and the
                            // address and port are shown in either case.
                            if (Common.fbConnect)
                            {
                                sb.Append("数据中心连接成功：" + IntegratedServer.WebServerAddress + "," + IntegratedServer.WebServerPoint);
                            }
                            else
                            {
                                IsActive = true;
                                soldTitle.Color = Color.Red;
                                sb.Append("数据中心连接失败：" + IntegratedServer.WebServerAddress + "," + IntegratedServer.WebServerPoint);
                            }

                            vsMessageText = sb.ToString();
                        }
                        break;
                    case AEMessageType.监听:
                        if (vsMessageText == "")
                        {
                            StringBuilder sb = new StringBuilder();
                            IsActive = false;
                            soldTitle.Color = Color.Black;
                            // Same pattern for the listener: a failure makes the row active and
                            // red, and the port from Common.viPort is shown either way.
                            if (Common.fbListen)
                            {
                                sb.Append("监听服务启动成功,端口：" + Common.viPort);
                            }
                            else
                            {
                                IsActive = true;
                                soldTitle.Color = Color.Red;
                                sb.Append("监听服务启动失败,端口：" + Common.viPort);
                            }

                            vsMessageText = sb.ToString();
                        }
                        break;
                }

                return vsMessageText;
            }
            catch (Exception ex)
            {
                return "异常：" + ex.Message;
            }
        }

        /// <summary>
        /// For 状态 and 监听 it returns the stored failure reason, or an empty string when there was no
        /// failure. Other types perform a side effect and return an empty string; the folder types
        /// hand the path to the shell to open.
        /// </summary>
        public string DoIt()
        {
            StringBuilder sb = new StringBuilder();
            switch (msgType)
            {
                case AEMessageType.状态:
                    if (!Common.fbConnect)
                    {
                        sb.AppendLine("数据连接失败：" + Common.fsConnectmsg);
                    }
                    return sb.ToString();
                case AEMessageType.监听:
                    if (!Common.fbListen)
                    {
                        sb.AppendLine("监听启动失败：" + Common.fsListenmsg);
                    }
                    return sb.ToString();
                case AEMessageType.路径:
                    Process.Start(Application.StartupPath);
                    break;
                case AEMessageType.升级目录:
                    Process.Start(Application.StartupPath + "\\" + IntegratedServer.UpdateFileFolder);
                    break;
                case AEMessageType.在线终端:
                    // vbExitFocus decides between dropping clients and refreshing the client
                    // details; both reach the UI through IntegratedServer callbacks on the main
                    // form.
                    if (vbExitFocus)
                    {
                        IntegratedServer.DropClients();
                    }
                    else
                    {
                        IntegratedServer.RefreshClientDetails();
                    }
                    break;
                case AEMessageType.消息:
                    IntegratedServer.ShowMessages();
                    break;
                case AEMessageType.文件上传:
                    IntegratedServer.ShowUploadLogs();
                    break;
                case AEMessageType.日志:
                    IntegratedServer.ShowServerLogs();
                    break;
            }

            return "";
        }

        /// <summary>
        /// Action label matching DoIt for each type. The two failure-reason types share one label
        /// and the two folder types another, and unknown types get an empty string.
        /// </summary>
        public string GetDoText()
        {
            switch (msgType)
            {
                case AEMessageType.监听:
                    return "查看原因";
                case AEMessageType.状态:
                    return "查看原因";
                case AEMessageType.路径:
                    return "打开目录";
                case AEMessageType.升级目录:
                    return "打开目录";
                case AEMessageType.在线终端:
                    return "查看终端";
                case AEMessageType.消息:
                    return "查看消息";
                case AEMessageType.文件上传:
                    return "查看记录";
                case AEMessageType.日志:
                    return "查看日志";
                default:
                    return "";
            }
        }
    }
}
