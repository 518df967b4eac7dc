/*
 * A Xamarin.Forms page that lists one folder of an SMB share through a BrowseNetworkViewModel and
 * turns taps, menu items and buttons into view-model calls. The constructor builds the view model
 * from the credential and relative path, then subscribes to its "LoginFailure" message to reopen a
 * login overlay. The connect button writes the edited values back into the credential, broadcasts
 * it and reloads the list. Tapping a folder pushes another page of this type for that path;
 * tapping a file loads its stream and pushes an OpenPage. Delete, copy, cut, rename and paste act
 * on the context-menu entry and/or the multi-selected entries, and return at once when the
 * relative path is null or empty.
 */
using System;
using System.Linq;
using Xamarin.Forms;

using SMBLib.Client;
using Qualenix.Strings;
using LibUtils;
using SMBLib;
using System.Collections.Generic;
using Qualenix.Controls;
using ListViewSelectionMode = Qualenix.Controls.ListViewSelectionMode;

namespace Qualenix
{
    public partial class BrowseNetworkPage : MyContentPage
    {
        /// <summary>
        /// Created once per page. The LoginFailure handler compares the message sender to this
        /// instance, so failures raised by other pages' view models are ignored.
        /// </summary>
        BrowseNetworkViewModel viewModel;

        /// <summary>
        /// Null or empty makes OnDelete, OnRename, OnCopy, OnCut and OnPaste return without acting.
        /// Whitespace-only also removes two toolbar items in the constructor, although it passes
        /// those IsNullOrEmpty checks.
        /// </summary>
        string m_RelativePath;
        /// <summary>
        /// Handed to every child page this page pushes, and overwritten from the login overlay in
        /// BtnConnect_Clicked.
        /// </summary>
        SMBCredential m_SMBCredential;

        /// <summary>
        /// Set by OnRename when the rename overlay opens; read by BtnRename_Clicked when the user
        /// confirms.
        /// </summary>
        FileSystemEntry mCurrentRenameFile;
        public BrowseNetworkPage(SMBCredential pSMBCredential, string pRelativePath, string pTitle)
        {
            InitializeComponent();

            // Removing these items means tbiAdd_Clicked and TbiSelectionMode_Clicked cannot be
            // reached from the toolbar at this level.
            if (string.IsNullOrWhiteSpace(pRelativePath))
            {
                ToolbarItems.Remove(tbiAdd);
                ToolbarItems.Remove(tbiSelectionMode);
            }

            m_RelativePath = pRelativePath;
            m_SMBCredential = pSMBCredential;

            viewModel = new BrowseNetworkViewModel(this, m_SMBCredential, m_RelativePath, pTitle);
            BindingContext = viewModel;

            // The NTStatus payload is not used. The controls are updated through
            // BeginInvokeOnMainThread because the message may be sent from a background thread.
            MessagingCenter.Subscribe<BrowseNetworkViewModel, NTStatus>(this, "LoginFailure", (obj, pErrorNTStatus) =>
            {
                if (obj != viewModel)
                {
                    return;
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    gridLoginOverlay.IsVisible = true;
                    txtLogin.Text = m_SMBCredential.Login;
                    txtPassword.Text = m_SMBCredential.Password;
                    // A port of 0 is shown as empty text, and BtnConnect_Clicked turns empty text
                    // back into 0, so 0 survives the round trip.
                    txtPortSMB445.Text = m_SMBCredential.TCPPort == 0 ? string.Empty: m_SMBCredential.TCPPort.ToString();
                });
            });
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Loads only when the list is empty, so coming back from a child page keeps the
            // existing items.
            if (viewModel.Items.Count == 0)
            {
                viewModel.LoadItemsCommand.Execute(null);
            }
        }

        void ItemsListView_OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // In single mode a selection means "open". In multiple mode it only enables or
            // disables the batch buttons.
            if (ItemsListView.SelectionMode != ListViewSelectionMode.Multiple)
            {
                OnItemSelected(sender, args);
                return;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                EnableBatchButtonsItems(ItemsListView.SelectedItems != null && ItemsListView.SelectedItems.Count > 0);
            });
        }

        void EnableBatchButtonsItems(bool pIsEnable)
        {
            btnCopy.IsEnabled = btnCut.IsEnabled = btnDelete.IsEnabled = pIsEnable;
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            FileSystemEntry vFileSystemEntry = args.SelectedItem as FileSystemEntry;
            // Clearing the selection below raises this handler again with a null item, and that
            // call ends here.
            if (vFileSystemEntry == null)
            {
                return;
            }

            // Manually deselect item
            Device.BeginInvokeOnMainThread(() =>
            {
                ItemsListView.SelectedItem = null;
            });

            try
            {
                if (vFileSystemEntry.IsDirectory)
                {
                    // The entry's FullName becomes the child page's relative path, and its Name
                    // becomes the child page's title.
                    string vCurrentRelativePath = vFileSystemEntry.FullName;
                    await Navigation.PushAsync(new BrowseNetworkPage(m_SMBCredential, vCurrentRelativePath, vFileSystemEntry.Name));
                }
                else
                {
                    // The stream is loaded before navigation and kept in NativeObject for the
                    // OpenPage that receives this entry.
                    vFileSystemEntry.NativeObject = await viewModel.LoadStream(vFileSystemEntry);
                    OpenPage openPage = new OpenPage(null, m_SMBCredential, vFileSystemEntry);
                    await Navigation.PushAsync(openPage);
                }
            }
            catch(Exception ex)
            {
                MyDebug.WriteLine("EXvfvdf54v:{0}", ex);
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], ex.ToString(), LocalizedStrings.Instance["OK"]);
            }
        }

        void OnOpen(object sender, EventArgs e)
        {
            // Reuses the tap path by wrapping the context-menu entry in selection event args.
            var item = ((MenuItem)sender).CommandParameter as FileSystemEntry;

            OnItemSelected(sender, new SelectedItemChangedEventArgs(item));
        }

        public async void OnRefresh(object sender, EventArgs e)
        {
            try
            {
                viewModel.LoadItemsCommand.Execute(null);
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine(ex);
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], ex.ToString(), LocalizedStrings.Instance["OK"]);
            }
        }

        public async void OnSelectAll(object sender, EventArgs e)
        {
            // Switches the list to multiple selection only; it selects no entries and does not
            // update the view model's IsMultiSelect.
            ItemsListView.SelectionMode = ListViewSelectionMode.Multiple;
        }

        public async void OnDelete(object sender, EventArgs e)
        {
            try
            {
                if(string.IsNullOrEmpty(m_RelativePath))
                {
                    // Delete is not permitted
                    return;
                }

                FileSystemEntry vItemContext = (sender as MenuItem)?.CommandParameter as FileSystemEntry;

                // The targets are the selected entries in multiple mode, plus the context-menu
                // entry if it is not already among them. With A and B selected, a long-press on C
                // gives [A, B, C]; a long-press on A gives [A, B].
                List<FileSystemEntry> vListItems = ItemsListView.SelectedItems != null && ItemsListView.SelectionMode == ListViewSelectionMode.Multiple
                    ? ItemsListView.SelectedItems.Cast<FileSystemEntry>().ToList()
                    : new List<FileSystemEntry>();
                if (vItemContext != null && !vListItems.Contains(vItemContext))
                {
                    vListItems.Add(vItemContext);
                }

                // The confirmation names at most three entries. For five entries A to E it shows
                // "A, B, C, ...". With no targets, no dialog is shown.
                if (vListItems.Count > 0 && await DisplayAlert(
                    LocalizedStrings.Instance["CONFIRM_DELETE_TITLE"],
                    string.Format(LocalizedStrings.Instance["CONFIRM_DELETE_MESSAGE"],
                    $"{string.Join(", ", vListItems.Take(Math.Min(3, vListItems.Count)).Select(a => a.Name))}{(vListItems.Count > 3 ? ", ..." : string.Empty)}"),
                    LocalizedStrings.Instance["YES"], LocalizedStrings.Instance["NO"]))
                {
                    await viewModel.DeleteEntries(vListItems, true);
                }
            }
            catch(NotImplementedException)
            {
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], LocalizedStrings.Instance["ACTION_NOT_PERMITTED"], LocalizedStrings.Instance["OK"]);
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine(ex);
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], ex.ToString(), LocalizedStrings.Instance["OK"]);
            }
            finally
            {
                // Runs on success, cancel or failure, so the batch buttons always match the
                // selection that remains afterwards.
                Device.BeginInvokeOnMainThread(() =>
                {
                    EnableBatchButtonsItems(ItemsListView.SelectionMode == ListViewSelectionMode.Multiple && ItemsListView.SelectedItems != null && ItemsListView.SelectedItems.Count > 0);
                });
            }
        }

        private async void tbiAdd_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The chosen label is compared with the localized strings. Cancel or dismissal
                // matches neither, so nothing happens.
                string action = await DisplayActionSheet(LocalizedStrings.Instance["ADD"], LocalizedStrings.Instance["CANCEL"], null, LocalizedStrings.Instance["CREATE_FOLDER"], LocalizedStrings.Instance["IMPORT_FILES"]);

                if (action == LocalizedStrings.Instance["CREATE_FOLDER"])
                {
                    gridNewDirectory.IsVisible = true;
                }
                else if (action == LocalizedStrings.Instance["IMPORT_FILES"])
                {
                    await viewModel.CopyFilesFromFilePicker();
                }
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine(ex);
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], ex.ToString(), LocalizedStrings.Instance["OK"]);
            }
        }

        private void BtnCancelNewDirectory_Clicked(object sender, EventArgs e)
        {
            gridNewDirectory.IsVisible = false;
        }

        private async void BtnNewDirectory_Clicked(object sender, EventArgs e)
        {
            try
            {
                // A blank name just closes the overlay. If creation throws, the overlay stays open
                // with the typed name.
                if (!string.IsNullOrWhiteSpace(txtDirectoryName.Text))
                {
                    await viewModel.CreateDirectory(m_RelativePath, txtDirectoryName.Text);
                }

                gridNewDirectory.IsVisible = false;
                txtDirectoryName.Text = string.Empty;
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine(ex);
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], ex.ToString(), LocalizedStrings.Instance["OK"]);
            }
        }

        void OnRename(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(m_RelativePath))
            {
                // Rename is not permitted
                return;
            }

            var menuItem = sender as MenuItem;

            // When the sender is not a MenuItem, this is null and no overlay opens.
            mCurrentRenameFile = menuItem?.CommandParameter as FileSystemEntry;

            if (mCurrentRenameFile != null)
            {
                txtFileName.Text = mCurrentRenameFile.Name;

                gridRenameOverlay.IsVisible = true;
            }
        }

        private void BtnCancelRename_Clicked(object sender, EventArgs e)
        {
            gridRenameOverlay.IsVisible = false;
        }

        private async void BtnRename_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Renames only to a non-blank name that differs from the current one. The
                // comparison is case-sensitive, so "a.txt" to "A.txt" counts as a change.
                if (mCurrentRenameFile != null && !string.IsNullOrWhiteSpace(txtFileName.Text) &&
                    string.Compare(mCurrentRenameFile.Name, txtFileName.Text, false) != 0)
                {
                    await viewModel.Rename(mCurrentRenameFile, txtFileName.Text);
                }

                gridRenameOverlay.IsVisible = false;
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine(ex);
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], ex.ToString(), LocalizedStrings.Instance["OK"]);
            }
        }

        /// <summary>
        /// True while the rename or new-folder overlay is shown; the login overlay is not included.
        /// </summary>
        public bool IsPopupOpened => gridRenameOverlay.IsVisible || gridNewDirectory.IsVisible;

        public void OnCopy(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(m_RelativePath))
            {
                // Copy is not permitted
                return;
            }

            FileSystemEntry vItemContext = (sender as MenuItem)?.CommandParameter as FileSystemEntry;

            List<FileSystemEntry> vListItems = ItemsListView.SelectedItems != null && ItemsListView.SelectionMode == ListViewSelectionMode.Multiple
                ? ItemsListView.SelectedItems.Cast<FileSystemEntry>().ToList()
                : new List<FileSystemEntry>();
            if (vItemContext != null && !vListItems.Contains(vItemContext))
            {
                vListItems.Add(vItemContext);
            }

            // Called even when the list is empty, for example from the button when nothing is
            // selected.
            viewModel.CopyItems(vListItems);
        }

        public void OnCut(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(m_RelativePath))
            {
                // Cut is not permitted
                return;
            }

            FileSystemEntry vItemContext = (sender as MenuItem)?.CommandParameter as FileSystemEntry;

            List<FileSystemEntry> vListItems = ItemsListView.SelectedItems != null && ItemsListView.SelectionMode == ListViewSelectionMode.Multiple
                ? ItemsListView.SelectedItems.Cast<FileSystemEntry>().ToList()
                : new List<FileSystemEntry>();
            if (vItemContext != null && !vListItems.Contains(vItemContext))
            {
                vListItems.Add(vItemContext);
            }

            viewModel.CutItems(vListItems);
        }

        public async void OnPaste(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(m_RelativePath))
            {
                // Paste is not permitted
                return;
            }

            FileSystemEntry vItemContext = (sender as MenuItem)?.CommandParameter as FileSystemEntry;

            try
            {
                // A paste from the context menu of a folder targets that folder (flag false). Any
                // other paste, including the toolbar button whose sender is not a MenuItem,
                // targets the current folder (flag true).
                if (vItemContext != null && vItemContext.IsDirectory)
                {
                    await viewModel.PasteEntries(vItemContext.FullName, false);
                }
                else
                {
                    await viewModel.PasteEntries(m_RelativePath, true);
                }
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine(ex);
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], ex.ToString(), LocalizedStrings.Instance["OK"]);

                // Reloads after a failed paste so the list shows whatever did reach the share.
                OnRefresh(sender, e);
            }
        }

        /// <summary>
        /// Button senders are not MenuItems, so the shared handlers act only on the
        /// multi-selection.
        /// </summary>
        private void BtnCopy_Clicked(object sender, EventArgs e)
        {
            OnCopy(sender, e);
        }

        private void BtnCut_Clicked(object sender, EventArgs e)
        {
            OnCut(sender, e);
        }

        private void BtnPaste_Clicked(object sender, EventArgs e)
        {
            OnPaste(sender, e);
        }

        private void BtnCancelConnect_Clicked(object sender, EventArgs e)
        {
            gridLoginOverlay.IsVisible = false;
        }

        private async void BtnConnect_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The overlay is hidden before the half-second pause and the reload.
                gridLoginOverlay.IsVisible = false;

                await System.Threading.Tasks.Task.Delay(500);

                m_SMBCredential.Login = txtLogin.Text;
                m_SMBCredential.Password = txtPassword.Text;
                // Non-numeric text throws FormatException and too large a value throws
                // OverflowException; both are caught below after Login and Password have already
                // been assigned.
                m_SMBCredential.TCPPort = string.IsNullOrWhiteSpace(txtPortSMB445.Text) ? 0 : Convert.ToInt32(txtPortSMB445.Text);

                // Publishes the edited credential under "UpdateItem", with this page as the
                // sender.
                MessagingCenter.Send(this, "UpdateItem", m_SMBCredential);

                viewModel.LoadItemsCommand.Execute(null);
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine(ex);
                await DisplayAlert(LocalizedStrings.Instance["ERROR"], ex.ToString(), LocalizedStrings.Instance["OK"]);
            }
        }

        private void TbiRefresh_Clicked(object sender, EventArgs e)
        {
            // Only hides the login overlay; it does not reload the list.
            gridLoginOverlay.IsVisible = false;
        }

        private void TbiSelectionMode_Clicked(object sender, EventArgs e)
        {
            // Flips between Single and Multiple. Any other mode becomes Single.
            ItemsListView.SelectionMode = ItemsListView.SelectionMode == ListViewSelectionMode.Single
                ? ListViewSelectionMode.Multiple
                : ListViewSelectionMode.Single;

            viewModel.IsMultiSelect = ItemsListView.SelectionMode == ListViewSelectionMode.Multiple;

            // Both modes start with the batch buttons disabled until a selection change enables
            // them.
            EnableBatchButtonsItems(false);
        }

        private void BtnDelete_Clicked(object sender, EventArgs e)
        {
            OnDelete(sender, e);
        }
    }
}
