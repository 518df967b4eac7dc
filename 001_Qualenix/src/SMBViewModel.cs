/*
 * Runs an SMB file server and a NetBIOS name server on the device's preferred IPv4 address, and
 * keeps them in step with Wi-Fi connectivity, screen state and settings changes. StartServer stops
 * any earlier instance, then registers connectivity and screen monitoring, builds NTLM/GSS
 * authentication and the share list, and starts the SMB listener. For an IPv4 address it also
 * starts the name server, may reroute privileged ports through root, takes CPU, Wi-Fi and
 * multicast locks and arms an auto-stop timer. Session-change callbacks from the server pause or
 * re-arm that timer. MessagingCenter subscriptions let other view models push share, user and flag
 * changes into the running server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.IO;
using Qualenix.Services;
using Qualenix.Strings;
using Android.Graphics;
using System.Net.Sockets;
using System.Net;
using Qualenix.Utils;
using SMBLib.Authentication.NTLM;
using Qualenix.Models;
using SMBLib.Authentication.GSSAPI;
using System.Reflection;
using SMBLib.Server;
using SMBLib;
using Android.Content;
using Android.Net.Wifi;
using System.Runtime.InteropServices;
using LibUtils;
using LibUtils.Threading;
using Android.OS;
using Android.Net;
using System.Runtime.CompilerServices;

namespace Qualenix
{
    /// <summary>
    /// Owns the server objects, the monitoring receivers and the Android locks for one page.
    /// StartServer and StopServer may be called repeatedly, since each start first performs a stop.
    /// </summary>
    public class SMBViewModel : BaseViewModel
    {

        public const string SettingsFileName = "Settings.xml";

        /// <summary>
        /// Created anew by each StartServer and not set back to null by StopServer, so callers test
        /// IsStarted as well as null.
        /// </summary>
        private SMBServer m_server = null;
        /// <summary>
        /// Created only when the start address is IPv4. UpdateNetworkUI ignores connectivity
        /// changes until it exists.
        /// </summary>
        private NameServer m_nameServer = null;
        private LogWriter m_logWriter;

        private SMBPage mPage;

        private MyBroadcastReceiver mMyBroadcastReceiver;
        private MyScreenOnOffReceiver mMyScreenOnOffReceiver;
        private System.Threading.Timer _TimerCheckConnectivity;
        /// <summary>
        /// Written by the polling timer and by UpdateNetworkUI. The timer calls UpdateNetworkUI
        /// only when this value flips.
        /// </summary>
        private Boolean bIsWLANConnected = false;
        /// <summary>
        /// Set when losing the preferred IP stopped the server. Regaining an IP restarts the server
        /// only while this is true, and StartServer clears it.
        /// </summary>
        private Boolean mIsServerStoppedBecauseWifiOff = false;
        internal Boolean IsServerStoppedBecauseWifiOff { get { return mIsServerStoppedBecauseWifiOff; } }

        /// <summary>
        /// These three hold the values of the last start. Their properties hide the two port values
        /// while the server is not running.
        /// </summary>
        private IList<PortReRouting> mPrivilegedPortsRouting = null;
        private int? mCurrentSMBPort = null;
        private NameServer.NetBiosPorts mCurrentNetBiosPorts = null;

        /// <summary>
        /// Caller's session callback. dlgOnSessionChanged forwards to it after updating the timer,
        /// and it is reused when the server restarts after Wi-Fi returns.
        /// </summary>
        private SMBServer.UserSessionDelegate mOnSessionChanged = null;

        /// <summary>
        /// Starts true and is updated by the screen receiver. The auto-stop tick does nothing in
        /// service mode while the screen is on.
        /// </summary>
        private Boolean mbIsScreenOn = true;

        /// <summary>
        /// Arguments of the last StartServer call. They are reused with a new ServerAddress when
        /// the server restarts after Wi-Fi returns.
        /// </summary>
        private SMBServerArgs mOldSMBServerArgs;

        /// <summary>
        /// Latest session list per connection identifier, one map for each protocol version. Both
        /// maps are summed to decide whether the auto-stop timer runs, and both are cleared on each
        /// start.
        /// </summary>
        private Dictionary<string, IList<SMBServer.UserSession>> mListConnectionUserSessionSMB1 = new Dictionary<string, IList<SMBServer.UserSession>>();
        private Dictionary<string, IList<SMBServer.UserSession>> mListConnectionUserSessionSMB2 = new Dictionary<string, IList<SMBServer.UserSession>>();


        /// <summary>
        /// Cached accept or forbid decisions, keyed by remote address (plus port for loopback). A
        /// concurrent bag is used because decisions are added from continuation threads. It is
        /// cleared on start and by DropAllConnections, so clients are asked again after either.
        /// </summary>
        System.Collections.Concurrent.ConcurrentBag<KeyValuePair<string, Boolean>> mListAcceptDropConnections = new System.Collections.Concurrent.ConcurrentBag<KeyValuePair<string, bool>>();
        /// <summary>
        /// Serialises the confirmation prompts, so two connections from the same address arriving
        /// together produce a single question.
        /// </summary>
        private AsyncLock mConnectionsLock = new AsyncLock();
        /// <summary>
        /// Created only by an IPv4 start, and disposed first thing in StopServer.
        /// </summary>
        private System.Threading.Timer _TimerAutoDisconnect = null;

        public Command DisplayConnectionTutorialCommand { get; set; }
        public Command DisplayUsersCommand { get; set; }
        public Command DisplaySharingCommand { get; set; }
        public Command DisplaySettingsCommand { get; set; }
        public Command RatingCommand { get; set; }
        public Command NewVersionCommand { get; set; }
        public Command HowToForwardCommand { get; set; }

        /// <summary>
        /// When set, network-driven and timer-driven stops and starts go through this page rather
        /// than directly through the view model, with this view model as the fallback.
        /// </summary>
        public static SMBPage CurrentSMBPage { get; set; } = null;

        public SMBViewModel() : this(null)
        {
        }

        public int? TCPPort
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the page used for dialogs and navigation, hooks process exit, builds the commands
        /// and subscribes to messages. Each subscription here is removed again in Dispose.
        /// </summary>
        public SMBViewModel(SMBPage pPage)
        {
            mPage = pPage;
            this.HandleExitApp();
            // The alert is shown on the main thread after a background hop. The app is marked as
            // rated only when the user confirms.
            RatingCommand = new Command(async () => {
                await Task.Run(() =>
                {
                    Device.BeginInvokeOnMainThread(async () => {
                        if (await mPage.DisplayAlert(LocalizedStrings.Instance["RATE_APP"], LocalizedStrings.Instance["RATE_APP_DESCRIPTION"], LocalizedStrings.Instance["OK"], LocalizedStrings.Instance["CANCEL"]))
                        {
                            Settings.IsAlreadyRatedApp = true;
                            App.RateApp();
                            Utils.Analytics.SendScreenView("Rating Ok");
                            Utils.Analytics.SendEvent("RATINGS", "Rate Popup Ok", "Application", null);
                        }
                        else
                        {
                            Utils.Analytics.SendScreenView("Rating Cancelled");
                            Utils.Analytics.SendEvent("RATINGS", "Rate Popup Cancelled", "Application", null);
                        }
                    });

                });
            });
            // The new version is stored before the alert appears, so the prompt shows once per
            // version even if the user cancels it.
            NewVersionCommand = new Command(async () => {
                await Task.Run(() =>
                {
                    String sCurrentVersionApp = App.VersionName();
                    if (sCurrentVersionApp != Settings.LastVersionInstalled)
                    {
                        Settings.LastVersionInstalled = sCurrentVersionApp;
                        Device.BeginInvokeOnMainThread(async () => {
                            if (await mPage.DisplayAlert(LocalizedStrings.Instance["NEW_VERSION"], String.Format(LocalizedStrings.Instance["NEW_VERSION_DESCRIPTION"], sCurrentVersionApp), LocalizedStrings.Instance["OK"], LocalizedStrings.Instance["CANCEL"]))
                            {
                                await mPage.Navigation.PushAsync(new WebviewPage("CHANGELOG", "https://help.example/changelog.html"));
                            }
                        });
                    }
                });
            });
            // Opens the help page through a translation wrapper, from English into the current
            // language code.
            HowToForwardCommand = new Command(async () => {
                await mPage.Navigation.PushAsync(new WebviewPage("HOW_TO_FORWARD", WebviewViewModel.TranslatePageFromGoogleTranslate("https://help.example/portmapping2.html", "en", Settings.LanguageCodeISO)));
            });
            DisplayUsersCommand = new Command(async () =>
            {
                await mPage.Navigation.PushAsync(new UsersPage());
            });
            DisplaySharingCommand = new Command(async () =>
            {
                await mPage.Navigation.PushAsync(new SharingPage());
            });
            DisplayConnectionTutorialCommand = new Command(async () =>
            {
                await mPage.Navigation.PushAsync(new PreparePage());
            });
            DisplaySettingsCommand = new Command(async () =>
            {
                var page = new SettingsPage();
                // Binds the page title to the SETTINGS entry of LocalizedStrings rather than
                // assigning it once.
                page.SetBinding(Page.TitleProperty, new Binding("STRINGS[SETTINGS].Value", source: LocalizedStrings.Instance));
                await mPage.Navigation.PushAsync(page);
            });

            // Both senders are handled alike: the flag goes to the running server if one exists
            // and to the static client flag, then it is rebroadcast as UpdateLAIRTGrid.
            MessagingCenter.Subscribe<PurchaseAdsViewModel, Boolean>(this, "UpdateLAIRT", (PurchaseAdsViewModel obj, Boolean bIsLairt) =>
            {
                if (m_server != null) m_server.IsLairt = bIsLairt;
                SMBLib.Client.SMBClient.IsLairt = bIsLairt;
                MessagingCenter.Send<SMBViewModel, Boolean>(this, "UpdateLAIRTGrid", bIsLairt);
            });
            MessagingCenter.Subscribe<SettingsViewModel, Boolean>(this, "UpdateLAIRT", (SettingsViewModel obj, Boolean bIsLairt) =>
            {
                if (m_server != null) m_server.IsLairt = bIsLairt;
                SMBLib.Client.SMBClient.IsLairt = bIsLairt;
                MessagingCenter.Send<SMBViewModel, Boolean>(this, "UpdateLAIRTGrid", bIsLairt);
            });

            // Shares are always reloaded, but they are pushed only into a started server.
            // Otherwise the next StartServer reads them itself.
            MessagingCenter.Subscribe<SharingViewModel, Object>(this, "UpdateSharings", async (SharingViewModel obj, Object item) =>
            {
                SMBShareCollection vSettingsShares = await GetShareSettings();
                if (m_server != null && m_server.IsStarted)
                {
                    m_server.SetShares(vSettingsShares);
                }
            });
            // After a user change, every live session whose user name matches no activated account
            // is dropped. The match ignores case under the current culture, so deactivated
            // accounts are disconnected as well as deleted ones.
            MessagingCenter.Subscribe<UsersViewModel, Object>(this, "UpdateUsers", async (UsersViewModel obj, Object item) =>
            {
                if (m_server != null && m_server.IsStarted)
                {
                    var vAllUsers = await UserDataStore.GetItemsAsync(true);

                    var vSessions = m_server.GetSessionsInformation();
                    if (vSessions != null)
                    {
                        foreach (var vSession in vSessions)
                        {
                            var vUser = vAllUsers.Where(a => a.IsActivated && string.Equals(a.AccountName, vSession.UserName, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                            if (vUser == null)
                            {
                                //Le user à été supprimé, on drop la connection SMB
                                await m_server.DropSession(vSession);
                            }
                        }
                    }
                }
            });
            // Both senders trigger the same full disconnect of every session.
            MessagingCenter.Subscribe<SettingsViewModel, Object>(this, "DropAllConnections", async (SettingsViewModel obj, Object item) =>
            {
                DropAllConnections();
            });
            MessagingCenter.Subscribe<UsersViewModel, Object>(this, "DropAllConnections", async (UsersViewModel obj, Object item) =>
            {
                DropAllConnections();
            });

        }
        /// <summary>
        /// Removes the monitoring receivers, the polling timer and every message subscription made
        /// by the constructor. The server itself is left as it is.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            this.UnDetectNetworkChange();
            MessagingCenter.Unsubscribe<PurchaseAdsViewModel, Boolean>(this, "UpdateLAIRT");
            MessagingCenter.Unsubscribe<SettingsViewModel, Boolean>(this, "UpdateLAIRT");
            MessagingCenter.Unsubscribe<SharingViewModel, Object>(this, "UpdateSharings");
            MessagingCenter.Unsubscribe<UsersViewModel, Object>(this, "UpdateUsers");
            MessagingCenter.Unsubscribe<SettingsViewModel, Object>(this, "DropAllConnections");
            MessagingCenter.Unsubscribe<UsersViewModel, Object>(this, "DropAllConnections");
        }

        /// <summary>
        /// Clears the decision cache first, so that clients reconnecting after the drop are
        /// prompted again. It then drops the sessions one after another.
        /// </summary>
        async Task DropAllConnections()
        {
            mListAcceptDropConnections.Clear();
            if (m_server != null && m_server.IsStarted)
            {
                var vSessions = m_server.GetSessionsInformation();
                if (vSessions != null)
                {
                    foreach (var vSession in vSessions)
                    {
                        await m_server.DropSession(vSession);
                    }
                }
            }
        }

        /// <summary>
        /// Each constructed instance adds its own process-exit handler.
        /// </summary>
        private void HandleExitApp()
        {
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(delegate (object o, EventArgs e)
            {
                // Blocks the exit handler until StopServer finishes, so port routes are undone and
                // locks released before the process ends.
                TaskEx.RunSync(this.StopServer);
            });
        }

        ~SMBViewModel()
        {

        }

        /// <summary>
        /// Fixed at true, so the privileged-port branches in GetSMBArguments, StartServer and
        /// StopServer are always taken.
        /// </summary>
        static public bool IsCantUsePrivilegedPorts
        {
            get
            {
                return true;
            }
        }
        

        #region NetworkMonitoring
        /// <summary>
        /// Calls UnDetectNetworkChange first, so repeated starts never register the receivers
        /// twice. Receivers go to the service context or the app context according to
        /// Settings.IsStartAsService. Unregistration chooses the context by the same setting, so
        /// the two calls must agree.
        /// </summary>
        private void DetectNetworkChange()
        {
            MyDebug.WriteLine("<SMBViewModel:DetectNetworkChange>");
            try
            {
                this.UnDetectNetworkChange();

                if (_TimerCheckConnectivity != null)
                {
                    _TimerCheckConnectivity.Dispose();
                }
                // Runs on a thread-pool thread, first immediately and then every 30 seconds. For
                // example, if the WLAN drops, GetPreferredIP yields null, the cached flag goes
                // from true to false and UpdateNetworkUI stops the server.
                _TimerCheckConnectivity = new System.Threading.Timer((state) =>
                {
                    MyDebug.WriteLine("<SMBViewModel:CheckConnectivity>");

                    Qualenix.Models.IPAndMac vIP = NetworkInterfaceHelper.GetPreferredIP();
                    if (bIsWLANConnected != (vIP != null))
                    {
                        MyDebug.WriteLine("<SMBViewModel:CheckConnectivity>Conectivity changed");
                        bIsWLANConnected = (vIP != null);
                        UpdateNetworkUI(null, null);
                    }
                    MyDebug.WriteLine("</SMBViewModel:CheckConnectivity>");
                }, null, TimeSpan.FromMilliseconds(0), TimeSpan.FromSeconds(30));

                // Change events are delivered through these handlers, which is why
                // UnDetectNetworkChange detaches them before disposing the receivers.
                mMyBroadcastReceiver = new MyBroadcastReceiver();
                mMyBroadcastReceiver.NetworkStatusChanged += this.UpdateNetworkUI;

                mMyScreenOnOffReceiver = new MyScreenOnOffReceiver();
                mMyScreenOnOffReceiver.ScreenStatusChanged += OnScreenStatusChanged;

                // A single screen receiver is registered twice, with one filter for screen-on and
                // one for screen-off.
                if (Settings.IsStartAsService)
                {
                    SMBAppService.Current.RegisterReceiver(mMyBroadcastReceiver, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));
                    SMBAppService.Current.RegisterReceiver(mMyScreenOnOffReceiver, new IntentFilter("android.intent.action.SCREEN_ON"));
                    SMBAppService.Current.RegisterReceiver(mMyScreenOnOffReceiver, new IntentFilter("android.intent.action.SCREEN_OFF"));
                }
                else
                {
                    App.AndroidContext.RegisterReceiver(mMyBroadcastReceiver, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));
                    App.AndroidContext.RegisterReceiver(mMyScreenOnOffReceiver, new IntentFilter("android.intent.action.SCREEN_ON"));
                    App.AndroidContext.RegisterReceiver(mMyScreenOnOffReceiver, new IntentFilter("android.intent.action.SCREEN_OFF"));
                }
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("ECf-vdf5dX:{0}", ex);
            }
            MyDebug.WriteLine("</SMBViewModel:DetectNetworkChange>");
            return;
        }

        /// <summary>
        /// Each unregister call has its own try block, so a failure, for example on a receiver that
        /// was never registered, still lets the handler be detached and the receiver disposed.
        /// </summary>
        private void UnDetectNetworkChange()
        {
            MyDebug.WriteLine("<SMBViewModel:UnDetectNetworkChange>");
            try
            {
                if (_TimerCheckConnectivity != null)
                {
                    _TimerCheckConnectivity.Dispose();
                    _TimerCheckConnectivity = null;
                }
                if (mMyBroadcastReceiver != null)
                {
                    // Errors here are logged and cleanup carries on.
                    try
                    {
                        if (Settings.IsStartAsService)
                        {
                            SMBAppService.Current.UnregisterReceiver(mMyBroadcastReceiver);
                        }
                        else
                        {
                            App.AndroidContext.UnregisterReceiver(mMyBroadcastReceiver);
                        }
                    }
                    catch (Exception e)
                    {
                        MyDebug.WriteLine("EX-vdf4vdfv4df:{0}", e);
                    }
                    mMyBroadcastReceiver.NetworkStatusChanged -= this.UpdateNetworkUI;
                    mMyBroadcastReceiver.Dispose();
                    mMyBroadcastReceiver = null;
                }

                if (mMyScreenOnOffReceiver != null)
                {
                    try
                    {
                        if (Settings.IsStartAsService)
                        {
                            SMBAppService.Current.UnregisterReceiver(mMyScreenOnOffReceiver);
                        }
                        else
                        {
                            App.AndroidContext.UnregisterReceiver(mMyScreenOnOffReceiver);
                        }
                    }
                    catch (Exception e)
                    {
                        MyDebug.WriteLine("EX-vd74vdXv4df:{0}", e);
                    }
                    mMyScreenOnOffReceiver.ScreenStatusChanged -= OnScreenStatusChanged;
                    mMyScreenOnOffReceiver.Dispose();
                    mMyScreenOnOffReceiver = null;
                }
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("ECf-vdf5d:{0}", ex);
            }
            MyDebug.WriteLine("</SMBViewModel:UnDetectNetworkChange>");
            return;
        }

        /// <summary>
        /// Only records the state. The auto-stop tick reads it.
        /// </summary>
        public void OnScreenStatusChanged(object e, bool bIsScreenOn)
        {
            mbIsScreenOn = bIsScreenOn;
        }

        /// <summary>
        /// Two transitions are possible. With no IP while the server is running and not yet
        /// flagged, the method sets the flag and stops the server. With an IP while the server is
        /// stopped and flagged, it clears the flag and restarts the server. Any other combination
        /// is a no-op.
        /// </summary>
        public void UpdateNetworkUI(object sender, object param)
        {
            MyDebug.WriteLine("<MyBroadcastReceiver:UpdateNetworkUI>");

            if (m_nameServer != null)
            {
                Qualenix.Models.IPAndMac vPreferredIP = NetworkInterfaceHelper.GetPreferredIP();
                bIsWLANConnected = (vPreferredIP != null);


                if (m_server != null)
                {
                    // The flag is set before the background task runs, so a broadcast and a poll
                    // arriving close together do not both launch a stop.
                    if (vPreferredIP == null && m_server.IsStarted && !this.mIsServerStoppedBecauseWifiOff)
                    {
                        MyDebug.WriteLine("<MyBroadcastReceiver:UpdateNetworkUI>Stop server");
                        this.mIsServerStoppedBecauseWifiOff = true;
                        // Tries the page first so its UI follows the change. If the page is
                        // missing or throws, the exception is swallowed and the view model stops
                        // the server directly.
                        _ = Task.Run(async () =>
                        {
                            Boolean bIsStoppedViaSMBPage = false;
                            try
                            {
                                if (CurrentSMBPage != null)
                                {
                                    await CurrentSMBPage.StopServer();
                                    bIsStoppedViaSMBPage = true;
                                }
                            }
                            catch (Exception e)
                            { }
                            // Only reached when the page did not complete the stop.
                            if (!bIsStoppedViaSMBPage)
                            {
                                await this.StopServer();
                            }
                            MyDebug.WriteLine("<MyBroadcastReceiver:UpdateNetworkUI>Server is stopped");
                        });
                    }
                    else if (vPreferredIP != null && !m_server.IsStarted && this.mIsServerStoppedBecauseWifiOff)
                    {
                        // Cleared before the task runs, for the same reason the stop path sets it
                        // early.
                        MyDebug.WriteLine("<MyBroadcastReceiver:UpdateNetworkUI>Start server");
                        this.mIsServerStoppedBecauseWifiOff = false;
                        _ = Task.Run(async () =>
                        {
                            Boolean bIsStartedViaSMBPage = false;
                            try
                            {
                                if (CurrentSMBPage != null)
                                {
                                    await CurrentSMBPage.StartServer();
                                    bIsStartedViaSMBPage = true;
                                }
                            }
                            catch (Exception e)
                            { }
                            if (!bIsStartedViaSMBPage)
                            {
                                // Reuses the last arguments and swaps in the new IPv4 address.
                                // Fresh arguments are built only when the server was never started
                                // with arguments.
                                if (mOldSMBServerArgs != null)
                                {
                                    mOldSMBServerArgs.ServerAddress = vPreferredIP.IPAddressV4.ToString();
                                    await this.StartServer(mOldSMBServerArgs, mOnSessionChanged);
                                }
                                else
                                {
                                    await this.StartServer(GetSMBArguments(), mOnSessionChanged);
                                }
                            }

                            MyDebug.WriteLine("<MyBroadcastReceiver:UpdateNetworkUI>Server is started");
                        });
                    }
                    else
                    {
                        MyDebug.WriteLine("<MyBroadcastReceiver:UpdateNetworkUI>No change");
                    }

                }
            }
            MyDebug.WriteLine("</MyBroadcastReceiver:UpdateNetworkUI>");

        }

        /// <summary>
        /// Forwards only the connectivity-change action. The receiver is the sender and the
        /// parameter is null.
        /// </summary>
        private class MyBroadcastReceiver : BroadcastReceiver
        {
            public EventHandler<object> NetworkStatusChanged;

            public override void OnReceive(Context context, Intent intent)
            {
                if (intent.Action == "android.net.conn.CONNECTIVITY_CHANGE")
                {
                    MyDebug.WriteLine("<MyBroadcastReceiver:OnReceive>");
                    if (NetworkStatusChanged != null) NetworkStatusChanged(this, null);
                    MyDebug.WriteLine("</MyBroadcastReceiver:OnReceive>");
                }
            }
        }

        /// <summary>
        /// Maps screen-off to false and screen-on to true, and ignores any other action.
        /// </summary>
        private class MyScreenOnOffReceiver : BroadcastReceiver
        {
            public EventHandler<Boolean> ScreenStatusChanged;

            public override void OnReceive(Context context, Intent intent)
            {
                if (intent.Action == "android.intent.action.SCREEN_OFF")
                {
                    MyDebug.WriteLine("<MyScreenOnOffReceiver:OnReceive>");
                    if (ScreenStatusChanged != null) ScreenStatusChanged(this, false);
                    MyDebug.WriteLine("</MyScreenOnOffReceiver:OnReceive>");
                }
                else if (intent.Action == "android.intent.action.SCREEN_ON")
                {
                    MyDebug.WriteLine("<MyScreenOnOffReceiver:OnReceive>");
                    if (ScreenStatusChanged != null) ScreenStatusChanged(this, true);
                    MyDebug.WriteLine("</MyScreenOnOffReceiver:OnReceive>");
                }
            }
        }
        #endregion NetworkMonitoring
        /// <summary>
        /// Returns null when there is no preferred IP. Each configured port replaces its standard
        /// number, and a port below 1024 becomes null. Without usable root, any null or privileged
        /// port becomes 1445, 1137 or 1138. For example, with no redirect and no root, 445 becomes
        /// null and then 1445. With root, it stays null and StartServer routes 445 to the actual
        /// listening port. A setting of 8445 passes through unchanged.
        /// </summary>
        internal static SMBServerArgs GetSMBArguments()
        {
            SMBServerArgs vResult = null;
            Qualenix.Models.IPAndMac vPreferredIP = Qualenix.Models.NetworkInterfaceHelper.GetPreferredIP();
            if (vPreferredIP != null)
            {
                IPAddress vServerIP = vPreferredIP.IPAddressV4;
                SMBTransportType vSMBTransportType = SMBTransportType.DirectTCPTransport;
                int? vPort445 = Settings.PortRedirectTCP445 ?? 445;
                int? vPort137 = Settings.PortRedirectUDP137 ?? 137;
                int? vPort138 = Settings.PortRedirectUDP138 ?? 138;

                if (IsCantUsePrivilegedPorts)
                {
                    if (vPort445 < 1024) vPort445 = null;
                    if (vPort137 < 1024) vPort137 = null;
                    if (vPort138 < 1024) vPort138 = null;
                }

                String sError = null;
                // Root counts as usable only when it is available and RequestAccess succeeds. The
                // error text is not used here.
                if (!Utils.AndroidRootAccess.IsRootAvailable || !Utils.AndroidRootAccess.Current.RequestAccess(out sError))
                {
                    if (vPort445 <= 1023 || vPort445 == null) vPort445 = 1445;
                    if (vPort137 <= 1023 || vPort137 == null) vPort137 = 1137;
                    if (vPort138 <= 1023 || vPort138 == null) vPort138 = 1138;
                }


                vResult = new SMBServerArgs()
                {
                    ServerAddress = vServerIP.ToString(),
                    NetBiosName = Settings.DeviceName,
                    WorkgroupName = Settings.WorkgroupName,
                    SMBTransportType = vSMBTransportType,
                    IsIntegratedWindowsAuthentication = false,
                    IsSMB1Support = Settings.IsSMB1Allowed,
                    IsSMB2Support = Settings.IsSMB2Allowed,
                    PortTCP445 = vPort445,
                    PortUDP137 = vPort137,
                    PortUDP138 = vPort138
                };
            }
            return vResult;
        }

        /// <summary>
        /// Filled during StartServer, and cleared by StopServer after the routes are undone.
        /// </summary>
        public IList<PortReRouting> PrivilegedPortsRouting
        {
            get
            {
                return mPrivilegedPortsRouting;
            }
            private set
            {
                mPrivilegedPortsRouting = value;
            }
        }

        /// <summary>
        /// Yields null whenever the server is missing or stopped, whatever value was stored.
        /// </summary>
        public int? CurrentSMBPort
        {
            get
            {
                if (m_server != null && m_server.IsStarted)
                {
                    return mCurrentSMBPort;
                }
                else return null;
            }
            private set
            {
                mCurrentSMBPort = value;
            }
        }

        public NameServer.NetBiosPorts CurrentNetBiosPorts
        {
            get
            {
                if (m_server != null && m_server.IsStarted)
                {
                    return mCurrentNetBiosPorts;
                }
                else return null;
            }
            private set
            {
                mCurrentNetBiosPorts = value;
            }
        }

        /// <summary>
        /// Plain argument bag. A null port leaves the choice to the server or name server Start,
        /// and the port it returns becomes the target of a root redirect.
        /// </summary>
        public class SMBServerArgs
        {
            public String ServerAddress { get; set; }
            public String NetBiosName { get; set; }
            public String WorkgroupName { get; set; }
            public SMBTransportType SMBTransportType { get; set; }
            public Boolean IsIntegratedWindowsAuthentication { get; set; }
            public Boolean IsSMB1Support { get; set; }
            public Boolean IsSMB2Support { get; set; }
            public int? PortTCP445 { get; set; }
            public int? PortUDP137 { get; set; }
            public int? PortUDP138 { get; set; }
        }

        /// <summary>
        /// The order matters: stop any previous instance, register monitoring, request storage
        /// permission, record the arguments, build authentication and shares, reset the caches,
        /// create and start the SMB server, then set up the name server, routing, locks and
        /// auto-stop timer. For a non-IPv4 address only the SMB listener runs. Exceptions are
        /// logged, non-socket ones go to analytics, and all are rethrown.
        /// </summary>
        public async Task StartServer(SMBServerArgs e, SMBServer.UserSessionDelegate OnSessionChanged)
        {
            MyDebug.WriteLine("<SMBViewModel:StartServer>");
            try
            {
                // Errors from stopping a previous instance are ignored, so a failed earlier start
                // does not block a new one.
                await this.StopServer(true);
            }
            catch (Exception ex) { }
            this.DetectNetworkChange();
            await App.AllowPermissionsForInternalStorage();
            mOldSMBServerArgs = e;
            this.mIsServerStoppedBecauseWifiOff = false;
            String sMachineName = e.NetBiosName;
            // Authentication looks up user passwords and guest permission through UserCollection.
            NTLMAuthenticationProviderBase authenticationMechanism = new IndependentNTLMAuthenticationProvider(sMachineName, Qualenix.Models.UserCollection.GetUserPassword, Qualenix.Models.UserCollection.AllowGuestUser);
            SMBShareCollection vSettingsShares;
            try
            {
                vSettingsShares = await GetShareSettings();
            }
            catch (Exception)
            {
                throw;
            }

            GSSProvider authenticationProvider = new GSSProvider(authenticationMechanism);
            // Cached decisions and session maps from a previous run are dropped before the new
            // server can raise callbacks.
            mListAcceptDropConnections.Clear();
            mListConnectionUserSessionSMB1.Clear();
            mListConnectionUserSessionSMB2.Clear();
            // Every incoming endpoint passes through OnConnectionReceived, which can refuse it.
            m_server = new SMBServer(GetType().GetTypeInfo().Assembly, sMachineName, vSettingsShares, authenticationProvider, this.OnConnectionReceived);
            m_server.IsLairt = Settings.IsLairt;
            mOnSessionChanged = OnSessionChanged;
            m_server.OnSessionChanged = dlgOnSessionChanged;
            m_logWriter = new LogWriter();
            m_server.LogEntryAdded += new EventHandler<LogEntry>(m_logWriter.OnLogEntryAdded);
            try
            {
                IPAddress vServerIP = IPAddress.Parse(e.ServerAddress);

                // Listens on all interfaces. ServerAddress only decides the name server's address
                // and whether the IPv4 branch runs. The returned port is the real listening port.
                int iSMBListenPort = this.m_server.Start(IPAddress.Any, e.SMBTransportType, e.IsSMB1Support, e.IsSMB2Support, e.PortTCP445);
                this.CurrentSMBPort = iSMBListenPort;
                
                if (vServerIP.AddressFamily == AddressFamily.InterNetwork)
                {

                    // The name server works on the subnet of the chosen address.
                    IPAddress netMask = NetworkInterfaceHelper.GetSubnetMask(vServerIP);
                    m_nameServer = new NameServer(GetType().GetTypeInfo().Assembly, vServerIP, netMask);
                    // A new GUID is passed together with the one saved from the previous start,
                    // then stored for next time. StopServer resets the stored value.
                    Guid vMyDeviceGuid = Guid.NewGuid();
                    NameServer.NetBiosPorts vNetBiosPorts = m_nameServer.Start(sMachineName, e.WorkgroupName, vMyDeviceGuid, Settings.PreviousDeviceGuid, e.PortUDP137, e.PortUDP138);
                    Settings.PreviousDeviceGuid = vMyDeviceGuid;

                    this.CurrentNetBiosPorts = vNetBiosPorts;
                    this.PrivilegedPortsRouting = new List<PortReRouting>();
                    // Each port that GetSMBArguments left null gets a rule from its configured or
                    // standard privileged number to the port actually opened. For example, with no
                    // settings, 445 over TCP goes to the SMB port and 137 and 138 over UDP go to
                    // the two NetBIOS ports.
                    if (IsCantUsePrivilegedPorts && Utils.AndroidRootAccess.IsRootAvailable)
                    {
                        if (e.PortTCP445 == null)
                        {
                            mPrivilegedPortsRouting.Add(new PortReRouting() { PrivilegedPort = (ushort)(Settings.PortRedirectTCP445 ?? 445), DstPort = (ushort)mCurrentSMBPort.Value, IsTcp = true });
                        }
                        if (e.PortUDP137 == null)
                        {
                            mPrivilegedPortsRouting.Add(new PortReRouting() { PrivilegedPort = (ushort)(Settings.PortRedirectUDP137 ?? 137), DstPort = (ushort)mCurrentNetBiosPorts.NetBiosNameServicePort, IsTcp = false });
                        }
                        if (e.PortUDP138 == null)
                        {
                            mPrivilegedPortsRouting.Add(new PortReRouting() { PrivilegedPort = (ushort)(Settings.PortRedirectUDP138 ?? 138), DstPort = (ushort)mCurrentNetBiosPorts.NetBiosWindowsBrowserProtocolPort, IsTcp = false });
                        }

                        if (mPrivilegedPortsRouting.Count > 0)
                        {
                            String sError = null;
                            if (!Utils.AndroidRootAccess.Current.RouteNATPorts(mPrivilegedPortsRouting, out sError))
                            {
                                // If routing fails, everything started so far is stopped, and the
                                // route error text becomes the exception message.
                                await this.StopServer();
                                throw new Exception(sError);
                            }
                        }
                    }
                    // The locks are taken only after routing succeeds. StopServer releases them.
                    this.StartLockCPUAndWifi();

                    await m_nameServer.AnnounceHost(true);
                    if (!Settings.IsStartAsService)
                    {
                        // The screen is kept on only in app mode, and the call is made on the main
                        // thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            KeepScreenOn.SetKeepScreenOn(true);
                        });
                    }

                    // First fires after AutoStopServerTimeout milliseconds and then repeats at the
                    // same interval. dlgOnSessionChanged disables it while any session exists and
                    // restarts the countdown when none remain. For example, with a timeout of
                    // 600000 and no client, the server stops ten minutes after starting.
                    this._TimerAutoDisconnect = new System.Threading.Timer(async (objState) =>
                    {
                        MyDebug.WriteLine("<_TimerAutoDisconnect:Tick>");
                        // In service mode with the screen on, the tick leaves the server running.
                        if (Settings.IsStartAsService && mbIsScreenOn)
                        {
                            return;
                        }
                        Boolean bIsCallOk = false;
                        try
                        {
                            if (CurrentSMBPage != null)
                            {
                                await CurrentSMBPage.StopServer();
                                bIsCallOk = true;
                            }
                        }
                        catch (Exception) { }
                        // Falls back to a direct stop when there is no page or the page call
                        // threw. UpdateUI is sent in either case.
                        if (!bIsCallOk)
                        {
                            await this.StopServer();
                        }
                        MessagingCenter.Send(this, "UpdateUI");
                        MyDebug.WriteLine("</_TimerAutoDisconnect:Tick>");
                    }, null, TimeSpan.FromMilliseconds(Settings.AutoStopServerTimeout), TimeSpan.FromMilliseconds(Settings.AutoStopServerTimeout));

                    Utils.Analytics.SendEvent("SMB", "Server Started", null, null);
                }

            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("EX-vfdvgfd4:{0}", ex);
                // Socket exceptions are only logged. Every other error is also reported to
                // analytics.
                if (!(ex is SocketException))
                {
                    Utils.Analytics.SendEvent("SMB", "Server Error", ex.Message, null);
                    Utils.Analytics.SendException(ex, false);
                }
                throw;
            }
            MyDebug.WriteLine("</SMBViewModel:StartServer>");
        }

        /// <summary>
        /// Acts only while the auto-stop timer exists. The forwarding to the caller's callback
        /// happens in every case, even if the timer bookkeeping throws.
        /// </summary>
        private void dlgOnSessionChanged(SMBServer.UserSessionModifiedArgs e)
        {
            //Reset AutoStoptimer
            try
            {
                if (_TimerAutoDisconnect != null)
                {
                    //Recalcule le nombre de sessions
                    if (e != null)
                    {
                        if (e.ConnectionSMB1 != null)
                        {
                            // Each report replaces the whole session list of that connection.
                            // Entries are never removed, but an empty list adds nothing to the
                            // count.
                            mListConnectionUserSessionSMB1[e.ConnectionSMB1.ConnectionIdentifier] = e.ConnectionSMB1.AllSessions;
                        }
                        if (e.ConnectionSMB2 != null)
                        {
                            mListConnectionUserSessionSMB2[e.ConnectionSMB2.ConnectionIdentifier] = e.ConnectionSMB2.AllSessions;
                        }
                    }
                    List<SMBServer.UserSession> vSessions = new List<SMBServer.UserSession>();
                    foreach (KeyValuePair<String, IList<SMBServer.UserSession>> vItem in mListConnectionUserSessionSMB1)
                    {
                        vSessions.AddRange(vItem.Value);
                    }
                    foreach (KeyValuePair<String, IList<SMBServer.UserSession>> vItem in mListConnectionUserSessionSMB2)
                    {
                        vSessions.AddRange(vItem.Value);
                    }

                    // Counts sessions across every connection of both protocol versions. For
                    // example, one SMB2 connection with two sessions gives a count of 2 and pauses
                    // the timer. When that connection reports an empty list, the count drops to 0
                    // and the countdown restarts.
                    Boolean bIsSessions = vSessions.Count() > 0;
                    if (!bIsSessions)
                    {
                        // Restarts the countdown from the full timeout rather than resuming it.
                        _TimerAutoDisconnect.Change(TimeSpan.FromMilliseconds(Settings.AutoStopServerTimeout), TimeSpan.FromMilliseconds(Settings.AutoStopServerTimeout));
                    }
                    else
                    {
                        // A due time and period of -1 disable the timer without disposing it.
                        _TimerAutoDisconnect.Change(-1, -1);
                    }
                }
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("EX-vdf4vdf5:{0}", ex);
            }
            if (mOnSessionChanged != null)
            {
                mOnSessionChanged(e);
            }
        }

        private String GetPackageName()
        {
            return null;
        }

        /// <summary>
        /// The public overload counts as a user stop, so it is reported to analytics.
        /// </summary>
        public async Task StopServer()
        {
            await this.StopServer(false);
        }
        /// <summary>
        /// The server waits on the returned task to accept or refuse an endpoint. Unless the
        /// authentication type is AnonymousWithConfirm, every connection is accepted at once.
        /// Otherwise a cached decision is returned if one exists; if not, the user is asked on the
        /// main thread and the answer is cached. Refusals are cached too, so a refused address
        /// stays refused until the cache is cleared.
        /// </summary>
        Task<bool> OnConnectionReceived(System.Net.IPEndPoint pEndPoint)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            if (Settings.AuthenticationType == AuthenticationType.AnonymousWithConfirm)
            {
                // Loopback gets the port appended, so each local connection is judged separately
                // instead of sharing one decision.
                var vConnectionString = pEndPoint.Address.ToStringIP();
                if (vConnectionString == "127.0.0.1") vConnectionString = vConnectionString + ":" + pEndPoint.Port;
                //Is it already connected ?
                KeyValuePair<String, Boolean> vKV = mListAcceptDropConnections.Where(a => a.Key == vConnectionString).FirstOrDefault();
                // A default pair, with a null key, means no decision was found for this key.
                if (vKV.Equals(new KeyValuePair<String, Boolean>()))
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // The cache is checked again under the lock, because a prompt for the same
                        // address may have finished while this call was waiting.
                        using (var releaser = await mConnectionsLock.LockAsync())
                        {
                            vKV = mListAcceptDropConnections.Where(a => a.Key == vConnectionString).FirstOrDefault();
                            if (vKV.Equals(new KeyValuePair<String, Boolean>()))
                            {
                                //No, we display the message box
                                if (Settings.IsStartAsService)
                                {
                                    // In service mode the decision comes from a service action
                                    // that completes tcs. Its result is cached by the continuation
                                    // only when the task ran to completion.
                                    if (SMBAppService.IsStarted)
                                    {
                                        SMBAppService.Current.BuildAcceptDropConnectionAction(vConnectionString, tcs);
                                        tcs.Task.ContinueWith((Task<bool> a) =>
                                        {
                                            if (a.IsCompleted && !a.IsCanceled && !a.IsFaulted)
                                            {
                                                Boolean vResult = a.Result;
                                                mListAcceptDropConnections.Add(new KeyValuePair<string, Boolean>(vConnectionString, vResult));
                                            }
                                        });
                                    }
                                    else
                                    {
                                        // Refused without caching, so the address is asked about
                                        // again later.
                                        tcs.TrySetResult(false);
                                    }
                                }
                                else
                                {
                                    // The decision is cached before tcs completes, so a connection
                                    // checked right after sees it.
                                    Boolean vResult = await mPage.DisplayAlert(LocalizedStrings.Instance["INCOMING_CONNECTION"], string.Format(LocalizedStrings.Instance["DO_YOU_ACCEPT_CONNECTION"], vConnectionString), LocalizedStrings.Instance["ACCEPT"], LocalizedStrings.Instance["FORBID"]);
                                    mListAcceptDropConnections.Add(new KeyValuePair<string, Boolean>(vConnectionString, vResult));
                                    tcs.TrySetResult(vResult);
                                }
                            }
                            else
                            {
                                tcs.TrySetResult(vKV.Value);
                            }
                        }
                    });
                }
                else
                {
                    tcs.TrySetResult(vKV.Value);
                }
            }
            else
            {
                // For every other authentication type no confirmation is needed.
                tcs.TrySetResult(true);
            }
            return tcs.Task;
        }
        /// <summary>
        /// Every step is guarded, so this can run before any start, which StartServer relies on.
        /// The timer is disposed first so it cannot fire during shutdown. The server, log file and
        /// name server follow, then routes are undone and locks released.
        /// </summary>
        private async Task StopServer(Boolean bIsProgrammatically)
        {
            if (!bIsProgrammatically)
            {
                Utils.Analytics.SendEvent("SMB", "Server Stopped", null, null);
            }

            // Keep-screen-on is turned off on the main thread, whichever mode started it.
            Device.BeginInvokeOnMainThread(() =>
            {
                KeepScreenOn.SetKeepScreenOn(false);
            });
            // Disposing rather than pausing means only a new IPv4 start re-arms it.
            if (this._TimerAutoDisconnect != null)
            {
                this._TimerAutoDisconnect.Dispose();
                this._TimerAutoDisconnect = null;
            }
            if (m_server != null)
            {
                await m_server.Stop();
            }
            if (m_logWriter != null)
            {
                m_logWriter.CloseLogFile();
            }
            if (m_nameServer != null)
            {
                await m_nameServer.Stop();
                // Resets the GUID stored for the next start.
                Settings.PreviousDeviceGuid = new Guid();
            }

            // Routes exist only if StartServer added any, and the list is cleared so a second stop
            // does not undo them again.
            if (IsCantUsePrivilegedPorts && this.PrivilegedPortsRouting != null && this.PrivilegedPortsRouting.Count > 0)
            {
                Utils.AndroidRootAccess.Current.UnRouteNATPorts();
                this.PrivilegedPortsRouting.Clear();
            }
            this.StopLockCPUAndWifi();
        }

        public async Task DisconnectSession(SMBServer.UserSession pSession)
        {
            if (m_server != null)
            {
                await this.m_server.DropSession(pSession);
            }
        }

        /// <summary>
        /// Builds a new collection from the sharing store on each call, so changes show up at the
        /// next start or UpdateSharings message.
        /// </summary>
        private async Task<SMBShareCollection> GetShareSettings()
        {
            SMBShareCollection shares = new SMBShareCollection();
            shares.AddRange(await Qualenix.SharingDataStore.GetShares(false));
            return shares;
        }

        

        /// <summary>
        /// Under UsersWithRights, reads are allowed and writes refused, and a combined read-write
        /// request needs both, so it is refused. Other authentication types allow everything.
        /// </summary>
        public void OnAccessRequestedReadOnly(object sender, AccessRequestArgs args)
        {
            if (Settings.AuthenticationType == AuthenticationType.UsersWithRights)
            {
                Boolean bIsRead = true;
                Boolean bIsWrite = false;
                if (args.RequestedAccess == FileAccess.Read)
                {
                    args.Allow = bIsRead;
                }
                else if (args.RequestedAccess == FileAccess.Write)
                {
                    args.Allow = bIsWrite;
                }
                else
                {
                    // For example, a ReadWrite request gives true AND false, so it is refused.
                    args.Allow = bIsRead && bIsWrite;
                }
            }
            else
            {
                args.Allow = true;
            }
        }

        /// <summary>
        /// Same structure as the read-only handler, but both flags are true, so every request ends
        /// up allowed.
        /// </summary>
        public void OnAccessRequestedReadWrite(object sender, AccessRequestArgs args)
        {
            if (Settings.AuthenticationType == AuthenticationType.UsersWithRights)
            {
                Boolean bIsRead = true;
                Boolean bIsWrite = true;
                if (args.RequestedAccess == FileAccess.Read)
                {
                    args.Allow = bIsRead;
                }
                else if (args.RequestedAccess == FileAccess.Write)
                {
                    args.Allow = bIsWrite;
                }
                else
                {
                    args.Allow = bIsRead && bIsWrite;
                }
            }
            else
            {
                args.Allow = true;
            }
        }


        /// <summary>
        /// Created lazily on the first start and reused afterwards. Acquire and release are guarded
        /// by IsHeld, so repeated starts and stops do not stack or underflow.
        /// </summary>
        private Android.OS.PowerManager.WakeLock m_wakeLock = null;
        private Android.Net.Wifi.WifiManager.WifiLock mWifiLock = null;
        private Android.Net.Wifi.WifiManager.MulticastLock mMulticastLock = null;
        /// <summary>
        /// A partial wake lock keeps the CPU running with the screen off, the Wi-Fi lock keeps the
        /// radio at full performance, and the multicast lock lets the device receive multicast
        /// packets that Android otherwise filters.
        /// </summary>
        private void StartLockCPUAndWifi()
        {
            Context vContext = App.AndroidContext;
            if (m_wakeLock == null)
            {
                PowerManager vPowerManager = (PowerManager)vContext.GetSystemService(Context.PowerService);
                m_wakeLock = vPowerManager.NewWakeLock(WakeLockFlags.Partial, "MyWakeLock");
            }
            // Acquired only if not already held.
            if (!m_wakeLock.IsHeld) m_wakeLock.Acquire();
            
            if (mWifiLock == null)
            {
                WifiManager vWifiManager = (WifiManager)vContext.GetSystemService(Context.WifiService);
                mWifiLock = vWifiManager.CreateWifiLock(WifiMode.FullHighPerf, "MyWifiLock");
            }
            if (!mWifiLock.IsHeld) mWifiLock.Acquire();

            if (mMulticastLock == null)
            {
                WifiManager vWifiManager = (WifiManager)vContext.GetSystemService(Context.WifiService);
                // A second WifiManager lookup, because the first one exists only inside the Wi-Fi
                // lock block.
                mMulticastLock = vWifiManager.CreateMulticastLock("MyMulticastLock");
            }
            if (!mMulticastLock.IsHeld) mMulticastLock.Acquire();
        }

        /// <summary>
        /// Releases the locks in reverse order of acquisition, and only those actually held.
        /// </summary>
        private void StopLockCPUAndWifi()
        {
            if (mMulticastLock != null && mMulticastLock.IsHeld) mMulticastLock.Release();
            if (mWifiLock != null && mWifiLock.IsHeld) mWifiLock.Release();
            if (m_wakeLock != null && m_wakeLock.IsHeld) m_wakeLock.Release();
        }
    }
}
