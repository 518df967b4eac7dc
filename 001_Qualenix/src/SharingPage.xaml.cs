/*
 * Shows a list of Sharing items bound to a SharingViewModel, loading them when the page appears
 * with an empty list. Tapping a row or choosing Open pushes a SharingDetailPage whose view model
 * receives this page and the item; the add button pushes NewSharingPage. Deleting refuses items
 * whose IsCanDelete is false, asks for confirmation, then removes the item from Items and
 * broadcasts it as "DeleteItem" through MessagingCenter.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Qualenix;
using Qualenix.Models;
using Qualenix.Controls;
using Qualenix.Strings;

namespace Qualenix
{
	public partial class SharingPage : MyContentPage
	{
		SharingViewModel viewModel;

		public SharingPage()
		{
			InitializeComponent();

			BindingContext = viewModel = new SharingViewModel();
		}

		async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            var item = args.SelectedItem as Sharing;
            if (item == null)
                return;

            // Clearing the selection lets the same row be tapped again; the null selection this
            // raises re-enters the handler and stops at the check above.
            Device.BeginInvokeOnMainThread(() => { ItemsListView.SelectedItem = null; });
            await Navigation.PushAsync(new SharingDetailPage(new SharingDetailViewModel(this, item)));
        }

		async void AddItem_Clicked(object sender, EventArgs e)
		{
			await Navigation.PushAsync(new NewSharingPage());
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();

			// Loads only when the list is empty, so coming back from a pushed page keeps the
			// current list.
			if (viewModel.Items.Count == 0)
				viewModel.LoadItemsCommand.Execute(null);
        }

        public async void OnOpen(object sender, EventArgs e)
        {
            var item = ((MenuItem)sender).CommandParameter as Sharing;
            if (item == null)
                return;

            await Navigation.PushAsync(new SharingDetailPage(new SharingDetailViewModel(this, item)));
        }

        public async void OnDelete(object sender, EventArgs e)
        {
            var item = ((MenuItem)sender).CommandParameter as Sharing;

            if (!item.IsCanDelete)
            {
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], LocalizedStrings.Instance["CANT_DELETE_PREDEFINED_SHARINGS"], LocalizedStrings.Instance["OK"]);
                return;
            }

            if (await DisplayAlert(LocalizedStrings.Instance["CONFIRM_DELETE_TITLE"], string.Format(LocalizedStrings.Instance["CONFIRM_DELETE_FILES_MESSAGE"], item.Name), LocalizedStrings.Instance["YES"], LocalizedStrings.Instance["NO"]))
            {
                viewModel.Items.Remove(item);
                MessagingCenter.Send(this, "DeleteItem", item);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
    }
}
