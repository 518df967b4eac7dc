/*
 * Reads the current Wi-Fi connection and scans nearby networks through Android's WifiManager,
 * returning WifiBox objects. On newer API levels, both operations first ask for location and Wi-Fi
 * permissions and return an empty result when these are refused. A scan registers a broadcast
 * receiver, starts the scan, awaits a TaskCompletionSource that the receiver completes with the
 * results, and then unregisters the receiver.
 */
using Android.OS;
using Android.Content;
using Android.Net.Wifi;
using LibUtils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Locations;
using Android.Content.Res;
using Android.Net;

namespace Qualenix.Utils
{
    class WifiUtils
    {
        /// <summary>
        /// Returns null when permissions are refused, when the supplicant state is not Completed,
        /// when the BSSID is blank, or after a logged exception. Surrounding quotes are removed
        /// from the SSID, e.g. "\"Home\"" becomes Home; Strength is the RSSI.
        /// </summary>
        public static async Task<WifiBox> GetWifiSSIDConnected()
        {
            WifiBox vRet = null;
            try
            {
                bool vIsPrivilegesAllow = true;
                // Permissions are requested here from API 27 (OMr1) up, but in ScanAvailableSSID
                // from API 23 (M) up.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.OMr1)
                {
                    vIsPrivilegesAllow = await App.AllowPermissionsForAsync(Android.Manifest.Permission.AccessCoarseLocation, Android.Manifest.Permission.AccessWifiState, Android.Manifest.Permission.ChangeWifiState);
                }

                if (vIsPrivilegesAllow)
                {
                    var vWifiManager = (WifiManager)App.AndroidContext.GetSystemService(Context.WifiService);
                    WifiInfo wifi = vWifiManager.ConnectionInfo;
                    if (wifi.SupplicantState == SupplicantState.Completed && !string.IsNullOrWhiteSpace(wifi.BSSID))
                    {
                        var vSSID = wifi.SSID;
                        if (vSSID != null && vSSID.StartsWith("\"") && vSSID.EndsWith("\""))
                        {
                            vSSID = vSSID.Substring(1, vSSID.Length - 2);
                        }

                        vRet = new WifiBox() { SSID = vSSID, BSSID = wifi.BSSID, Strength = wifi.Rssi, IsConnected = true };
                    }
                }
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("EX-cvdfvdf54:{0}", ex);
            }
            return vRet;
        }

        public static async Task<List<WifiBox>> ScanAvailableSSID()
        {
            List<WifiBox> vRet = new List<WifiBox>();
            bool vIsPrivilegesAllow = true;
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                vIsPrivilegesAllow = await App.AllowPermissionsForAsync(Android.Manifest.Permission.AccessCoarseLocation, Android.Manifest.Permission.AccessWifiState, Android.Manifest.Permission.ChangeWifiState);
            }

            if (vIsPrivilegesAllow)
            {
                WifiManager wifiManager = (WifiManager)App.AndroidContext.GetSystemService(Context.WifiService);
                LocationManager vLocationManager = (LocationManager)App.AndroidContext.GetSystemService(Context.LocationService);

                bool vIsProviderEnabled = false;
                try
                {
                    // An exception while checking the network location provider counts as
                    // disabled.
                    vIsProviderEnabled = vLocationManager.IsProviderEnabled(LocationManager.NetworkProvider);
                }
                catch (Exception vEx)
                { }

                // Opens the location settings screen without waiting for a result; the scan
                // continues either way.
                if(!vIsProviderEnabled && App.AndroidActivity!=null)
                {
                    App.AndroidActivity.StartActivityForResult(new Intent(global::Android.Provider.Settings.ActionLocationSourceSettings), 0);
                }

                var tcs = new TaskCompletionSource<List<WifiBox>>();

                // Ignores the success flag and builds the list from WifiManager.ScanResults.
                // TrySetResult means only the first broadcast completes the task; later ones are
                // dropped.
                MyWifiScanBroadcastReceiver vMyWifiScanBroadcastReceiver = new MyWifiScanBroadcastReceiver((pIsSuccess) => 
                {
                    List<WifiBox> vLSSIDNetRet = new List<WifiBox>();
                    var vScanResults = wifiManager.ScanResults;
                    string vSSIDName = null;
                    var vInfo = wifiManager.ConnectionInfo;
                    if (vInfo != null)
                    {
                        vSSIDName = vInfo.SSID;
                    }
                    if (vSSIDName != null && vSSIDName.StartsWith("\"") && vSSIDName.EndsWith("\""))
                    {
                        vSSIDName = vSSIDName.Substring(1, vSSIDName.Length - 2);
                    }
                    foreach (var vScanResult in vScanResults)
                    {
                        var vSSIDTestName = vScanResult.Ssid;
                        if (vSSIDTestName != null && vSSIDTestName.StartsWith("\"") && vSSIDTestName.EndsWith("\""))
                        {
                            vSSIDTestName = vSSIDTestName.Substring(1, vSSIDTestName.Length - 2);
                        }

                        // The stored SSID is the unstripped scan value; the stripped one is used
                        // only for the comparison below, which needs both the name and the BSSID
                        // to match the connection.
                        var vWifiBox = new WifiBox(vScanResult.Ssid, vScanResult.Bssid, vScanResult.Level);
                        if (vInfo != null && vSSIDName == vSSIDTestName && vInfo.BSSID == vScanResult.Bssid)
                        {
                            vWifiBox.IsConnected = true;
                        }
                        vLSSIDNetRet.Add(vWifiBox);
                    }
                    tcs.TrySetResult(vLSSIDNetRet);
                });

                App.AndroidContext.RegisterReceiver(vMyWifiScanBroadcastReceiver, new IntentFilter(WifiManager.ScanResultsAvailableAction));
                // If StartScan returns false, the empty list is returned without waiting;
                // otherwise the method waits until the first scan-results broadcast arrives.
                bool success = wifiManager.StartScan();
                if (success)
                {
                    vRet = await tcs.Task;
                }
                App.AndroidContext.UnregisterReceiver(vMyWifiScanBroadcastReceiver);
            }
            return vRet;
        }

        private class MyWifiScanBroadcastReceiver : BroadcastReceiver
        {
            Action<bool> mDlgOnSuccess;

            public MyWifiScanBroadcastReceiver(Action<bool> pDlgOnSuccess)
            {
                mDlgOnSuccess = pDlgOnSuccess;
            }

            /// <summary>
            /// Passes on the ExtraResultsUpdated flag, which is false when the intent lacks it.
            /// </summary>
            public override void OnReceive(Context context, Intent intent)
            {
                var success = false;
                success = intent.GetBooleanExtra(WifiManager.ExtraResultsUpdated, false);
                if (mDlgOnSuccess != null)
                {
                    mDlgOnSuccess(success);
                }
            }
        }

    }
}
