/*
 * Lists one folder of a file share and carries out the folder's file operations for the browse
 * page. ExecuteLoadItemsCommand fills Items from the share owner's file system at mPath. Delete,
 * paste, picker copy, mkdir and rename each work through that file system and then update Items on
 * the main thread, either by removing entries or by running LoadItemsCommand again.
 * HasClipboardDataAvailable follows a "CopyPasteNewItems" message that the constructor subscribes
 * to and Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using LibUtils;
using SMBLib.Server;

using SMBLib.Client;

using SMBLib;
using Xamarin.Forms;
using Qualenix.Controls;
using Qualenix.Services;

namespace Qualenix
{
    public class BrowseViewModel : BaseViewModel
    {
        public ObservableCollection<FileSystemEntry> Items { get; set; }
        public Command LoadItemsCommand { get; set; }

        Controls.MyContentPage mPage; 
        FileSystemShare mFileSystemShare;
        /// <summary>
        /// mPath is the folder that every refresh lists and that picker copies write into; mPage is
        /// handed to CopyCutPasteService for pastes and picker copies.
        /// </summary>
        string mPath; 

        bool isMultiSelect;
        public bool IsMultiSelect
        {
            get { return isMultiSelect; }
            set { SetProperty(ref isMultiSelect, value); }
        }

        public BrowseViewModel(Controls.MyContentPage pPage, FileSystemShare pFileSystemShare, string pPath, string pTitle)
        {
            Title = pTitle; 
            mPage = pPage;
            mFileSystemShare = pFileSystemShare;
            mPath = pPath;
            Items = new ObservableCollection<FileSystemEntry>();
            // The command wraps the async loader, so Execute returns before the listing finishes
            // and callers cannot await the refresh.
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

            // Starts from the service's current clipboard state; later changes arrive through the
            // message below.
            HasClipboardDataAvailable = CopyCutPasteService.HasClipboardDataAvailable;
            // The message payload says whether the clipboard now holds items, and the bound
            // property is set on the main thread because the UI observes it.
            MessagingCenter.Subscribe(this, "CopyPasteNewItems", new Action<CopyCutPasteService, bool>((a, pbIsNewItems) => {
                // MUST UPDATE UI THREAD 
                Device.BeginInvokeOnMainThread(() => {
                    HasClipboardDataAvailable = pbIsNewItems; 
                });
            }));
        }

        public override void Dispose()
        {
            base.Dispose();
            // Removes the subscription made in the constructor; it must match the same sender
            // type, argument type and message name.
            MessagingCenter.Unsubscribe<CopyCutPasteService, bool>(this, "CopyPasteNewItems");
        }

        bool hasClipboardDataAvailable;
        public bool HasClipboardDataAvailable
        {
            get { return hasClipboardDataAvailable; }
            set { SetProperty(ref hasClipboardDataAvailable, value); }
        }

        async Task ExecuteLoadItemsCommand()
        {
            // Drops a load requested while one is running, so a refresh asked for mid-load is
            // skipped rather than queued.
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                ErrorMessage = string.Empty;
                // Clearing before the fetch means a failing fetch leaves an empty list with only
                // the error text shown.
                Items.Clear();
                // The file system is obtained from the share's owner on each call, as in every
                // other operation here.
                List<FileSystemEntry> vEntries =  await mFileSystemShare.Owner.CreateFileSystem().ListEntriesInDirectory(mPath);
                if (vEntries != null)
                {
                    foreach (FileSystemEntry vOneEntry in vEntries)
                    {
                        Items.Add(vOneEntry);
                    }
                }
                // A null or empty result shows the localized empty-folder message in place of
                // items.
                if(vEntries == null || vEntries.Count == 0)
                {
                    ErrorMessage = Qualenix.Strings.LocalizedStrings.Instance["THIS_FOLDER_IS_EMPTY"];
                }
            }
            catch (Exception ex)
            {
                // The exception text becomes the visible error, and the list stays empty from the
                // earlier Clear.
                ErrorMessage = ex.Message;
                MyDebug.WriteLine(ex); 
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Delete entries in share or remote server
        /// </summary>
        /// <param name="pFileSystemEntries"></param>
        /// <param name="pbRemoveUIItems"></param>
        /// <returns></returns>
        public async Task DeleteEntries(IList<FileSystemEntry> pFileSystemEntries, bool pbRemoveUIItems)
        {
            bool vbModifications = false;
            List<FileSystemEntry> vFileSystemEntries = pFileSystemEntries.ToList();
            // A second copy of the input is kept only when UI removal is asked for, so the removal
            // loop does not depend on the caller's list.
            List<FileSystemEntry> vCopyItems = pbRemoveUIItems ? pFileSystemEntries.ToList() : null; 
            using (System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource())
            {
                // The token source is never cancelled here and is disposed once the delete has
                // finished.
                vbModifications = await CopyCutPasteService.Delete(null, mFileSystemShare.Owner.CreateFileSystem(), vFileSystemEntries, cts);
            }
            // Both flags are plain bools, so the non-short-circuit & gives the same result as &&:
            // rows are removed only if asked and the service reported changes.
            if (pbRemoveUIItems & vbModifications)
            {
                // Refresh UI
                Device.BeginInvokeOnMainThread(() =>
                {
                    foreach (FileSystemEntry vOneFSE in vCopyItems)
                    {
                        // Removal first tries the same object; if the list holds a different
                        // object for the same path, for example after a reload, it falls back to
                        // matching FullName.
                        if (!Items.Remove(vOneFSE))
                        {
                            // Maybe copy
                            FileSystemEntry vFoundItem = Items.FirstOrDefault(a => a.FullName == vOneFSE.FullName);
                            if (vFoundItem != null)
                            {
                                Items.Remove(vFoundItem);
                            }
                        }
                    }
                });
            }
        }

        public async Task PasteEntries(string pPath, bool pbIsUpdateUI)
        {
            using (System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource())
            {
                // Pastes into pPath, which may differ from mPath, while the refresh below always
                // lists mPath.
                await CopyCutPasteService.Paste(mPage, null, mFileSystemShare.Owner.CreateFileSystem(), pPath, cts); 
            }
            // updated UI
            if (pbIsUpdateUI)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    LoadItemsCommand.Execute(null);
                });
            }
        }

        public void CopyItems(IList<FileSystemEntry> pFileSystemEntries)
        {
            // Copy and cut only record the selection together with this share's file system in the
            // service; nothing is transferred until PasteEntries.
            CopyCutPasteService.SetCopy(null, mFileSystemShare.Owner.CreateFileSystem(), pFileSystemEntries);
        }

        public void CutItems(IList<FileSystemEntry> pFileSystemEntries)
        {
            CopyCutPasteService.SetCut(null, mFileSystemShare.Owner.CreateFileSystem(), pFileSystemEntries);
        }

        public async Task CreateDirectory(string pPath, string pDirectoryName)
        {
            // Surrounding spaces are removed from the name; a null name throws here before
            // anything is created.
            pDirectoryName = pDirectoryName.Trim();
            string vNewDirectory = LibUtils.Strings.Path.PathCombine(pPath, pDirectoryName);
            await mFileSystemShare.Owner.CreateFileSystem().CreateDirectory(vNewDirectory);
            // UI 
            Device.BeginInvokeOnMainThread(() =>
            {
                LoadItemsCommand.Execute(null);
            });
        }

        public async Task Rename(FileSystemEntry pFileSystemEntry, string pNewName)
        {
            pNewName = pNewName.Trim();
            string vNewPath = pFileSystemEntry.FullName;
            // Example: FullName "/docs/old/" and Name "old" become "/docs/old", then "/docs/" +
            // "new" = "/docs/new". This requires FullName to end with Name once a single trailing
            // separator is removed.
            if (vNewPath.EndsWith("/") || vNewPath.EndsWith("\\")) vNewPath = vNewPath.Substring(0, vNewPath.Length - 1); // Remove last entry directory if necessary
            vNewPath = vNewPath.Substring(0, vNewPath.Length - pFileSystemEntry.Name.Length) + pNewName;
            // Renaming is done as a move inside the same file system, from the old full path to
            // the new one.
            await mFileSystemShare.Owner.CreateFileSystem().Move(pFileSystemEntry.FullName, vNewPath);

            Device.BeginInvokeOnMainThread(() =>
            {
                LoadItemsCommand.Execute(null);
            });
        }

        // Copy files from file picker
        public async Task CopyFilesFromFilePicker()
        {
            // The picker result pairs the source file system (Item1) with the picked entries
            // (Item2); nothing happens when no entry was picked.
            var vFileSelected = await CopyCutPasteService.SelectFilesWithFilePicker();
            var vsFileSystemOut = vFileSelected.Item1;
            var vItemsIn = vFileSelected.Item2;
            if (vItemsIn != null && vItemsIn.Count > 0)
            {
                
                using (System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource())
                {
                    // The picked entries are copied into the folder on display (mPath), and the
                    // list is then reloaded.
                    await CopyCutPasteService.CopyPaste(mPage, vItemsIn, null, vsFileSystemOut, null, mFileSystemShare.Owner.CreateFileSystem(), mPath, cts);
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    LoadItemsCommand.Execute(null);
                });
            }
        }
    }
}
