// Stand-in for SuperSocket (SuperSocket.SocketBase), which no registry here serves: a small TCP
// server with only the members this program calls, written from its calls.
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;
using SuperSocket.SocketEngine;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace SuperSocket.SocketBase
{
    public enum ServerState
    {
        NotInitialized,
        NotStarted,
        Running
    }

    public enum CloseReason
    {
        ServerShutdown,
        ClientClosing,
        ServerClosing,
        ApplicationError
    }

    public interface IAppSession
    {
        string SessionID { get; }
    }

    /// <summary>
    /// One connection. Sending on a closed session does nothing.
    /// </summary>
    public class AppSession<TAppSession, TRequestInfo> : IAppSession
        where TAppSession : AppSession<TAppSession, TRequestInfo>, IAppSession, new()
        where TRequestInfo : class, IRequestInfo
    {
        private readonly object sendLock = new object();
        private TcpClient client;
        internal CloseReason closeReason = CloseReason.ClientClosing;

        public string SessionID { get; private set; }

        public AppServer<TAppSession, TRequestInfo> AppServer { get; private set; }

        public bool Connected { get; private set; }

        internal void Initialize(AppServer<TAppSession, TRequestInfo> server, TcpClient tcpClient)
        {
            SessionID = Guid.NewGuid().ToString();
            AppServer = server;
            client = tcpClient;
            Connected = true;
        }

        public virtual void Send(string message)
        {
            TrySend(message);
        }

        public virtual bool TrySend(string message)
        {
            byte[] data = AppServer.TextEncoding.GetBytes(message);
            Send(data, 0, data.Length);
            return Connected;
        }

        public void Send(byte[] data, int offset, int length)
        {
            lock (sendLock)
            {
                if (!Connected)
                    return;

                try
                {
                    client.GetStream().Write(data, offset, length);
                }
                catch (Exception)
                {
                    Close(CloseReason.ClientClosing);
                }
            }
        }

        public void Close()
        {
            Close(CloseReason.ServerClosing);
        }

        internal void Close(CloseReason reason)
        {
            if (!Connected)
                return;

            Connected = false;
            closeReason = reason;
            client.Close();
        }
    }

    /// <summary>
    /// Listens on each configured listener; each request runs the command whose Name equals the
    /// request's Key. The commands are the non-abstract CommandBase classes in the server type's
    /// assembly, and the server type supplies one receive filter per session.
    /// </summary>
    public abstract class AppServer<TAppSession, TRequestInfo>
        where TAppSession : AppSession<TAppSession, TRequestInfo>, IAppSession, new()
        where TRequestInfo : class, IRequestInfo
    {
        private static readonly log4net.ILog Logger = LogFactory.GetLog(typeof(AppServer<TAppSession, TRequestInfo>));
        private readonly ConcurrentDictionary<string, TAppSession> sessions = new ConcurrentDictionary<string, TAppSession>();
        private Dictionary<string, CommandBase<TAppSession, TRequestInfo>> commands;
        private List<SocketListener> listeners = new List<SocketListener>();

        public ServerConfig Config { get; private set; }

        public ServerState State { get; private set; }

        internal System.Text.Encoding TextEncoding { get; private set; }

        public event Action<TAppSession> NewSessionConnected;

        public event Action<TAppSession, CloseReason> SessionClosed;

        protected abstract IReceiveFilter<TRequestInfo> CreateReceiveFilter(TAppSession session);

        public bool Setup(ServerConfig config)
        {
            Config = config;
            // When TextEncoding is null this stub uses UTF-8, unlike SuperSocket, which falls back
            // to ASCII.
            TextEncoding = System.Text.Encoding.GetEncoding(config.TextEncoding ?? "utf-8");
            commands = GetType().Assembly.GetTypes()
                .Where(T => !T.IsAbstract && typeof(CommandBase<TAppSession, TRequestInfo>).IsAssignableFrom(T))
                .Select(T => (CommandBase<TAppSession, TRequestInfo>)Activator.CreateInstance(T))
                .ToDictionary(C => C.Name);
            State = ServerState.NotStarted;
            return true;
        }

        /// <summary>
        /// False when a listener cannot be opened; the ones already opened are closed again.
        /// </summary>
        public bool Start()
        {
            // Only Listeners is read here: null Listeners throws and the config's Ip goes unused.
            // SuperSocket also opens a listener from the config's own Ip and Port.
            foreach (ListenerConfig listenerConfig in Config.Listeners)
            {
                SocketListener listener = new SocketListener();
                listeners.Add(listener);
                if (!listener.Start(listenerConfig, OnAccepted))
                {
                    Stop();
                    return false;
                }
            }

            State = ServerState.Running;
            return true;
        }

        public void Stop()
        {
            foreach (SocketListener listener in listeners)
            {
                listener.Stop();
            }
            listeners.Clear();

            foreach (TAppSession session in sessions.Values)
            {
                session.Close(CloseReason.ServerShutdown);
            }
            State = ServerState.NotStarted;
        }

        public TAppSession GetSessionByID(string sessionID)
        {
            TAppSession session;
            sessions.TryGetValue(sessionID ?? "", out session);
            return session;
        }

        private void OnAccepted(TcpClient client)
        {
            // MaxConnectionNumber left at 0 refuses every connection in this stub, unlike
            // SuperSocket, whose ServerConfig defaults it to 100.
            if (sessions.Count >= Config.MaxConnectionNumber)
            {
                client.Close();
                return;
            }

            TAppSession session = new TAppSession();
            session.Initialize(this, client);
            sessions[session.SessionID] = session;
            NewSessionConnected?.Invoke(session);

            // An exception in a command or in the filter ends this session only.
            try
            {
                IReceiveFilter<TRequestInfo> filter = CreateReceiveFilter(session);
                byte[] buffer = new byte[8192];
                int read;
                while (session.Connected && (read = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    foreach (TRequestInfo request in filter.Filter(buffer, read))
                    {
                        commands[request.Key].ExecuteCommand(session, request);
                    }
                }
                session.Close(CloseReason.ClientClosing);
            }
            catch (Exception ex)
            {
                if (session.Connected)
                {
                    Logger.Error("Session " + session.SessionID + ": " + ex.Message, ex);
                }
                session.Close(CloseReason.ApplicationError);
            }

            TAppSession removed;
            sessions.TryRemove(session.SessionID, out removed);
            SessionClosed?.Invoke(session, session.closeReason);
        }
    }
}

namespace SuperSocket.SocketBase.Command
{
    public abstract class CommandBase<TAppSession, TRequestInfo>
        where TAppSession : IAppSession
        where TRequestInfo : IRequestInfo
    {
        public virtual string Name
        {
            get { return GetType().Name; }
        }

        public abstract void ExecuteCommand(TAppSession session, TRequestInfo requestInfo);
    }
}

namespace SuperSocket.SocketBase.Protocol
{
    public interface IRequestInfo
    {
        string Key { get; }
    }

    /// <summary>
    /// Fed one session's bytes as they arrive; yields each request they complete.
    /// </summary>
    public interface IReceiveFilter<TRequestInfo>
        where TRequestInfo : IRequestInfo
    {
        IEnumerable<TRequestInfo> Filter(byte[] data, int length);
    }
}

namespace SuperSocket.SocketBase.Config
{
    public class ListenerConfig
    {
        /// <summary>
        /// An address, or "Any" for all of them.
        /// </summary>
        public string Ip { get; set; }

        public int Port { get; set; }
    }

    public class ServerConfig
    {
        public string Ip { get; set; }

        public string TextEncoding { get; set; }

        public int MaxRequestLength { get; set; }

        public int MaxConnectionNumber { get; set; }

        public IEnumerable<ListenerConfig> Listeners { get; set; }
    }
}

namespace SuperSocket.SocketBase.Logging
{
    /// <summary>
    /// The server's log, handed on to log4net.
    /// </summary>
    public static class LogFactory
    {
        public static log4net.ILog GetLog(Type type)
        {
            return log4net.LogManager.GetLogger(type);
        }
    }
}

namespace SuperSocket.ProtoBase
{
    public interface IPackageInfo
    {
    }
}
