/*
 * Defines a TextCell with a bindable ChevronColor, which the Android renderer reads to choose the
 * chevron drawable, and starts the cell's TextColor at the platform's default text colour.
 */
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AAndroidColor = Android.Graphics.Color;
using AView = Android.Views.View;

namespace Qualenix.Controls
{
    public class AccessoryCell : TextCell
    {
        public static readonly BindableProperty ChevronColorProperty = BindableProperty.Create("ChevronColor", typeof(Color), typeof(AccessoryCell), Color.Default);
        public Color ChevronColor
        {
            get { return (Color)GetValue(ChevronColorProperty); }
            set { SetValue(ChevronColorProperty, value); }
        }

        public AccessoryCell()
        {
            // Reads the colour of a new Android TextView; the uint cast keeps the ARGB bits that
            // Color.FromUint expects.
            this.TextColor = Color.FromUint((uint)new TextView(App.AndroidActivity).CurrentTextColor);    //fix for invisible textcell texts on android
        }
    }
}
