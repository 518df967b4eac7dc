/*
 * Builds in code the two DataTemplates that TestPage hands out: one for an error row and one for a
 * list cell. Each call to a template's factory creates fresh views. Every shown value comes from a
 * binding to a property name of the bound item (ErrorMessage, IsError, Glyph, GlyphColor, Name,
 * Extra), so the item type has to expose those names. Most colors are dynamic resources, so they
 * follow resource changes at runtime instead of being read once.
 */
using Xamarin.Forms;

namespace Qualenix
{
    public partial class TestPage : Controls.MyContentPage
    {
        /// <summary>
        /// The error label is shown only while IsError is true; its text is bound either way.
        /// </summary>
        DataTemplate CreateErrorTemplate()
        {
            return new DataTemplate(() =>
            {
                var stack = new StackLayout();

                var lblError = new Controls.MyLabel();
                lblError.SetBinding(Label.TextProperty, "ErrorMessage");
                lblError.HorizontalTextAlignment = TextAlignment.Center;
                lblError.SetDynamicResource(Label.TextColorProperty, "MyLightGray");
                lblError.SetBinding(VisualElement.IsVisibleProperty, "IsError");
                lblError.Margin = new Thickness(10);
                stack.Children.Add(lblError);

                return stack;
            });
        }

        DataTemplate CreateItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var cell = new ViewCell();
                // The transparent stack wraps the grid, so the cell's own background shows
                // through.
                var stack = new StackLayout { BackgroundColor = Color.Transparent };
                var grid = new Grid();
                // Glyph and extra text take their natural width, and the name column takes the
                // width left between them.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var lblGlyph = new Controls.MyLabel();
                Grid.SetColumn(lblGlyph, 0);
                lblGlyph.SetBinding(Label.TextProperty, "Glyph");
                lblGlyph.SetBinding(Label.TextColorProperty, "GlyphColor");
                // The "Material" resource is expected to be an OnPlatform<string>; its conversion
                // to string picks the font family for the current platform, and the explicit cast
                // throws if the resource has another type.
                lblGlyph.FontFamily = (string)(OnPlatform<string>)FindStaticResource("Material");
                lblGlyph.FontSize = 40;
                lblGlyph.Margin = new Thickness(10);
                lblGlyph.VerticalOptions = LayoutOptions.Center;
                lblGlyph.HorizontalOptions = LayoutOptions.Center;
                grid.Children.Add(lblGlyph);

                var lblName = new Controls.MyLabel();
                Grid.SetColumn(lblName, 1);
                lblName.VerticalOptions = LayoutOptions.Center;
                lblName.SetBinding(Label.TextProperty, "Name");
                lblName.SetDynamicResource(Label.TextColorProperty, "MediumBlackTextColor");
                grid.Children.Add(lblName);

                var lblExtra = new Controls.MyLabel();
                Grid.SetColumn(lblExtra, 2);
                lblExtra.VerticalOptions = LayoutOptions.Center;
                lblExtra.SetBinding(Label.TextProperty, "Extra");
                lblExtra.Margin = new Thickness(10);
                lblExtra.SetDynamicResource(Label.TextColorProperty, "LightGrayTextColor");
                grid.Children.Add(lblExtra);

                stack.Children.Add(grid);
                cell.View = stack;
                return cell;
            });
        }
    }
}
