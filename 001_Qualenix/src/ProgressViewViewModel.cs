/*
 * Keeps a list of progress entries that outlives its pages. The static CacheItems list holds every
 * current entry, and each new instance copies it into its own observable Items. Messages from
 * CopyCutPasteService add or remove an entry in both the cache and Items, with each change run on
 * the main thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LibUtils;
using Qualenix.Models;
using Qualenix.Strings;
using Xamarin.Forms;
using Qualenix.Services;
using Qualenix.Utils;

namespace Qualenix
{
    class ProgressViewViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared by all instances and locked whenever it is read or changed.
        /// </summary>
        public static List<ProgressEntry> CacheItems { get; set; }
        public ObservableCollection<ProgressEntry> Items { get; set; }

        static ProgressViewViewModel()
        {
            CacheItems = new List<ProgressEntry>();
        }

        public ProgressViewViewModel()
        {
            Items = new ObservableCollection<ProgressEntry>();

            // Copying under the lock keeps a concurrent add or remove from changing the list
            // during enumeration.
            lock (ProgressViewViewModel.CacheItems)
            {
                foreach (ProgressEntry vOneEntry in ProgressViewViewModel.CacheItems)
                {
                    Items.Add(vOneEntry);
                }
            }

            MessagingCenter.Subscribe<CopyCutPasteService, ProgressEntry>(this, "AddProgressEntry", async (CopyCutPasteService sender, ProgressEntry item) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    lock (ProgressViewViewModel.CacheItems)
                    {
                        // The Contains checks make a repeated add a no-op in both lists.
                        if (!ProgressViewViewModel.CacheItems.Contains(item))
                            ProgressViewViewModel.CacheItems.Add(item);
                    }
                    if (!Items.Contains(item))
                        Items.Add(item);
                });
            });

            MessagingCenter.Subscribe<CopyCutPasteService, ProgressEntry>(this, "RemoveProgressEntry", async (CopyCutPasteService sender, ProgressEntry item) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    lock (ProgressViewViewModel.CacheItems)
                    {
                        // Removing an entry not present is likewise a no-op.
                        if (ProgressViewViewModel.CacheItems.Contains(item))
                            ProgressViewViewModel.CacheItems.Remove(item);
                    }
                    if (Items.Contains(item))
                        Items.Remove(item);
                });
            });
        }
    }
}
