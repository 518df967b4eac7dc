/*
 * Lets the user browse directories and name a file to open or save, depending on the flag given to
 * the constructor. mPathRoot holds the current directory: loading lists its entries into Items
 * through a root file system, and the parent command reloads the directory above it. Selecting
 * joins mPathRoot with FileName and broadcasts the result as OnChooseFileOpen or OnChooseFileSave
 * before popping the page.
 */
using System;
using System.Threading.Tasks;
using Qualenix.FileEntries;
using LibUtils;
using System.Collections.ObjectModel;
using Qualenix.Utils;
using Xamarin.Forms;
using System.Text.RegularExpressions;

namespace Qualenix
{
    public class UCFileChooserViewModel : BaseViewModel
    {
        /// <summary>
        /// Chooses which message name the selected path is sent under.
        /// </summary>
        private bool _bIsOpen;
        private string _TitlePath;
        public ObservableCollection<FileSystemEntry> Items { get; set; }
        public Command LoadItemsCommand { get; set; }
        private Xamarin.Forms.Page mPage;
        internal string mPathRoot;
        private string _FileName;
        public Command ParentItemsCommand { get; set; }
        public Command SelectFileCommand { get; set; }

        public UCFileChooserViewModel(bool bIsOpen, Xamarin.Forms.Page pPage, String pPathRoot)
        {
            _bIsOpen = bIsOpen;
            mPage = pPage;
            mPathRoot = pPathRoot;
            Items = new ObservableCollection<FileSystemEntry>();
            LoadItemsCommand = new Command<string>(async (pPath) => await ExecuteLoadItemsCommand(pPath));

            ParentItemsCommand = new Command(async () =>
            {
                if (mPathRoot != null)
                {
                    // Same rule as the directory chooser: "/sdcard/Music" gives "/sdcard/", and a
                    // bare "/" gives no match, so nothing reloads.
                    var match = Regex.Match(mPathRoot, @".*[\\/](?=\w)");
                    if (match.Success)
                    {
                        await ExecuteLoadItemsCommand(match.Value);
                    }
                }
            });
            SelectFileCommand = new Command(async () =>
            {
                // With an empty or whitespace name, nothing is sent and the page stays open.
                if (!string.IsNullOrWhiteSpace(FileName))
                {
                    var sUrl = LibUtils.Strings.Path.PathCombine(mPathRoot, FileName);
                    MessagingCenter.Send(this, (_bIsOpen) ? "OnChooseFileOpen" : "OnChooseFileSave", sUrl);
                    await mPage.Navigation.PopAsync();
                }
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
        public string FileName
        {
            get { return _FileName; }
            set
            {
                _FileName = value;
                OnPropertyChanged("FileName");
            }
        }

        async Task ExecuteLoadItemsCommand(string pPath)
        {
            if (IsBusy)
                return;
            // A null path means the current directory, and with neither set the listing starts at
            // "/". Backslashes are normalised so the parent regex and the path join see forward
            // slashes.
            if (pPath == null) pPath = mPathRoot;
            pPath = (pPath != null) ? pPath.Replace("\\", "/") : "/";
            mPathRoot = pPath;
            IsBusy = true;
            try
            {
                ErrorMessage = null;

                // Unlike the directory chooser, this always lists through the root file system
                // without asking for access first.
                var root = (new RootFileSystem("/"));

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
                // The message is shown through ErrorMessage, which each new load clears. The list
                // stays empty after a failed listing.
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

}
