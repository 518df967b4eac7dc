/*
 * Lets the user browse directories and pick one. mPathRoot holds the current directory: loading
 * lists its entries into Items and records it, and the parent command reloads the directory above
 * it. The save command broadcasts mPathRoot as OnChooseFolder and pops the page. Listing uses a
 * root file system when root access is granted and a storage file system otherwise.
 */
using Qualenix.FileEntries;
using LibUtils;
using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Qualenix
{
    public class UCDirectoryChooserViewModel : BaseViewModel
    {
        private string _TitlePath;
        public ObservableCollection<FileSystemEntry> Items { get; set; }
        public Command LoadItemsCommand { get; set; }
        private Xamarin.Forms.Page mPage;
        internal string mPathRoot;
        public Command ParentItemsCommand { get; set; }
        public Command SaveFolderCommand { get; set; }

        public UCDirectoryChooserViewModel(Xamarin.Forms.Page pPage, String pPathRoot)
        {
            mPage = pPage;
            mPathRoot = pPathRoot;
            Items = new ObservableCollection<FileSystemEntry>();
            LoadItemsCommand = new Command<string>(async (pPath) => await ExecuteLoadItemsCommand(pPath));

            ParentItemsCommand = new Command(async () =>
            {
                if (mPathRoot != null)
                {
                    // Greedy match up to the last slash or backslash that is followed by a word
                    // character. For example, "/sdcard/Music" gives "/sdcard/", and "/sdcard/"
                    // gives "/". A bare "/" does not match, so the command does nothing at the
                    // top.
                    var match = Regex.Match(mPathRoot, @".*[\\/](?=\w)");
                    if (match.Success)
                    {
                        await ExecuteLoadItemsCommand(match.Value);
                    }
                }
            });
            SaveFolderCommand = new Command(async () =>
            {
                MessagingCenter.Send(this, "OnChooseFolder", mPathRoot);
                await mPage.Navigation.PopAsync();
            });
        }


        public string TitlePath
        {
            get { return _TitlePath; }
            set
            {
                _TitlePath = value;
                OnPropertyChanged("TitlePath");
            }
        }

        async Task ExecuteLoadItemsCommand(string pPath)
        {
            if (IsBusy)
                return;
            // A null argument reloads the current directory, and backslashes become forward
            // slashes. mPathRoot is set before listing, so it changes even when the listing then
            // fails.
            if (pPath == null) pPath = mPathRoot;
            pPath = (pPath != null) ? pPath.Replace("\\", "/") : "/";
            mPathRoot = pPath;
            IsBusy = true;
            try
            {
                ErrorMessage = null;

                string sAccessError = null;
                FileSystem root;
                // Access is requested on every load. Both file systems are rooted at "/" and get
                // the full path to list.
                bool bIsRootAccess = Utils.AndroidRootAccess.Current.RequestAccess(out sAccessError);
                if (!bIsRootAccess)
                {
                    root = (new StorageFileSystem("/"));
                }
                else
                {
                    root = (new RootFileSystem("/"));
                }

                Items.Clear();

                TitlePath = (pPath == null) ? "/" : pPath;

                var items = await root.ListEntriesInDirectory(pPath);
                foreach (var item in items)
                {
                    Items.Add(item);
                }

            }
            catch (Exception ex)
            {
                MyDebug.WriteLine(ex);
                // ErrorMessage is cleared at the start of each load, so it only reports the latest
                // failure. Items may already be empty at this point.
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
