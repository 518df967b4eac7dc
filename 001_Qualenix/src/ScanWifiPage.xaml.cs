/*
 * Shows a list bound to a view model that holds this page, loads items the first time the page
 * appears with an empty list, clears each row selection, and on save calls the view model's Save
 * before navigating back.
 */
using Qualenix.Utils;
using System;
using Xamarin.Forms;

using Xamarin.Forms.Xaml;

namespace Qualenix
{
    public partial class ScanWifiPage : Qualenix.Controls.MyContentPage
    {
        ScanWifiViewModel viewModel;

        public ScanWifiPage()
        {
            InitializeComponent();

            viewModel = new ScanWifiViewModel(this);
            BindingContext = viewModel;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // The count check keeps a return to this page from reloading items already present.
            if (viewModel.Items.Count == 0)
            {
                viewModel.LoadItemsCommand.Execute(null);
            }
        }

        async void ItemsListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() => {
                // Clearing the selection leaves no row highlighted after a tap.
                ItemsListView.SelectedItem = null;
            });
        }

        async void Save_Clicked(object sender, EventArgs e)
        {
            viewModel.Save();
            // Save is not awaited, so the pop follows as soon as Save returns.
            await Navigation.PopAsync();
        }
    }
}
