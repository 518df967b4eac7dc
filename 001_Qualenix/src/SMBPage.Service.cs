/*
 * Lets the SMB page run the file-sharing server either through a background Android service or
 * directly through its view model, and keeps the page's UI in step with whichever is running.
 * InitService builds the start, stop and disconnect intents, registers a local broadcast receiver
 * and resyncs the UI if the service is already up. Service messages arrive as XML in a broadcast
 * extra and are routed by key to UI updates, error prompts or session changes. When the server
 * reports its ports are taken, AskForPortRedirect tests which ones are busy and lets the user
 * restart on alternate or random ports.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Qualenix.Strings;
using Newtonsoft.Json;
using SMBLib.Server;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Qualenix
{
    public partial class SMBPage
    {
        /// <summary>
        /// Returns true only when the user picks one of the two "yes" choices; "no" or dismissing
        /// the sheet gives false. Example: TCP 445 busy, UDP 137 busy, UDP 138 free gives a first
        /// choice like "YES (TCP 1445 UDP 1137) RECOMMENDED".
        /// </summary>
        private async Task<bool> AskForPortRedirect()
        {
            bool vRet = false;
            // Configured redirect ports are tested when set; otherwise the standard SMB ports are.
            int i445Port = (Services.Settings.PortRedirectTCP445 ?? 445);
            int i137Port = (Services.Settings.PortRedirectUDP137 ?? 137);
            int i138Port = (Services.Settings.PortRedirectUDP138 ?? 138);
            bool bIsTCP445Available = TestNetworkPort(true, i445Port);
            bool bIsUDP137Available = TestNetworkPort(false, i137Port);
            bool bIsUDP138Available = TestNetworkPort(false, i138Port);

            string sRecommended = (!bIsTCP445Available ? "TCP 1445" : string.Empty);
            string sRecommendedUDP = string.Empty;
            // The comma appears only when both UDP ports are busy, giving " UDP 1137,1138"; if
            // only 138 is busy it is " UDP 1138".
            if (!bIsUDP137Available || !bIsUDP138Available)
                sRecommendedUDP = " UDP " + (!bIsUDP137Available ? "1137" : String.Empty) + (!bIsUDP138Available ? (!bIsUDP137Available ? ",1138" : "1138") : String.Empty);

            string sRandom = (!bIsTCP445Available ? "TCP " + LocalizedStrings.Instance["RANDOM"] : string.Empty);
            string sRandomUDP = string.Empty;
            if (!bIsUDP137Available || !bIsUDP138Available)
                sRandomUDP = " UDP " + (!bIsUDP137Available ? LocalizedStrings.Instance["RANDOM"] : String.Empty) + (!bIsUDP138Available ? (!bIsUDP137Available ? "," + LocalizedStrings.Instance["RANDOM"] : LocalizedStrings.Instance["RANDOM"]) : String.Empty);

            string sChoice1 = LocalizedStrings.Instance["YES"] + string.Format(" ({0}{1}) {2}", sRecommended, sRecommendedUDP, LocalizedStrings.Instance["RECOMMENDED"]);
            string sChoice2 = LocalizedStrings.Instance["YES"] + string.Format(" ({0}{1})", sRandom, sRandomUDP);
            string sRep = await DisplayActionSheet(string.Format("{0} {1}", LocalizedStrings.Instance["ERR_PORT_ALREADY_OCCUPED"], LocalizedStrings.Instance["ASK_CHANGE_THE_PORTS"]), null, null, sChoice1, sChoice2, LocalizedStrings.Instance["NO"]);
            if (sRep == sChoice1)
            {
                vRet = true;
                // Only busy ports get a replacement value; free ones pass null.
                StartServer(!bIsTCP445Available ? 1445 : (int?)null, !bIsUDP137Available ? 1137 : (int?)null, !bIsUDP138Available ? 1138 : (int?)null);
            }
            else if (sRep == sChoice2)
            {
                vRet = true;
                // The random choice passes 0 for each busy port and null for free ones.
                StartServer(!bIsTCP445Available ? 0 : (int?)null, !bIsUDP137Available ? 0 : (int?)null, !bIsUDP138Available ? 0 : (int?)null);
            }
            return vRet;
        }

        /// <summary>
        /// A port counts as free if a socket of the right kind can bind to it on all interfaces.
        /// Any exception, whatever its cause, yields false. The socket is disposed straight away,
        /// so the port is released before the server tries to use it.
        /// </summary>
        private bool TestNetworkPort(bool IsTcp, int iPort)
        {
            bool bRet = false;
            try
            {
                using (Socket sock = new Socket(IsTcp ? SocketType.Stream : SocketType.Dgram, IsTcp ? ProtocolType.Tcp : ProtocolType.Udp))
                {
                    sock.Bind(new IPEndPoint(IPAddress.Any, iPort));
                    bRet = true;
                }
            }
            catch (Exception) { }
            return bRet;
        }


        internal async Task StopServer()
        {
            // Goes through the service when the app is set to run as a service or when the service
            // is already running, otherwise through the view model. The UI is switched to stopped
            // in every case.
            if (Qualenix.Services.Settings.IsStartAsService || SMBAppService.IsStarted)
                App.AndroidContext.StopService(stopServiceIntent);
            else if (viewModel != null)
                await viewModel.StopServer();

            ShowUI(false);
        }

        private async Task DisconnectSession(SMBServer.UserSession pSession)
        {
            // Unlike stopping, this needs both the service setting and a running service before it
            // goes through the service's static view model.
            if (Qualenix.Services.Settings.IsStartAsService && SMBAppService.IsStarted)
                await SMBAppService.StaticSMBViewModel.DisconnectSession(pSession);
            else if (viewModel != null)
                await viewModel.DisconnectSession(pSession);
        }

        public bool IsServerStarted { get; private set; }

        /// <summary>
        /// Restarts with null for all three ports.
        /// </summary>
        public async Task RestartServer()
        {
            await StopServer();
            await StartServer(null, null, null);
        }

        //Click events
        private async void OnDisconnect(object sender, EventArgs e)
        {
            // The menu item's CommandParameter is cast with "as", so a value that is not a user
            // session reaches DisconnectSession as null.
            var mi = ((MenuItem)sender);
            await DisconnectSession(mi.CommandParameter as SMBServer.UserSession);
        }


        //Services methods
        private void InitService()
        {
            //Service init
            startServiceIntent = new Intent(App.AndroidContext, typeof(SMBAppService));
            startServiceIntent.SetAction("fr.lantadex.qualenix.SMBAppService.action.START_SERVICE");

            stopServiceIntent = new Intent(App.AndroidContext, typeof(SMBAppService));
            stopServiceIntent.SetAction("fr.lantadex.qualenix.SMBAppService.action.STOP_SERVICE");

            disconnectSessionServiceIntent = new Intent(App.AndroidContext, typeof(SMBAppService));
            disconnectSessionServiceIntent.SetAction("fr.lantadex.qualenix.SMBAppService.action.DISCONNECT_SESSION");

            // The receiver forwards each local broadcast carrying the notification action to
            // ProcessServiceBroadcastMessage.
            mReceiver = new SMBPage.Receiver(this);

            Android.Support.V4.Content.LocalBroadcastManager.GetInstance(App.AndroidContext).RegisterReceiver(mReceiver, new IntentFilter("fr.lantadex.qualenix.SMBAppService.Notification.Action"));

            // If StartService throws, Android O and later get a second attempt as a foreground
            // service.
            try { App.AndroidContext.StartService(new Intent(App.AndroidContext, typeof(AppKilledService))); }
            catch (Exception)
            {
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
                    App.AndroidContext?.StartForegroundService(new Intent(App.AndroidContext, typeof(AppKilledService)));
            }

            // When the service was already running before this page set up, the UI is shown as
            // started and refilled from the service's last session change.
            if (SMBAppService.IsStarted)
            {
                ShowUI(true);
                OnUserSessionChanged(SMBAppService.StaticUserSessionModifiedArgs);
            }
        }

        public void ProcessServiceBroadcastMessage(Intent intent)
        {
            // The "broadcast_message" extra holds an XML ServiceMessage whose Key selects the
            // action; unknown keys are ignored.
            ServiceMessage oMessage = intent.GetStringExtra("broadcast_message").XmlDeserializeFromString<ServiceMessage>();
            switch (oMessage.Key)
            {
                case "ServerStarted":
                    Device.BeginInvokeOnMainThread(() => { ShowUI(true); });
                    break;
                case "ServerStopped":
                    Device.BeginInvokeOnMainThread(() => { ShowUI(false); });
                    break;
                case "ServerError":
                    {
                        if (oMessage.Data != null)
                        {
                            string sError = oMessage.Data.XmlDeserializeFromString<String>();
                            if (sError != null)
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    // The error text is compared with the localized port-occupied
                                    // string, so the port prompt only appears if the service sent
                                    // exactly that text.
                                    if (sError == LocalizedStrings.Instance["ERR_PORT_ALREADY_OCCUPED"])
                                        await AskForPortRedirect();
                                    else
                                        await DisplayAlert(LocalizedStrings.Instance["ERROR"], sError, LocalizedStrings.Instance["OK"]);
                                });
                            }
                        }
                        break;
                    }
                case "UserSessionChanged":
                    if (oMessage.Data != null)
                    {
                        // Unlike the other cases, this calls OnUserSessionChanged directly rather
                        // than through BeginInvokeOnMainThread.
                        SMBLib.Server.SMBServer.UserSessionModifiedArgs oUserSessionModifiedArgs = oMessage.Data.XmlDeserializeFromString<SMBServer.UserSessionModifiedArgs>();
                        if (oUserSessionModifiedArgs != null)
                            OnUserSessionChanged(oUserSessionModifiedArgs);
                    }
                    break;
            }
        }

        private void BtnNoPrivateNetworkAuthorize_Clicked(object sender, EventArgs e)
        {
            // Only reveals the start button.
            btnStart.IsVisible = true;
        }

        // Passes the service's local broadcasts to the page.
        class Receiver : BroadcastReceiver
        {
            /// <summary>
            /// Holds the page for as long as the receiver is registered.
            /// </summary>
            readonly SMBPage mPage;

            public Receiver(SMBPage pPage)
            {
                mPage = pPage;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                mPage.ProcessServiceBroadcastMessage(intent);
            }
        }

        class MyBroadcastReceiver : BroadcastReceiver
        {
            public event EventHandler<object> NetworkStatusChanged;

            public override void OnReceive(Context context, Intent intent)
            {
                // Only the connectivity-change action raises NetworkStatusChanged, and it passes
                // null as the event data.
                if (intent.Action == Android.Net.ConnectivityManager.ConnectivityAction)
                    NetworkStatusChanged?.Invoke(this, null);
            }
        }
    }
}
