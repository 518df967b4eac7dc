/*
 * Builds the page and gives its item list a header holding one centered label that shows
 * ErrorMessage while IsError is true.
 */
using System.Net.NetworkInformation;
using Xamarin.Forms;

namespace Qualenix
{
    public partial class BrowsePage : Controls.MyContentPage
    {
        public BrowsePage()
        {
            InitializeComponent();

            // InitializeComponent must run first so ItemsListView exists before its header
            // template is set.
            ItemsListView.HeaderTemplate = new DataTemplate(() =>
            {
                // Create views with bindings for displaying each property.
                Controls.MyLabel label = new Controls.MyLabel();
                label.SetBinding(Label.TextProperty, "ErrorMessage");
				label.HorizontalTextAlignment = TextAlignment.Center;
				// A dynamic resource lets the text color follow later changes to the MyLightGray
				// resource.
				label.SetDynamicResource(Label.TextColorProperty, "MyLightGray");
				label.SetBinding(Label.IsVisibleProperty, "IsError");
				label.Margin = 10;

				// Return an assembled StackLayout.
				return new StackLayout { Children = { label } };
			});
        }
    }
}
