/*
 * Builds a stack layout holding one centered label whose text and visibility are bound to
 * ErrorMessage and IsError.
 */
using Qualenix.Controls;
using Xamarin.Forms;

namespace Qualenix {
	public partial class BrowseNetworkPage : MyContentPage {
		object LoadErrorMessageTemplate() {
			var layout = new StackLayout();
			var label = new MyLabel();
			label.SetBinding(Label.TextProperty, "ErrorMessage");
			label.HorizontalTextAlignment = TextAlignment.Center;
			// A dynamic resource, so the label picks up later changes to MyLightGray.
			label.SetDynamicResource(Label.TextColorProperty, "MyLightGray");
			label.SetBinding(VisualElement.IsVisibleProperty, "IsError");
			label.Margin = new Thickness(10d);
			layout.Children.Add(label);
			return layout;
		}
	}
}
