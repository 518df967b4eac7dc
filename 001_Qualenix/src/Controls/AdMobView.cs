/*
 * Shows a banner ad wherever an AdMobView is placed. The empty AdMobView element maps to a
 * renderer that builds a native AdView with fluid size, the fixed unit id and a request that
 * registers a test device. The renderer loads the ad and then installs the AdView as the native
 * control.
 */
using Android.Gms.Ads;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Qualenix.Controls.AdMobView), typeof(Qualenix.Controls.AdMobViewRenderer))]

namespace Qualenix.Controls
{
    public class AdMobViewRenderer : ViewRenderer<AdMobView, AdView>
    {
        private const string AD_BANNER_ID_ANDROID = "YOUR_ADMOB_BANNER_UNIT_ID";

        public AdMobViewRenderer(Context p) : base(p)
        {
        }

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<AdMobView> e)
        {
            // Built once, when an element arrives and no native control exists yet.
            if (e.NewElement != null && Control == null)
            {
                var adView = new AdView(Context);
                adView.AdSize = AdSize.Fluid;
                adView.AdUnitId = AD_BANNER_ID_ANDROID;

                var adParams = new AdRequest.Builder();
                adParams.AddTestDevice("YOUR_TEST_DEVICE_ID");

                adView.LoadAd(adParams.Build());
                SetNativeControl(adView);
            }
            base.OnElementChanged(e);
        }
    }

    public class AdMobView : ContentView
    {
    }
}
