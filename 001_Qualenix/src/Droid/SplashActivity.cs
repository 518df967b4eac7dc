/*
 * Launcher entry activity shown with the splash theme. Each time it resumes it starts
 * MainActivity, and NoHistory keeps it off the back stack.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Graphics;
using Xamarin.Forms.Platform.Android;
using Qualenix.Utils;
using Qualenix.Strings;

namespace Qualenix.Droid
{
    [Activity(Label = "LAN drive", Icon = "@drawable/ic_launcher",  ConfigurationChanges = global::Android.Content.PM.ConfigChanges.Orientation | global::Android.Content.PM.ConfigChanges.ScreenSize,
        Theme = "@style/MyTheme.Splash", MainLauncher = true, NoHistory = true, Exported = true, Name = "fr.lantadex.qualenix.SplashActivity")]
    public class SplashActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle b)
        {
            // Registered before base.OnCreate, as in ShortcutsActivity.
            App._AndroidActivity = this;

            base.OnCreate(b);
        }

        protected override void OnResume()
        {
            base.OnResume();

            StartActivity(new Intent(ApplicationContext, typeof(MainActivity)));
        }
    }
}
