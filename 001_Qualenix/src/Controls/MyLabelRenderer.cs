/*
 * Registers a renderer for MyLabel that acts as the stock LabelRenderer and only passes the
 * Android context to its base.
 */
using Android.Content;
using Android.Widget;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Qualenix.Controls.MyLabel), typeof(Qualenix.Controls.MyLabelRenderer))]

namespace Qualenix.Controls
{
    public class MyLabelRenderer : LabelRenderer
    {
        public MyLabelRenderer(Context p) : base(p)
        {
        }
    }
}
