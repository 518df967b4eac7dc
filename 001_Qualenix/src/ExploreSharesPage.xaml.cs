using Qualenix.Controls;
using Qualenix.Strings;
using SMBLib.Server;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Qualenix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExploreSharesPage : MyContentPage
    {
        ExploreSharesViewModel viewModel;

        public ExploreSharesPage()
        {
            InitializeComponent();

            viewModel = new ExploreSharesViewModel(this);

            BindingContext = this.viewModel;
        }

        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            // Items load only while the list is empty, so returning to this page from a browse
            // page keeps the shares already shown instead of reloading them.
            if (viewModel.Items.Count == 0)
            {
                this.viewModel.LoadItemsCommand.Execute(null);
            }
        }

        private async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // Returns on anything that is not a FileSystemShare, including the null selection
            // produced when the selection is cleared below.
            if (!(args.SelectedItem is FileSystemShare item))
                return;

            // Clearing the selection on the main thread lets the same share be tapped again later.
            Device.BeginInvokeOnMainThread(() =>
            {
                ItemsListView.SelectedItem = null;
            });

            // Opens the share at an empty path, titled with its remote name.
            await Navigation.PushAsync(new BrowsePage(item, "", item.GetRemoteName()));
        }

        public async void OnRefresh(object sender, EventArgs e)
        {
            try
            {
                this.viewModel.LoadItemsCommand.Execute(null);
            }
            catch (Exception ex)
            {
                // Failures are logged, then shown in full as an alert.
                LibUtils.MyDebug.WriteLine(ex);
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], ex.ToString(), LocalizedStrings.Instance["OK"]);
            }
        }

        async void OnOpen(object sender, EventArgs e)
        {
            // If the menu item's parameter is not a FileSystemShare, args is null and
            // OnItemSelected returns early.
            var args = ((MenuItem)sender).CommandParameter as FileSystemShare;
            this.OnItemSelected(sender, new SelectedItemChangedEventArgs(args));
        }
    }
}
