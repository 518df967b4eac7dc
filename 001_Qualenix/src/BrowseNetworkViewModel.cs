/*
 * View model for one level of a network share browser: with an empty path it lists the server's
 * shares, otherwise the files and folders of the path inside a share. Loading runs on a background
 * task and pushes results into the bound Items collection through the main thread. File operations
 * (delete, rename, create folder, copy, cut, paste, import from the device picker) go through the
 * shared client held by the credential or through CopyCutPasteService, and most of them end by
 * re-running LoadItemsCommand so the list matches the server. A paste-availability flag is kept in
 * sync through a MessagingCenter subscription that Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using LibUtils;
using Qualenix.Controls;
using Qualenix.Models;
using Qualenix.Services;
using Qualenix.Strings;
using SMBLib;
using SMBLib.Client;
using Xamarin.Forms;
namespace Qualenix
{
    public class BrowseNetworkViewModel : BaseViewModel
    {
        // [ATTRIBUTS]

        MyContentPage mPage = null;
        /// <summary>
        /// Holds the credentials and the SMBClient instance that listing, rename and folder
        /// creation reuse.
        /// </summary>
        SMBCredential mSMBCredential;
        /// <summary>
        /// Empty or null means the share list level; otherwise the first path segment is the share
        /// name and the rest is the folder inside it.
        /// </summary>
        string mPath;

        bool isMultiSelect = false;
        bool hasClipboardDataAvailable = false;

        // [ACCESSEURS]

        public ObservableCollection<FileSystemEntry> Items { get; set; }

        public Command LoadItemsCommand { get; set; }

        public bool IsMultiSelect
        {
            get
            {
                return isMultiSelect;
            }
            set
            {
                SetProperty(ref isMultiSelect, value);
            }
        }

        /// <summary>
        /// The paste flag starts false at the share list level even if the clipboard holds entries,
        /// because there is no folder to paste into there.
        /// </summary>
        public BrowseNetworkViewModel(MyContentPage pPage, SMBCredential pSMBCredential, string pPath, string pTitle)
        {
            Title = pTitle;
            mPage = pPage;
            mSMBCredential = pSMBCredential;
            mPath = pPath;

            Items = new ObservableCollection<FileSystemEntry>();
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

            HasClipboardDataAvailable = !String.IsNullOrEmpty(mPath) && CopyCutPasteService.HasClipboardDataAvailable;

            // Later clipboard changes arrive from the service on any thread, so the flag update is
            // marshalled to the main thread for binding; the same empty-path rule applies.
            MessagingCenter.Subscribe<CopyCutPasteService, bool>(this, "CopyPasteNewItems", (obj, pbIsNewItem) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    HasClipboardDataAvailable = !String.IsNullOrEmpty(mPath) && pbIsNewItem;
                });
            });
        }

        /// <summary>
        /// Unsubscribing here stops the messaging center from calling back into a disposed view
        /// model.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            MessagingCenter.Unsubscribe<CopyCutPasteService, bool>(this, "CopyPasteNewItems");

            // Only the share list level (blank path) disconnects the shared client; deeper levels
            // leave the connection for the pages still using it. The disconnect is started on a
            // background task and not awaited.
            if (String.IsNullOrWhiteSpace(mPath) && mSMBCredential != null && mSMBCredential.Client != null)
            {
                Task.Run(async () =>
                {
                    await mSMBCredential.Client.DisconnectAsync();
                });
            }
        }

        public bool HasClipboardDataAvailable
        {
            get
            {
                return hasClipboardDataAvailable;
            }
            set
            {
                SetProperty(ref hasClipboardDataAvailable, value);
            }
        }

        /// <summary>
        /// Opens a read stream on a fresh SMBClient rather than the shared one. Returns null when
        /// no usable local IPv4 address or broadcast address is found, or when the entry path has
        /// no segments.
        /// </summary>
        public async Task<Stream> LoadStream(FileSystemEntry pFileSystemEntry)
        {
            Stream vStream = null;

            SMBClient vSMBClient = new SMBClient();

            IPAndMac vPreferredIP = NetworkInterfaceHelper.GetPreferredIP();
            IPAddress vBroadcastIP = NetworkInterfaceHelper.GetBroadcastForCurrentNetwork(); ;
            if (vPreferredIP != null && vPreferredIP.IPAddressV4 != null && vBroadcastIP != null)
            {
                await vSMBClient.Connect(vPreferredIP.IPAddressV4, vBroadcastIP, Settings.DeviceName, mSMBCredential);

                try
                {
                    String vFullPath = pFileSystemEntry.FullName;
                    // Both slash styles are accepted and empty segments dropped, e.g.
                    // "Music/Rock/song.mp3" gives tree "Music" and short path "Rock\song.mp3".
                    String[] vPaths = vFullPath.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (vPaths.Length != 0)
                    {
                        String vTreeName = vPaths[0];
                        ISMBFileStore vISMBFileStore = await vSMBClient.TreeConnectAsync(vTreeName);

                        String vShortPath = String.Join(@"\", vPaths.Skip(1));

                        // The client is passed along with the store, and on success it is not
                        // disconnected here, so the returned stream stays usable after this method
                        // returns.
                        vStream = await vSMBClient.OpenFileStream(vSMBClient, true, vISMBFileStore, true, vShortPath);
                    }
                }
                catch (Exception)
                {
                    // On failure the private client is disconnected before the exception is
                    // rethrown to the caller.
                    await vSMBClient.DisconnectAsync();
                    throw;
                }
            }

            return vStream;
        }

        /// <summary>
        /// Deletes on the server through the copy/paste service, then optionally removes the same
        /// entries from Items, only if the whole deletion reported success.
        /// </summary>
        public async Task DeleteEntries(IList<FileSystemEntry> pFileSystemEntries, bool pbRemoveUIItems)
        {
            bool vbDeleteComplete = false;

            List<FileSystemEntry> vFileSystemEntries = pFileSystemEntries.ToList();
            // A separate snapshot of the entries is taken for the later UI removal, so the removal
            // loop works from its own list.
            List<FileSystemEntry> vCopyItems = pbRemoveUIItems ? pFileSystemEntries.ToList() : null;

            // Suppression de chaque fichier
            using (var cts = new CancellationTokenSource())
            {
                // Suppression de chaque fichier
                vbDeleteComplete = await CopyCutPasteService.Delete(mSMBCredential, null, vFileSystemEntries, cts);
            }
            if (pbRemoveUIItems && vbDeleteComplete)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Suppression de chaque copie
                    foreach (FileSystemEntry vOneFSE in vCopyItems)
                    {
                        // Reference removal fails when a reload has replaced the entry objects
                        // with new instances, so the fallback matches on FullName instead.
                        if (!Items.Remove(vOneFSE))
                        {
                            FileSystemEntry vFSE = Items.FirstOrDefault(a => a.FullName == vOneFSE.FullName);
                            if (vFSE != null)
                            {
                                Items.Remove(vFSE);
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Pastes whatever the clipboard service holds into pPath; the reload is optional so
        /// callers can skip refreshing a list that doesn't show pPath.
        /// </summary>
        public async Task PasteEntries(string pPath, bool pbIsUpdateUI)
        {
            // Paste
            using (var cts = new CancellationTokenSource())
            {
                // Paste each file
                await CopyCutPasteService.Paste(mPage, mSMBCredential, null, pPath, cts);
            }

            if (pbIsUpdateUI)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    LoadItemsCommand.Execute(null);
                });
            }
        }

        /// <summary>
        /// Only records the entries with the credential in the service; nothing is transferred
        /// until PasteEntries.
        /// </summary>
        public void CopyItems(IList<FileSystemEntry> pFileSystemEntries)
        {
            CopyCutPasteService.SetCopy(mSMBCredential, null, pFileSystemEntries);
        }

        public void CutItems(IList<FileSystemEntry> pFileSystemEntries)
        {
            CopyCutPasteService.SetCut(mSMBCredential, null, pFileSystemEntries);
        }

        /// <summary>
        /// pIdRequest counts retries: 0 for a normal load, 1 for the single retry started by
        /// RetryExecuteLoadItemsCommand.
        /// </summary>
        private async Task ExecuteLoadItemsCommand(int pIdRequest = 0)
        {
            await Task.Run(async () =>
            {
                // A load already in progress makes any further request return at once, so the
                // command can't run twice in parallel.
                if (IsBusy)
                {
                    return;
                }

                IsBusy = true;

                try
                {
                    // Clearing is queued on the main thread before the network work, so the old
                    // listing and error disappear while loading.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ErrorMessage = null;
                        Items.Clear();
                    });
                    List<FileSystemEntry> items = null;

                    // If we are connected, we load folder information
                    SMBClient vSMBClient = mSMBCredential.Client;
                    IPAndMac vPreferredIP = NetworkInterfaceHelper.GetPreferredIP();
                    IPAddress vBroadcastIP = NetworkInterfaceHelper.GetBroadcastForCurrentNetwork(); ;
                    // Without a usable local IPv4 address and broadcast address nothing is loaded
                    // and no error message is set, leaving an empty list.
                    if (vPreferredIP != null && vPreferredIP.IPAddressV4 != null && vBroadcastIP != null)
                    {
                        // The shared client is reconnected only when it has dropped the connection
                        // or the login.
                        if (!vSMBClient.IsConnected || !vSMBClient.IsLoggedIn)
                        {
                            await vSMBClient.Connect(vPreferredIP.IPAddressV4, vBroadcastIP, Settings.DeviceName, mSMBCredential);
                        }

                        // If there is no Share selected, we are browsing available shares
                        if (String.IsNullOrEmpty(mPath))
                        {
                            List<String> shareNames = await vSMBClient.EnumShares();
                            if (shareNames != null)
                            {
                                // Shares have no real metadata here, so each one becomes a
                                // directory entry with size 0 and the current time for its dates.
                                items = shareNames.Select(s => new FileSystemEntry(s, s, true, 0, DateTime.Now, DateTime.Now, DateTime.Now, false, false, false, null)).ToList();

                                if (items != null)
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        foreach (var item in items)
                                        {
                                            Items.Add(item);
                                        }
                                    });
                                }
                            }
                        }
                        // If there is a share selected, we are browsing folders/files
                        else
                        {
                            // e.g. mPath "Music/Rock" gives tree "Music" and short path "Rock";
                            // for "Music" alone the short path is empty, meaning the share root.
                            String[] vPaths = mPath.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                            if (vPaths.Length != 0)
                            {
                                String vTreeName = vPaths[0];
                                ISMBFileStore vISMBFileStore = null;
                                Exception vException = null;

                                try
                                {
                                    vISMBFileStore = await vSMBClient.TreeConnectAsync(vTreeName);

                                    String vShortPath = String.Join(@"\", vPaths.Skip(1));

                                    items = await vSMBClient.ListEntriesInDirectoryToFSE(vISMBFileStore, vShortPath, mPath);
                                }
                                catch (Exception ex)
                                {
                                    // The listing error is held and rethrown after the share
                                    // connection is released, so the outer handlers still set the
                                    // message and decide on a retry.
                                    vException = ex;
                                }
                                finally
                                {
                                    try
                                    {
                                        if (vISMBFileStore != null)
                                        {
                                            await vISMBFileStore.DisconnectAsync();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed tree disconnect is only logged so it can't hide
                                        // the listing result.
                                        MyDebug.WriteLine("EX-vCf5v4df56:{0}", ex);
                                    }
                                }
                                if (vException != null)
                                {
                                    throw vException;
                                }

                                if (items != null)
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        foreach (var item in items)
                                        {
                                            Items.Add(item);
                                        }
                                    });
                                }
                                vISMBFileStore = null;
                            }
                        }
                        // A null or empty result, at either level, is shown as the empty-folder
                        // message rather than an error.
                        if (items == null || items.Count == 0)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                ErrorMessage = LocalizedStrings.Instance["THIS_FOLDER_IS_EMPTY"];
                            });
                        }
                    }
                    vSMBClient = null;
                }
                catch (SMBClientException ex)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // The NT status name itself becomes the displayed message.
                        ErrorMessage = ex.ErrorNTStatus.ToString();
                    });

                    MyDebug.WriteLine(ex);

                    // Logon failure and disabled account are broadcast as "LoginFailure" so
                    // another part of the app can ask for new credentials; a deleted session
                    // instead gets one reconnect and reload.
                    if (ex.ErrorNTStatus == NTStatus.STATUS_LOGON_FAILURE || ex.ErrorNTStatus == NTStatus.STATUS_ACCOUNT_DISABLED)
                    {
                        // On signale que l'utilisateur n'est pas authentifié
                        MessagingCenter.Send(this, "LoginFailure", ex.ErrorNTStatus);
                    }
                    else if (ex.ErrorNTStatus == NTStatus.STATUS_USER_SESSION_DELETED)
                    {
                        await RetryExecuteLoadItemsCommand(pIdRequest);
                    }
                }
                catch (Exception ex)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ErrorMessage = ex.Message;
                    });
                    MyDebug.WriteLine(ex);

                    // Any other error triggers a retry only when the shared client reports it is
                    // no longer connected or logged in.
                    if (mSMBCredential != null && mSMBCredential.Client != null && (!mSMBCredential.Client.IsConnected || !mSMBCredential.Client.IsLoggedIn))
                    {
                        await RetryExecuteLoadItemsCommand(pIdRequest);
                    }
                }
                finally
                {
                    // Busy is cleared on the main thread, after any nested retry has finished.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        IsBusy = false;
                    });
                }
            });
        }

        /// <summary>
        /// At most one retry: only a first-level request (0) retries, and the retry runs with 1, so
        /// a second failure ends the chain.
        /// </summary>
        private async Task RetryExecuteLoadItemsCommand(int pIdRequest)
        {
            if (pIdRequest == 0)
            {
                if (mSMBCredential != null && mSMBCredential.Client != null)
                {
                    try
                    {
                        // Busy is reset before the nested call, otherwise its IsBusy guard would
                        // make it return immediately.
                        IsBusy = false;
                        await mSMBCredential.Client.DisconnectAsync();
                        // Errors from the disconnect or the retried load are swallowed; the
                        // retried load has already set its own ErrorMessage.
                        await ExecuteLoadItemsCommand(pIdRequest + 1);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The new name is trimmed and joined to pPath; GetTreeAndPath then splits the result into
        /// the share to connect and the path inside it.
        /// </summary>
        public async Task CreateDirectory(string pPath, string pDirectoryName)
        {
            SMBClient vSMBClient = mSMBCredential.Client;
            IPAndMac vPreferredIP = NetworkInterfaceHelper.GetPreferredIP();
            IPAddress vBroadcastIP = NetworkInterfaceHelper.GetBroadcastForCurrentNetwork(); ;
            if (vPreferredIP != null && vPreferredIP.IPAddressV4 != null && vBroadcastIP != null)
            {
                if (!vSMBClient.IsConnected || !vSMBClient.IsLoggedIn)
                {
                    await vSMBClient.Connect(vPreferredIP.IPAddressV4, vBroadcastIP, Settings.DeviceName, mSMBCredential);
                }
                pDirectoryName = pDirectoryName.Trim();
                String vDest = LibUtils.Strings.Path.PathCombine(pPath, pDirectoryName);

                SMBClient.TreePath vTupleSMBDst = SMBClient.GetTreeAndPath(vDest);

                ISMBFileStore vSMBFileStore = null;

                try
                {
                    vSMBFileStore = await vSMBClient.TreeConnectAsync(vTupleSMBDst.IPCTreeName);

                    await vSMBClient.CreateDirectory(vSMBFileStore, vTupleSMBDst.PathWithoutIPC, false);
                }
                finally
                {
                    try
                    {
                        if (vSMBFileStore != null)
                        {
                            await vSMBFileStore.DisconnectAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        MyDebug.WriteLine("EX-vdfFv4df56:{0}", ex);
                    }
                }
            }
            // The list is reloaded even when no network address was found and nothing was created.
            Device.BeginInvokeOnMainThread(() =>
            {
                LoadItemsCommand.Execute(null);
            });
        }

        /// <summary>
        /// The picker returns the device file system together with the chosen entries; both are
        /// needed to copy from the device into the current folder.
        /// </summary>
        public async Task CopyFilesFromFilePicker()
        {
            Tuple<IFileSystem, IList<FileSystemEntry>> vFileSystemEntries = await CopyCutPasteService.SelectFilesWithFilePicker();

            IFileSystem vDeviceFileSystem = vFileSystemEntries.Item1;
            IList<FileSystemEntry> vInput = vFileSystemEntries.Item2;
            // Cancelling the picker or choosing nothing skips both the copy and the reload.
            if (vInput != null && vInput.Count > 0)
            {
                using (var cts = new CancellationTokenSource())
                {
                    // Copie de chaque fichier
                    await CopyCutPasteService.CopyPaste(mPage, vInput, null, vDeviceFileSystem, mSMBCredential, null, mPath, cts);
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    LoadItemsCommand.Execute(null);
                });
            }
        }

        public async Task Rename(FileSystemEntry pFileSystemEntry, string pNewName)
        {
            SMBClient vSMBClient = mSMBCredential.Client;
            IPAndMac vPreferredIP = NetworkInterfaceHelper.GetPreferredIP();
            IPAddress vBroadcastIP = NetworkInterfaceHelper.GetBroadcastForCurrentNetwork(); ;
            if (vPreferredIP != null && vPreferredIP.IPAddressV4 != null && vBroadcastIP != null)
            {
                if (!vSMBClient.IsConnected || !vSMBClient.IsLoggedIn)
                {
                    await vSMBClient.Connect(vPreferredIP.IPAddressV4, vBroadcastIP, Settings.DeviceName, mSMBCredential);
                }
                pNewName = pNewName.Trim();
                String vDest = pFileSystemEntry.FullName;

                // A trailing separator on a directory path is dropped first so that cutting off
                // the name length below lands on the right characters.
                if (vDest.EndsWith("/") || vDest.EndsWith("\\"))
                {
                    vDest = vDest.Substring(0, vDest.Length - 1);
                }
                // The old name is cut from the end and the new one appended, e.g. FullName
                // "Share/Docs/old.txt" with Name "old.txt" (7 characters) and new name "new.txt"
                // gives "Share/Docs/new.txt"; "Share/Old/" with Name "Old" gives "Share/New".
                vDest = vDest.Substring(0, vDest.Length - pFileSystemEntry.Name.Length) + pNewName;

                SMBClient.TreePath vTupleSMBSrc = SMBClient.GetTreeAndPath(pFileSystemEntry.FullName);
                SMBClient.TreePath vTupleSMBDst = SMBClient.GetTreeAndPath(vDest);

                ISMBFileStore vSMBFileStore = null;
                try
                {
                    vSMBFileStore = await vSMBClient.TreeConnectAsync(vTupleSMBSrc.IPCTreeName);

                    // The server call gets the source path inside the share and only the new name,
                    // not a full destination path.
                    await vSMBClient.Rename(vSMBFileStore, vTupleSMBSrc.PathWithoutIPC, pNewName, pFileSystemEntry.IsDirectory);
                }
                finally
                {
                    try
                    {
                        if (vSMBFileStore != null)
                        {
                            await vSMBFileStore.DisconnectAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        MyDebug.WriteLine("EX-vdfFv4df56:{0}", ex);
                    }
                }
                // The entry object is updated only after the server rename returned without
                // throwing.
                pFileSystemEntry.FullName = vDest;
                pFileSystemEntry.Name = pNewName;
            }
            // The list is reloaded even when no network address was found and the rename was
            // skipped.
            Device.BeginInvokeOnMainThread(() =>
            {
                LoadItemsCommand.Execute(null);
            });
        }
    }
}
