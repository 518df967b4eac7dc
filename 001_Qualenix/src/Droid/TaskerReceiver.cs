/*
 * Handles Tasker plug-in broadcasts that start, stop or toggle the SMB server service, and answers
 * whether that service is running. OnReceive first makes sure Xamarin.Forms, an Application
 * instance and the localized strings exist. It then reads the blurb extra and parses it into a
 * TaskerAction for FIRE_SETTING, or into a TaskerCondition for QUERY_CONDITION. The running state
 * comes from scanning the running services for a class name ending in SMBAppService. A start
 * builds server arguments from the settings and the preferred IP, and passes them as XML in the
 * service intent. Static helpers build a result intent with a version bundle and ask the host to
 * query the condition again.
 */
using System;
using System.Linq;

using Android.Content;
using Android.App;
using Android.Util;

using Qualenix.Models;

using Application = Xamarin.Forms.Application;

namespace Qualenix.Droid
{
    /// <summary>
    /// Runs in the separate ":background" process and is exported so the host app can deliver
    /// broadcasts. The filter lists only the fire and query actions, so REQUEST_QUERY is only ever
    /// sent from here, never received.
    /// </summary>
    [BroadcastReceiver(Enabled = true, Exported = true, Name = "fr.lantadex.qualenix.TaskerReceiver", Process = ":background")]
    [IntentFilter(new[] { ACTION_FIRE_SETTING, ACTION_QUERY_CONDITION })]
    public class TaskerReceiver : BroadcastReceiver
    {
        // Protocol strings shared with the plug-in host must match the host's values exactly, or
        // these broadcasts are not delivered or their extras are not found.
        private const string ACTION_FIRE_SETTING = "com.twofortyfouram.locale.intent.action.FIRE_SETTING";
        private const string ACTION_QUERY_CONDITION = "com.twofortyfouram.locale.intent.action.QUERY_CONDITION";
        private const string ACTION_REQUEST_QUERY = "com.twofortyfouram.locale.intent.action.REQUEST_QUERY";
        private const string EXTRA_BUNDLE = "com.twofortyfouram.locale.intent.extra.BUNDLE";
        private const string EXTRA_STRING_BLURB = "com.twofortyfouram.locale.intent.extra.BLURB";
        private const string EXTRA_STRING_ACTIVITY_CLASS_NAME = "com.twofortyfouram.locale.intent.extra.ACTIVITY_CLASS_NAME";

        // Result codes placed on the query broadcast: 16 when the service is running, 17 when it
        // is not.
        private const int RESULT_CONDITION_SATISFIED = 16;
        private const int RESULT_CONDITION_UNSATISFIED = 17;

        private const string PACKAGE_NAME = "fr.lantadex.qualenix";
        private const string TAG = PACKAGE_NAME + ".TaskerReceiver";

        // Bundle key under which result intents store the app's version code.
        const string BUNDLE_EXTRA_INT_VERSION_CODE = PACKAGE_NAME + ".extra.INT_VERSION_CODE";

        public override void OnReceive(Android.Content.Context context, Android.Content.Intent intent)
        {
            // A fresh background process may get this broadcast before any UI has started. Forms,
            // the Application and the localized strings are therefore each set up here, once per
            // process.
            if (!Xamarin.Forms.Forms.IsInitialized)
            {
                Xamarin.Forms.Forms.Init(context, intent.Extras);
            }

            if (Application.Current == null)
            {
                // Registers an App only when no current application exists, so later broadcasts in
                // the same process reuse the first one.
                Application.SetCurrentApplication(new App("useless"));
            }

            if (!Strings.LocalizedStrings.IsInitialized)
            {
				Strings.LocalizedStrings.LoadResources();
			}

            // Blurb stays null when the intent has no extras; Enum.TryParse then fails and the
            // broadcast is ignored.
            string blurb = null;

            if (intent.Extras != null)
            {
                blurb = intent.Extras.GetString(EXTRA_STRING_BLURB);
            }

            Log.Debug(TAG, "onReceive() action: '{0}', blurb: '{1}'", intent.Action, blurb);

            if (ACTION_FIRE_SETTING.Equals(intent.Action))
            {
                // A blurb that names no TaskerAction member, such as an empty or unknown string,
                // leaves the service untouched.
                if (Enum.TryParse(blurb, out TaskerAction action))
                {
                    // Running state is read once before the switch, so each case acts only when it
                    // would change that state; for example, START while already running does
                    // nothing.
                    bool running = checkServiceIsStarted(context);

                    Log.Debug(TAG, "onReceive() action: '{0}' running: '{1}'", action, running);

                    switch (action)
                    {
                        case TaskerAction.START_QUALENIX_SERVICE:
                            if (!running)
                            {
                                startServer(context);
                            }
                            break;

                        case TaskerAction.STOP_QUALENIX_SERVICE:
                            if (running)
                            {
                                stopServer(context);
                            }
                            break;

                        // Toggle inverts the observed state: running leads to a stop, stopped
                        // leads to a start.
                        case TaskerAction.TOGGLE_QUALENIX_SERVICE:
                            if (running)
                            {
                                stopServer(context);
                            }
                            else
                            {
                                startServer(context);
                            }
                            break;
                    }
                }
            }
            else if (ACTION_QUERY_CONDITION.Equals(intent.Action) && Enum.TryParse(blurb, out TaskerCondition condition))
            {
                bool running = checkServiceIsStarted(context);

                Log.Debug(TAG, "onReceive() condition: '{0}' running: '{1}'", condition, running);

                if (condition == TaskerCondition.IS_SERVER_RUNNING)
                {
                    var result = running ? RESULT_CONDITION_SATISFIED : RESULT_CONDITION_UNSATISFIED;

                    Log.Debug(TAG, "got query condition with blurb: {0}, setting result: {1}", blurb, running);

                    // The int constant is cast to Android's Result type because ResultCode is
                    // typed that way.
                    ResultCode = (Result)result;
                }
            }
        }

        // Reports whether any running service has a class name ending with the SMBAppService type
        // name. int.MaxValue asks for the whole list, and any exception is logged and yields
        // false.
        bool checkServiceIsStarted(Android.Content.Context context)
        {
            bool serverRunning = false;

            try
            {
                serverRunning = ((ActivityManager)context.GetSystemService(Android.Content.Context.ActivityService))
                        .GetRunningServices(int.MaxValue).Any(a =>
                        {
                            Log.Debug(TAG, "checkServiceIsStarted() class name: '{0}'", a.Service.ClassName);
                            return a.Service.ClassName.EndsWith(nameof(SMBAppService));
                        });
            }
            catch (Exception e)
            {
                Log.Debug(TAG, "checkServiceIsStarted() exception: '{0}'", e);
            }

            return serverRunning;
        }

        // Does nothing when no preferred IP is found. Errors are logged and swallowed so a failed
        // start never escapes the receiver.
        void startServer(Android.Content.Context context)
        {
            try
            {
                // get prefered IP for SMB
                IPAndMac host = NetworkInterfaceHelper.GetPreferredIP();

                if (host != null)
                {
                    // define args
                    SMBViewModel.SMBServerArgs args = new SMBViewModel.SMBServerArgs
                    {
                        ServerAddress = host.IPAddressV4.ToString(),
                        NetBiosName = Services.Settings.DeviceName,
                        WorkgroupName = Services.Settings.WorkgroupName,
                        SMBTransportType = SMBLib.SMBTransportType.NetBIOS_over_TCP,
                        IsIntegratedWindowsAuthentication = false,
                        IsSMB1Support = Services.Settings.IsSMB1Allowed,
                        IsSMB2Support = Services.Settings.IsSMB2Allowed,
                    };

                    // Arguments travel as an XML string under the "DataXml" extra, with a start
                    // action set on the intent.
                    Android.Content.Intent serviceIntent = new Android.Content.Intent(App.AndroidContext, typeof(SMBAppService));
                    serviceIntent.SetAction("fr.lantadex.qualenix.SMBAppService.action.START_SERVICE");
                    serviceIntent.PutExtra("DataXml", args.XmlSerializeToString());

                    // From Android O on, a background process may not start a plain background
                    // service, so StartForegroundService is used there; older versions keep
                    // StartService.
                    if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.O)
                    {
                        // only use StartForegroundService when O+ this prevents sub level crash
                        context.StartForegroundService(serviceIntent);
                    }
                    else
                    {
                        context.StartService(serviceIntent);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Debug(TAG, "startServer() exception: '{0}'", e);
            }
        }

        void stopServer(Android.Content.Context context)
        {
            try
            {
                Log.Debug(TAG, "stopServer() by Service");
                // StopService identifies the service by its component class; the action string
                // rides along on the intent.
                Android.Content.Intent serviceIntent = new Android.Content.Intent(context, typeof(SMBAppService));
                serviceIntent.SetAction("fr.lantadex.qualenix.SMBAppService.action.STOP_SERVICE");
                context.StopService(serviceIntent);
            }
            catch (Exception e)
            {
                Log.Debug(TAG, "stopServer() exception: '{0}'", e);
            }
        }

        /** Builds the result intent for a setting, which can optionally include a blurb for display.
		*
		* @param context Application context.
		* @param blurb If not null, this is included as the {@link #EXTRA_STRING_BLURB}.
		* @return A new setting intent.
		*/
		public static Android.Content.Intent buildResultIntent(Android.Content.Context context, string blurb)
        {
            Android.Content.Intent intent = new Android.Content.Intent();

            // The extras bundle records this app's version code, or 0 when it cannot be read.
            intent.PutExtra(EXTRA_BUNDLE, generateBundle(context));
            intent.PutExtra(EXTRA_STRING_BLURB, blurb);

            return intent;
        }

        private static Android.OS.Bundle generateBundle(Android.Content.Context context)
        {
            Android.OS.Bundle result = new Android.OS.Bundle();
            result.PutInt(BUNDLE_EXTRA_INT_VERSION_CODE, getVersionCode(context));
            return result;
        }

        /** @return versionCode of the app, or 0 if it can't be determined. */
        private static int getVersionCode(Android.Content.Context context)
        {
            try
            {
                return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionCode;
            }
            catch (Android.Content.PM.PackageManager.NameNotFoundException e)
            {
                Log.Error(TAG, e, "");
                return 0;
            }
        }

        // Asks the host to query this plug-in's condition again, which leads to a fresh
        // QUERY_CONDITION that OnReceive answers with the current running state.
        public static void sendRequestQueryCondition(Android.Content.Context context)
        {
            Android.Content.Intent intent = new Android.Content.Intent(ACTION_REQUEST_QUERY);
            // The activity name is built from the package and the type name, giving
            // "fr.lantadex.qualenix.TaskerEditConditionActivity".
            intent.PutExtra(EXTRA_STRING_ACTIVITY_CLASS_NAME, PACKAGE_NAME + "." + typeof(TaskerEditConditionActivity).Name);

            Log.Debug(TAG, "sending tasker RequestQueryCondition");
            context.SendBroadcast(intent);
        }
    }
}
