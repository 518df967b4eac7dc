/*
 * Creates the native Android button for MyButton with no minimum size and no top or bottom
 * padding, so it can shrink to its content.
 */
using Android.Content;
using Android.Widget;
using Android.Views;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Qualenix.Controls.MyButton), typeof(Qualenix.Controls.MyButtonRenderer))]

namespace Qualenix.Controls
{
    public class MyButtonRenderer : ButtonRenderer
    {
        public MyButtonRenderer(Context p) : base(p)
        {
        }

        protected override Android.Widget.Button CreateNativeControl()
        {
            var vResult = new Android.Widget.Button(Context);

            // Both the View minimums and the TextView minimums are cleared, because either pair
            // alone would still hold a minimum size.
            vResult.SetMinimumWidth(0);
            vResult.SetMinimumHeight(0);

            vResult.SetMinWidth(0);
            vResult.SetMinHeight(0);

            vResult.SetPadding(vResult.PaddingLeft, 0, vResult.PaddingRight, 0);

            return vResult;
        }
    }
}
