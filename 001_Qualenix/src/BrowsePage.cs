/*
 * Shows one directory of a file system share in a list and lets the user open, enter, rename,
 * create, delete, copy, cut and paste entries, with the work itself done by a BrowseViewModel that
 * the constructor builds and binds as BindingContext. Tapping a directory pushes a new BrowsePage
 * for the sub-path that GetFileRelativeName computes, and tapping a file pushes an OpenPage. A
 * toolbar toggle switches the list between single mode, where a tap navigates, and multiple mode,
 * where the selection only enables the batch buttons. Context-menu actions and toolbar buttons
 * share handlers that merge the tapped entry with any multi-selection. Renaming and folder
 * creation use overlay grids on the page, and failures are logged and shown in an alert.
 */
using SMBLib.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using LibUtils;
using System.IO;
using Xamarin.Forms.Xaml;
using Qualenix.Strings;

namespace Qualenix
{
    public partial class BrowsePage : Controls.MyContentPage
    {
        /// <summary>
        /// Bound as BindingContext; every list operation and file action is forwarded to it.
        /// </summary>
        private BrowseViewModel viewModel;
        /// <summary>
        /// The share being browsed; its root file system decides how GetFileRelativeName strips
        /// paths, and it is passed to OpenPage.
        /// </summary>
        private FileSystemShare m_FileSystemShare = null;
        /// <summary>
        /// Path of this page's directory relative to the share root; it is the target for new
        /// folders and for a paste that has no directory entry.
        /// </summary>
        private string m_RelativePath;
        /// <summary>
        /// Entry picked by OnRename, kept until BtnRename_Clicked applies the new name.
        /// </summary>
        private FileSystemEntry mCurrentRenameFile;

        /// <summary>
        /// Chains to the parameterless constructor first, so the view model is created and bound
        /// after that constructor has run.
        /// </summary>
        public BrowsePage(FileSystemShare pFileSystemShare, string pRelativePath, string pTitle) : this()
        {
            m_FileSystemShare = pFileSystemShare;
            m_RelativePath = pRelativePath;
            viewModel = new BrowseViewModel(this, m_FileSystemShare, m_RelativePath, pTitle);
            BindingContext = viewModel;
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            // Loads only when the list is empty, so coming back to this page from a child page
            // keeps the current items instead of reloading them.
            if (viewModel.Items.Count == 0)
                viewModel.LoadItemsCommand.Execute(null);
        }

        void ItemsListView_OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // In single mode a selection means navigation; in multiple mode it only turns the
            // batch buttons on when at least one item is selected.
            if (ItemsListView.SelectionMode != Controls.ListViewSelectionMode.Multiple)
                OnItemSelected(sender, args);
            else
                Device.BeginInvokeOnMainThread(() => EnableBatchButtonsItems(ItemsListView.SelectedItems != null && ItemsListView.SelectedItems.Count > 0));
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // Deselection events carry a null item and are dropped here, as is anything that is
            // not a FileSystemEntry.
            if (!(args.SelectedItem is FileSystemEntry item))
                return;

            // Clearing the selection lets the same row be tapped again; the resulting event has a
            // null item and returns at the check above.
            Device.BeginInvokeOnMainThread(() => ItemsListView.SelectedItem = null);

            if (item.IsDirectory)
            {
                // Go inside directory
                string vRelativeDir = GetFileRelativeName(m_FileSystemShare, item);
                // The child page gets the share-relative path of the directory and uses the entry
                // name as its title.
                await Navigation.PushAsync(new BrowsePage(m_FileSystemShare, vRelativeDir, item.Name));
            }
            else
            {
                // Files are opened against the root file system of the share, not the share
                // itself.
                OpenPage vOpenPage = new OpenPage(m_FileSystemShare.GetParentFileSystem().GetRootFileSystem(), null, item);
                await Navigation.PushAsync(vOpenPage);
            }
        }

        /// <summary>
        /// Starts from FullName and strips the root prefix according to the kind of root file
        /// system; for any other kind, FullName is returned unchanged. Every caller passes
        /// m_FileSystemShare, so the checks and the RootPath lookups refer to the same root.
        /// </summary>
        private string GetFileRelativeName(FileSystemShare pFileSystemShare, FileSystemEntry pFileSystemEntry)
        {
            string vResult = pFileSystemEntry.FullName;
            // Plain path roots cut by length: RootPath "/storage/x" (10 chars) turns
            // "/storage/x/Docs" into "/Docs".
            if (pFileSystemShare.GetParentFileSystem().GetRootFileSystem() is FileEntries.StorageFileSystem)
                vResult = pFileSystemEntry.FullName.Substring((m_FileSystemShare.GetParentFileSystem().GetRootFileSystem() as FileEntries.StorageFileSystem).RootPath.Length);
            if (pFileSystemShare.GetParentFileSystem().GetRootFileSystem() is FileEntries.RootFileSystem)
                vResult = pFileSystemEntry.FullName.Substring((m_FileSystemShare.GetParentFileSystem().GetRootFileSystem() as FileEntries.RootFileSystem).RootPath.Length);
            // For content URIs the relative part is the entry's document id minus the root tree's
            // document id; a tree id of 8 chars and a document id "primary:Music" give "Music".
            if (pFileSystemShare.GetParentFileSystem().GetRootFileSystem() is FileEntries.StorageAccessFrameworkSystem)
            {
                // content path is like content://com.android.externalstorage.documents/tree/primary%caldjf%alfd
                var vUri = Android.Net.Uri.Parse(pFileSystemEntry.FullName);
                string vDocId = Android.Provider.DocumentsContract.GetDocumentId(vUri);
                vResult = vDocId.Substring(Android.Provider.DocumentsContract.GetTreeDocumentId(Android.Net.Uri.Parse((m_FileSystemShare.GetParentFileSystem().GetRootFileSystem() as FileEntries.StorageAccessFrameworkSystem).RootPath)).Length);
            }
            return vResult;
        }

        void TbiSelectionMode_Clicked(object sender, EventArgs e)
        {
            // Flips between single and multiple mode, and the view model is told whether
            // multi-select is now on.
            ItemsListView.SelectionMode = (ItemsListView.SelectionMode == Controls.ListViewSelectionMode.Single
                                            ? Controls.ListViewSelectionMode.Multiple : Controls.ListViewSelectionMode.Single);
            viewModel.IsMultiSelect = (ItemsListView.SelectionMode == Controls.ListViewSelectionMode.Multiple);
            // The batch buttons start disabled after either switch.
            EnableBatchButtonsItems(false);
        }

        void EnableBatchButtonsItems(bool pIsEnable)
        {
            // Paste is not part of this group and keeps its own state.
            btnCopy.IsEnabled = btnCut.IsEnabled = btnDelete.IsEnabled = pIsEnable;
        }

        void OnOpen(object sender, EventArgs e)
        {
            // Reuses the tap path by wrapping the entry in selection event args; a null entry is
            // then ignored by OnItemSelected.
            var vFileSystemEntry = ((MenuItem)sender).CommandParameter as FileSystemEntry;
            OnItemSelected(sender, new SelectedItemChangedEventArgs(vFileSystemEntry));
        }

        public async void OnSelectAll(object sender, EventArgs e)
        {
            ItemsListView.SelectionMode = Controls.ListViewSelectionMode.Multiple;
        }

        public async void OnDelete(object sender, EventArgs e)
        {
            try
            {
                // From a context menu the sender is a MenuItem that carries the entry; from the
                // toolbar button the cast gives null, so only the multi-selection is used.
                FileSystemEntry vItem = (sender as MenuItem)?.CommandParameter as FileSystemEntry;
                // The list's selection counts only in multiple mode; otherwise the list starts
                // empty.
                List<FileSystemEntry> vListItems = (ItemsListView.SelectedItems != null && ItemsListView.SelectionMode == Controls.ListViewSelectionMode.Multiple ?
                                                            (ItemsListView.SelectedItems.Cast<FileSystemEntry>()).ToList() :
                                                            new List<FileSystemEntry>());
                // Adds the tapped entry unless it is already selected, so no entry is deleted
                // twice.
                if (vItem != null && !vListItems.Contains(vItem))
                    vListItems.Add(vItem);

                // With nothing to delete no prompt appears. The message names at most three
                // entries: five selected items a to e read "a, b, c, ...". Deletion runs only
                // after YES.
                if (vListItems.Count > 0 && 
                    await DisplayAlert(LocalizedStrings.Instance["CONFIRM_DELETE_TITLE"], 
                                        string.Format(LocalizedStrings.Instance["CONFIRM_DELETE_MESSAGE"], 
                                                        string.Format("{0}{1}", 
                                                            string.Join(", ", vListItems.Take(Math.Min(3, vListItems.Count)).Select(a => a.Name)), 
                                                            (vListItems.Count > 3 ? ", ..." : string.Empty))), 
                                        LocalizedStrings.Instance["YES"], LocalizedStrings.Instance["NO"]))
                    await viewModel.DeleteEntries(vListItems, true);
            }
            catch (NotImplementedException)
            {
                // A NotImplementedException from the view model is shown as an action that is not
                // permitted, not as a raw error.
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], LocalizedStrings.Instance["ACTION_NOT_PERMITTED"], LocalizedStrings.Instance["OK"]);
            }
            catch (Exception vException)
            {
                MyDebug.WriteLine(vException);
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], vException.ToString(), LocalizedStrings.Instance["OK"]);
            }
            finally
            {
                // Runs on every outcome and recomputes the batch buttons, since the deletion may
                // have changed the selection.
                Device.BeginInvokeOnMainThread(() => EnableBatchButtonsItems(ItemsListView.SelectionMode == Controls.ListViewSelectionMode.Multiple && ItemsListView.SelectedItems != null && ItemsListView.SelectedItems.Count > 0));
            }
        }

        public async void OnRefresh(object sender, EventArgs e)
        {
            try
            {
                // Also called after a failed paste, so the list is reloaded from the file system.
                viewModel.LoadItemsCommand.Execute(null);
            }
            catch (Exception vException)
            {
                MyDebug.WriteLine(vException);
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], vException.ToString(), LocalizedStrings.Instance["OK"]);
            }
        }

        async void tbiAdd_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The action sheet returns the text of the chosen button, so it is compared with
                // the same localized strings; Cancel or dismissal matches neither branch.
                string vResult = await DisplayActionSheet(LocalizedStrings.Instance["ADD"], LocalizedStrings.Instance["CANCEL"], null, LocalizedStrings.Instance["CREATE_FOLDER"], LocalizedStrings.Instance["IMPORT_FILES"]);
                if (vResult == LocalizedStrings.Instance["CREATE_FOLDER"])
                {
                    // Only shows the overlay; the folder is created in BtnNewDirectory_Clicked.
                    gridNewDirectory.IsVisible = true;
                }
                else if (vResult == LocalizedStrings.Instance["IMPORT_FILES"])
                {
                    await viewModel.CopyFilesFromFilePicker();
                }
            }
            catch (Exception vException)
            {
                MyDebug.WriteLine(vException);
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], vException.ToString(), LocalizedStrings.Instance["OK"]);
            }
        }

        void BtnCancelNewDirectory_Clicked(object sender, EventArgs e)
        {
            gridNewDirectory.IsVisible = false;
        }

        async void BtnNewDirectory_Clicked(object sender, EventArgs e)
        {
            try
            {
                // A blank name skips creation but still closes and clears the overlay; if creation
                // throws, the overlay stays open with the name kept.
                if (!string.IsNullOrWhiteSpace(txtDirectoryName.Text))
                    await viewModel.CreateDirectory(m_RelativePath, txtDirectoryName.Text);
                gridNewDirectory.IsVisible = false;
                txtDirectoryName.Text = string.Empty;
            }
            catch (Exception vException)
            {
                MyDebug.WriteLine(vException);
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], vException.ToString(), LocalizedStrings.Instance["OK"]);
            }
        }

        void OnRename(object sender, EventArgs e)
        {
            MenuItem vMenuItem = sender as MenuItem;
            mCurrentRenameFile = vMenuItem?.CommandParameter as FileSystemEntry;
            if (mCurrentRenameFile != null)
            {
                // Prefills the current name so the user edits it rather than retyping it.
                txtFileName.Text = mCurrentRenameFile.Name;
                gridRenameOverlay.IsVisible = true;
            }
        }

        void BtnCancelRename_Clicked(object sender, EventArgs e)
        {
            gridRenameOverlay.IsVisible = false;
        }

        async void BtnRename_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Case-sensitive compare: an unchanged name just closes the overlay, while a
                // change in case alone counts as a rename.
                if (mCurrentRenameFile != null && string.Compare(mCurrentRenameFile.Name, txtFileName.Text, false) != 0)
                    await viewModel.Rename(mCurrentRenameFile, txtFileName.Text);

                gridRenameOverlay.IsVisible = false;
            }
            catch (Exception vException)
            {
                MyDebug.WriteLine(vException);
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], vException.ToString(), LocalizedStrings.Instance["OK"]);
            }
        }

        /// <summary>
        /// True while either overlay is shown.
        /// </summary>
        public bool IsPopupOpened { get { return gridRenameOverlay.IsVisible || gridNewDirectory.IsVisible; } }

        public void OnCopy(object sender, EventArgs e)
        {
            FileSystemEntry vItem = (sender as MenuItem)?.CommandParameter as FileSystemEntry;
            // Same merge as in OnDelete: the multi-selection in multiple mode plus the tapped
            // entry, without duplicates; the list may be empty.
            List<FileSystemEntry> vListItems = (ItemsListView.SelectedItems != null && ItemsListView.SelectionMode == Controls.ListViewSelectionMode.Multiple ?
                                                        (ItemsListView.SelectedItems.Cast<FileSystemEntry>()).ToList() :
                                                        new List<FileSystemEntry>());
            if (vItem != null && !vListItems.Contains(vItem))
                vListItems.Add(vItem);

            viewModel.CopyItems(vListItems);
        }

        public void OnCut(object sender, EventArgs e)
        {
            FileSystemEntry vItem = (sender as MenuItem)?.CommandParameter as FileSystemEntry;
            // Same merge as in OnCopy; only the view model call differs.
            List<FileSystemEntry> vListItems = (ItemsListView.SelectedItems != null && ItemsListView.SelectionMode == Controls.ListViewSelectionMode.Multiple ?
                                                        (ItemsListView.SelectedItems.Cast<FileSystemEntry>()).ToList() :
                                                        new List<FileSystemEntry>());
            if (vItem != null && !vListItems.Contains(vItem))
                vListItems.Add(vItem);

            viewModel.CutItems(vListItems);
        }

        public async void OnPaste(object sender, EventArgs e)
        {
            FileSystemEntry vItem = (sender as MenuItem)?.CommandParameter as FileSystemEntry;

            try
            {
                // A paste on a directory entry targets that directory's relative path with false;
                // any other paste targets this page's directory with true.
                if (vItem != null && vItem.IsDirectory)
                    await viewModel.PasteEntries(GetFileRelativeName(m_FileSystemShare, vItem), false);
                else
                    await viewModel.PasteEntries(m_RelativePath, true);
            }
            catch (Exception vException)
            {
                MyDebug.WriteLine(vException);
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], vException.ToString(), LocalizedStrings.Instance["OK"]);
                // Reloads the list after a failed paste so it matches the file system again.
                OnRefresh(sender, e);
            }
        }

        /// <summary>
        /// Called with a Button as sender, so OnCopy finds no CommandParameter entry and copies
        /// only the multi-selection; the other batch buttons behave the same.
        /// </summary>
        void BtnCopy_Clicked(object sender, EventArgs e)
        {
            OnCopy(sender, e);
        }

        void BtnCut_Clicked(object sender, EventArgs e)
        {
            OnCut(sender, e);
        }

        void BtnPaste_Clicked(object sender, EventArgs e)
        {
            OnPaste(sender, e);
        }

        void BtnDelete_Clicked(object sender, EventArgs e)
        {
            OnDelete(sender, e);
        }
    }
}
