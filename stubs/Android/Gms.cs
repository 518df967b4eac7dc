// Stand-in for the Google Play services bindings (Android.Gms.Ads, Android.Gms.Ads.Identifier,
// Android.Gms.Common). Play services are not installed on this phone: availability answers SERVICE_MISSING
// and the advertising id cannot be had. An ad view keeps its unit id and prints a line for each ad request.
using Android.Content;
using AndroidStub;

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public int IsGooglePlayServicesAvailable(Context context)
        {
            return ConnectionResult.ServiceMissing;
        }
    }
}

namespace Android.Gms.Ads.Identifier
{
    public static class AdvertisingIdClient
    {
        public static Info GetAdvertisingIdInfo(Context context)
        {
            throw new Java.IO.IOException("Google Play services not available");
        }

        public class Info : Java.Lang.Object
        {
            public string Id { get; internal set; }
        }
    }
}

namespace Android.Gms.Ads
{
    public class AdSize : Java.Lang.Object
    {
        public static readonly AdSize Fluid = new AdSize();
    }

    public class AdRequest : Java.Lang.Object
    {
        internal string mTestDevice;

        public class Builder : Java.Lang.Object
        {
            readonly AdRequest mRequest = new AdRequest();

            public Builder AddTestDevice(string deviceId)
            {
                mRequest.mTestDevice = deviceId;
                return this;
            }

            public AdRequest Build()
            {
                return mRequest;
            }
        }
    }

    public class AdView : Android.Views.ViewGroup
    {
        public AdView(Context context) : base(context)
        {
        }

        public AdSize AdSize { get; set; }
        public string AdUnitId { get; set; }

        public void LoadAd(AdRequest adRequest)
        {
            Host.Print($"AdView {AdUnitId}: LoadAd (test device {adRequest.mTestDevice})");
        }
    }
}
