/*
 * Handles the boot-completed and locked-boot-completed broadcasts so the app can come back up
 * after a device restart without the user opening it. It first prepares Xamarin.Forms and installs
 * a fresh App as the current application, so settings, localized strings and pages can be used
 * from a receiver. If start-after-boot is enabled, it either starts the server in the background
 * through an off-screen SMBPage or opens SplashActivity with a boot marker. Every exception is
 * caught and logged, so a failure never escapes the receiver.
 */
using System;
using Android.App;
using Android.Content;
using Qualenix.Services;
using Qualenix.Strings;
using Xamarin.Forms;
using Application = Xamarin.Forms.Application;

namespace Qualenix.Droid
{
    /// <summary>
    /// DirectBootAware lets Android deliver the locked-boot-completed broadcast before the user
    /// first unlocks the device, and the filter below asks for both boot actions.
    /// </summary>
    [BroadcastReceiver(Name = "fr.lantadex.qualenix.ServiceBoot", DirectBootAware = true)]
    [IntentFilter(new[] { Intent.ActionBootCompleted, Intent.ActionLockedBootCompleted })]
    public class ServiceBoot : BroadcastReceiver
    {
        internal const string ActionQuickBootPowerOn = "android.intent.action.QUICKBOOT_POWERON";

        private const string TAG = "fr.lantadex.qualenix.serviceboot";

        public override void OnReceive(Context context, Intent intent)
        {
            Android.Util.Log.Info(TAG, "Receive Boot");

            try
            {
                if (intent.Action == Intent.ActionBootCompleted
                        || intent.Action == Intent.ActionLockedBootCompleted)
                {
                    Android.Util.Log.Info(TAG, $"Receive Boot - A : {intent.Action}");
                    // Saves the receiver's context in a static, so later code that runs outside an
                    // activity can still reach an Android context.
                    App.AndroidContext = context;
                    {
                        Android.Util.Log.Info(TAG, "Receive Boot - B");
                        // Init runs only once per process, so a second boot broadcast reuses the
                        // existing initialisation.
                        if (!Forms.IsInitialized)
                            Forms.Init(context, null);
                            
                        Android.Util.Log.Info(TAG, "Receive Boot - C");
                        // A new App becomes Application.Current every time this branch runs, even
                        // if one already exists.
                        Application.SetCurrentApplication(new App("useless"));
                        Android.Util.Log.Info(TAG, "Receive Boot - D");
                        if (Settings.IsStartAfterBoot)
                        {
                            Android.Util.Log.Info(TAG, $"Receive Boot - Action : {intent.Action}");
                            try
                            {
                                // Localized resources are loaded before any page is built on
                                // either path below.
                                LocalizedStrings.LoadResources();
                                Android.Util.Log.Info(TAG, $"IsStartServerAtLaunch: {Settings.IsStartServerAtLaunch} IsStartAsService: {Settings.IsStartAsService} IsAlwaysLaunchUIAfterBoot: {Settings.IsAlwaysLaunchUIAfterBoot}");
                                // The background path needs all three settings. For example,
                                // start-as-service on with always-launch-UI also on falls through
                                // to the activity launch instead.
                                if(Settings.IsStartServerAtLaunch && Settings.IsStartAsService && !Settings.IsAlwaysLaunchUIAfterBoot)
                                {
                                    Android.Util.Log.Info(TAG, $"Receive Boot - E", intent.Action);
                                    try
                                    {
                                        Android.Util.Log.Info(TAG, $"Receive Boot - R1", intent.Action);
                                        // The page is never shown here; it is only used to call
                                        // StartService.
                                        SMBPage vSMBPage = new SMBPage();
                                        var vSMBArguments = SMBViewModel.GetSMBArguments();
                                        // When no server arguments are available, nothing is
                                        // started and the broadcast only writes a log entry.
                                        if(vSMBArguments != null)
                                        {
                                            Android.Util.Log.Info(TAG, $"Receive Boot - R2", intent.Action);
                                            vSMBPage.StartService(vSMBArguments);
                                        }
                                        else
                                        {
                                            Android.Util.Log.Info(TAG, $"Receive Boot - R3", intent.Action);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Android.Util.Log.Info(TAG, $"ExceptionX : {ex}");
                                    }
                                }
                                else
                                {
                                    Android.Util.Log.Info(TAG, $"Receive Boot - F", intent.Action);
                                    // NewTask is required when starting an activity from a
                                    // receiver's context, and ReorderToFront brings an existing
                                    // instance forward rather than stacking a new one.
                                    Intent launchIntent = new Intent(context, typeof(SplashActivity));
                                    launchIntent.SetAction(Intent.ActionView);
                                    launchIntent.AddFlags(ActivityFlags.NewTask);
                                    launchIntent.AddFlags(ActivityFlags.ReorderToFront);
                                    Android.OS.Bundle vBundle = new Android.OS.Bundle();
                                    // The BootStart extra tells SplashActivity that the boot
                                    // receiver opened it.
                                    launchIntent.PutExtra("BootStart", true);
                                    if (Settings.IsStartServerAtLaunch)
                                    {
                                        // This static flag is set before the activity starts, so
                                        // the page it creates can find it already set.
                                        SMBPage.IsStartServerAtLaunch = true;
                                    }
                                    context.StartActivity(launchIntent, vBundle);
                                }

                            }
                            catch (Exception ex)
                            {
                                // This catch covers resource loading, page creation and the
                                // activity start, and lets the outer handler end the call
                                // normally.
                                Android.Util.Log.Info(TAG, $"Exception : {ex}");
                            }
                        }
                        else
                        {
                            Android.Util.Log.Info(TAG, $"no Need to launch the app because settings of boot is off");
                        }
                    }
                }
                else
                {
                    Android.Util.Log.Info(TAG, $"Action unhanlded : {intent.Action}");
                }
            }
            catch (Exception ex)
            {
                // The outer catch also covers a null intent or a failing Forms or App setup.
                Android.Util.Log.Info(TAG, $"Exception2 : {ex}");
            }
        }
    }
}
