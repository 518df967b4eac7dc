/*
 * Runs an SMB server page that starts and stops the server either in-process through SMBViewModel
 * or as an Android foreground service, and shows its state, addresses, ports and connected
 * sessions. The constructor binds the view model, calls InitService, registers for connectivity
 * broadcasts and subscribes to view model and settings messages. The first OnAppearing may
 * auto-start the server from a launch setting or a whitelisted Wi-Fi network, counts launches for
 * the new-version and rating prompts, and may resync the purchase state. The Start and Stop
 * handlers run under their own AsyncLock, and StartServer builds its arguments from
 * SMBViewModel.GetSMBArguments and applies any port overrides. ShowUI records the started state,
 * toggles visibility and calls UpdateNetworkUI, which works out the ports to display, while
 * OnUserSessionChanged merges session reports per connection into the session list.
 */
using LibUtils.Threading;
using Newtonsoft.Json;
using Plugin.InAppBilling;
using SMBLib.Server;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LibUtils;
using Qualenix.Services;
using Qualenix.Models;
using Qualenix.Utils;
using Qualenix.Strings;

namespace Qualenix
{
    public partial class SMBPage : Controls.MyContentPage
    {
        /// <summary>
        /// Created in the constructor and used as the BindingContext; when running as a service,
        /// UpdateNetworkUI reads SMBAppService.StaticSMBViewModel instead.
        /// </summary>
        private SMBViewModel viewModel;
        /// <summary>
        /// The click handlers check IsAvailable before locking, so a click that arrives while a
        /// start or stop is still running is dropped rather than queued behind it.
        /// </summary>
        AsyncLock mSemaphoreBtnStart = new AsyncLock();
        AsyncLock mSemaphoreBtnStop = new AsyncLock();
        /// <summary>
        /// Latest session list reported for each SMB1 connection, keyed by ConnectionIdentifier;
        /// each report replaces its connection's entry, so the sessions of one connection are never
        /// listed twice.
        /// </summary>
        Dictionary<string, IList<SMBServer.UserSession>> mListConnectionUserSessionSMB1 = new Dictionary<string, IList<SMBServer.UserSession>>();
        Dictionary<string, IList<SMBServer.UserSession>> mListConnectionUserSessionSMB2 = new Dictionary<string, IList<SMBServer.UserSession>>();
        MyBroadcastReceiver mMyBroadcastReceiver = new MyBroadcastReceiver();

        /// <summary>
        /// Rating prompt period in launches: every 3rd launch while Settings.IsLairt is set,
        /// otherwise every 10th (ASK_FOR_RATE).
        /// </summary>
        private const int ASK_FOR_RATE_TRIAL = 3;
        private const int ASK_FOR_RATE = 10;

        //<INSTANCE>
        internal static bool IsStartServerAtLaunch = false;
        /// <summary>
        /// Set by the first OnAppearing, so the auto-start, the launch counting and the prompts run
        /// once per page instance.
        /// </summary>
        bool bIsFirstLaunch = false;

        int mCountResync = 0;

        // Jobs services
        Android.Content.Intent startServiceIntent;
        Android.Content.Intent stopServiceIntent;
        Android.Content.Intent disconnectSessionServiceIntent;
        Receiver mReceiver;
        //</INSTANCE>

        internal SMBPage(string Useless)
        { /*Not used, just for signature*/}

        /// <summary>
        /// Publishes this instance as SMBViewModel.CurrentSMBPage before building the UI; each
        /// session row template gets this page as its root.
        /// </summary>
        public SMBPage()
        {
            SMBViewModel.CurrentSMBPage = this;

            InitializeComponent();
            ctlListSessions.ItemTemplate = new DataTemplate(new SessionTemplate { root = this }.LoadDataTemplate);
            // With no started service, the shortcuts are shown in their stopped state.
            if (SMBAppService.Current == null || !SMBAppService.IsStarted)
            {
                Shortcuts.UpdateUIShortcuts(false);
            }
            InitService();
            DetectNetworkChange();
            viewModel = new SMBViewModel(this);
            BindingContext = viewModel;

            // Update language
            MessagingCenter.Subscribe<SMBViewModel>(this, "UpdateUI", async (obj) =>
            {
                // An "UpdateUI" message from SMBViewModel returns the page to its stopped layout.
                Device.BeginInvokeOnMainThread(() =>
                {
                    ShowUI(false);
                });
            });

            // After a language change, the shortcuts are rebuilt using the current server state.
            MessagingCenter.Subscribe<SettingsViewModel, OneLocalizedStrings>(this, "UpdateLanguage", (obj, pOneLocalizedStrings) =>
            {
                Shortcuts.UpdateUIShortcuts(IsServerStarted);
            });

            // Log analytics
            string sLTIAR = string.Concat("Is", string.Join("", "lairT".Reverse()));
            // The screen view is sent only when the settings dictionary has no entry for the built
            // key and Settings.IsLairt is false.
            if (!Settings.DicoSettings.ContainsKey(sLTIAR))
            {
                if (!Settings.IsLairt)
                {
                    Utils.Analytics.SendScreenView("ULKV");
                }
            }

        }

        /// <summary>
        /// The first appearance does the full start-up work; later appearances only refresh the
        /// network area. The user and sharing counts are refreshed on every appearance.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (!bIsFirstLaunch)
            {
                bIsFirstLaunch = true;
                UpdateNetworkUI();

                // Auto-start needs a preferred IP plus either the persisted setting or the static
                // flag. The static flag is cleared so it fires only once, and the whitelist flag
                // is cleared because this start does not come from the Wi-Fi whitelist.
                if (NetworkInterfaceHelper.GetPreferredIP() != null && (Settings.IsStartServerAtLaunch || IsStartServerAtLaunch))
                {
                    IsStartServerAtLaunch = false;
                    Settings.IsServerLaunchedByWifiWhitelistAutoStart = false;
                    await StartServer();
                }
                else if (!IsServerStarted)
                {
                    // With no launch auto-start and the server stopped, the Wi-Fi whitelist gets
                    // its chance to start it.
                    DoJobWifiWhiteListAutoStart();
                }

                // For example, with Settings.IsLairt false and the version unchanged, launch
                // counts 10, 20 and 30 show the rating prompt. On a launch where the version
                // differs, the new-version command runs instead.
                Settings.LaunchCount++;
                if (App.VersionName() != Settings.LastVersionInstalled)
                {
                    //NEW!
                    viewModel.NewVersionCommand.Execute(null);
                }
                else if (!Settings.IsAlreadyRatedApp)
                {
                    if (Settings.LaunchCount % (Settings.IsLairt ? ASK_FOR_RATE_TRIAL : ASK_FOR_RATE) == 0)
                    {
                        viewModel.RatingCommand.Execute(null);
                    }
                }

                // The purchase resync is delayed by 6000 ms and runs from the main-thread queue.
                if(Settings.IsLairt)
                {
                    Device.BeginInvokeOnMainThread(async () => 
                    {
                        await Task.Delay(6000);
                        ResyncPurchase();
                    });
                }
            }
            else
            {
                UpdateNetworkUI();
            }

            await UpdateCountUsersAndSharingsUI();
        }
        
        #region Resync Purchase
        /// <summary>
        /// Acts only while Settings.IsLairt is true. If restoring INAPP_PRODUCTID finds a purchase,
        /// the flag is cleared and "UpdateLAIRT" is broadcast with false; with no purchase, nothing
        /// changes.
        /// </summary>
        private async Task ResyncPurchase()
        {
            MyDebug.WriteLine("<ResyncPurchase>");
            bool bBillForLAIRT = Settings.IsLairt;
            if (bBillForLAIRT)
            {
                bool bHasPurchase = await InAppPurchases.Restore(PurchaseAdsViewModel.INAPP_PRODUCTID);
                if (bHasPurchase)
                {
                    // bHasPurchase is true on this path, so the stored value becomes false.
                    bBillForLAIRT = !bHasPurchase;
                    Settings.IsLairt = bBillForLAIRT;
                    MessagingCenter.Send<PurchaseAdsViewModel, bool>(new PurchaseAdsViewModel(), "UpdateLAIRT", bBillForLAIRT);
                }
            }
            MyDebug.WriteLine("</ResyncPurchase>");
        }
        #endregion

        #region Wifi white list auto start
        /// <summary>
        /// Starts the server when the connected Wi-Fi matches a whitelist entry on both SSID and
        /// BSSID; an empty or null whitelist does nothing. IsServerStarted is checked again after
        /// the Wi-Fi query, since a start may have happened while it was awaited.
        /// </summary>
        private async Task DoJobWifiWhiteListAutoStart()
        {
            if (!IsServerStarted)
            {
                List<WifiBox> vWhiteListAutoStart = Settings.WifiWhiteListAutoStart;
                if (vWhiteListAutoStart != null && vWhiteListAutoStart.Count > 0)
                {
                    WifiBox vWifiConnected = await WifiUtils.GetWifiSSIDConnected();
                    if (vWifiConnected != null && vWhiteListAutoStart.FirstOrDefault(a => a.SSID == vWifiConnected.SSID && a.BSSID == vWifiConnected.BSSID) != null
                        && !IsServerStarted)
                    {
                        // Marked before StartServer so the start is recorded as coming from the
                        // whitelist; the toast follows the start.
                        Settings.IsServerLaunchedByWifiWhitelistAutoStart = true;
                        await StartServer();
                        ShowToast(LocalizedStrings.Instance["WIFI_WHITE_LIST_STARTED"]);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Posts a long Android toast to the main thread; any exception is logged and no message is
        /// shown.
        /// </summary>
        void ShowToast(string pText)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    Android.Widget.Toast.MakeText(App.AndroidContext, pText, Android.Widget.ToastLength.Long).Show();
                }
                catch (Exception e)
                {
                    MyDebug.WriteLine("EX-vdf54v6df54vf6: {0}", e);
                    // No message display
                }
            });
        }


        /// <summary>
        /// Counts only activated users and sharings, and a null list counts as zero. The user count
        /// stays blank unless authentication is AuthenticationType.UsersWithRights.
        /// </summary>
        private async Task UpdateCountUsersAndSharingsUI()
        {
            var listUsers = await UserDataStore.Current.GetItemsAsync(true);
            var listSharings = await SharingDataStore.Current.GetItemsAsync(true);
            int iNbUsers = listUsers != null ? listUsers.Where(a => a.IsActivated == true).Count() : 0;
            int iNbSharings = listSharings != null ? listSharings.Where(a => a.IsActivated == true).Count() : 0;
            Device.BeginInvokeOnMainThread(() =>
            {
                txtNbUsers.Text = (Settings.AuthenticationType == AuthenticationType.UsersWithRights ? iNbUsers.ToString() : "");
                txtNbSharings.Text = iNbSharings.ToString();
            });
        }

        /// <summary>
        /// Runs entirely on the main thread. Each of the three ports starts from its settings
        /// override or its default (445, 137, 138). When privileged ports can't be used and routing
        /// entries exist, the routed privileged port is shown, falling back to the current port;
        /// otherwise the current port replaces the default whenever it is known.
        /// </summary>
        private void UpdateNetworkUI()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                IPAndMac nic = NetworkInterfaceHelper.GetPreferredIP();
                lblNoNetwork.IsVisible = nic == null;
                gridNotifications.IsVisible = lblAppAsService.IsVisible || lblDontLockScreen.IsVisible || lblNoNetwork.IsVisible;
                int nPortTCP445 = Settings.PortRedirectTCP445 != null ? Settings.PortRedirectTCP445.Value : 445;

                // Use static when started as service //<static>
                SMBViewModel vViewModel = viewModel;
                // In service mode the server's state lives in the service's static view model, so
                // the ports are read from it when it exists.
                if (Settings.IsStartAsService && SMBAppService.StaticSMBViewModel != null)
                {
                    vViewModel = SMBAppService.StaticSMBViewModel;
                }

                // The displayed port is the privileged port routed to the current SMB port. For
                // example, a routing entry with PrivilegedPort 445 and DstPort 4445 and a
                // CurrentSMBPort of 4445 shows "TCP 445". With no matching entry, the port the
                // server listens on is shown.
                if (SMBViewModel.IsCantUsePrivilegedPorts && vViewModel.PrivilegedPortsRouting != null && vViewModel.PrivilegedPortsRouting.Count > 0)
                {
                    if (vViewModel.CurrentSMBPort != null)
                    {
                        PortReRouting vPortRedirectTCP445 = vViewModel.PrivilegedPortsRouting.FirstOrDefault(a => a.IsTcp && a.DstPort == vViewModel.CurrentSMBPort.Value);
                        if (vPortRedirectTCP445 != null)
                        {
                            nPortTCP445 = vPortRedirectTCP445.PrivilegedPort;
                        }
                        else
                        {
                            nPortTCP445 = vViewModel.CurrentSMBPort.Value;
                        }

                    }
                }
                else if (vViewModel.CurrentSMBPort != null)
                {
                    nPortTCP445 = vViewModel.CurrentSMBPort.Value;
                }

                // Same rule for the NetBIOS name service port, matched against non-TCP routing
                // entries only.
                int nPortUDP137 = Settings.PortRedirectUDP137 != null ? Settings.PortRedirectUDP137.Value : 137;
                if (SMBViewModel.IsCantUsePrivilegedPorts && vViewModel.PrivilegedPortsRouting != null && vViewModel.PrivilegedPortsRouting.Count > 0)
                {
                    if (vViewModel.CurrentNetBiosPorts != null)
                    {
                        PortReRouting vPortRedirectUDP137 = vViewModel.PrivilegedPortsRouting.FirstOrDefault(a => !a.IsTcp && 
                            a.DstPort == vViewModel.CurrentNetBiosPorts.NetBiosNameServicePort);
                        if (vPortRedirectUDP137 != null)
                        {
                            nPortUDP137 = vPortRedirectUDP137.PrivilegedPort;
                        }
                        else
                        {
                            nPortUDP137 = vViewModel.CurrentNetBiosPorts.NetBiosNameServicePort;
                        }
                    }
                }
                else if (vViewModel.CurrentNetBiosPorts != null)
                {
                    nPortUDP137 = vViewModel.CurrentNetBiosPorts.NetBiosNameServicePort;
                }

                // Same rule for the browser protocol port, also matched against non-TCP entries.
                int nPortUDP138 = Settings.PortRedirectUDP138 != null ? Settings.PortRedirectUDP138.Value : 138;
                if (SMBViewModel.IsCantUsePrivilegedPorts && vViewModel.PrivilegedPortsRouting != null && vViewModel.PrivilegedPortsRouting.Count > 0)
                {
                    if (vViewModel.CurrentNetBiosPorts != null)
                    {
                        PortReRouting vPortRedirectUDP138 = vViewModel.PrivilegedPortsRouting.FirstOrDefault(a => 
                        !a.IsTcp && 
                        a.DstPort == vViewModel.CurrentNetBiosPorts.NetBiosWindowsBrowserProtocolPort);
                        if (vPortRedirectUDP138 != null)
                        {
                            nPortUDP138 = vPortRedirectUDP138.PrivilegedPort;
                        }
                        else
                        {
                            nPortUDP138 = vViewModel.CurrentNetBiosPorts.NetBiosWindowsBrowserProtocolPort;
                        }
                    }
                }
                else if (vViewModel.CurrentNetBiosPorts != null)
                {
                    nPortUDP138 = vViewModel.CurrentNetBiosPorts.NetBiosWindowsBrowserProtocolPort;
                }

                lblInfoServerSMB.Text = string.Format(@"\\{0}", Settings.DeviceName);
                lblInfoServerIP.Text = (nic != null && nic.IPAddressV4 != null) ? string.Format(@"\\{0}", nic.IPAddressV4.ToString()) : string.Empty;
                lblInfoServerSMBPort.Text = string.Format("TCP {0}", nPortTCP445);
                lblInfoServerNetbiosPort.Text = string.Format("UDP {0} {1}", nPortUDP137, nPortUDP138);
                // The connection hint is shown whenever clients must use a port other than 445,
                // for example when "TCP 4445" is displayed.
                lblInfoServerSMBPortHowToConnect.IsVisible = (nPortTCP445 != 445);
                // While stopped, Start is shown only when a network address exists; Stop evaluates
                // to hidden in both cases.
                if (!IsServerStarted)
                {
                    btnStart.IsVisible = (nic != null);
                    btnStop.IsVisible = !btnStart.IsVisible && (nic != null);
                }
                // The no-network grid appears when neither button is visible, and it then hides
                // the separate no-network label and the tutorial.
                gridNoNetwork.IsVisible = (!btnStart.IsVisible) && (!btnStop.IsVisible);
                if (gridNoNetwork.IsVisible)
                {
                    lblNoNetwork.IsVisible = false;
                    gridTutorial.IsVisible = false;
                }
                else
                {
                    gridServerStarted.IsVisible = IsServerStarted;
                    gridTutorial.IsVisible = !IsServerStarted;
                }
            });
        }

        /// <summary>
        /// Each connectivity broadcast re-runs UpdateNetworkUI, so the addresses and buttons follow
        /// network changes. The receiver is registered on App.AndroidContext.
        /// </summary>
        private void DetectNetworkChange()
        {
            mMyBroadcastReceiver.NetworkStatusChanged += (a, b) =>
            {
                UpdateNetworkUI();
            };
            App.AndroidContext.RegisterReceiver(mMyBroadcastReceiver, new Android.Content.IntentFilter(Android.Net.ConnectivityManager.ConnectivityAction));
        }


        /// <summary>
        /// Any exception from the start, including one rethrown by StartServer, is shown as an
        /// alert with its HResult in hex, its message and any inner message.
        /// </summary>
        private async void btnStart_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (mSemaphoreBtnStart.IsAvailable)
                {
                    using (await mSemaphoreBtnStart.LockAsync())
                    {
                        Settings.IsServerLaunchedByWifiWhitelistAutoStart = false;
                        await StartServer();
                    }
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], 
                    string.Format("0x{0:X} : {1} {2}", ex.HResult, ex.Message, ex.InnerException != null ? ex.InnerException.Message : ""), 
                LocalizedStrings.Instance["OK"]);
            }
        }

        /// <summary>
        /// First UI
        /// </summary>
        /// <param name="pSMBArguments"></param>
        internal void StartService(SMBViewModel.SMBServerArgs pSMBArguments)
        {
            // Any previous "DataXml" extra is removed so the intent carries only the current
            // arguments, serialized as an XML string.
            if (startServiceIntent.Extras != null && startServiceIntent.Extras.ContainsKey("DataXml"))
            {
                startServiceIntent.RemoveExtra("DataXml");
            }

            startServiceIntent.PutExtra("DataXml", pSMBArguments.XmlSerializeToString());

            // From API 26 (Android O) on, the service is started as a foreground service; older
            // versions use StartService.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                App.AndroidContext?.StartForegroundService(startServiceIntent);
            }
            else
            {
                // Before sdk 26
                App.AndroidContext?.StartService(startServiceIntent);
            }
        }


        /// <summary>
        /// Second UI
        /// </summary>
        /// <returns></returns>
        internal async Task StartServer(int? pPortCustomTCP445 = null, int? pPortCustomUDP137 = null, int? pPortCustomUDP138 = null)
        {
            // Does nothing when GetSMBArguments returns null, and each custom port replaces the
            // configured one only when it is non-null. In service mode the arguments go to the
            // service and ShowUI is not called here. In-process, the view model starts the server
            // with OnUserSessionChanged as its session callback, then the started layout is shown.
            SMBViewModel.SMBServerArgs pSMBArguments = SMBViewModel.GetSMBArguments();
            if (pSMBArguments != null)
            {
                if (pPortCustomTCP445 != null)
                {
                    pSMBArguments.PortTCP445 = pPortCustomTCP445;
                }
                if (pPortCustomUDP137 != null)
                {
                    pSMBArguments.PortUDP137 = pPortCustomUDP137;
                }
                if (pPortCustomUDP138 != null)
                {
                    pSMBArguments.PortUDP138 = pPortCustomUDP138;
                }

                // 2 differents case : as service or not
                if (Settings.IsStartAsService)
                {
                    StartService(pSMBArguments);
                }
                else
                {
                    try
                    {
                        await viewModel.StartServer(pSMBArguments, OnUserSessionChanged);
                        ShowUI(true);
                    }
                    catch (System.Net.Sockets.SocketException ex)
                    {
                        // A socket error with this HResult leads to the port redirect question
                        // instead of an error. Other socket errors show an alert with the stack
                        // trace, and non-socket exceptions reach the caller.
                        if (ex.HResult == -2147467259)
                        {
                            // Asking for re-route
                            await AskForPortRedirect();
                        }
                        else
                        {
                            DisplayAlert(LocalizedStrings.Instance["ERROR"], 
                                string.Format("0x{0:X} : {1} {2} {3}", ex.HResult, ex.Message, 
                                    ex.InnerException != null ? ex.InnerException.Message :"", 
                                    ex.StackTrace), 
                                LocalizedStrings.Instance["OK"]);
                        }
                    }
                }
            }
        }

        /*
         * <INSTANCE>
         * 
         * */
        private async void btnStop_Clicked(object sender, EventArgs e)
        {
            // Errors from stopping are ignored, and the stopped layout is shown afterwards even
            // when the click was dropped because a stop was already running.
            try
            {
                if (mSemaphoreBtnStop.IsAvailable)
                {
                    using (await mSemaphoreBtnStop.LockAsync())
                    {
                        await StopServer();
                    }
                }
            }
            catch (Exception)
            {
                /* Do nothing just disable */
            }

            ShowUI(false);
        }

        /// <summary>
        /// The property is set at once so callers see the new state immediately, while the
        /// visibility changes are queued on the main thread. The parameter hides the property
        /// inside the lambda, and the shortcuts update without waiting for the UI.
        /// </summary>
        private void ShowUI(bool IsServerStarted)
        {
            this.IsServerStarted = IsServerStarted;
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    btnStart.IsVisible = !IsServerStarted;
                    btnStop.IsVisible = IsServerStarted;
                    gridServerStarted.IsVisible = IsServerStarted;
                    gridTutorial.IsVisible = !IsServerStarted;
                    lblDontLockScreen.IsVisible = !Settings.IsStartAsService && IsServerStarted;
                    lblAppAsService.IsVisible = Settings.IsStartAsService && IsServerStarted;
                    gridNotifications.IsVisible = lblAppAsService.IsVisible || lblDontLockScreen.IsVisible || lblNoNetwork.IsVisible;
                    // Recomputes the network area after the buttons change, so the no-network grid
                    // and tutorial match the new state.
                    UpdateNetworkUI(); // For pending actions when starting
                }
                catch (Exception ex)
                {
                    MyDebug.WriteLine("EX-cvdf5v4df6:{0}", ex);
                    // May be used on OnDestroy (because of GetNavigation ...)
                }
            });

            Shortcuts.UpdateUIShortcuts(IsServerStarted);
        }

        /// <summary>
        /// Null arguments are ignored. A report may carry an SMB1 connection, an SMB2 connection or
        /// both, and each replaces that connection's stored list.
        /// </summary>
        private void OnUserSessionChanged(SMBServer.UserSessionModifiedArgs e)
        {
            if (e != null)
            {
                // The server reports from its own thread: both dictionaries are only touched on the
                // main thread, so no event changes them while the list is rebuilt.
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (e.ConnectionSMB1 != null)
                    {
                        mListConnectionUserSessionSMB1[e.ConnectionSMB1.ConnectionIdentifier] = e.ConnectionSMB1.AllSessions;
                    }

                    if (e.ConnectionSMB2 != null)
                    {
                        mListConnectionUserSessionSMB2[e.ConnectionSMB2.ConnectionIdentifier] = e.ConnectionSMB2.AllSessions;
                    }

                    // Rebuilt from scratch on each report, with SMB1 sessions first and then SMB2.
                    // For example, SMB1 connections with 1 and 2 sessions plus an SMB2 connection
                    // with 1 session give 4 rows. A new list is assigned so the binding sees a new
                    // source.
                    List<SMBServer.UserSession> vCombined = new List<SMBServer.UserSession>();
                    foreach (KeyValuePair<string, IList<SMBServer.UserSession>> vOneItem in mListConnectionUserSessionSMB1)
                    {
                        vCombined.AddRange(vOneItem.Value);
                    }

                    foreach (KeyValuePair<string, IList<SMBServer.UserSession>> vOneItem in mListConnectionUserSessionSMB2)
                    {
                        vCombined.AddRange(vOneItem.Value);
                    }

                    ctlListSessions.ItemsSource = vCombined;
                });
            }
        }

        /// <summary>
        /// Keeps the base back-button behaviour unchanged.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }

        /*
         * </INSTANCE>
         * 
         * */
    }
}
