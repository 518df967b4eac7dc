/*
 * Lets the user browse folders and pick a file name. The constructor gives the open flag, the page
 * and the start path to a view model, which becomes the binding context. The view model's load
 * command fills the list when the page first appears and again whenever a folder is tapped.
 * Tapping a file copies its name into the view model.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using LibUtils;

namespace Qualenix
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class UCFileChooser : Controls.MyContentPage
	{
		UCFileChooserViewModel viewModel;
        private String mOriginalPath;
        private Boolean _IsOpen;
		
		/// <summary>
		/// The default starts at "/" with the flag false and no suggested name.
		/// </summary>
		public UCFileChooser () : this(false, "/", String.Empty)
		{			
		}

		public UCFileChooser (bool bIsOpen, string pPath, string pSuggestedFileName)
		{
			InitializeComponent ();
            _IsOpen = bIsOpen;
            mOriginalPath = pPath;

            viewModel = new UCFileChooserViewModel (bIsOpen, this, pPath);
            viewModel.FileName = pSuggestedFileName;
            BindingContext = viewModel;
            txtFileName.Text = pSuggestedFileName;
		}

		protected override bool OnBackButtonPressed()
		{
            // Returning false lets the default back navigation proceed.
            return false;
		}

        protected override async void OnAppearing()
        {
            base.OnAppearing();      

            // Loading only when the list is empty keeps the current folder when the page
            // reappears.
            if (viewModel.Items.Count == 0)
            {
                viewModel.LoadItemsCommand.Execute(null);
            }
        }

        async void OnItemSelected (object sender, SelectedItemChangedEventArgs args)
        {
            var item = args.SelectedItem as FileSystemEntry;
            if (item == null)
                return;

            // Clearing the selection lets the same entry be tapped again. This is done on the main
            // thread because it changes the view.
            Device.BeginInvokeOnMainThread(() =>
            {
                ItemsListView.SelectedItem = null;
            });


            if (item.IsDirectory)
            {
                viewModel.LoadItemsCommand.Execute(item.FullName);
                // With the flag set, a name picked in the previous folder is cleared on entering a
                // new one.
                if(_IsOpen)
                    viewModel.FileName = string.Empty;
            }
            else
                viewModel.FileName = item.Name;
        } 
    }       
}
