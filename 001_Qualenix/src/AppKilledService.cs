/*
 * Runs a foreground service whose only visible trace is a minimal notification, and reacts when
 * the user removes the app's task. OnCreate sets up the notification channel and enters the
 * foreground. OnTaskRemoved then calls KillSocat, UnRouteNATPorts and a shortcut update, unless
 * the settings say the app starts as a service. Binding hands out a binder that returns this
 * service instance.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Qualenix.Utils;
using LibUtils;

namespace Qualenix
{
    [Service(Name = "fr.lantadex.qualenix.AppKilledService")]
    public class AppKilledService : Service
    {
        private IBinder binder;

        public const int SERVICE_RUNNING_NOTIFICATION_ID = 41284;
        private const string CST_NOTIFICATION_CHANNEL_ID = "fr.lantadex.qualenix.channelserviceappkilled";
        private const string CST_CHANNEL_TWO_NAME = "Channel Two";

        public override void OnCreate()
        {
            base.OnCreate();

            try
            {
                // Notification channels and the channel-id Builder constructor exist only from API
                // 26, so older devices never enter the foreground here.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    Notification.Builder serBuilder = new Notification.Builder(this, CST_NOTIFICATION_CHANNEL_ID);

                    // Min importance, together with no lights, no badge and Secret lockscreen
                    // visibility, keeps the required foreground notification as unobtrusive as the
                    // channel allows.
                    NotificationChannel channelTwo = new NotificationChannel(CST_NOTIFICATION_CHANNEL_ID, CST_CHANNEL_TWO_NAME, NotificationImportance.Min);

                    channelTwo.EnableLights(false);
                    channelTwo.LightColor = 0x00000000;
                    channelTwo.SetShowBadge(false);
                    channelTwo.LockscreenVisibility = Android.App.NotificationVisibility.Secret;

                    NotificationManager notifManager = (NotificationManager)GetSystemService(Context.NotificationService);
                    notifManager.CreateNotificationChannel(channelTwo);

                    serBuilder.SetChannelId(CST_NOTIFICATION_CHANNEL_ID);

                    StartForeground(SERVICE_RUNNING_NOTIFICATION_ID, serBuilder.Build());
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// NotSticky tells the system not to recreate the service if it kills it.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.NotSticky;

        public override IBinder OnBind(Intent intent)
        {
            return binder = new TaskEndServiceBinder(this);
        }

        public override void OnTaskRemoved(Intent rootIntent)
        {
            try
            {
                // In service mode, cleanup is skipped so the routing keeps running after the task
                // is swiped away.
                if (!Qualenix.Services.Settings.IsStartAsService)
                {
                    // Failures here are logged and swallowed, so base.OnTaskRemoved still runs.
                    AndroidRootAccess.Current.KillSocat();
                    AndroidRootAccess.Current.UnRouteNATPorts();
                    Shortcuts.UpdateUIShortcuts(false);
                }
            }
            catch (System.Exception exc)
            {
                MyDebug.WriteLine("EX-cfvdf5:{0}", exc);
            }

            base.OnTaskRemoved(rootIntent);
        }
    }

    public class TaskEndServiceBinder : Binder
    {
        readonly AppKilledService service;

        public TaskEndServiceBinder(AppKilledService service)
        {
            this.service = service;
        }

        public AppKilledService GetTaskEndService()
        {
            return service;
        }
    }
}
