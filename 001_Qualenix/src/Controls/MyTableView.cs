/*
 * Adds three bindable colours to a TableView: text and background of the section headers, and the
 * separators, each defaulting to Color.Default. The table itself draws nothing with them; their
 * effect depends on the code that reads them.
 */
using Xamarin.Forms;

namespace Qualenix.Controls
{
    /// <summary>
    /// A TableView with the colours of its section headers and separators.
    /// </summary>
    public class MyTableView : TableView
    {
        /// <summary>
        /// The text colour of a section header; GroupHeaderBackground below is the fill behind that
        /// text.
        /// </summary>
        public static readonly BindableProperty GroupHeaderColorProperty = BindableProperty.Create("GroupHeaderColor", typeof(Color), typeof(MyTableView), Color.Default);
        public Color GroupHeaderColor
        {
            get { return (Color)GetValue(GroupHeaderColorProperty); }
            set { SetValue(GroupHeaderColorProperty, value); }
        }

        public static readonly BindableProperty GroupHeaderBackgroundProperty = BindableProperty.Create("GroupHeaderBackground", typeof(Color), typeof(MyTableView), Color.Default);
        public Color GroupHeaderBackground
        {
            get { return (Color)GetValue(GroupHeaderBackgroundProperty); }
            set { SetValue(GroupHeaderBackgroundProperty, value); }
        }

        /// <summary>
        /// Color.Default means no colour was chosen, so the platform separator stays.
        /// </summary>
        public static readonly BindableProperty SeparatorColorProperty = BindableProperty.Create("SeparatorColor", typeof(Color), typeof(MyTableView), Color.Default);
        public Color SeparatorColor
        {
            get { return (Color)GetValue(SeparatorColorProperty); }
            set { SetValue(SeparatorColorProperty, value); }
        }
    }
}
