using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using LibUtils;
using Qualenix.Strings;
using SMBLib.Server;

namespace Qualenix
{
    /// <summary>
    /// One result of the service for the pages, sent as a local broadcast (action NOTIFICATION_ACTION, extra
    /// "broadcast_message": this object as XML). Data is XML too: the error text or the session change.
    /// </summary>
    public class ServiceMessage
    {
        public string Key { get; set; }
        public string Data { get; set; }
    }

    /// <summary>
    /// The server run as an Android service ("start as service"), so it keeps running without the UI.
    /// START_SERVICE (the SMBServerArgs as XML in the extra "DataXml") starts the server through the
    /// SMBViewModel it keeps; STOP_SERVICE, or stopping the service, stops it. Results go back as
    /// ServiceMessage broadcasts: ServerStarted, ServerStopped, ServerError, UserSessionChanged.
    /// </summary>
    [Service(Name = "fr.lantadex.qualenix.SMBAppService")]
    public class SMBAppService : Service
    {
        public const string ACTION_START_SERVICE = "fr.lantadex.qualenix.SMBAppService.action.START_SERVICE";
        public const string ACTION_STOP_SERVICE = "fr.lantadex.qualenix.SMBAppService.action.STOP_SERVICE";
        public const string NOTIFICATION_ACTION = "fr.lantadex.qualenix.SMBAppService.Notification.Action";

        public const int SERVICE_RUNNING_NOTIFICATION_ID = 41285;
        private const string CST_NOTIFICATION_CHANNEL_ID = "fr.lantadex.qualenix.channelservicesmb";
        private const string CST_CHANNEL_NAME = "SMB server";

        /// <summary>
        /// The running service, from its creation to its end; null otherwise.
        /// </summary>
        public static SMBAppService Current { get; private set; }

        /// <summary>
        /// True while the service's server runs.
        /// </summary>
        public static bool IsStarted { get; private set; }

        public static SMBViewModel StaticSMBViewModel { get; private set; }

        /// <summary>
        /// The last session change, for a page that opens while the server runs.
        /// </summary>
        public static SMBServer.UserSessionModifiedArgs StaticUserSessionModifiedArgs { get; private set; }

        /// <summary>
        /// The stop of the last service to end (OnDestroy), which a start waits for: the old server frees its
        /// ports and sends ServerStopped before the new one starts.
        /// </summary>
        private static Task sStopTask = Task.CompletedTask;

        public override void OnCreate()
        {
            base.OnCreate();
            Current = this;

            // As AppKilledService: a foreground service needs its notification from API 26.
            try
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    NotificationChannel vChannel = new NotificationChannel(CST_NOTIFICATION_CHANNEL_ID, CST_CHANNEL_NAME, NotificationImportance.Min);
                    ((NotificationManager)GetSystemService(Context.NotificationService)).CreateNotificationChannel(vChannel);
                    StartForeground(SERVICE_RUNNING_NOTIFICATION_ID, new Notification.Builder(this, CST_NOTIFICATION_CHANNEL_ID).Build());
                }
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("EX-SMBAppService:{0}", ex);
            }
        }

        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            if (intent?.Action == ACTION_START_SERVICE)
            {
                StartServer(intent.GetStringExtra("DataXml").XmlDeserializeFromString<SMBViewModel.SMBServerArgs>());
            }
            else if (intent?.Action == ACTION_STOP_SERVICE)
            {
                StopServer();
            }
            return StartCommandResult.NotSticky;
        }

        private async Task StartServer(SMBViewModel.SMBServerArgs pArgs)
        {
            try
            {
                await sStopTask;
                if (StaticSMBViewModel == null)
                {
                    StaticSMBViewModel = new SMBViewModel();
                }
                await StaticSMBViewModel.StartServer(pArgs, OnUserSessionChanged);
                IsStarted = true;
                SendMessage("ServerStarted", null);
                Shortcuts.UpdateUIShortcuts(true);
                Droid.TaskerReceiver.sendRequestQueryCondition(this);
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("EX-SMBAppService.StartServer:{0}", ex);
                // As in-process (SMBPage.StartServer), a socket error leads to the port-redirect question.
                string vError = (ex is System.Net.Sockets.SocketException && ex.HResult == -2147467259) ? LocalizedStrings.Instance["ERR_PORT_ALREADY_OCCUPED"] : ex.Message;
                SendMessage("ServerError", vError.XmlSerializeToString());
                StopServer();
            }
        }

        /// <summary>
        /// Ends the service, which stops the server (OnDestroy).
        /// </summary>
        public void StopServer()
        {
            StopSelf();
        }

        public override async void OnDestroy()
        {
            base.OnDestroy();
            TaskCompletionSource<bool> vStopped = new TaskCompletionSource<bool>();
            sStopTask = vStopped.Task;
            IsStarted = false;
            SMBViewModel vViewModel = StaticSMBViewModel;
            // A view model that stopped the server because the preferred address went away stays: its
            // network watch starts the server again when the address comes back (UpdateNetworkUI).
            bool vIsKept = vViewModel != null && vViewModel.IsServerStoppedBecauseWifiOff;
            if (!vIsKept)
            {
                StaticSMBViewModel = null;
            }
            StaticUserSessionModifiedArgs = null;
            if (vViewModel != null)
            {
                try
                {
                    await vViewModel.StopServer();
                }
                catch (Exception ex)
                {
                    MyDebug.WriteLine("EX-SMBAppService.OnDestroy:{0}", ex);
                }
                if (!vIsKept)
                {
                    // Also unregisters the receivers the view model registered on this service.
                    vViewModel.Dispose();
                }
            }
            if (Current == this)
            {
                Current = null;
            }
            SendMessage("ServerStopped", null);
            Shortcuts.UpdateUIShortcuts(false);
            Droid.TaskerReceiver.sendRequestQueryCondition(this);
            vStopped.TrySetResult(true);
        }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        private void OnUserSessionChanged(SMBServer.UserSessionModifiedArgs e)
        {
            StaticUserSessionModifiedArgs = e;
            SendMessage("UserSessionChanged", e.XmlSerializeToString());
        }

        private void SendMessage(string pKey, string pData)
        {
            Intent vIntent = new Intent(NOTIFICATION_ACTION);
            vIntent.PutExtra("broadcast_message", new ServiceMessage() { Key = pKey, Data = pData }.XmlSerializeToString());
            Android.Support.V4.Content.LocalBroadcastManager.GetInstance(this).SendBroadcast(vIntent);
        }

        /// <summary>
        /// Asks whether the incoming connection pConnection may come in, on the server tab on screen, as the
        /// in-process server does, and gives the answer to pResult. With no server tab on screen to ask on
        /// (the app closed or in the background; a page made by a shortcut or at boot is never shown, and its
        /// question would wait forever), the connection is refused at once.
        /// </summary>
        public void BuildAcceptDropConnectionAction(string pConnection, TaskCompletionSource<bool> pResult)
        {
            var vMainPage = (Xamarin.Forms.Application.Current?.MainPage as Xamarin.Forms.NavigationPage)?.Navigation?.NavigationStack?.FirstOrDefault(a => a is MainPage) as MainPage;
            SMBPage vPage = vMainPage?.Children?.FirstOrDefault(a => a is SMBPage) as SMBPage;
            if (vPage == null || !vPage.IsPlatformEnabled || (Xamarin.Forms.Application.Current as App)?.IsAppInForeground != true)
            {
                pResult.TrySetResult(false);
                return;
            }
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    pResult.TrySetResult(await vPage.DisplayAlert(LocalizedStrings.Instance["INCOMING_CONNECTION"], string.Format(LocalizedStrings.Instance["DO_YOU_ACCEPT_CONNECTION"], pConnection), LocalizedStrings.Instance["ACCEPT"], LocalizedStrings.Instance["FORBID"]));
                }
                catch (Exception ex)
                {
                    MyDebug.WriteLine("EX-SMBAppService.Accept:{0}", ex);
                    pResult.TrySetResult(false);
                }
            });
        }
    }
}
