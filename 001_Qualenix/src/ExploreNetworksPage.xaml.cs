/*
 * Shows saved SMB credentials through a view model that is the page's binding context, and loads
 * them when the page appears with an empty list or when a refresh is requested. Tapping a row or
 * choosing Open pushes a browse page for that credential at the empty path, labelled with its
 * device name. Edit opens a detail page, and the add button opens a new-credential page. Deletion
 * is announced with a "DeleteItem" MessagingCenter message.
 */
using System;
using System.Collections.Generic;
using LibUtils;
using SMBLib.Client;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Qualenix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExploreNetworksPage : Controls.MyContentPage
    {
        private ExploreNetworksViewModel viewModel;

        public ExploreNetworksPage()
        {
            InitializeComponent();

            viewModel = new ExploreNetworksViewModel(this);
            // Set after InitializeComponent so the XAML bindings resolve against this view model.
            BindingContext = viewModel;
        }

        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);
        }

        async void AddItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new NewCredentialPage());
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Loads only when the list is empty, so returning from a pushed page keeps the current
            // list instead of reloading it.
            if (viewModel.Items.Count == 0)
            {
                viewModel.LoadItemsCommand.Execute(null);
            }
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            SMBCredential credential = args.SelectedItem as SMBCredential;
            if (credential == null)
                return;

            // Clearing the selection lets the same row be tapped again. It also raises
            // ItemSelected with null, which the check above ignores.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Manually deselect item
                ItemsListView.SelectedItem = null;
            });

            await Navigation.PushAsync(new BrowseNetworkPage(credential, "", credential.DeviceName));
        }

        async void OnOpen(object sender, EventArgs e)
        {
            SMBCredential credential = (sender as MenuItem).CommandParameter as SMBCredential;
            await Navigation.PushAsync(new BrowseNetworkPage(credential, "", credential.DeviceName));
        }

        async void OnEdit(object sender, EventArgs e)
        {
            SMBCredential credential = (sender as MenuItem).CommandParameter as SMBCredential;
            await Navigation.PushAsync(new CredentialDetailPage(new CredentialDetailViewModel(credential)));
        }

        public async void OnRefresh(object sender, EventArgs e)
        {
            try
            {
                viewModel.LoadItemsCommand.Execute(null);
            }
            catch (Exception ex)
            {
                // The exception is logged, and its full text is shown to the user.
                MyDebug.WriteLine(ex);
                await DisplayAlert(Strings.LocalizedStrings.Instance["ERROR"], ex.ToString(), Strings.LocalizedStrings.Instance["OK"]);
            }
        }

        public async void OnDelete(object sender, EventArgs e)
        {
            var item = ((MenuItem)sender);


            SMBCredential credential = item.CommandParameter as SMBCredential;

            if (credential != null)
            {

                // Favorites are removed from the list only after the user confirms.
                if (credential.IsFavorite)
                {
                    if (await DisplayAlert(Strings.LocalizedStrings.Instance["CONFIRM_DELETE_TITLE"], string.Format(Strings.LocalizedStrings.Instance["CONFIRM_DELETE_MESSAGE"], credential.DeviceName), Strings.LocalizedStrings.Instance["YES"], Strings.LocalizedStrings.Instance["NO"]))
                    {
                        viewModel.Items.Remove(credential);
                        MessagingCenter.Send(this, "DeleteItem", credential);
                    }
                }
                else
                {
                    // A non-favorite stays in Items and is only reset to its default values before
                    // the message is sent.
                    credential.SetDefaultValues();
                    MessagingCenter.Send(this, "DeleteItem", credential);
                }
            }
        }
    }
}
