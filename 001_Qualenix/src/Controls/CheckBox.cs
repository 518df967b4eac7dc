/*
 * Draws a 25 by 25 light gray box, indented 10 from the left, holding a bold check mark label
 * whose visibility follows the box's own IsChecked. The control adds no tap handling, so IsChecked
 * changes only when code or a binding sets it.
 */
using Xamarin.Forms;

namespace Qualenix.Controls
{
    public class CheckBox : StackLayout
    {
        /// <summary>
        /// Defaults to false, so a new box shows no mark.
        /// </summary>
        public static readonly BindableProperty IsCheckedProperty =
            BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(CheckBox), false);

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public CheckBox()
        {
            Margin = new Thickness(10, 0, 0, 0);

            WidthRequest = 25;
            HeightRequest = 25;
            BackgroundColor = Color.LightGray;
            VerticalOptions = LayoutOptions.CenterAndExpand;

            var checkMark = new Label
            {
                Text = "✓",
                TextColor = Color.Accent,
                FontSize = 19,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };

            // The mark shows this control's own IsChecked.
            checkMark.SetBinding(IsVisibleProperty, new Binding("IsChecked", BindingMode.OneWay, source: this));
            Children.Add(checkMark);
        }
    }
}
