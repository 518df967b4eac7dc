/*
 * Keeps the list of sharings for a list page and keeps the data store in step with messages from
 * the add, detail and list pages. Loading clears Items and refills it from the store. Each add,
 * update or delete message writes to the store and then broadcasts UpdateSharings, so other
 * listeners can refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

using Xamarin.Forms;

using Qualenix.Models;
using LibUtils;

namespace Qualenix
{
    public class SharingViewModel : BaseViewModel
    {
        public ObservableCollection<Sharing> Items { get; set; }
        public Command LoadItemsCommand { get; set; }

        public SharingViewModel()
        {
            Items = new ObservableCollection<Sharing>();
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

            // Only the add handler also changes Items directly. Update and delete touch just the
            // store, so Items shows those changes only after the next load.
            MessagingCenter.Subscribe<NewSharingPage, Sharing>(this, "AddItem", async (obj, item) =>
            {
                Items.Add(item);
                await SharingDataStore.AddItemAsync(item);
                MessagingCenter.Send(this, "UpdateSharings", new object());
            });
            MessagingCenter.Subscribe<SharingDetailPage, Sharing>(this, "UpdateItem", async (obj, item) =>
            {
                await SharingDataStore.UpdateItemAsync(item);
                MessagingCenter.Send(this, "UpdateSharings", new object());
            });
            MessagingCenter.Subscribe<SharingPage, Sharing>(this, "DeleteItem", async (obj, item) =>
            {
                await SharingDataStore.DeleteItemAsync(item.ID);
                MessagingCenter.Send(this, "UpdateSharings", new object());
            });

        }

        /// <summary>
        /// Drops the three subscriptions made in the constructor, so a disposed instance stops
        /// reacting to page messages.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            MessagingCenter.Unsubscribe<NewSharingPage, Sharing>(this, "AddItem");
            MessagingCenter.Unsubscribe<SharingDetailPage, Sharing>(this, "UpdateItem");
            MessagingCenter.Unsubscribe<SharingPage, Sharing>(this, "DeleteItem");
        }

        async Task ExecuteLoadItemsCommand()
        {
            // A call made while a load is running returns at once, so two loads never interleave
            // Clear and Add.
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                Items.Clear();
                var items = await SharingDataStore.GetItemsAsync(true);
                foreach (var item in items)
                {
                    Items.Add(item);
                }

            }
            catch (Exception ex)
            {
                // Failures are only logged, and Items keeps whatever was added before the error.
                MyDebug.WriteLine(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

}
