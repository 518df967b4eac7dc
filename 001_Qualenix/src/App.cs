using SMBLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Qualenix.Controls;
using Android.App;
using LibUtils;
using System.Net;
using Qualenix.Droid;
using Android.Gms.Ads.Identifier;
using Android.Gms.Ads;
using Android.Gms.Common;
using Android.Content;
using Android.OS;
using Android.Content.PM;
using Xamarin.Forms.Platform.Android;
using Application = Xamarin.Forms.Application;

namespace Qualenix
{
    public partial class App : Application
    {
#if DEBUG
        DebugServer mDebugServer;
#endif
        bool mIsAlreadyBuilt = false;
        bool mIsAlreadyInitializeComponent = false;
        public bool IsAppInForeground { get; set; }
        public const string DIR_TEMP_CACHE = "QualeNix";

        public App(string sUseless)
        {
            if (mIsAlreadyInitializeComponent == false)
            {
                mIsAlreadyInitializeComponent = true;
                InitializeComponent();
            }
        }
        
        public App()
        {
            CTOR();
        }

        public void CTOR()
        {
            if (mIsAlreadyBuilt == false)
            {
                mIsAlreadyBuilt = true;
            }
            else
                return;
#if DEBUG
            mDebugServer = new DebugServer(IPAddress.Any, 13000);
            mDebugServer.Start();
#endif
            IsAppInForeground = true;

            // The root page of your application
            Strings.LocalizedStrings.LoadResources();
            if (mIsAlreadyInitializeComponent == false)
            {
                mIsAlreadyInitializeComponent = true;
                InitializeComponent();
            }
            if (Device.RuntimePlatform == "iOS")
            {
                MainPage = new MainPage();
            }
            else
            {
                MainPage = new MyNavigationPage(new MainPage());
                Qualenix.MainPage.NavigationHelperClose((NavigationPage)MainPage);
            }
            LoadColorTheme(Qualenix.Services.Settings.IsDarkMode);
            Utils.Analytics.StartAnalytics();
        }

        public static Task<Guid> GetOSAdvertisingID()
        {
            TaskCompletionSource<Guid> tcs = new TaskCompletionSource<Guid>();

            try
            {
                if (GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(App.AndroidContext) == ConnectionResult.Success)
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            AdvertisingIdClient.Info adInfo = AdvertisingIdClient.GetAdvertisingIdInfo(App.AndroidContext);
                            if (adInfo != null)
                            {
                                Guid.TryParse(adInfo.Id, out Guid guidRes);
                                tcs.TrySetResult(guidRes);
                            }
                        }
                        catch (Exception)
                        {
                            tcs.TrySetResult(Guid.Empty);
                        }
                    });
                }
                else
                    tcs.TrySetResult(Guid.Empty);
            }
            catch (Exception)
            {
                tcs.TrySetResult(Guid.Empty);
            }
            return tcs.Task;
        }

        public static Task<Guid> GetUniqueIdentifier()
        {
            TaskCompletionSource<Guid> tcs = new TaskCompletionSource<Guid>();

            try
            {
                if (GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(App.AndroidContext) == ConnectionResult.Success)
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            AdvertisingIdClient.Info adInfo = AdvertisingIdClient.GetAdvertisingIdInfo(App.AndroidContext);
                            if (adInfo != null)
                            {
                                Guid.TryParse(adInfo.Id, out Guid guidRes);
                                tcs.TrySetResult(guidRes);
                            }
                        }
                        catch (Exception)
                        {
                            tcs.TrySetResult(Guid.Empty);
                        }
                    });
                }
                else
                    tcs.TrySetResult(Guid.Empty);
            }
            catch (Exception)
            {
                tcs.TrySetResult(Guid.Empty);
            }
            return tcs.Task;
        }

        public static async Task ClearTempCache()
        {
            string sPath = LibUtils.Strings.Path.PathCombine(AndroidContext.CacheDir.Path, DIR_TEMP_CACHE);
            if (Directory.Exists(sPath))
            {
                foreach (var vFile in Directory.GetFiles(sPath))
                {
                    try
                    {
                        if (File.GetLastWriteTime(vFile) < DateTime.Now.AddDays(-1))
                            File.Delete(vFile);
                    }
                    catch (Exception) { }
                }
            }
        }

        public static string PackageName()
        {
            return AndroidContext.PackageName;
        }

        public static string OSVersion
        {
            get{
                return Build.VERSION.Release;
            }
        }
        
		public static string VersionName()
		{
			return AndroidContext.PackageManager.GetPackageInfo(AndroidContext.PackageName, PackageInfoFlags.MetaData).VersionName;
        }

        public static string UrlPublisherAppStore
        {
            get
            {
                string sRes = "https://apps.lantadex.fr";

                if (Device.RuntimePlatform == "iOS")
                {
                    sRes = "itmss://search.itunes.apple.com/WebObjects/MZContentLink.woa/wa/link?mt=8&path=apps%2fwebrox";
                }
                else if (Device.RuntimePlatform == "Android")
                {
                    sRes = "market://search?q=pub:lantadex";
                }
                else if (Device.RuntimePlatform == "WinPhone" || Device.RuntimePlatform == "WinRT" || Device.RuntimePlatform == "UWP")
                {
                    sRes = "ms-windows-store:Publisher?name=lantadex&contenttype=app";
                }
                return sRes;
            }
        }

		public static void RateApp()
		{
			if (Device.RuntimePlatform == "iOS")
			{
				Device.OpenUri(new Uri(string.Format("itms-apps://itunes.apple.com/app/id{0}?action=write-review", PackageIdForStore)));
			}
			else if (Device.RuntimePlatform == "Android")
			{
				Device.OpenUri(new Uri(string.Format("market://details?id={0}", PackageIdForStore)));
			}
			else if (Device.RuntimePlatform == "WinPhone" || Device.RuntimePlatform == "WinRT")
			{
            }
            else if (Device.RuntimePlatform == "UWP")
            {
            }
        }

        private static Context _AndroidContext = null;
        public static Context AndroidContext
        {
            get
            {
                Context sRes = null;
                try
                {
                    sRes = Android.App.Application.Context;
                }
                catch (Exception) 
                {
                    try
                    {
                        sRes = Xamarin.Forms.Forms.Context;
                    }
                    catch (Exception)
                    {
                        sRes = _AndroidContext;
                    }
                }
                
                return sRes;
            }
            set
            {
                _AndroidContext = value;
            }
        }

        public static Activity _AndroidActivity = null;
        public static Activity AndroidActivity
        {
            get
            {
                var vActivity = _AndroidActivity;
                try
                {
                    if(vActivity == null)
                        vActivity = Xamarin.Forms.Forms.Context as Activity;
                    if (vActivity == null)
                        vActivity = Android.App.Application.Context as Activity;
                }
                catch (Exception) { }
                if (vActivity == null)
                {
                    MyDebug.WriteLine("WARNING - Activity is null : Context:{0} && Application.Context:{1}", Xamarin.Forms.Forms.Context, Android.App.Application.Context);
                }
                return vActivity;
            }
        }

        public static Task<bool> AllowPermissionsForInternalStorage()
        {
            return AllowPermissionsForAsync(new string[] { Android.Manifest.Permission.ReadExternalStorage, Android.Manifest.Permission.WriteExternalStorage });
        }
        
        public static Task<bool> AllowPermissionsForAsync(params string[] pListPermissions)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            try
            {
                List<string> listUnGrantedPermissions = new List<string>();
                foreach (var vPermission in pListPermissions)
                {
                    if (AndroidContext.PackageManager.CheckPermission(vPermission, AndroidContext.PackageName) != Android.Content.PM.Permission.Granted)
                    {
                        listUnGrantedPermissions.Add(vPermission);
                    }
                }
                if (listUnGrantedPermissions.Count > 0)
                {
                    var vMainActivity = AndroidActivity as MainActivity;
                    vMainActivity?.RunOnUiThread(() =>
                    {
                        if (vMainActivity != null)
                        {
                            MainActivity.DlgOnRequestPermissionsResult vOnRequestPermissionsResultEvent = null;
                            vOnRequestPermissionsResultEvent = (pRequestCode, pPermissions, pGrantResults) =>
                            {
                                if (pRequestCode == 5468792)
                                {
                                    // L'evenement s'est lancé
                                    // An interrupted request gives empty arrays: no permission granted.
                                    if (pPermissions != null)
                                    {
                                        vMainActivity.OnRequestPermissionsResultEvent -= vOnRequestPermissionsResultEvent;
                                        // On verifie si si les perissions ont été accordées
                                        tcs.TrySetResult(pGrantResults.Contains(Android.Content.PM.Permission.Granted));
                                    }
                                }
                            };
                            vMainActivity.OnRequestPermissionsResultEvent += vOnRequestPermissionsResultEvent;
                        }
                        App.AndroidActivity?.RequestPermissions(listUnGrantedPermissions.ToArray(), 5468792);
                        if (vMainActivity == null)
                        {
                            // Si l'evenement ne se lance pas, on continue quand meme !
                            tcs.TrySetResult(true);
                        }
                    });
                    if (vMainActivity == null)
                    {
                        tcs.TrySetResult(true);
                    }
                }
                else
                {
                    tcs.TrySetResult(true);
                }
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("EX-vdfvdf5XX:{0}", ex);
            }
            return tcs.Task;
        }

        public static string PackageIdForStore
        {
            get
            {
                string sRes = "https://apps.lantadex.fr";
                if (Device.RuntimePlatform == "iOS")
                {
                    sRes = "APP_STORE_ID";
                }
                else if (Device.RuntimePlatform == "Android")
                {
                    sRes = "fr.lantadex.qualenix";
                }
                else if (Device.RuntimePlatform == "WinPhone" || Device.RuntimePlatform == "WinRT")
                {
                }
                else if (Device.RuntimePlatform == "UWP") {}
                return sRes;
            }
        }

        protected override void OnResume()
        {
            IsAppInForeground = true;
            MyDebug.WriteLine("OnResume");
        }

        protected override void OnSleep()
        {
            IsAppInForeground = false;
            MyDebug.WriteLine("OnSleep");
        }

        public void LoadColorTheme(bool bIsDark)
        {
            try
            {
                foreach (var vResourceKeyName in new string[] { "AppBackground", "Logo", "Primary", "PrimaryDark", "PrimaryBkg", "Accent", "LightBackgroundColor", "DarkBackgroundColor", "LightGrayTextColor", "MediumGrayTextColor", "MediumBlackTextColor", "LightTextColor", "MyVeryLightGray", "MyLightGray", "MyAdsBackground", "MyAdsForeground", "SettingsTitle", "SettingsSeparator", "SettingsBackground", "SettingsTitleBackground" })
                {
                    ChangeResourceColor(vResourceKeyName, (Color)Application.Current.Resources[vResourceKeyName + (bIsDark ? "_Dark" : "_Light")]);
                }
                if (AndroidActivity != null && AndroidActivity.Window != null && Application.Current != null && Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop)
                {
                    AndroidActivity.Window.SetStatusBarColor(((Color)Application.Current.Resources["PrimaryDark" + (bIsDark ? "_Dark" : "_Light")]).ToAndroid());
                }
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("EX-vfvdf5XX:{0}", ex);
            }
        }

        public static void ChangeResourceColor(string pKey, Color vNewColor)
        {
            try
            {
                Application.Current.Resources[pKey] = vNewColor;
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("Exception-cdscdjs:{0}", ex);
            }
        }
    }
}
