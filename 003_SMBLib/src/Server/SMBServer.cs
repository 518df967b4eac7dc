using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LibUtils;
using SMBLib.Authentication.GSSAPI;
using SMBLibrary.Server;

namespace SMBLib.Server
{
    /// <summary>
    /// The app's SMB server: SMBLibrary's server on a port of our choosing, with the app deciding
    /// which connections come in, the session list watched for changes, and the slow rate of the
    /// trial (IsLairt).
    /// </summary>
    public class SMBServer
    {
        public delegate void UserSessionDelegate(UserSessionModifiedArgs e);

        /// <summary>
        /// One session as the app lists it; it crosses to the Android service as XML.
        /// </summary>
        public class UserSession
        {
            public UserSession()
            {
            }

            /// <summary>
            /// The client's address and port, which identify its connection.
            /// </summary>
            public string ConnectionIdentifier { get; set; }
            public string UserName { get; set; }
            public string MachineName { get; set; }
            public bool IsSMB1 { get; set; }
            public bool IsSMB2 { get; set; }
            public DateTime CreationDT { get; set; }
        }

        /// <summary>
        /// The sessions one connection holds now (none once it is closed).
        /// </summary>
        public class UserSessionConnection
        {
            public string ConnectionIdentifier { get; set; }
            public List<UserSession> AllSessions { get; set; } = new List<UserSession>();
        }

        /// <summary>
        /// Tells that the sessions of one connection changed, under the SMB version it speaks.
        /// </summary>
        public class UserSessionModifiedArgs
        {
            public UserSessionConnection ConnectionSMB1 { get; set; }
            public UserSessionConnection ConnectionSMB2 { get; set; }
        }

        private class InnerServer : SMBLibrary.Server.SMBServer
        {
            public InnerServer(SMBShareCollection pShares, GSSProvider pSecurityProvider) : base(pShares, pSecurityProvider)
            {
            }

            public void Start(IPAddress pAddress, SMBLibrary.SMBTransportType pTransport, int pPort, bool pEnableSMB1, bool pEnableSMB2)
            {
                Start(pAddress, pTransport, pPort, pEnableSMB1, pEnableSMB2, false, null);
            }

            /// <summary>
            /// SMBLibrary accepts again on its listener after each connection, and doing so on a closed
            /// listener throws where nothing catches it. So the listener is shut down first: its accept
            /// loop then fails, logs "Connection request error" and ends by itself, and only then may Stop close it.
            /// </summary>
            public void EndAcceptLoop()
            {
                ManualResetEventSlim vEnded = new ManualResetEventSlim(false);
                EventHandler<Utilities.LogEntry> vOnLog = (s, e) =>
                {
                    if (e.Message.StartsWith("Connection request error"))
                    {
                        vEnded.Set();
                    }
                };
                LogEntryAdded += vOnLog;
                try
                {
                    ((Socket)ListenerSocketField.GetValue(this)).Shutdown(SocketShutdown.Both);
                    vEnded.Wait(AcceptLoopEndTimeout);
                }
                catch (SocketException)
                {
                }
                finally
                {
                    LogEntryAdded -= vOnLog;
                }
            }
        }

        private static readonly FieldInfo ListenerSocketField = typeof(SMBLibrary.Server.SMBServer).GetField("m_listenerSocket", BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly TimeSpan AcceptLoopEndTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// How long a new connection waits for the app's answer; past it the connection is refused
        /// (the app keeps the answer it gets later for the client's next try).
        /// </summary>
        private static readonly TimeSpan ConnectionAnswerTimeout = TimeSpan.FromSeconds(30);

        private static readonly TimeSpan SessionPollInterval = TimeSpan.FromSeconds(1);

        private readonly string m_machineName;
        private readonly SMBShareCollection m_shares;
        private readonly GSSProvider m_securityProvider;
        private readonly Func<IPEndPoint, Task<bool>> m_onConnection;
        private readonly object m_sessionsLock = new object();

        private InnerServer m_server;
        private IPAddress m_address;
        private SMBTransportType m_transport;
        private bool m_enableSMB1;
        private bool m_enableSMB2;
        private int m_port;
        private Timer m_sessionTimer;
        private Dictionary<string, UserSessionConnection> m_connections = new Dictionary<string, UserSessionConnection>();
        private bool m_isLairt;
        private readonly ManualResetEventSlim m_stopping = new ManualResetEventSlim(false);

        public SMBServer(Assembly assembly, string machineName, SMBShareCollection shares, GSSProvider securityProvider, Func<IPEndPoint, Task<bool>> onConnection)
        {
            m_machineName = machineName;
            m_shares = shares ?? new SMBShareCollection();
            m_securityProvider = securityProvider;
            m_onConnection = onConnection;
        }

        public event EventHandler<LogEntry> LogEntryAdded;

        public UserSessionDelegate OnSessionChanged { get; set; }

        public bool IsStarted
        {
            get { return m_server != null; }
        }

        /// <summary>
        /// While set, file data moves at the slow fixed rate (SlowSpeed).
        /// </summary>
        public bool IsLairt
        {
            get { return m_isLairt; }
            set
            {
                m_isLairt = value;
                ApplyLairt();
            }
        }

        private void ApplyLairt()
        {
            foreach (FileSystemShare vShare in m_shares.OfType<FileSystemShare>())
            {
                vShare.IsLairt = m_isLairt;
            }
        }

        /// <summary>
        /// Listens on pAddress:pPort (null or 0: a free port) and returns the port bound.
        /// </summary>
        public int Start(IPAddress pAddress, SMBTransportType pTransport, bool pEnableSMB1, bool pEnableSMB2, int? pPort)
        {
            if (IsStarted)
            {
                throw new InvalidOperationException("The server is already started.");
            }
            int vPort = pPort ?? 0;
            if (vPort == 0)
            {
                TcpListener vListener = new TcpListener(pAddress, 0);
                vListener.Start();
                vPort = ((IPEndPoint)vListener.LocalEndpoint).Port;
                vListener.Stop();
            }
            m_address = pAddress;
            m_transport = pTransport;
            m_enableSMB1 = pEnableSMB1;
            m_enableSMB2 = pEnableSMB2;
            m_port = vPort;
            ApplyLairt();
            StartInnerServer();
            m_sessionTimer = new Timer(delegate { PollSessions(); }, null, SessionPollInterval, SessionPollInterval);
            Log(Severity.Information, "Server started on port {0} as {1}", m_port, m_machineName);
            return m_port;
        }

        private void StartInnerServer()
        {
            InnerServer vServer = new InnerServer(m_shares, m_securityProvider);
            vServer.ConnectionRequested += OnConnectionRequested;
            vServer.LogEntryAdded += OnInnerLogEntryAdded;
            vServer.Start(m_address, (SMBLibrary.SMBTransportType)m_transport, m_port, m_enableSMB1, m_enableSMB2);
            m_server = vServer;
        }

        private void StopInnerServer()
        {
            InnerServer vServer = m_server;
            m_server = null;
            if (vServer != null)
            {
                // A connection still waiting for the app's answer is refused, so that the accept loop can end.
                m_stopping.Set();
                vServer.EndAcceptLoop();
                m_stopping.Reset();
                vServer.Stop();
                vServer.ConnectionRequested -= OnConnectionRequested;
                vServer.LogEntryAdded -= OnInnerLogEntryAdded;
            }
        }

        public Task Stop()
        {
            return Task.Run(() =>
            {
                m_sessionTimer?.Dispose();
                m_sessionTimer = null;
                StopInnerServer();
                PollSessions();
                Log(Severity.Information, "Server stopped");
            });
        }

        /// <summary>
        /// Offers pShares from now on. SMBLibrary keeps its list of share names from its start and
        /// open trees keep the share objects they found, so a running server starts anew on its port:
        /// clients connect again and find the new shares with their new access handlers.
        /// </summary>
        public void SetShares(SMBShareCollection pShares)
        {
            if (!ReferenceEquals(pShares, m_shares))
            {
                m_shares.Clear();
                if (pShares != null)
                {
                    m_shares.AddRange(pShares);
                }
            }
            ApplyLairt();
            if (IsStarted)
            {
                StopInnerServer();
                try
                {
                    StartInnerServer();
                }
                catch (Exception ex)
                {
                    Log(Severity.Error, "Server could not start again on port {0}: {1}", m_port, ex.Message);
                }
                PollSessions();
            }
        }

        public List<SessionInformation> GetSessionsInformation()
        {
            InnerServer vServer = m_server;
            if (vServer == null)
            {
                return new List<SessionInformation>();
            }
            return vServer.GetSessionsInformation().Select(a => new SessionInformation(a)).ToList();
        }

        /// <summary>
        /// Closes the connection the session belongs to (SMBLibrary ends sessions only that way).
        /// </summary>
        public Task DropSession(SessionInformation pSession)
        {
            return DropConnection(pSession?.ClientEndPoint);
        }

        public Task DropSession(UserSession pSession)
        {
            IPEndPoint vEndPoint;
            return DropConnection(pSession != null && IPEndPoint.TryParse(pSession.ConnectionIdentifier ?? string.Empty, out vEndPoint) ? vEndPoint : null);
        }

        private Task DropConnection(IPEndPoint pEndPoint)
        {
            return Task.Run(() =>
            {
                InnerServer vServer = m_server;
                if (vServer != null && pEndPoint != null)
                {
                    vServer.TerminateConnection(pEndPoint);
                    Log(Severity.Information, "Connection of {0} dropped", pEndPoint);
                    PollSessions();
                }
            });
        }

        private void OnConnectionRequested(object sender, ConnectionRequestEventArgs e)
        {
            if (m_onConnection == null)
            {
                return;
            }
            bool vAccept = false;
            try
            {
                Task<bool> vAnswer = m_onConnection(e.IPEndPoint);
                vAccept = vAnswer != null && WaitHandle.WaitAny(new[] { ((IAsyncResult)vAnswer).AsyncWaitHandle, m_stopping.WaitHandle }, ConnectionAnswerTimeout) == 0 && vAnswer.Result;
            }
            catch (Exception ex)
            {
                Log(Severity.Warning, "Connection answer failed: {0}", ex.Message);
            }
            e.Accept = vAccept;
            if (!vAccept)
            {
                Log(Severity.Information, "Connection of {0} refused", e.IPEndPoint);
            }
        }

        /// <summary>
        /// Compares the sessions with the last look and tells OnSessionChanged about each
        /// connection whose sessions changed, a closed one with an empty list.
        /// </summary>
        private void PollSessions()
        {
            lock (m_sessionsLock)
            {
                Dictionary<string, UserSessionConnection> vConnections = new Dictionary<string, UserSessionConnection>();
                foreach (SessionInformation vInfo in GetSessionsInformation())
                {
                    string vIdentifier = vInfo.ClientEndPoint.ToString();
                    UserSessionConnection vConnection;
                    if (!vConnections.TryGetValue(vIdentifier, out vConnection))
                    {
                        vConnection = new UserSessionConnection { ConnectionIdentifier = vIdentifier };
                        vConnections.Add(vIdentifier, vConnection);
                    }
                    vConnection.AllSessions.Add(new UserSession
                    {
                        ConnectionIdentifier = vIdentifier,
                        UserName = vInfo.UserName,
                        MachineName = vInfo.MachineName,
                        IsSMB1 = vInfo.IsSMB1,
                        IsSMB2 = !vInfo.IsSMB1,
                        CreationDT = vInfo.CreationDT,
                    });
                }

                List<UserSessionModifiedArgs> vChanges = new List<UserSessionModifiedArgs>();
                foreach (UserSessionConnection vConnection in vConnections.Values)
                {
                    UserSessionConnection vKnown;
                    if (!m_connections.TryGetValue(vConnection.ConnectionIdentifier, out vKnown) || GetSignature(vKnown) != GetSignature(vConnection))
                    {
                        vChanges.Add(CreateArgs(vConnection, vConnection.AllSessions[0].IsSMB1));
                    }
                }
                foreach (UserSessionConnection vKnown in m_connections.Values)
                {
                    if (!vConnections.ContainsKey(vKnown.ConnectionIdentifier))
                    {
                        vChanges.Add(CreateArgs(new UserSessionConnection { ConnectionIdentifier = vKnown.ConnectionIdentifier }, vKnown.AllSessions[0].IsSMB1));
                    }
                }
                m_connections = vConnections;

                foreach (UserSessionModifiedArgs vChange in vChanges)
                {
                    try
                    {
                        OnSessionChanged?.Invoke(vChange);
                    }
                    catch (Exception ex)
                    {
                        Log(Severity.Warning, "Session change handler failed: {0}", ex.Message);
                    }
                }
            }
        }

        private static string GetSignature(UserSessionConnection pConnection)
        {
            return string.Join("|", pConnection.AllSessions.Select(a => a.UserName + "/" + a.MachineName + "/" + a.CreationDT.Ticks));
        }

        private static UserSessionModifiedArgs CreateArgs(UserSessionConnection pConnection, bool pIsSMB1)
        {
            return pIsSMB1 ? new UserSessionModifiedArgs { ConnectionSMB1 = pConnection } : new UserSessionModifiedArgs { ConnectionSMB2 = pConnection };
        }

        private void OnInnerLogEntryAdded(object sender, Utilities.LogEntry e)
        {
            LogEntryAdded?.Invoke(this, new LogEntry(e.Time, (Severity)e.Severity, e.Source, e.Message));
        }

        private void Log(Severity pSeverity, string pFormat, params object[] pArgs)
        {
            LogEntryAdded?.Invoke(this, new LogEntry(DateTime.Now, pSeverity, "SMBServer", string.Format(pFormat, pArgs)));
        }
    }
}
