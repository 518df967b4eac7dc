/*
 * Shows a list of users and adapts the page to the authentication type, so that the list and the
 * toolbar appear only for UsersWithRights. The constructor applies the stored setting and
 * subscribes to "UpdateAuthentication" messages from UsersViewModel. The PageClosed handler
 * removes that subscription. Selecting or opening a user pushes a detail page, and a confirmed
 * delete removes the user and sends "DeleteItem".
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Qualenix.Controls;

using Qualenix.Models;
using Qualenix.Services;
using Qualenix.Strings;

namespace Qualenix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UsersPage : MyContentPage
    {
        private UsersViewModel viewModel;
        /// <summary>
        /// Receives the toolbar items when they are hidden, so that they can be added back when
        /// UsersWithRights returns. It stays unset until the first hide.
        /// </summary>
        private System.Collections.Generic.IList<ToolbarItem> mBackupToolBar;

        public UsersPage()
        {
            PageClosed += UsersPage_PageClosed;

            InitializeComponent();

            btnAuthenticationType.Text = LocalizedStrings.Instance[AuthenticationTypeHelper.GetKeyString(Settings.AuthenticationType)];

            BindingContext = viewModel = new UsersViewModel(this);

            // Applies the visibility rules at startup too, so the toolbar is hidden right away if
            // the stored type is not UsersWithRights.
            UpdateAuthenticationText(Settings.AuthenticationType);

            MessagingCenter.Subscribe<UsersViewModel, AuthenticationType>(this, "UpdateAuthentication", (obj, pAuthentication) =>
            {
                UpdateAuthenticationText(pAuthentication);
            });
        }

        void UsersPage_PageClosed(object sender, object e)
        {
            PageClosed -= UsersPage_PageClosed;
            // The sender type and message name must match the subscription in the constructor, or
            // the callback would keep running after the page closes.
            MessagingCenter.Unsubscribe<UsersViewModel, AuthenticationType>(this, "UpdateAuthentication");
        }

        private void UpdateAuthenticationText(AuthenticationType pAuthentication)
        {
            if (pAuthentication == AuthenticationType.UsersWithRights)
            {
                // Restores the items only when the toolbar does not already hold two, so applying
                // UsersWithRights twice adds no duplicates.
                if (ToolbarItems.Count != 2)
                {
                    foreach (ToolbarItem item in mBackupToolBar)
                        ToolbarItems.Add(item);
                }                               
            }
            else
            {
                // Hiding twice in a row finds an empty toolbar here, so the earlier backup is not
                // overwritten with an empty list.
                if (ToolbarItems.Count > 0)
                {
                    mBackupToolBar = ToolbarItems.ToList();
                    ToolbarItems.Clear();
                }                
            }
            btnAuthenticationType.Text = LocalizedStrings.Instance[AuthenticationTypeHelper.GetKeyString(pAuthentication)];
            txtAuthenticationDescription.Text = LocalizedStrings.Instance[AuthenticationTypeHelper.GetDescriptionKeyString(pAuthentication)];

            // With the list hidden, the button area spans both rows and fills the space the list
            // leaves.
            Grid.SetRowSpan(gridBtnAuth, pAuthentication == AuthenticationType.UsersWithRights ? 1 : 2);
            ItemsListView.IsVisible = pAuthentication == AuthenticationType.UsersWithRights;
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            var item = args.SelectedItem as User;
            if (item == null)
                return;

            // Clearing the selection lets the same user be tapped again. The resulting null
            // selection returns early at the check above.
            Device.BeginInvokeOnMainThread(() =>
            {
                ItemsListView.SelectedItem = null;
            });

            await Navigation.PushAsync(new UserDetailPage(new UserDetailViewModel(item)));
        }

        async void AddItem_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new NewUserPage());
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Loads only when the list is empty, so coming back from a detail page does not reload
            // it.
            if ((viewModel.Items.Count == 0))
                viewModel.LoadItemsCommand.Execute(null);
        }

        public async void OnOpen(object sender, EventArgs e)
        {
            var user = ((MenuItem)sender).CommandParameter as User;
            if (user == null)
                return;

            await Navigation.PushAsync(new UserDetailPage(new UserDetailViewModel(user)));
        }

        public async void OnDelete(object sender, EventArgs e)
        {
            var user = ((MenuItem)sender).CommandParameter as User;

            if (await DisplayAlert(LocalizedStrings.Instance["CONFIRM_DELETE_TITLE"], string.Format(LocalizedStrings.Instance["CONFIRM_DELETE_MESSAGE"], user.AccountName), LocalizedStrings.Instance["YES"], LocalizedStrings.Instance["NO"]))
            {
                // The row disappears at once, and the message passes the removed user to any
                // "DeleteItem" subscriber.
                viewModel.Items.Remove(user);

                MessagingCenter.Send(this, "DeleteItem", user);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
    }
}
