/*
 * Shows the list of file shares on the start page and opens the settings page.
 * ExecuteLoadItemsCommand replaces Items with the result of SharingDataStore.GetShares, or shows
 * the localized empty message or the exception text in ErrorMessage. DisplaySettingsCommand pushes
 * a SettingsPage onto the navigation stack of the page passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using LibUtils;
using SMBLib.Server; 

using SMBLib.Client;
using Xamarin.Forms;

using Qualenix.Controls;

namespace Qualenix
{
    public class ExploreSharesViewModel : BaseViewModel
    {
        public ObservableCollection<FileSystemShare> Items { get; set; }
        public Command LoadItemsCommand { get; set; }
        public Command DisplaySettingsCommand { get; set; }
        MyContentPage mPage;
        public ExploreSharesViewModel(MyContentPage pPage)
        {
            Items = new ObservableCollection<FileSystemShare>();
            mPage = pPage;
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            DisplaySettingsCommand = new Command(async () =>
            {
                SettingsPage vSettingsPage = new SettingsPage();
                // The settings title is bound to the localized SETTINGS entry rather than set
                // once, so it takes its text through the binding.
                vSettingsPage.SetBinding(ContentPage.TitleProperty, new Binding("STRINGS[SETTINGS].Value", source: Qualenix.Strings.LocalizedStrings.Instance));
                await mPage.Navigation.PushAsync(vSettingsPage);
            });
        }


        async Task ExecuteLoadItemsCommand()
        {
            // A load requested while another is running is ignored, not queued.
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                // The error text is reset before loading, and a null or empty share list then gets
                // the localized empty message.
                ErrorMessage = null;
                Items.Clear();
                IList<FileSystemShare> vShares = await Qualenix.SharingDataStore.GetShares(true);
                if (vShares != null)
                {
                    foreach (FileSystemShare oneShare in vShares)
                    {
                        Items.Add(oneShare);
                    }
                }
                if (vShares == null || vShares.Count == 0)
                {
                    ErrorMessage = Qualenix.Strings.LocalizedStrings.Instance["THIS_FOLDER_IS_EMPTY"];
                }
                
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine(ex);
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        
    }
}
