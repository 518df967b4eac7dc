/*
 * Presents a directory browser whose view model, built with the starting path ("/" by default),
 * holds the listed entries and the current path in mPathRoot. Tapping an entry reloads the list
 * from that entry's full name, and pressing back offers to save if the path has changed.
 */
using System;
using LibUtils;
using Qualenix.Controls;
using Qualenix.Strings;
using Xamarin.Forms;

namespace Qualenix
{
    public partial class UCDirectoryChooser : MyContentPage
    {
        private UCDirectoryChooserViewModel viewModel;
        /// <summary>
        /// Kept so the back handler can compare it with the view model's mPathRoot.
        /// </summary>
        private string mOriginalPath;

        public UCDirectoryChooser() : this("/"){}

        public UCDirectoryChooser(string pPath)
        {
            this.InitializeComponent();

            this.mOriginalPath = pPath;
            this.viewModel = new UCDirectoryChooserViewModel(this, pPath);
            BindingContext = viewModel;
        }

        protected override bool OnBackButtonPressed()
        {
            var hasChanged = this.mOriginalPath != this.viewModel.mPathRoot;
            if (hasChanged)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (await this.DisplayAlert(
                        LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_TITLE"],
                        LocalizedStrings.Instance["SAVE_BEFORE_CLOSING_DESCRIPTION"],
                        LocalizedStrings.Instance["SAVE"],
                        LocalizedStrings.Instance["CLOSE"]))//save before closing
                    {
                        this.viewModel.SaveFolderCommand.Execute(null);
                    }
                    else
                    {
                        await Navigation.PopAsync();
                    }
                });
            }
            // Returning true cancels the default back navigation, leaving the dialog to save or
            // pop the page; false lets the page close normally.
            return hasChanged;
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            // Loads only when the list is empty, so coming back to the page keeps the current
            // listing.
            if (this.viewModel.Items.Count == 0)
            {
                this.viewModel.LoadItemsCommand.Execute(null);
            }
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // Also catches the null selection raised when the selection is cleared below.
            if (!(args.SelectedItem is FileSystemEntry item))
            {
                return;
            }

            Device.BeginInvokeOnMainThread(() => {
                // Clearing the selection lets the same row be tapped again.
                ItemsListView.SelectedItem = null;
            });

            this.viewModel.LoadItemsCommand.Execute(item.FullName);
        }
    }
}
