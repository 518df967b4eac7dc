// Stand-in for Android.Net, Android.Net.Wifi and Android.Locations of Mono.Android: URIs, the network state
// broadcasts, and Wi-Fi as told by the file wifi.txt of the device folder, one "key=value" a line:
//   ssid=HomeNet                     the connected network (none: not connected)
//   bssid=00:11:22:33:44:55
//   rssi=-48
//   state=COMPLETED                  the supplicant state (default: COMPLETED with an ssid, else DISCONNECTED;
//                                    DISCONNECTED with a bssid: that access point was just left)
//   scan=-48 00:11:22:33:44:55 HomeNet   a scan result: level, BSSID, SSID (any number of these lines)
// Locks are flags; location (the network provider) is on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.OS;
using AndroidStub;

namespace Android.Net
{
    /// <summary>An opaque URI, kept as given; path segments are decoded on demand.</summary>
    public class Uri : Java.Lang.Object, IParcelable
    {
        readonly string mText;

        Uri(string pText)
        {
            mText = pText;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri("file://" + string.Join("/", file.AbsolutePath.Split('/').Select(System.Uri.EscapeDataString)));
        }

        internal string Scheme => mText.Contains(':') ? mText.Substring(0, mText.IndexOf(':')) : null;

        string Rest => Scheme == null ? mText : mText.Substring(Scheme.Length + 1).Split('?', '#')[0];

        internal string Authority => Rest.StartsWith("//") ? Rest.Substring(2).Split('/')[0] : null;

        internal string Path
        {
            get
            {
                string vRest = Rest;
                if (vRest.StartsWith("//"))
                {
                    int vSlash = vRest.IndexOf('/', 2);
                    vRest = vSlash < 0 ? string.Empty : vRest.Substring(vSlash);
                }
                return vRest;
            }
        }

        internal IList<string> PathSegments => Path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(System.Uri.UnescapeDataString).ToList();

        public string LastPathSegment => PathSegments.LastOrDefault();

        public override string ToString()
        {
            return mText;
        }
    }

    public enum WifiMode
    {
        Full = 1,
        ScanOnly = 2,
        FullHighPerf = 3,
    }

    public static class ConnectivityManager
    {
        public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";
    }

    public class NetworkInfo : Java.Lang.Object, IParcelable
    {
        readonly State mState;

        internal NetworkInfo(State pState)
        {
            mState = pState;
        }

        public State GetState()
        {
            return mState;
        }

        public override string ToString()
        {
            return $"[type: WIFI, state: {mState}]";
        }

        public sealed class State : Java.Lang.Object
        {
            public static readonly State Connected = new State("CONNECTED");
            public static readonly State Disconnected = new State("DISCONNECTED");

            readonly string mName;

            State(string pName)
            {
                mName = pName;
            }

            public override string ToString()
            {
                return mName;
            }
        }
    }
}

namespace Android.Net.Wifi
{
    public sealed class SupplicantState : Java.Lang.Object, IParcelable
    {
        public static readonly SupplicantState Completed = new SupplicantState("COMPLETED");
        public static readonly SupplicantState Disconnected = new SupplicantState("DISCONNECTED");

        readonly string mName;

        SupplicantState(string pName)
        {
            mName = pName;
        }

        internal static SupplicantState ValueOf(string pName)
        {
            pName = pName?.ToUpperInvariant();
            return pName == Completed.mName ? Completed : pName == Disconnected.mName ? Disconnected : new SupplicantState(pName);
        }

        public override string ToString()
        {
            return mName;
        }
    }

    public class WifiInfo : Java.Lang.Object, IParcelable
    {
        public string SSID { get; internal set; }
        public string BSSID { get; internal set; }
        public int Rssi { get; internal set; }
        public SupplicantState SupplicantState { get; internal set; }

        public override string ToString()
        {
            return $"SSID: {SSID}, BSSID: {BSSID}, Supplicant state: {SupplicantState}, RSSI: {Rssi}";
        }
    }

    public class ScanResult : Java.Lang.Object, IParcelable
    {
        public string Ssid { get; internal set; }
        public string Bssid { get; internal set; }
        public int Level { get; internal set; }
    }

    public class WifiManager : Java.Lang.Object
    {
        public const string ExtraBssid = "bssid";
        public const string ExtraNetworkInfo = "networkInfo";
        public const string ExtraResultsUpdated = "resultsUpdated";
        public const string ExtraWifiInfo = "wifiInfo";
        public const string NetworkStateChangedAction = "android.net.wifi.STATE_CHANGE";
        public const string ScanResultsAvailableAction = "android.net.wifi.SCAN_RESULTS";

        static List<(string Key, string Value)> ReadFile()
        {
            if (!File.Exists(Phone.WifiFile))
            {
                return new List<(string, string)>();
            }
            return File.ReadAllLines(Phone.WifiFile).Where(l => l.Contains('=') && !l.TrimStart().StartsWith("#"))
                .Select(l => (l.Substring(0, l.IndexOf('=')).Trim(), l.Substring(l.IndexOf('=') + 1).Trim())).ToList();
        }

        /// <summary>As Android tells it: the SSID in quotes while connected, else "&lt;unknown ssid&gt;".</summary>
        public WifiInfo ConnectionInfo
        {
            get
            {
                var vFile = ReadFile();
                string Value(string pKey) => vFile.LastOrDefault(e => e.Key == pKey).Value;
                string vSsid = Value("ssid");
                SupplicantState vState = SupplicantState.ValueOf(Value("state") ?? (string.IsNullOrEmpty(vSsid) ? "DISCONNECTED" : "COMPLETED"));
                bool vConnected = vState == SupplicantState.Completed && !string.IsNullOrEmpty(vSsid);
                return new WifiInfo
                {
                    SSID = vConnected ? $"\"{vSsid}\"" : "<unknown ssid>",
                    BSSID = vConnected ? Value("bssid") : null,
                    Rssi = vConnected && int.TryParse(Value("rssi"), out int vRssi) ? vRssi : -127,
                    SupplicantState = vState,
                };
            }
        }

        public IList<ScanResult> ScanResults => ReadFile().Where(e => e.Key == "scan")
            .Select(e => e.Value.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length == 3)
            .Select(p => new ScanResult { Level = int.Parse(p[0]), Bssid = p[1], Ssid = p[2] }).ToList();

        /// <summary>The scan ends at once: SCAN_RESULTS_AVAILABLE follows with resultsUpdated set.</summary>
        public bool StartScan()
        {
            var vIntent = new Intent(ScanResultsAvailableAction);
            vIntent.PutExtra(ExtraResultsUpdated, true);
            Phone.SendBroadcast(vIntent, false);
            // Always true, and the broadcast goes out at once. On Android 9, StartScan is
            // asynchronous and returns false when a scan is refused, as when scans are throttled.
            return true;
        }

        /// <summary>
        /// What Android sends when the Wi-Fi state changed: NETWORK_STATE_CHANGED, then CONNECTIVITY_CHANGE.
        /// Disconnected, it names the access point left: the bssid the file still gives.
        /// </summary>
        internal static void SendStateChanged()
        {
            WifiInfo vInfo = new WifiManager().ConnectionInfo;
            bool vConnected = vInfo.BSSID != null;
            string vBssid = vInfo.BSSID ?? ReadFile().LastOrDefault(e => e.Key == "bssid").Value;
            var vIntent = new Intent(NetworkStateChangedAction);
            vIntent.PutExtra(ExtraNetworkInfo, new Android.Net.NetworkInfo(vConnected ? Android.Net.NetworkInfo.State.Connected : Android.Net.NetworkInfo.State.Disconnected));
            if (vBssid != null)
            {
                vIntent.PutExtra(ExtraBssid, vBssid);
            }
            if (vConnected)
            {
                vIntent.PutExtra(ExtraWifiInfo, vInfo);
            }
            Phone.SendBroadcast(vIntent, false);
            Phone.SendBroadcast(new Intent(Android.Net.ConnectivityManager.ConnectivityAction), false);
        }

        /// <summary>
        /// lockType and tag are ignored, and the lock is a plain flag. On Android, a WifiLock keeps
        /// the Wi-Fi radio on while held and is reference-counted by default, so each Acquire needs
        /// its own Release and an extra Release throws.
        /// </summary>
        public WifiLock CreateWifiLock(Android.Net.WifiMode lockType, string tag)
        {
            return new WifiLock();
        }

        /// <summary>
        /// The tag is ignored, and this lock is only a flag. Android's MulticastLock lets multicast
        /// packets through while held and also counts acquires by default.
        /// </summary>
        public MulticastLock CreateMulticastLock(string tag)
        {
            return new MulticastLock();
        }

        public class WifiLock : Java.Lang.Object
        {
            public bool IsHeld { get; private set; }

            public void Acquire()
            {
                IsHeld = true;
            }

            public void Release()
            {
                IsHeld = false;
            }
        }

        public class MulticastLock : Java.Lang.Object
        {
            public bool IsHeld { get; private set; }

            public void Acquire()
            {
                IsHeld = true;
            }

            public void Release()
            {
                IsHeld = false;
            }
        }
    }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        public const string NetworkProvider = "network";

        /// <summary>
        /// Always true, whatever provider is named, unlike Android, where the answer follows the
        /// device's location settings.
        /// </summary>
        public bool IsProviderEnabled(string provider)
        {
            return true;
        }
    }
}
