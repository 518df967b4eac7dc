/*
 * Builds the About screen by filling its XAML-defined labels from the localized string table and
 * the app version, then binding the page to a new view model.
 */
using Qualenix.Controls;
using Qualenix.Strings;

using Xamarin.Forms;


namespace Qualenix {

	public partial class AboutPage : MyContentPage
	{
		private AboutViewModel viewModel;

		public AboutPage ()
		{
			// Must run first, since it creates the txt controls assigned below.
			InitializeComponent ();

			txtAppName.Text = LocalizedStrings.Instance["APP_TITLE"];
			txtAvailable.Text = LocalizedStrings.Instance["AVAILABLE_ON"];
			txtDeveloper.Text = LocalizedStrings.Instance["DEVELOPER"];
			txtAcknowledgmentsTitle.Text = LocalizedStrings.Instance["ACKNOWLEDGMENTS"];
			txtAcknowledgments.Text = LocalizedStrings.Instance["ACKNOWLEDGMENTS_LIST"];

			txtVersion.Text = App.VersionName ();

			viewModel = new AboutViewModel ();
			BindingContext = viewModel;
		}
	}
}
