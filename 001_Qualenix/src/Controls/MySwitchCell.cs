/*
 * Declares two bindable colours for a SwitchCell, one for its label and one for its switch, both
 * defaulting to Color.Default; this class only stores them and draws nothing.
 */
using Xamarin.Forms;

namespace Qualenix.Controls
{
    /// <summary>
    /// A SwitchCell whose label and switch colours MySwitchCellRenderer applies. Color.Default leaves the
    /// platform colour.
    /// </summary>
    public class MySwitchCell : SwitchCell
    {
        /// <summary>
        /// Being bindable, it can be set from a style or binding, and a change raises
        /// PropertyChanged for whatever reads it.
        /// </summary>
        public static readonly BindableProperty LabelColorProperty = BindableProperty.Create("LabelColor", typeof(Color), typeof(MySwitchCell), Color.Default);
        public Color LabelColor
        {
            get { return (Color)GetValue(LabelColorProperty); }
            set { SetValue(LabelColorProperty, value); }
        }

        public static readonly BindableProperty SwitchColorProperty = BindableProperty.Create("SwitchColor", typeof(Color), typeof(MySwitchCell), Color.Default);
        public Color SwitchColor
        {
            get { return (Color)GetValue(SwitchColorProperty); }
            set { SetValue(SwitchColorProperty, value); }
        }
    }
}
