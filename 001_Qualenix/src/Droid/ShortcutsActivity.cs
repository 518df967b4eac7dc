/*
 * Handles the start-server and stop-server launcher shortcuts without showing a screen of its own.
 * OnCreate makes sure Xamarin.Forms and the shared App exist, loads strings and refreshes the
 * shortcuts, then looks for a running MainPage and its SMBPage. The last segment of the intent's
 * data picks the command. In service mode the command goes straight to the service and the user is
 * sent back to the home screen; otherwise it goes to the live SMBPage or, for start, through
 * SplashActivity.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Qualenix.Services;
using Qualenix.Strings;
using Qualenix.Utils;
using Xamarin.Forms;
using LibUtils;

namespace Qualenix.Droid
{
    [Activity(Label = "LAN drive", Icon = "@drawable/ic_launcher", ConfigurationChanges = global::Android.Content.PM.ConfigChanges.Orientation | global::Android.Content.PM.ConfigChanges.ScreenSize,
        Theme = "@style/MyTheme.Transparent", MainLauncher = false, NoHistory = true, Exported = true, Name = "fr.lantadex.qualenix.ShortcutsActivity")]
    public class ShortcutsActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            App._AndroidActivity = this;

            base.OnCreate(savedInstanceState);

            // Forms and the App are created only when absent, so in a running process the existing
            // pages stay in place for the lookup below.
            if (!Forms.IsInitialized) Forms.Init(this, savedInstanceState);
            if (Xamarin.Forms.Application.Current == null) Xamarin.Forms.Application.SetCurrentApplication(new App());

            LocalizedStrings.LoadResources();

            Shortcuts.UpdateUIShortcuts();

            // Null unless the navigation root is a NavigationPage whose stack holds a MainPage;
            // vSMBPage is then null too.
            var vMainPage = (Xamarin.Forms.Application.Current?.MainPage as NavigationPage)?.Navigation?.NavigationStack?.FirstOrDefault(a => a is MainPage) as MainPage;
            var vSMBPage = vMainPage?.Children?.FirstOrDefault(a => a is SMBPage) as SMBPage;
            // For example, data ending in /startserver gives "startserver"; any other value only
            // finishes the activity.
            var vDataShortcut = Intent?.Data?.LastPathSegment;

            RunOnUiThread(async () =>
            {
                bool vBackToShortcut = false;

                try
                {
                    if (vDataShortcut == "startserver")
                    {
                        // In service mode a new SMBPage is enough to start the server, so no UI is
                        // shown and the user goes back home.
                        if (Settings.IsStartAsService)
                        {
                            new SMBPage().StartServer();

                            vBackToShortcut = true;
                        }
                        else if (vSMBPage != null) vSMBPage.StartServer();
                        else
                        {
                            // No UI exists yet, so the static flag is left for the SMBPage created
                            // by the launch through SplashActivity.
                            SMBPage.IsStartServerAtLaunch = true;

                            StartActivity(typeof(SplashActivity));
                        }
                    }
                    else if (vDataShortcut == "stopserver")
                        if (Settings.IsStartAsService && SMBAppService.Current != null)
                        {
                            // The stop action reaches the service only in service mode with a live
                            // instance; otherwise a live SMBPage stops it, and with neither
                            // nothing happens.
                            var vIntent = new Intent(App.AndroidContext, typeof(SMBAppService));
                            vIntent.SetAction("fr.lantadex.qualenix.SMBAppService.action.STOP_SERVICE");
                            App.AndroidContext.StopService(vIntent);

                            vBackToShortcut = true;
                        }
                        else if (vSMBPage != null) vSMBPage.StopServer();
                }
                catch (Exception ex) { MyDebug.WriteLine("EX-vfd5vdf5:{0}", ex); }

                // Only the two service-mode paths set this; the other paths leave the app UI or
                // the splash launch in front.
                if (vBackToShortcut)
                {
                    Intent vIntent = null;

                    try
                    {
                        // Of the ten most recent tasks, the last one whose base intent has the
                        // HOME category is reused; any failure leaves vIntent null.
                        var vActivityManager = (ActivityManager)GetSystemService(ActivityService);
                        if (vActivityManager != null)
                            vIntent = vActivityManager.GetRecentTasks(10, RecentTaskFlags.IgnoreUnavailable)
                               .Where(a => a.BaseIntent.Categories != null && a.BaseIntent.Categories.Contains("android.intent.category.HOME")).LastOrDefault()?.BaseIntent;
                    }
                    catch (Exception ex) { MyDebug.WriteLine("EX-vfv4df5:{0}", ex); }

                    // Fallback: a generic MAIN/HOME intent lets the system pick the home screen.
                    if (vIntent == null)
                    {
                        Intent vIntent2 = new Intent();
                        vIntent2.SetAction(Intent.ActionMain);
                        vIntent2.AddCategory(Intent.CategoryHome);
                        StartActivity(vIntent2);
                    }
                    else StartActivity(vIntent);
                }

                // Reached after every command branch, so the transparent activity closes.
                Finish();
            });

            return;
        }
    }
}
