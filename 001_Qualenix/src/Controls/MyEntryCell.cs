/*
 * Adds a bindable TextColor to EntryCell; its default, Color.Default, makes the Android renderer
 * keep the platform colours.
 */
using Xamarin.Forms;

namespace Qualenix.Controls
{
    public class MyEntryCell : EntryCell
    {
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create("TextColor", typeof(Color), typeof(MyEntryCell), Color.Default);
        public Color TextColor
        {
            get { return (Color)GetValue(TextColorProperty); }
            set { SetValue(TextColorProperty, value); }
        }
    }
}
