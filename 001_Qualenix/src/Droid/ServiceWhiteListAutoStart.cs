/*
 * Starts or stops the server when Wi-Fi state changes, based on a whitelist of SSID and BSSID
 * pairs kept in Settings. Each network-state broadcast is reduced to a text signature of state,
 * supplicant state and BSSID. Work only proceeds for a new, fully completed connection, or for a
 * disconnect that carries a BSSID. In that case it sets up Forms and the App, looks for a live
 * SMBPage, and runs the whitelist check asynchronously. The continuation starts the server when
 * the current network matches. On no match it stops the server, but only if Settings records that
 * the whitelist started it. The signature is saved after every broadcast.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Net.Wifi;
using Android.Util;
using Qualenix.Services;
using Qualenix.Strings;
using Qualenix.Utils;
using Xamarin.Forms;
using Application = Xamarin.Forms.Application;

namespace Qualenix.Droid
{
    [BroadcastReceiver(Name = "fr.lantadex.qualenix.ServiceWhiteListAutoStart")]
    [IntentFilter( new[] { WifiManager.NetworkStateChangedAction })]
    public class ServiceWhiteListAutoStart : BroadcastReceiver
    {
        private const string TAG = "fr.lantadex.qualenix.ServiceWhiteListAutoStart";

        // Created on the main looper only when a check runs; ShowToast does nothing while this
        // field is still null.
        private Android.OS.Handler mHandler;
        
        public override void OnReceive(Context context, Intent intent)
        {
            Log.Info(TAG, "Receive ServiceWhiteListAutoStart");
            try
            {
                if (intent.Action == WifiManager.NetworkStateChangedAction)
                {
                    intent.Extras.KeySet().ToList();
                    // Each extra is read only if it is present. A missing extra becomes null, and
                    // the checks below treat that as absent.
                    Android.Net.NetworkInfo vNetworkInfo = intent.Extras.ContainsKey(WifiManager.ExtraNetworkInfo)
                        ? (Android.Net.NetworkInfo)intent.GetParcelableExtra(WifiManager.ExtraNetworkInfo)
                        : null;
                    WifiInfo vWifiInfo = intent.Extras.ContainsKey(WifiManager.ExtraWifiInfo)
                        ? (WifiInfo)intent.GetParcelableExtra(WifiManager.ExtraWifiInfo)
                        : null;
                    string vBSSID = intent.Extras.ContainsKey(WifiManager.ExtraBssid)
                        ? intent.GetStringExtra(WifiManager.ExtraBssid)
                        : null;
                    
                    Log.Info(TAG, "vNetworkInfo : {0}", vNetworkInfo);
                    Log.Info(TAG, "vWifiInfo : {0}", vWifiInfo);
                    Log.Info(TAG, "BSSID : {0}", vBSSID);
                    
                    // Without network info the state is null, so the whole decision is skipped,
                    // yet the signature is still stored at the end.
                    Android.Net.NetworkInfo.State vState = vNetworkInfo?.GetState();
                    
                    // Null parts interpolate as empty text. For example, state Connected,
                    // supplicant Completed and no BSSID extra give "Connected Completed " with a
                    // trailing space.
                    string vLastWifiStat = $"{vState} {vWifiInfo?.SupplicantState} {vBSSID}";
                    
                    Log.Info(TAG, "LastWifiStat : {0}", vLastWifiStat);

                    
                    if (vState != null)
                    {
                        // A connected event counts only when its signature differs from the stored
                        // one, so an identical repeated broadcast is ignored. A disconnect has no
                        // such check but needs the BSSID extra.
                        bool bNeedToCheckWifiWhiteListAutoStart =
                            (vState == Android.Net.NetworkInfo.State.Connected
                             && Settings.LastWifiStat != vLastWifiStat
                             && vWifiInfo != null
                             && vWifiInfo.BSSID != null && vWifiInfo.SupplicantState == SupplicantState.Completed)
                            || (vState == Android.Net.NetworkInfo.State.Disconnected && vBSSID != null);
                        if (bNeedToCheckWifiWhiteListAutoStart)
                        {
                            App.AndroidContext = context;
                            // The handler is bound to the main looper so ShowToast can post UI
                            // work from the continuation's thread.
                            mHandler = new Android.OS.Handler(Android.OS.Looper.MainLooper);
                            if (!Forms.IsInitialized)
                                Forms.Init(context, null);

                            
                            // An existing App is reused, so a running UI keeps its pages. A new
                            // one is installed only when none is current.
                            Application vApplication = Application.Current;
                            if (vApplication == null)
                            {
                                vApplication = new App("useless");
                                Application.SetCurrentApplication(vApplication);
                            }
                            LocalizedStrings.LoadResources();
                            // Follows App → NavigationPage → first MainPage in the stack → its
                            // SMBPage child. Any missing link yields null, which below means no
                            // live page exists.
                            MainPage vMainPage = (vApplication?.MainPage as NavigationPage)?.Navigation?.NavigationStack?.FirstOrDefault((a) =>  a is MainPage) as MainPage;
                            SMBPage vSMBPage = vMainPage?.Children?.FirstOrDefault((a) =>  a is SMBPage) as SMBPage;

                            // The task is not awaited, so OnReceive returns and stores the new
                            // signature before the whitelist check finishes.
                            DoJobWifiWhiteListAutoStart().ContinueWith((pTask) =>
                            {
                                // A faulted or cancelled check only logs its exception, and the
                                // server is neither started nor stopped.
                                if (pTask.IsCompletedSuccessfully)
                                {
                                    if (pTask.Result)
                                    {
                                        Log.Info(TAG, $"WIFI FOUND");
                                        bool bWhiteListWaitingLaunch = false;
                                        // Start routes, in order of precedence: service mode, then
                                        // an existing page, then launching SplashActivity.
                                        if (Settings.IsStartAsService)
                                        {
                                            Log.Info(TAG, $"Start as Service");
                                            if (vSMBPage == null)
                                            {
                                                Log.Info(TAG, $"Needs a new page");
                                                try
                                                {
                                                    // If the page cannot be built, vSMBPage stays null
                                                    // and the service start below is skipped.
                                                    vSMBPage = new SMBPage();
                                                }
                                                catch (Exception ex)
                                                {
                                                    Log.Info(TAG, $"EX-cdcd5:{ex}");
                                                }
                                            }

                                            Log.Info(TAG, $"SMBAppService.Current: {SMBAppService.Current}");
                                            // The service starts only when there is no service
                                            // instance or it reports not started, which avoids a
                                            // double start.
                                            if(SMBAppService.Current == null || !SMBAppService.IsStarted)
                                            {
                                                SMBViewModel.SMBServerArgs vSMBArguments = SMBViewModel.GetSMBArguments();
                                                if(vSMBArguments != null && vSMBPage != null)
                                                {
                                                    Log.Info(TAG, $"Starting Service");
                                                    vSMBPage.StartService(vSMBArguments);
                                                    // This flag marks the server as started by the
                                                    // whitelist, so a later non-matching network stops
                                                    // only servers it started itself.
                                                    Settings.IsServerLaunchedByWifiWhitelistAutoStart = true;
                                                    bWhiteListWaitingLaunch = true;
                                                }
                                            }
                                            else
                                            {
                                                Log.Info(TAG, $"Service already started");
                                            }
                                        }
                                        else if (vSMBPage != null)
                                        {
                                            if (!vSMBPage.IsServerStarted)
                                            {
                                                Log.Info(TAG, $"Starting as non service but with page already created");
                                                Settings.IsServerLaunchedByWifiWhitelistAutoStart = true;
                                                vSMBPage.StartServer();
                                                bWhiteListWaitingLaunch = true;
                                            }
                                            else
                                            {
                                                Log.Info(TAG, $"Server already started");
                                            }
                                            
                                        }
                                        else
                                        {
                                            Log.Info(TAG, $"Starting as non service with launching intent");
                                            Intent launchIntent = new Intent(context, typeof(SplashActivity));
                                            launchIntent.SetAction(Intent.ActionView);
                                            launchIntent.AddFlags(ActivityFlags.NewTask);
                                            launchIntent.AddFlags(ActivityFlags.ReorderToFront);
                                            Android.OS.Bundle vBundle = new Android.OS.Bundle();
                                            // The static flag tells the page built by
                                            // SplashActivity to start the server, since no page
                                            // exists yet to call directly.
                                            SMBPage.IsStartServerAtLaunch = true;
                                            context.StartActivity(launchIntent, vBundle);
                                            bWhiteListWaitingLaunch = true;
                                        }

                                        // A toast appears only when a start was actually
                                        // requested, not when the server was already running.
                                        if (bWhiteListWaitingLaunch)
                                        {
                                            ShowToast(LocalizedStrings.Instance["WIFI_WHITE_LIST_STARTED"]);
                                        }
                                    }
                                    else
                                    {
                                        Log.Info(TAG, $"NO WIFI FOUND");
                                        // Stopping mirrors the start route and requires the
                                        // whitelist flag, so a server the user started by hand is
                                        // left running.
                                        if (Settings.IsStartAsService)
                                        {
                                            Log.Info(TAG, $"SMBAppService.Current: {SMBAppService.Current}");
                                            if (SMBAppService.Current != null && Settings.IsServerLaunchedByWifiWhitelistAutoStart)
                                            {
                                                Log.Info(TAG, $"Stop Service because previously launched by whitelist");
                                                SMBAppService.Current.StopServer();
                                                Settings.IsServerLaunchedByWifiWhitelistAutoStart = false;
                                            }
                                        }
                                        else
                                        {
                                            Log.Info(TAG, $"vSMBPage : {vSMBPage}");
                                            if (vSMBPage != null && Settings.IsServerLaunchedByWifiWhitelistAutoStart)
                                            {
                                                Log.Info(TAG, $"Stop server because previously launched by whitelist");
                                                vSMBPage.StopServer();
                                                Settings.IsServerLaunchedByWifiWhitelistAutoStart = false;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    Log.Info(TAG, $"EX-WhiteList:{pTask.Exception}");
                                }
                            });
                        }
                        else
                        {
                            Log.Info(TAG, $"Action unhanlded : {intent.Action}");
                        }
                    }
                    // Stored for every network-state broadcast, even when the state is null or no
                    // check ran.
                    Settings.LastWifiStat = vLastWifiStat;
                }

            }
            catch (Exception ex)
            {
                Log.Info(TAG, $"Exception2 : {ex}");
            }
        }

        // Posts the toast to the main looper through mHandler and uses the static
        // App.AndroidContext. Display errors are logged instead of thrown.
        void ShowToast(string pText)
        {
            if (mHandler != null)
            {
                mHandler.Post(() => {
                    try
                    {
                        Android.Widget.Toast.MakeText(App.AndroidContext, pText, Android.Widget.ToastLength.Long).Show();
                    }
                    catch (Exception ex)
                    {
                        Log.Info(TAG, $"Exception2 : {ex}");
                    }
                });
            }
        }

        // Returns true only when the whitelist is non-empty and the connected network matches an
        // entry on both SSID and BSSID. A null or empty whitelist returns false, which leads the
        // caller to the stop branch.
        async System.Threading.Tasks.Task<bool> DoJobWifiWhiteListAutoStart()
        {
            bool bNeedToLaunch = false;
            var vWhiteListAutoStart = Settings.WifiWhiteListAutoStart;


            if (vWhiteListAutoStart != null && vWhiteListAutoStart.Count > 0)
            {
                WifiBox vWifiConnected = await WifiUtils.GetWifiSSIDConnected();
                Log.Info(TAG, "GET SSID : {0}",vWifiConnected?.SSID);

                // Both fields must match. The same SSID seen through a different access point,
                // with another BSSID, does not count as whitelisted.
                if (vWifiConnected != null && vWhiteListAutoStart.FirstOrDefault(a => a.SSID == vWifiConnected.SSID && a.BSSID == vWifiConnected.BSSID) != null)
                {
                    bNeedToLaunch = true;
                    Log.Info(TAG, "Whitelist found!");
                }
            }
            else
            {
                Log.Info(TAG, "No Whitelist");
            }
            return bNeedToLaunch;
        }

    }
}
