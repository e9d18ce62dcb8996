/*
 * Hosts a SuperSocket binary application server and connects it to a Windows Forms main window.
 * Start reads the files-info text, configures one listener per port with a request-size limit,
 * subscribes to session events, starts a file-system watcher over the root folder and then starts
 * the server. The watcher evicts cached file bytes from a SimpleHelpers memory cache whenever a
 * file under the root changes, is created, is deleted or is renamed. Server events and requests
 * from other classes reach the UI through static events invoked on the main form's thread. The
 * form, server, watcher and events are static and shared by every instance.
 */
using ASI;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using CloseReason = SuperSocket.SocketBase.CloseReason;

namespace LanvoZa
{
    public class IntegratedServer : IServer
    {
        #region Delegates

        public delegate void DropClientsCallback(List<FileServer.AClientInfo> clientInfos);

        public delegate void InsertServerLogsCallback(string log);

        public delegate void InsertUploadLogsCallback(string log);

        public delegate void RefreshClientDetailsCallback(List<FileServer.AClientInfo> clientInfos);

        public delegate void RefreshClientList(List<FileServer.AClientInfo> clientInfos);

        public delegate void RefreshMessagesCallback();

        public delegate void ShowMessagesCallback();

        public delegate void ShowServerLogsCallback();

        public delegate void ShowUploadLogsCallback();

        #endregion Delegates

        #region Fields

        private static readonly log4net.ILog Logger =
            log4net.LogManager.GetLogger(typeof(IntegratedServer));

        /// <summary>
        /// Default root folder; the two-argument Start replaces it with the entry assembly's
        /// directory before delegating.
        /// </summary>
        public static string RootFilePath = @"D:\AMSFiles";
        public static BinaryAppServer binaryAppServer = null;
        public static SynchronizedCollection<FileServer.AClientInfo> loginedItems = new SynchronizedCollection<FileServer.AClientInfo>();
        public static object objLock = new object();

        public static object objCacheLock = new object();

        public static event RefreshClientList OnRefreshClientList = null;

        public static event RefreshClientDetailsCallback OnRefreshClientDetails;

        public static event DropClientsCallback OnDropClients;

        public static event ShowMessagesCallback OnShowMessages;

        public static event ShowServerLogsCallback OnShowServerLogs;

        public static event ShowUploadLogsCallback OnShowUploadLogs;

        public static event InsertUploadLogsCallback OnInsertUploadLogs;

        public static event InsertServerLogsCallback OnInsertServerLogs;

        public static event RefreshMessagesCallback OnRefreshMessages;

        public static string WebServerAddress = string.Empty;
        public static string WebServerPoint = string.Empty;

        /// <summary>
        /// Target for every Invoke-based notification; while it is null those notifications do
        /// nothing. Because it is static, each constructor call replaces it for all instances.
        /// </summary>
        private static Form mainForm = null;

        private static FileSystemWatcher fileWatcher = null;

        public static ConcurrentDictionary<string, string> ClientAndSession = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Text of the files-info file under RootFilePath, loaded by Start only when that file
        /// exists; otherwise the previous value stays.
        /// </summary>
        public static string fsFilesInfo = "";
        /// <summary>
        /// Subfolder name, relative to the application's startup path, that the status rows count
        /// and open.
        /// </summary>
        public static string UpdateFileFolder = "updatefiles";
        public const string fsInfoFileName = "AHCFilesInfo_All.txt";

        #endregion Fields

        static IntegratedServer _instance;
        public IntegratedServer()
        {
            mainForm = null;
            Init();
        }

        /// <summary>
        /// Sets the byte-array cache's Expiration to 60 minutes and its MaintenanceStep to one
        /// minute. These are static settings, so each construction sets them again.
        /// </summary>
        private static void Init()
        {
            SimpleHelpers.MemoryCache<byte[]>.Expiration = TimeSpan.FromMinutes(60);
            SimpleHelpers.MemoryCache<byte[]>.MaintenanceStep = TimeSpan.FromMinutes(1);
        }

        public IntegratedServer(Form form)
        {
            mainForm = form;
            Init();
        }


        /// <summary>
        /// The first access creates an instance with the parameterless constructor, which sets
        /// mainForm to null and so detaches notifications from any form registered earlier.
        /// </summary>
        public static IntegratedServer Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new IntegratedServer();

                return _instance;
            }
        }

        public List<FileServer.AMainMessage> list = new List<FileServer.AMainMessage>();
        public string errorMessage = string.Empty;

        /// <summary>
        /// Returns false with errorMessage set when setup or start fails. requestLengthKB is
        /// multiplied by 1024, so the default 1024 allows requests up to 1,048,576 bytes, and the
        /// configuration limits connections to 1000.
        /// </summary>
        public bool Start(string ip, int requestLengthKB = 1024, params int[] ports)
        {
            bool blRet = false;
            string fileInfoPath = RootFilePath + "\\" + fsInfoFileName;
            if (File.Exists(fileInfoPath))
            {
                fsFilesInfo = System.IO.File.ReadAllText(fileInfoPath, Encoding.UTF8);
            }

            binaryAppServer = new BinaryAppServer();
            ServerConfig serverConfig = new ServerConfig
            {
                TextEncoding = Encoding.UTF8.WebName,
                MaxRequestLength = 1024 * requestLengthKB,
                MaxConnectionNumber = 1000
            };
            List<ListenerConfig> lisConfigLst = new List<ListenerConfig>();
            // Each port gets its own listener on the same ip; an empty ports array gives an empty
            // listener list.
            foreach (int port in ports)
            {
                lisConfigLst.Add(new ListenerConfig() { Ip = ip, Port = port });
            }
            serverConfig.Listeners = lisConfigLst;

            //Setup the appServer
            blRet = binaryAppServer.Setup(serverConfig);

            // Handlers and the watcher are attached only after a successful setup, so a failed
            // setup returns without either.
            if (!blRet)
            {
                errorMessage = "IntegratedServer状态：" + binaryAppServer.State + System.Environment.NewLine + "错误内容：Setup(ServerConfig)失败";
                return blRet;
            }

            //Try to start the appServer
            binaryAppServer.NewSessionConnected += BinaryAppServer_NewSessionConnected;
            binaryAppServer.OnRefreshClient += BinaryAppServer_OnRefreshClient;
            binaryAppServer.SessionClosed += BinaryAppServer_SessionClosed;

            // The watcher is started before the server and keeps running even when the server
            // start below fails.
            StartFileWatcher(RootFilePath, "*.*");
            blRet = binaryAppServer.Start();
            if (blRet == false)
            {
                errorMessage = "IntegratedServer状态：" + binaryAppServer.State + System.Environment.NewLine + "错误内容：Start()失败";
            }
            else
            {
                errorMessage = "服务启动成功！";
            }

            return blRet;
        }

        /// <summary>
        /// Watches every file under path, including subdirectories, for name, size, write-time and
        /// creation-time changes. The 1 MB internal buffer gives room for bursts of events before
        /// the watcher reports a buffer overflow.
        /// </summary>
        private static void StartFileWatcher(string path, string filter)
        {
            // A restart replaces the watcher of the previous start.
            fileWatcher?.Dispose();
            FileSystemWatcher watcher = new FileSystemWatcher
            {
                Path = path,
                Filter = filter,
                NotifyFilter = NotifyFilters.FileName
                   | NotifyFilters.Size
                   | NotifyFilters.LastWrite
                   | NotifyFilters.CreationTime,
                InternalBufferSize = 1024 * 1024,
                EnableRaisingEvents = true,
                IncludeSubdirectories = true
            };

            watcher.Changed += OnProcess;
            watcher.Created += OnProcess;
            watcher.Deleted += OnProcess;
            watcher.Renamed += OnRenamed;
            fileWatcher = watcher;
        }

        /// <summary>
        /// A rename evicts the cache entry keyed by the old full path.
        /// </summary>
        private static void OnRenamed(object sender, RenamedEventArgs e)
        {
            string cacheKeyOld = Extensions.GetCacheKey(e.OldFullPath);
            SimpleHelpers.MemoryCache<byte[]>.Remove(cacheKeyOld);
        }

        /// <summary>
        /// Change, creation and deletion all evict the cached bytes keyed by the event's full path.
        /// </summary>
        private static void OnProcess(object sender, FileSystemEventArgs e)
        {
            string cacheKey = Extensions.GetCacheKey(e.FullPath);
            SimpleHelpers.MemoryCache<byte[]>.Remove(cacheKey);
        }

        private void BinaryAppServer_SessionClosed(BinaryAppSession session, CloseReason value)
        {
            InsertServerLogs("断开连接：" + session.SessionID + " " + value);
        }

        /// <summary>
        /// This and the following notifiers check for a subscriber and then call Control.Invoke.
        /// Invoke runs the handler on the form's UI thread and blocks the caller until it returns;
        /// with no form set, nothing happens.
        /// </summary>
        internal static void RefreshMessages()
        {
            if (OnRefreshMessages != null)
            {
                mainForm?.Invoke(new MethodInvoker(() => { OnRefreshMessages(); }));
            }
        }
        /// <summary>
        /// Moves onto the UI thread, where the Invoke inside RefreshClients then runs directly.
        /// </summary>
        private void BinaryAppServer_OnRefreshClient(List<FileServer.AClientInfo> clients)
        {
            mainForm?.Invoke(new MethodInvoker(() => { RefreshClients(); }));
        }

        /// <summary>
        /// Unlike the other notifiers, this one also skips a disposed form. Subscribers get a new
        /// list copied from loginedItems, not the shared collection.
        /// </summary>
        internal static void RefreshClients()
        {
            if (OnRefreshClientList != null)
            {
                if (mainForm != null && !mainForm.IsDisposed)
                {
                    mainForm?.Invoke(new MethodInvoker(() => { OnRefreshClientList(loginedItems?.ToList()); }));
                }
            }
        }

        internal static void RefreshClientDetails()
        {
            if (OnRefreshClientDetails != null)
            {
                mainForm?.Invoke(new MethodInvoker(() => { OnRefreshClientDetails(loginedItems?.ToList()); }));
            }
        }

        /// <summary>
        /// Like RefreshClientDetails, passes a list copied from loginedItems to the handler on the
        /// UI thread.
        /// </summary>
        internal static void DropClients()
        {
            if (OnDropClients != null)
            {
                mainForm?.Invoke(new MethodInvoker(() => { OnDropClients(loginedItems?.ToList()); }));
            }
        }
        internal static void ShowMessages()
        {
            if (OnShowMessages != null)
            {
                mainForm?.Invoke(new MethodInvoker(() => { OnShowMessages(); }));
            }
        }

        internal static void ShowServerLogs()
        {
            if (OnShowServerLogs != null)
            {

                mainForm?.Invoke(new MethodInvoker(() => { OnShowServerLogs(); }));
            }
        }

        internal static void ShowUploadLogs()
        {
            if (OnShowUploadLogs != null)
            {
                mainForm?.Invoke(new MethodInvoker(() => { OnShowUploadLogs(); }));
            }
        }

        internal static void InsertUploadLogs(string log)
        {
            if (OnInsertUploadLogs != null)
            {
                mainForm?.Invoke(new MethodInvoker(() => { OnInsertUploadLogs(log); }));
            }
        }

        /// <summary>
        /// Session connect and close events log through this method, and Invoke moves the log text
        /// onto the UI thread before the handler runs.
        /// </summary>
        internal static void InsertServerLogs(string log)
        {
            if (OnInsertServerLogs != null)
            {
                mainForm?.Invoke(new MethodInvoker(() => { OnInsertServerLogs(log); }));
            }
        }

        private void BinaryAppServer_NewSessionConnected(BinaryAppSession session)
        {
            InsertServerLogs("新连接：" + session.SessionID);
        }

        /// <summary>
        /// Prefers the assembly's informational version attribute and falls back to
        /// Common.fsVersion when the attribute is absent.
        /// </summary>
        public string Name()
        {
            string vsVersion = FileServer.Common.fsVersion;
            AssemblyInformationalVersionAttribute[] versionAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false) as AssemblyInformationalVersionAttribute[];
            if (versionAttributes != null && versionAttributes.Length > 0)
            {
                vsVersion = versionAttributes[0].InformationalVersion;
            }

            return "Garlarel Integrated Server V" + vsVersion;
        }

        public bool Init(IDataNet dataNet, params string[] parameters)
        {
            return true;
        }

        /// <summary>
        /// Rebinds RootFilePath to the folder containing the entry assembly, then starts with the
        /// 1024 KB request limit.
        /// </summary>
        public bool Start(string host, params int[] port)
        {
            RootFilePath = Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName;
            Logger.Info("RootFilePath: " + RootFilePath);
            return Start(host, 1024, port);
        }

        /// <summary>
        /// If Start never ran, binaryAppServer is null; the resulting exception is caught and
        /// logged, and the method returns false.
        /// </summary>
        public bool Stop()
        {
            try
            {
                binaryAppServer.Stop();
                errorMessage = "服务已关闭！";
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Server Stop: " + ex.Message;
                Logger.Error(errorMessage);
                return false;
            }
        }

        public string ErrorMsg()
        {
            return errorMessage;
        }

        public string Host()
        {
            // Returns Config.Ip when it is set; otherwise the first listener's address and port,
            // joined as ip:port.
            return binaryAppServer?.Config?.Ip ?? binaryAppServer?.Config?.Listeners?.ElementAt(0).Ip + ":" + binaryAppServer?.Config?.Listeners?.ElementAt(0).Port.ToString();
        }

        public bool Init(IDataNet dataNet)
        {
            return true;
        }

        /// <summary>
        /// False both when the server is stopped and when none has been created, since a null state
        /// never equals Running.
        /// </summary>
        public bool Status()
        {
            return (binaryAppServer?.State == ServerState.Running);
        }
    }

}
