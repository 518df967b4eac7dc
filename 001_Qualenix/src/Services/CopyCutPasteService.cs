/*
 * Copies, moves and deletes trees of entries between local file systems and SMB shares, and keeps
 * a static clipboard for cut or copy followed by paste. SetCopy or SetCut stores the source and a
 * snapshot of the entries. Paste, or CopyPaste directly, runs CopyTreeGlobal, which opens the SMB
 * clients; CopyTree then walks the tree recursively, asks the user about name clashes, and streams
 * each file through a double-buffered copy while a background task reports speed. Delete follows
 * the same shape through DeleteTree. Progress is published through MessagingCenter as a
 * ProgressEntry that is added before work starts and removed when it ends, and its fields are
 * changed on the main thread.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Qualenix.Droid;
using Qualenix.FileEntries;
using Qualenix.Models;
using Qualenix.Strings;
using LibUtils;
using SMBLib.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Qualenix.Services
{
    /// <summary>
    /// Holds all its state in static fields; the single instance serves only as the sender of
    /// MessagingCenter messages.
    /// </summary>
    public class CopyCutPasteService
    {
        /// <summary>
        /// Sender object for every MessagingCenter message this class sends, so subscribers can
        /// filter on the CopyCutPasteService type.
        /// </summary>
        static private CopyCutPasteService mSingleton = new CopyCutPasteService();
        static private bool bMustUpdateCopyPasteInNextForeground = false;
        static private bool bIsBackground = false;

        /// <summary>
        /// Clipboard state written by SetCopy or SetCut and read by Paste: the source credential,
        /// the source file system, the entries, and whether the paste is a move. CopyTree uses the
        /// SMB client for the source only when the file system is null.
        /// </summary>
        static private SMBCredential mSMBCredentialSrc = null;
        static private IFileSystem mFileSystemSrc = null;
        static private IList<FileSystemEntry> mEntries = null;
        static private bool mIsCut = false;

        /// <summary>
        /// The user's answer to a name clash. The two "All" values make later clashes in the same
        /// paste reuse the answer without asking again.
        /// </summary>
        private enum OverwriteAction
        {
            Cancel = 0x00,
            Replace = 0x01,
            ReplaceAll = 0x02,
            Skip = 0x03,
            SkipAll = 0x04
        };

        /// <summary>
        /// Chunk size used for a side that has no SMB client; an SMB side lowers it to its own
        /// MaxReadSize and MaxWriteSize.
        /// </summary>
        private const int CST_DEFAULT_BUFFER = 8 * 1024 * 1024; // 8 MB

        /// <summary>
        /// Disconnects a tree connection and tolerates null. Failures are logged and swallowed, so
        /// it can run in finally blocks without hiding the first exception or stopping the next
        /// cleanup step.
        /// </summary>
        private static async Task DisposeFileStore(ISMBFileStore pSMBFileStore)
        {
            try
            {
                if (pSMBFileStore != null)
                {
                    await pSMBFileStore.DisconnectAsync();
                }
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("EX-vdf7vdfv4dfX:{0}", ex);
            }
        }

        /// <summary>
        /// Disposes a stream, taking the asynchronous path for SMBStream. Any failure is logged and
        /// swallowed, including the exception a null stream raises in the else branch.
        /// </summary>
        private static async Task DisposeStreamAsync(Stream pStream)
        {
            try
            {
                if (pStream is SMBStream)
                    await ((SMBStream)pStream).DisposeAsync();
                else
                    pStream.Dispose();
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("EX-vdf7vdfv4dfX:{0}", ex);
            }
        }

        /// <summary>
        /// True only when a non-empty entry list is stored; a null list gives false.
        /// </summary>
        public static bool HasClipboardDataAvailable
        {
            get
            {
                bool vRet = false;

                vRet |= mEntries != null && mEntries.Count > 0;

                return vRet;
            }
        }

        /// <summary>
        /// Stores a copy clipboard. ToList takes a snapshot, so later changes to the caller's list
        /// do not change what is pasted, and a null list throws. The availability message is posted
        /// on the main thread so UI subscribers can enable pasting.
        /// </summary>
        public static void SetCopy(SMBCredential pSMBCredential, IFileSystem pFileSystem, IList<FileSystemEntry> pEntries)
        {
            mSMBCredentialSrc = pSMBCredential;
            mFileSystemSrc = pFileSystem;
            mEntries = pEntries.ToList();
            mIsCut = false;

            Device.BeginInvokeOnMainThread(() =>
            {
                MessagingCenter.Send<CopyCutPasteService, bool>(mSingleton, "CopyPasteNewItems", HasClipboardDataAvailable);
            });
        }

        /// <summary>
        /// Same as SetCopy, but marks the clipboard as a cut, so Paste deletes each source entry
        /// after moving it.
        /// </summary>
        public static void SetCut(SMBCredential pSMBCredential, IFileSystem pFileSystem, IList<FileSystemEntry> pEntries)
        {
            mSMBCredentialSrc = pSMBCredential;
            mFileSystemSrc = pFileSystem;
            mEntries = pEntries.ToList();
            mIsCut = true;

            Device.BeginInvokeOnMainThread(() =>
            {
                MessagingCenter.Send<CopyCutPasteService, bool>(mSingleton, "CopyPasteNewItems", HasClipboardDataAvailable);
            });
        }

        /// <summary>
        /// Pastes the stored clipboard into pPath on the given destination and returns false when
        /// the token was cancelled. The stored values stay in place afterwards.
        /// </summary>
        public async static Task<bool> Paste(Xamarin.Forms.Page pPage, SMBCredential pSMBCredentialDst, IFileSystem pFileSystemDst, string pPath, CancellationTokenSource cts)
        {
            return await CopyTreeGlobal(pPage, mIsCut?ProgressAction.Cut:ProgressAction.Copy, mEntries, mSMBCredentialSrc, mFileSystemSrc, pSMBCredentialDst, pFileSystemDst, pPath, cts);
        }

        /// <summary>
        /// Copies the given entries straight to the destination without reading or changing the
        /// stored clipboard.
        /// </summary>
        public static Task<bool> CopyPaste(Xamarin.Forms.Page pPage, IList<FileSystemEntry> pEntries, SMBCredential pSMBCredentialSrc, IFileSystem pFileSystemSrc, SMBCredential pSMBCredentialDst, IFileSystem pFileSystemDst, string pPath, CancellationTokenSource cts)
        {
            return CopyTreeGlobal(pPage, ProgressAction.Copy, pEntries, pSMBCredentialSrc, pFileSystemSrc, pSMBCredentialDst, pFileSystemDst, pPath, cts);
        }

        /// <summary>
        /// Wraps one copy or move. It registers a progress entry and connects an SMB client for
        /// each side that has a credential. A client is connected only when the device has an IPv4
        /// address and a broadcast address; otherwise it stays unconnected. Returns true when the
        /// work ended without cancellation; exceptions propagate after cleanup.
        /// </summary>
        private static async Task<bool> CopyTreeGlobal(Xamarin.Forms.Page pPage, ProgressAction pProgressAction, IList<FileSystemEntry> pEntries, SMBCredential pSMBCredentialSrc, IFileSystem pFileSystemSrc, SMBCredential pSMBCredentialDst, IFileSystem pFileSystemDst, string pPath, CancellationTokenSource cts)
        {
            bool vRet = false;
            ProgressEntry vProgressEntry = new ProgressEntry(pProgressAction, cts);
            // Subscribers display the entry. It is removed again in every outcome below.
            MessagingCenter.Send<CopyCutPasteService, ProgressEntry>(mSingleton, "AddProgressEntry", vProgressEntry);

            SMBClient vClientSrc = null, vClientDst = null;

            try
            {
                vClientSrc = new SMBClient();
                vClientDst = new SMBClient();
                IPAndMac vPreferredIP = NetworkInterfaceHelper.GetPreferredIP();
                IPAddress vIPBroadcast = NetworkInterfaceHelper.GetBroadcastForCurrentNetwork();
                bool bIsIpAndBroadCastOk = (vPreferredIP != null) && (vPreferredIP.IPAddressV4 != null) && (vIPBroadcast != null);

                if (pSMBCredentialSrc != null)
                {
                    if (bIsIpAndBroadCastOk)
                        await vClientSrc.Connect(vPreferredIP.IPAddressV4, vIPBroadcast, Settings.DeviceName, pSMBCredentialSrc);
                }
                if (pSMBCredentialDst != null)
                {
                    if (bIsIpAndBroadCastOk)
                        await vClientDst.Connect(vPreferredIP.IPAddressV4, vIPBroadcast, Settings.DeviceName, pSMBCredentialDst);
                }

                // Both blanket answers start off for each new paste, so the first clash always
                // asks.
                bool bIsReplaceAll = false;
                bool bIsSkipAll = false;
                // The client argument is null for a side given as a file system. That is how
                // CopyTree chooses the file-system path or the SMB path for each side.
                await CopyTree(pPage, pProgressAction, vProgressEntry, pEntries, (pFileSystemSrc!=null ? null : vClientSrc), pFileSystemSrc, (pFileSystemDst!=null ? null : vClientDst), pFileSystemDst, pPath, bIsReplaceAll, bIsSkipAll, cts);

                // Cancellation from the overwrite dialog or from the nested-folder check becomes
                // false here, not an exception.
                vRet = !cts.IsCancellationRequested;
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("Ex-fv4df5vdf:{0}", ex);
                // On failure the entry is removed here before rethrowing; the finally block also
                // sends the removal.
                MessagingCenter.Send<CopyCutPasteService, ProgressEntry>(mSingleton, "RemoveProgressEntry", vProgressEntry);
                throw;
            }
            finally
            {
                // Both clients are disposed in every case, connected or not.
                if (vClientSrc != null)
                {
                    await vClientSrc.DisposeAsync();
                }
                if (vClientDst != null)
                {
                    await vClientDst.DisposeAsync();
                }

                MessagingCenter.Send<CopyCutPasteService, ProgressEntry>(mSingleton, "RemoveProgressEntry", vProgressEntry);
            }
            return vRet;
        }

        /// <summary>
        /// Copies or moves each entry of one folder level into pPath, recursing into folders. It
        /// returns the current ReplaceAll and SkipAll answers, so a choice made deep in the tree
        /// carries over to the remaining siblings at every upper level. Each SMB tree connection is
        /// opened and released around a single step rather than held across the recursion. A
        /// failure inside a file copy propagates out; a cancellation stops the loop at the next
        /// entry.
        /// </summary>
        private static async Task<Tuple<bool,bool>> CopyTree(Xamarin.Forms.Page pPage, ProgressAction pProgressAction, ProgressEntry pProgressEntry, IList<FileSystemEntry> pEntries, SMBClient pSMBClientSrc, IFileSystem pFileSystemSrc, SMBClient pSMBClientDst, IFileSystem pFileSystemDst, string pPath, bool pbIsReplaceAll, bool pbIsSkipAll, CancellationTokenSource cts)
        {
            if (pEntries != null && pEntries.Count > 0)
            {
                // Maximum grows by each level's count as folders are entered, so the total rises
                // during the walk. The update is posted to the main thread because ProgressEntry
                // feeds the UI.
                Device.BeginInvokeOnMainThread(() =>
                {
                    pProgressEntry.Maximum += pEntries.Count;
                });

                foreach (FileSystemEntry vOneEntry in pEntries)
                {
                    string sPathDst = LibUtils.Strings.Path.PathCombine(pPath, vOneEntry.Name);
                    bool vbIsSkipped = false;

                    // Both sides become comparable identifiers, so the same place reached through
                    // different path forms is recognised. Folder identifiers end with a backslash.
                    string sFullPathSrc = await GetCompleteFullPath(pSMBClientSrc, pFileSystemSrc, vOneEntry.FullName, vOneEntry.IsDirectory);
                    string sFullPathDst = await GetCompleteFullPath(pSMBClientDst, pFileSystemDst, LibUtils.Strings.Path.PathCombine(pPath, vOneEntry.Name), vOneEntry.IsDirectory);
                    // Compared case-insensitively; equal means the entry would be pasted onto
                    // itself.
                    if (string.Compare(sFullPathSrc, sFullPathDst, true) == 0)
                    {
                        // A cut onto itself skips the entry completely. The continue also jumps
                        // past the source deletion at the end of the loop.
                        if (pProgressAction == ProgressAction.Cut)
                            // ignore this entry, if we want to cut and paste in same folder --> no move :)
                            continue;
                        else if (pProgressAction == ProgressAction.Copy)
                        {
                            // src folder is equal to dst folder, we should rename all this stuff !

                            SMBClient.TreePath vTreeAndPathDst = SMBClient.GetTreeAndPath(sPathDst);
                            // A tree connection is needed only to probe SMB names; for a
                            // file-system destination the store stays null.
                            ISMBFileStore vFileStoreDst = pSMBClientDst == null ? null : await pSMBClientDst?.TreeConnectAsync(vTreeAndPathDst.IPCTreeName);
                            try
                            {
                                // FileInfo only splits the entry name into base name and extension
                                // here. For a folder, or a name without a dot, the extension is
                                // empty.
                                FileInfo vFileInfo = new FileInfo(vOneEntry.Name);
                                
                                bool bFileFound = true;
                                int cpt = 1;
                                string sPathDstTmp;
                                do
                                {
                                    // cpt counts attempts, and the first candidate carries no
                                    // number. For "report.pdf" the candidates are "report -
                                    // X.pdf", then "report - X (2).pdf", "report - X (3).pdf" and
                                    // so on, where X is the localized COPY_OF text. The loop stops
                                    // at the first one that does not exist at the destination.
                                    string sNewName = string.Format("{0}{1}{2}", vFileInfo.Name.Substring(0, vFileInfo.Name.Length - vFileInfo.Extension.Length), string.Format(" - {0}{1}", LocalizedStrings.Instance["COPY_OF"], cpt == 1 ? string.Empty : string.Format(" ({0})", cpt)), vFileInfo.Extension);
                                    sPathDstTmp = LibUtils.Strings.Path.PathCombine(pPath, sNewName);
                                    // A file-system destination is probed with GetEntry. An SMB
                                    // destination is probed with a folder or a file existence
                                    // test, matching the kind of the entry.
                                    if (pFileSystemDst != null)
                                    {
                                        FileSystemEntry vEntry = await pFileSystemDst.GetEntry(sPathDstTmp);
                                        bFileFound = vEntry != null;
                                    }
                                    else
                                        bFileFound = vOneEntry.IsDirectory ? await pSMBClientDst.IsDirectoryExists(vFileStoreDst, SMBClient.GetTreeAndPath(sPathDstTmp).PathWithoutIPC) : await pSMBClientDst.IsFileExists(vFileStoreDst, SMBClient.GetTreeAndPath(sPathDstTmp).PathWithoutIPC);
                                    cpt++;
                                } while (bFileFound);
                                // The loop exits only when a free name is found, so the new name
                                // always replaces the clashing one.
                                if (!bFileFound)
                                    sPathDst = sPathDstTmp;
                            }
                            finally
                            {
                                await DisposeFileStore(vFileStoreDst);
                            }
                            vFileStoreDst = null;
                        }
                    } else if (vOneEntry.IsDirectory && sFullPathDst.Replace("%2F", "\\").StartsWith(sFullPathSrc.Replace("%2F", "\\"), StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Reached when a folder would be copied or moved into itself or into one
                        // of its own subfolders. That is the case when the destination identifier
                        // starts with the source identifier, once encoded slashes become
                        // backslashes. The trailing backslash on folder identifiers keeps a
                        // sibling such as A2 from matching A. Cancelling the token stops the whole
                        // operation, not just this entry.
                        await pPage.DisplayAlert(
                            LocalizedStrings.Instance["ERROR"],
                            LocalizedStrings.Instance["DSTFOLDER_IS_SUBFOLDER_SRCFOLDER"],
                            LocalizedStrings.Instance["OK"]);
                        cts.Cancel();
                    }

                    if (cts.IsCancellationRequested)
                        break;

                    // Progress shows the entry being handled. The one-millisecond delay yields, so
                    // queued UI updates and cancellation can be processed between entries.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        pProgressEntry.Entry = vOneEntry;
                        pProgressEntry.Value++;
                    });


                    // pending
                    await Task.Delay(1);

                    // Folder branch: make sure the destination folder exists, list the source
                    // children, recurse into them, then copy the folder's dates.
                    if (vOneEntry.IsDirectory)
                    {
                        List<FileSystemEntry> vNewRootEntries = null;
                        SMBClient.TreePath vTreeAndPathSrc = SMBClient.GetTreeAndPath(vOneEntry.FullName);
                        SMBClient.TreePath vTreeAndPathDst = SMBClient.GetTreeAndPath(sPathDst);
                        
                        // Each store stays null for a side given as a file system.
                        ISMBFileStore vFileStoreSrc = pSMBClientSrc == null ? null : await pSMBClientSrc?.TreeConnectAsync(vTreeAndPathSrc.IPCTreeName);
                        ISMBFileStore vFileStoreDst = pSMBClientDst == null ? null : await pSMBClientDst?.TreeConnectAsync(vTreeAndPathDst.IPCTreeName);
                        try
                        {
                            bool bIsFileAlreadyExists = false;
                            if (pFileSystemDst != null)
                            {
                                FileSystemEntry vEntry = await pFileSystemDst.GetEntry(sPathDst);
                                bIsFileAlreadyExists = vEntry != null;
                            }
                            else
                                bIsFileAlreadyExists = await pSMBClientDst.IsDirectoryExists(vFileStoreDst, vTreeAndPathDst.PathWithoutIPC);
                            
                            // A blanket answer from an earlier clash applies without asking. Only
                            // an existing folder with no blanket answer prompts the user.
                            bool bIsMustReplace = pbIsReplaceAll;
                            bool bIsMustSkip = pbIsSkipAll;
                            if (bIsFileAlreadyExists && !pbIsSkipAll && !pbIsReplaceAll)
                            {
                                switch (await AskForOverwrite(pPage, sPathDst))
                                {
                                    // Cancel sets neither flag here. It only cancels the token,
                                    // and the recursive call then stops at its first cancellation
                                    // check.
                                    case OverwriteAction.Cancel:
                                        cts.Cancel();
                                        break;
                                    case OverwriteAction.Replace:
                                        bIsMustReplace = true;
                                        break;
                                    case OverwriteAction.ReplaceAll:
                                        bIsMustReplace = true;
                                        pbIsReplaceAll = true;
                                        break;
                                    case OverwriteAction.Skip:
                                        bIsMustSkip = true;
                                        break;
                                    case OverwriteAction.SkipAll:
                                        bIsMustSkip = true;
                                        pbIsSkipAll = true;
                                        break;
                                }
                            }

                            // Marks the folder as skipped so a cut leaves its source in place.
                            // Only a folder that already exists can be skipped.
                            vbIsSkipped = bIsFileAlreadyExists && bIsMustSkip;
                            // The folder is created when absent or when Replace was chosen; the
                            // SMB call passes true as its last argument.
                            if (!bIsFileAlreadyExists || (bIsFileAlreadyExists && bIsMustReplace))
                            {
                                if (pFileSystemDst != null)
                                    await pFileSystemDst.CreateDirectory(sPathDst);
                                else
                                    await pSMBClientDst.CreateDirectory(vFileStoreDst, vTreeAndPathDst.PathWithoutIPC, true);
                            }

                            // Children are listed unless an existing folder is being skipped. So
                            // Replace merges into the existing folder entry by entry, and each
                            // child gets its own clash check.
                            if (!bIsFileAlreadyExists || !bIsMustSkip)
                            {
                                if (pFileSystemSrc != null)
                                    vNewRootEntries = await pFileSystemSrc.ListEntriesInDirectory(vOneEntry.FullName);
                                else
                                    vNewRootEntries = await pSMBClientSrc.ListEntriesInDirectoryToFSE(vFileStoreSrc, vTreeAndPathSrc.PathWithoutIPC, vTreeAndPathSrc.PathWithIPC);
                            }
                        }
                        finally
                        {
                            // Stores are released before recursing; the recursive call opens its
                            // own for each step.
                            await DisposeFileStore(vFileStoreDst);
                            await DisposeFileStore(vFileStoreSrc);
                        }


                        // The child level starts with the current blanket answers and hands back
                        // any it set, so they reach this level's remaining entries.
                        if (vNewRootEntries != null && vNewRootEntries.Count > 0)
                        {
                            // The destination folder path, which may be the renamed copy name,
                            // becomes the target path for the children.
                            Tuple<bool, bool> t = await CopyTree(pPage, pProgressAction, pProgressEntry, vNewRootEntries, pSMBClientSrc, pFileSystemSrc, pSMBClientDst, pFileSystemDst, vTreeAndPathDst.PathWithIPC, pbIsReplaceAll, pbIsSkipAll, cts);
                            pbIsReplaceAll = t.Item1;
                            pbIsSkipAll = t.Item2;
                        }

                        ISMBFileStore vFileStoreDst2 = null;
                        try
                        {
                            // Dates are set after the children are written, because adding entries
                            // to a folder updates its times. CreationTime, LastWriteTime,
                            // LastAccessTime and LastWriteTime again are passed in that order. A
                            // failure is logged and does not stop the walk.
                            vFileStoreDst2 = pSMBClientDst == null ? null : await pSMBClientDst?.TreeConnectAsync(vTreeAndPathDst.IPCTreeName);
                            if (pFileSystemDst != null)
                                await pFileSystemDst.SetDates(sPathDst, vOneEntry.CreationTime, vOneEntry.LastWriteTime, vOneEntry.LastAccessTime, vOneEntry.LastWriteTime);
                            else
                                await pSMBClientDst.SetDates(vFileStoreDst2, vTreeAndPathDst.PathWithoutIPC, vOneEntry.CreationTime, vOneEntry.LastWriteTime, vOneEntry.LastAccessTime, vOneEntry.LastWriteTime);
                        }
                        catch (Exception ex)
                        {
                            MyDebug.WriteLine("EX-vfdv8df5:{0}", ex);
                        }
                        finally
                        {
                            await DisposeFileStore(vFileStoreDst2);
                        }

                        vNewRootEntries = null;
                        vFileStoreDst = null;
                        vFileStoreDst2 = null;


                    }
                    else
                    {
                        // File branch: open the source, resolve any clash, stream the bytes, then
                        // either copy the dates or, after a cancelled copy, delete the partial
                        // destination.
                        SMBClient.TreePath vTreeAndPathSrc = SMBClient.GetTreeAndPath(vOneEntry.FullName);
                        SMBClient.TreePath vTreeAndPathDst = SMBClient.GetTreeAndPath(sPathDst);


                        ISMBFileStore vFileStoreSrc = null;
                        ISMBFileStore vFileStoreDst = null;
                        try
                        {
                            vFileStoreSrc = pSMBClientSrc == null ? null : await pSMBClientSrc?.TreeConnectAsync(vTreeAndPathSrc.IPCTreeName);
                            vFileStoreDst = pSMBClientDst == null ? null : await pSMBClientDst?.TreeConnectAsync(vTreeAndPathDst.IPCTreeName);
                            // Set only when the byte copy is cancelled. By contrast, bIsMustSkip
                            // below records the clash answer.
                            bool vbIsMustSkip = false;

                            // I know, this function is bigger than needed at 100%
                            // but it is also ready for handling the copy between FileSystem <-> SMB and inverse
                            Stream vStreamSource = null;
                            int cpt = 0;
                            try
                            {
                                // The source is opened for reading only, through SMB or the file
                                // system. A null stream means nothing is written for this file.
                                vStreamSource = pFileSystemSrc==null ? await pSMBClientSrc.OpenFileStream(pSMBClientSrc, false, vFileStoreSrc, false, vTreeAndPathSrc.PathWithoutIPC) : await pFileSystemSrc.OpenFile(vOneEntry.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None);

                                if (vStreamSource != null)
                                {
                                    bool vbIsFileAlreadyExists = false;
                                    if (pFileSystemDst != null)
                                    {
                                        FileSystemEntry vEntry = await pFileSystemDst.GetEntry(sPathDst);
                                        vbIsFileAlreadyExists = vEntry != null;
                                    }
                                    else
                                        vbIsFileAlreadyExists = await pSMBClientDst.IsFileExists(vFileStoreDst, vTreeAndPathDst.PathWithoutIPC);


                                    bool bIsMustReplace = pbIsReplaceAll;
                                    bool bIsMustSkip = pbIsSkipAll;
                                    if (vbIsFileAlreadyExists && !pbIsSkipAll && !pbIsReplaceAll)
                                    {
                                        switch(await AskForOverwrite(pPage, sPathDst))
                                        {
                                            // Unlike the folder case, Cancel also marks the file
                                            // as skipped, so the existing destination is kept
                                            // untouched.
                                            case OverwriteAction.Cancel:
                                                bIsMustSkip = true;
                                                cts.Cancel();
                                                break;
                                            case OverwriteAction.Replace:
                                                bIsMustReplace = true;
                                                break;
                                            case OverwriteAction.ReplaceAll:
                                                bIsMustReplace = true;
                                                pbIsReplaceAll = true;
                                                break;
                                            case OverwriteAction.Skip:
                                                bIsMustSkip = true;
                                                break;
                                            case OverwriteAction.SkipAll:
                                                bIsMustSkip = true;
                                                pbIsSkipAll = true;
                                                break;
                                        }

                                    }

                                    // Marks the file as skipped so a cut keeps its source. A file
                                    // that did not exist before is never counted as skipped.
                                    vbIsSkipped = vbIsFileAlreadyExists && bIsMustSkip;
                                    // The destination is created when absent or when Replace was
                                    // chosen; a skipped existing file is not touched.
                                    if (!vbIsFileAlreadyExists || (vbIsFileAlreadyExists && bIsMustReplace))
                                    {
                                        if (pFileSystemDst != null)
                                            await pFileSystemDst.CreateFile(sPathDst);
                                        else
                                            await pSMBClientDst.CreateFile(vFileStoreDst, vTreeAndPathDst.PathWithoutIPC, true);
                                    }

                                    // Bytes are written when the file is new or when the existing
                                    // file is not being skipped.
                                    if (!vbIsFileAlreadyExists || (vbIsFileAlreadyExists && !bIsMustSkip))
                                    {
                                        Stream vStreamDest = null;
                                        try
                                        {
                                            // The destination is opened for read-write without
                                            // truncation, which is why its length is set
                                            // explicitly next.
                                            vStreamDest = pFileSystemDst == null ? await pSMBClientDst.OpenFileStream(pSMBClientDst, false, vFileStoreDst, false, vTreeAndPathDst.PathWithoutIPC) : await pFileSystemDst.OpenFile(sPathDst, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.None);
                                            if (vStreamDest != null)
                                            {
                                                // setlength
                                                long iLength = await GetStreamLength(vStreamSource);
                                                // Sizing the destination to the source length first
                                                // trims a longer file being replaced, so no old
                                                // bytes remain past the new end.
                                                await SetStreamLength(vStreamDest, iLength);

                                                // allocates buffer
                                                int iBufferSizeRead = (int)Math.Min(pSMBClientSrc != null ? pSMBClientSrc.MaxReadSize : CST_DEFAULT_BUFFER, pSMBClientDst != null ? pSMBClientDst.MaxReadSize : CST_DEFAULT_BUFFER);
                                                // The chunk is the smallest of the read and write
                                                // limits of each SMB side, with 8 MB for a side that
                                                // is not SMB. For an SMB source with 1 MB limits and
                                                // a local destination, the chunk is min(1 MB, 8 MB)
                                                // = 1 MB; with no SMB side it is 8 MB.
                                                int iBufferSizeWrite = (int)Math.Min(pSMBClientSrc != null ? pSMBClientSrc.MaxWriteSize : CST_DEFAULT_BUFFER, pSMBClientDst != null ? pSMBClientDst.MaxWriteSize : CST_DEFAULT_BUFFER);
                                                int iBufferSize = Math.Min(iBufferSizeRead, iBufferSizeWrite);

                                                // start copy stream and progression task watch
                                                try
                                                {
                                                    // The progress task starts before the copy is
                                                    // awaited and watches the same task, so it stops by
                                                    // itself when the copy ends. It is never awaited.
                                                    Stopwatch vPERFS = Stopwatch.StartNew();
                                                    long iLengthSrc = await GetStreamLength(vStreamSource);
                                                    long iPositionDst = vStreamDest.Position;
                                                    Task vTaskCopy = CopyStreamAsync(vStreamSource, vStreamDest, iBufferSize, cts.Token);
                                                    HandleProgression(vPERFS, vTaskCopy, pProgressEntry, vStreamSource, vStreamDest, iLengthSrc, iPositionDst);
                                                    await vTaskCopy;
                                                }
                                                catch (TaskCanceledException)
                                                {
                                                    // A cancelled copy is flagged so the partial
                                                    // destination is removed below. Other exceptions
                                                    // propagate once the streams and stores are
                                                    // released.
                                                    vbIsMustSkip = true;
                                                }
                                            }
                                        }
                                        finally
                                        {
                                            // The destination stream is closed before Delete or
                                            // SetDates run on that path.
                                            await DisposeStreamAsync(vStreamDest);
                                        }


                                        try
                                        {
                                            // After a cancelled copy the half-written file is
                                            // deleted; otherwise the source dates are copied, as
                                            // for folders. Errors in either path are only logged.
                                            if (vbIsMustSkip)
                                            {
                                                if (pFileSystemDst != null)
                                                    await pFileSystemDst.Delete(sPathDst);
                                                else
                                                    await pSMBClientDst.Delete(vFileStoreDst, vTreeAndPathDst.PathWithoutIPC);
                                            }
                                            else
                                            {
                                                if (pFileSystemDst != null)
                                                    await pFileSystemDst.SetDates(sPathDst, vOneEntry.CreationTime, vOneEntry.LastWriteTime, vOneEntry.LastAccessTime, vOneEntry.LastWriteTime);
                                                else
                                                    await pSMBClientDst.SetDates(vFileStoreDst, vTreeAndPathDst.PathWithoutIPC, vOneEntry.CreationTime, vOneEntry.LastWriteTime, vOneEntry.LastAccessTime, vOneEntry.LastWriteTime);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            MyDebug.WriteLine("EX-vf54vdf65:{0}", ex);
                                        }

                                        vStreamDest = null;
                                    }
                                }
                            }
                            finally
                            {
                                await DisposeStreamAsync(vStreamSource);
                            }

                            vStreamSource = null;
                        }
                        catch (Exception ex)
                        {
                            // Logged and rethrown, so a failed file aborts the walk up to
                            // CopyTreeGlobal. The finally block below first releases both stores.
                            MyDebug.WriteLine("EX-vfdvdf:{0}", ex);
                            throw;
                        }
                        finally
                        {
                            await DisposeFileStore(vFileStoreDst);
                            await DisposeFileStore(vFileStoreSrc);
                        }

                        vFileStoreSrc = null;
                        vFileStoreDst = null;

                    }

                    // A skipped or cancelled entry stays where it is, even when cut; so does a folder still holding one
                    if (pProgressAction == ProgressAction.Cut && !vbIsSkipped && !cts.IsCancellationRequested)
                    {
                        // The source is deleted after the entry is handled, and for a folder after
                        // its children, so children moved first leave the folder empty.
                        ISMBFileStore vFileStoreSrc = null;
                        try
                        {
                            SMBClient.TreePath vTreeAndPathSrc = SMBClient.GetTreeAndPath(vOneEntry.FullName);
                            vFileStoreSrc = pSMBClientSrc == null ? null : await pSMBClientSrc?.TreeConnectAsync(vTreeAndPathSrc.IPCTreeName);
                            if (pFileSystemSrc != null)
                            {
                                // On a file system a folder is deleted only once it is empty,
                                // which keeps it when any child was skipped. An SMB source is
                                // deleted without this check.
                                if (!vOneEntry.IsDirectory || (await pFileSystemSrc.ListEntriesInDirectory(vOneEntry.FullName)).Count == 0)
                                    await pFileSystemSrc.Delete(vOneEntry.FullName);
                            }
                            else
                                await pSMBClientSrc.Delete(vFileStoreSrc, vTreeAndPathSrc.PathWithoutIPC);
                        }
                        catch (Exception ex)
                        {
                            // A failed source deletion is logged and ignored; the copy already
                            // made stays in place.
                            MyDebug.WriteLine("EX-vf534vdf65:{0}", ex);
                        }
                        finally
                        {
                            await DisposeFileStore(vFileStoreSrc);
                        }

                        vFileStoreSrc = null;
                    }
                }

            }

            // Handed back so the calling level keeps using the blanket answers.
            return Tuple.Create(pbIsReplaceAll, pbIsSkipAll);
        }

        /// <summary>
        /// SMBStream sets its length asynchronously; other streams use the synchronous SetLength.
        /// </summary>
        private static async Task SetStreamLength(Stream pStream, long pValue)
        {
            if (pStream is SMBStream)
                await ((SMBStream)pStream).SetLengthAsync(pValue);
            else
                pStream.SetLength(pValue);
        }

        /// <summary>
        /// Same split for reading the length: SMBStream fetches it with an asynchronous call, other
        /// streams read the Length property.
        /// </summary>
        private static async Task<long> GetStreamLength(Stream pStream)
        {
            long vRet = 0;

            if (pStream is SMBStream)
                vRet = await ((SMBStream)pStream).GetLengthAsync();
            else
                vRet = pStream.Length;

            return vRet;
        }

        /// <summary>
        /// Double buffering: while one buffer is written, the next chunk is read into the other.
        /// Both operations are awaited before the buffers swap, so a buffer is never refilled while
        /// it is still being written. The token is passed only to the first read; later rounds are
        /// stopped by the check after each round.
        /// </summary>
        private static async Task CopyStreamAsync(Stream pStreamSRC, Stream pStreamDST, int pBufferSize, CancellationToken cts)
        {
            byte[] vBuffer = new byte[pBufferSize];
            byte[] vBuffer2 = new byte[pBufferSize];

            int iRead = await pStreamSRC.ReadAsync(vBuffer, 0, pBufferSize, cts);
            bool bIsUseBufferNumber1 = true;
            // Trace for a 20 MB source with an 8 MB buffer: reads of 8, 8, 4 and then 0 MB, each
            // write overlapping the next read; the zero read ends the loop. An empty source reads
            // 0 at once and nothing is written.
            do
            {
                if (iRead > 0)
                {
                    Task vTaskWrite = pStreamDST.WriteAsync(bIsUseBufferNumber1 ? vBuffer : vBuffer2, 0, iRead);
                    Task<int> vTaskRead = pStreamSRC.ReadAsync(bIsUseBufferNumber1 ? vBuffer2 : vBuffer, 0, pBufferSize);
                    await vTaskWrite;
                    iRead = await vTaskRead;
                    bIsUseBufferNumber1 = !bIsUseBufferNumber1;
                }
            } while (iRead > 0 && !cts.IsCancellationRequested);
            // Cancellation surfaces as TaskCanceledException, which CopyTree catches in order to
            // delete the partial file.
            if (cts.IsCancellationRequested)
                throw new TaskCanceledException();
        }

        /// <summary>
        /// Reports byte progress, speed and remaining time for one file from a background task that
        /// runs until the copy task ends. The destination position serves as the count of bytes
        /// written.
        /// </summary>
        private static void HandleProgression(Stopwatch pStopwatch, Task pTaskCopy, ProgressEntry pProgressEntry, Stream vStreamSource, Stream vStreamDest, long iLengthSrc, long iPositionDst)
        {
            Task.Run(async () =>
            {
                // Any failure inside the loop ends the reporting quietly; the copy task runs
                // separately and is unaffected.
                try
                {
                    long iNbBytesToRead = iLengthSrc;

                    // Samples every 250 ms and keeps 20 of them, so the speed is averaged over
                    // roughly the last five seconds.
                    const int CST_HISTORY_LIMIT = 20;
                    const int CST_DELAY_MILLISECONDS = 250;

                    Queue<Tuple<long, long>> vPerfsList = new Queue<Tuple<long, long>>();
                    // The first sample is the destination position at the start of the copy.
                    vPerfsList.Enqueue(Tuple.Create(pStopwatch.ElapsedMilliseconds, iPositionDst));
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        pProgressEntry.BytesTransferred = 0;
                        pProgressEntry.BytesMaximum = iNbBytesToRead;
                    });
                    // Stops once the copy finishes, fails or is cancelled. WhenAny returns early
                    // when the copy ends during the wait, so no extra sample is taken.
                    while (!pTaskCopy.IsCanceled && !pTaskCopy.IsCompleted && !pTaskCopy.IsFaulted)
                    {
                        
                            if (pTaskCopy == await Task.WhenAny(pTaskCopy, Task.Delay(TimeSpan.FromMilliseconds(CST_DELAY_MILLISECONDS))))
                                break;

                        long iNewPosition = vStreamDest.Position;
                        long iNewTime = pStopwatch.ElapsedMilliseconds;
                        // The oldest sample drops out once 20 are held, which makes the history a
                        // sliding window.
                        if (vPerfsList.Count >= CST_HISTORY_LIMIT)
                            vPerfsList.Dequeue();
                        vPerfsList.Enqueue(Tuple.Create(pStopwatch.ElapsedMilliseconds, iNewPosition));
                        var vOldTuple = vPerfsList.FirstOrDefault();
                        var vNewTuple = vPerfsList.LastOrDefault();
                        long iOldTime = (vOldTuple != null) ? vOldTuple.Item1 : 0;
                        long iNewTupleTime = (vNewTuple != null) ? vNewTuple.Item1 : 0;
                        long iOldPos = (vOldTuple != null) ? vOldTuple.Item2 : 0;
                        long iNewTuplePos = (vNewTuple != null) ? vNewTuple.Item2 : 0;
                        long iDeltaInMS = iNewTupleTime - iOldTime;
                        long iDeltaBytes = (iNewTuplePos - iOldPos);
                        // Speed in bytes per second over the window. Example: oldest sample at 0
                        // ms and 0 bytes, newest at 4750 ms and 95,000,000 bytes, gives 95,000,000
                        // × 1000 / 4750 = 20,000,000 B/s. With 200,000,000 bytes in total,
                        // (200,000,000 − 95,000,000) / 20,000,000 = 5.25 s, shown as 00h00m05s.
                        // When both sample times are equal, the speed is set to the total length.
                        long iSpeed = (iDeltaInMS > 0) ? (iDeltaBytes * 1000 / iDeltaInMS) : iNbBytesToRead;
                        string sTimeRemaining = new TimeSpan((long)((double)(iNbBytesToRead - iNewTuplePos) / iSpeed * TimeSpan.TicksPerSecond)).ToString(@"hh\hmm\mss\s");
                        // Posted to the main thread because ProgressEntry feeds the UI.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            pProgressEntry.BytesTransferred = iNewPosition;
                            pProgressEntry.Speed = iSpeed;
                            pProgressEntry.TimeRemaining = sTimeRemaining;
                        });
                        
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Shows an action sheet with a Cancel button and four choices, then maps the returned
        /// label back to an OverwriteAction by comparing it with the same localized strings. Any
        /// other result counts as Cancel.
        /// </summary>
        private static async Task<OverwriteAction> AskForOverwrite(Xamarin.Forms.Page pPage, string pPath)
        {
            OverwriteAction vRet = OverwriteAction.Cancel;

            string res = await pPage.DisplayActionSheet(string.Format(LocalizedStrings.Instance["OVERWRITE"], pPath), LocalizedStrings.Instance["CANCEL"], null,
                    LocalizedStrings.Instance["REPLACE"],
                    LocalizedStrings.Instance["REPLACE_ALL_CONFLICTS"],
                    LocalizedStrings.Instance["SKIP"],
                    LocalizedStrings.Instance["SKIP_ALL_CONFLICTS"]
            );

            if (res == LocalizedStrings.Instance["CANCEL"])
                vRet = OverwriteAction.Cancel;
            else if (res == LocalizedStrings.Instance["REPLACE"])
                vRet = OverwriteAction.Replace;
            else if (res == LocalizedStrings.Instance["REPLACE_ALL_CONFLICTS"])
                vRet = OverwriteAction.ReplaceAll;
            else if (res == LocalizedStrings.Instance["SKIP"])
                vRet = OverwriteAction.Skip;
            else if (res == LocalizedStrings.Instance["SKIP_ALL_CONFLICTS"])
                vRet = OverwriteAction.SkipAll;
            else
                vRet = OverwriteAction.Cancel;

            return vRet;
        }

        /// <summary>
        /// Builds a text identifier used only to compare source and destination locations. SMB
        /// gives "\\device:port\path" and a file system gives "\\TypeName\path"; forward slashes
        /// become backslashes, and folders get a trailing backslash. For example, an SMB folder
        /// "share/docs" on device SRV, port 445, gives "\\SRV:445\share\docs\".
        /// </summary>
        private static async Task<string> GetCompleteFullPath(SMBClient pSMBClient, IFileSystem pFileSystem, string pFullPath, bool pIsDirectory)
        {
            string vRet = null;

            if (pFullPath != null)
            {
                // A local entry holds its full path, a folder of the pages its path under the root: both are compared from the root
                if (pFileSystem is StorageFileSystem || pFileSystem is RootFileSystem)
                    pFullPath = LibUtils.Strings.Path.PathCombine((pFileSystem as StorageFileSystem)?.RootPath ?? ((RootFileSystem)pFileSystem).RootPath, pFullPath);
                // Normalised to backslashes with no leading one, so both sides share a single
                // form.
                pFullPath = pFullPath.Replace("/", "\\");
                if (pFullPath.StartsWith("\\"))
                    pFullPath = pFullPath.Substring(1);
            }

            if (pSMBClient != null && pSMBClient.Credential != null)
                vRet = string.Format("\\\\{0}:{1}\\{2}", pSMBClient.Credential.DeviceName, pSMBClient.Credential.TCPPort, pFullPath);
            else if (pFileSystem != null)
            {
                // Storage Access Framework entries are compared by a document URI built under the
                // tree root.
                if (pFileSystem is StorageAccessFrameworkSystem)
                {
                    if (((StorageAccessFrameworkSystem)pFileSystem).RootPath != null)
                    {
                        // A content URI is reduced to its document ID and rebuilt under this
                        // system's tree, so one document reached through two different URIs gives
                        // the same identifier.
                        if (pFullPath.StartsWith("content:"))
                        {
                            string vId = global::Android.Provider.DocumentsContract.GetDocumentId(global::Android.Net.Uri.Parse(pFullPath.Replace("\\", "/")));
                            var vNewUri = global::Android.Provider.DocumentsContract.BuildDocumentUriUsingTree(global::Android.Net.Uri.Parse(((StorageAccessFrameworkSystem)pFileSystem).RootPath), vId);
                            vRet = string.Format("\\\\{0}\\{1}", pFileSystem.GetType().Name, vNewUri);
                        }
                        else
                            try
                            {
                                // A relative path is appended to the tree's document ID to form
                                // the document URI. If the Android calls throw, the plain path is
                                // used instead.
                                string vTreeDocumentId = Android.Provider.DocumentsContract.GetTreeDocumentId(Android.Net.Uri.Parse(((StorageAccessFrameworkSystem)pFileSystem).RootPath));
                                string vDocumentId = string.Format("{0}{1}", vTreeDocumentId, pFullPath.Replace("\\", "/"));
                                Android.Net.Uri vUri = Android.Provider.DocumentsContract.BuildDocumentUriUsingTree(Android.Net.Uri.Parse(((StorageAccessFrameworkSystem)pFileSystem).RootPath), vDocumentId);
                                vRet = string.Format("\\\\{0}\\{1}", pFileSystem.GetType().Name, vUri);
                            }
                            catch(Exception)
                            {
                                vRet = string.Format("\\\\{0}\\{1}", pFileSystem.GetType().Name, pFullPath.Replace("\\", "/"));
                            }
                    }
                    else
                        vRet = string.Format("\\\\{0}\\{1}", pFileSystem.GetType().Name, pFullPath.Replace("\\", "/"));

                }
                else
                    vRet = string.Format("\\\\{0}\\{1}", pFileSystem.GetType().Name, pFullPath);
            }

            // Every identifier ends up with backslashes only, so both the equality test and the
            // StartsWith check in CopyTree see one separator.
            vRet = vRet.Replace("/", "\\");
            if (pIsDirectory && !vRet.EndsWith("\\"))
                vRet += "\\";

            return vRet;
        }

        /// <summary>
        /// Deletes entries with the same progress handling as CopyTreeGlobal, using one SMB client
        /// that is passed on only when no file system is given. Returns false when cancelled; other
        /// failures propagate after cleanup, which disconnects the client and logs any disconnect
        /// error.
        /// </summary>
        public static async Task<bool> Delete(SMBCredential pSMBCredentialDst, IFileSystem pFileSystemDst, IList<FileSystemEntry> pEntries, CancellationTokenSource cts)
        {
            bool vRet = false;
            ProgressEntry vProgressEntry = new ProgressEntry(ProgressAction.Delete, cts);
            MessagingCenter.Send<CopyCutPasteService, ProgressEntry>(mSingleton, "AddProgressEntry", vProgressEntry);

            SMBClient vClient = null;

            try
            {
                vClient = new SMBClient();
                if (pSMBCredentialDst != null)
                {
                    IPAndMac vPreferredIP = NetworkInterfaceHelper.GetPreferredIP();
                    IPAddress vIPBroadcast = NetworkInterfaceHelper.GetBroadcastForCurrentNetwork();
                    if ((vPreferredIP != null) && (vPreferredIP.IPAddressV4 != null) && (vIPBroadcast != null))
                        await vClient.Connect(vPreferredIP.IPAddressV4, vIPBroadcast, Settings.DeviceName, pSMBCredentialDst);
                }

                await DeleteTree(vProgressEntry, pFileSystemDst!=null ? null : vClient, pFileSystemDst, pEntries, cts);

                vRet = !cts.IsCancellationRequested;
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("Ex-fv4df5vdf:{0}", ex);
                MessagingCenter.Send<CopyCutPasteService, ProgressEntry>(mSingleton, "RemoveProgressEntry", vProgressEntry);
                throw;
            }
            finally
            {
                try
                {
                    if (vClient != null)
                        await vClient.DisconnectAsync();
                }
                catch (Exception ex)
                {
                    MyDebug.WriteLine("EX-vdf5v4df56:{0}", ex);
                }
                MessagingCenter.Send<CopyCutPasteService, ProgressEntry>(mSingleton, "RemoveProgressEntry", vProgressEntry);
            }
            return vRet;
        }

        /// <summary>
        /// Deletes each entry of one level. On a file system each entry gets a single Delete call,
        /// folders included, without listing their contents. On SMB a folder is emptied depth first
        /// by recursion and then deleted. Cancellation is checked before each entry.
        /// </summary>
        private static async Task DeleteTree(ProgressEntry pProgressEntry, SMBClient pSMBClient, IFileSystem pFileSystemDst, IList<FileSystemEntry> pEntries, CancellationTokenSource cts)
        {
            if (pEntries != null && pEntries.Count > 0)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    pProgressEntry.Maximum += pEntries.Count;
                });

                foreach (FileSystemEntry vOneEntry in pEntries)
                {
                    if (cts.IsCancellationRequested)
                        break;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        pProgressEntry.Entry = vOneEntry;
                        pProgressEntry.Value++;
                    });


                    // pending
                    await Task.Delay(1);

                    if (pFileSystemDst != null)
                    {
                        await pFileSystemDst.Delete(vOneEntry.FullName);
                    }
                    else
                        if (vOneEntry.IsDirectory)
                    {

                        List<FileSystemEntry> vNewRootEntries = null;
                        SMBClient.TreePath vTreeAndPathSrc = SMBClient.GetTreeAndPath(vOneEntry.FullName);



                        ISMBFileStore vFileStoreSrc = null;
                        try
                        {
                            // The store is released before recursing and reconnected afterwards to
                            // delete the folder itself.
                            vFileStoreSrc = await pSMBClient.TreeConnectAsync(vTreeAndPathSrc.IPCTreeName);
                            vNewRootEntries = await pSMBClient.ListEntriesInDirectoryToFSE(vFileStoreSrc, vTreeAndPathSrc.PathWithoutIPC, vTreeAndPathSrc.PathWithIPC);
                        }
                        finally
                        {
                            await DisposeFileStore(vFileStoreSrc);
                        }

                        if (vNewRootEntries != null && vNewRootEntries.Count > 0)
                        {
                            await DeleteTree(pProgressEntry, pSMBClient, pFileSystemDst, vNewRootEntries, cts);
                        }

                        try
                        {
                            vFileStoreSrc = await pSMBClient.TreeConnectAsync(vTreeAndPathSrc.IPCTreeName);
                            // A failure deleting a folder propagates, whereas a failed file
                            // deletion is logged and the loop goes on.
                            await pSMBClient.Delete(vFileStoreSrc, vTreeAndPathSrc.PathWithoutIPC); // delete folder
                        }
                        finally
                        {
                            await DisposeFileStore(vFileStoreSrc);
                        }

                        vNewRootEntries = null;
                        vFileStoreSrc = null;
                    }
                    else
                    {
                            SMBClient.TreePath vTreeAndPathSrc = SMBClient.GetTreeAndPath(vOneEntry.FullName);
                            ISMBFileStore vFileStoreSrc = null;
                            try
                            {
                                vFileStoreSrc = await pSMBClient.TreeConnectAsync(vTreeAndPathSrc.IPCTreeName);

                                try
                                {
                                    await pSMBClient.Delete(vFileStoreSrc, vTreeAndPathSrc.PathWithoutIPC);
                                }
                                catch (Exception ex)
                                {
                                    MyDebug.WriteLine("EX-vfdvdf:{0}", ex);
                                }
                            }
                            finally
                            {
                                await DisposeFileStore(vFileStoreSrc);
                            }

                            vFileStoreSrc = null;
                    }
                }
            }

        }

        /// <summary>
        /// Lets the user pick files through the Storage Access Framework picker and wraps them in a
        /// new StorageAccessFrameworkSystem with no root. The resulting file system and entry list
        /// suit SetCopy or CopyPaste. When nothing is picked it returns a null file system and an
        /// empty list.
        /// </summary>
        public static async Task<Tuple<IFileSystem, IList<FileSystemEntry>>> SelectFilesWithFilePicker()
        {
            IList<FileSystemEntry> vRet = new List<FileSystemEntry>();
            IFileSystem vFileSystem = null;

            List<string> vFiles = await MainActivity.GetStorageAccessFrameworkFiles(null, true);
            if (vFiles != null && vFiles.Count > 0)
            {
                vFileSystem = new StorageAccessFrameworkSystem(null);
                foreach (string vFile in vFiles)
                {
                    // Each picked URI becomes a standalone document registered with no parent. It
                    // is then looked up by the file name taken from its URI.
                    var vDocumentFile = Android.Support.V4.Provider.DocumentFile.FromSingleUri(App.AndroidContext, Android.Net.Uri.Parse(vFile));
                    ((StorageAccessFrameworkSystem)vFileSystem).AddDocumentFileWithNoParent(vDocumentFile);
                    FileSystemEntry vFileEntry = await vFileSystem.GetEntry(LibUtils.Strings.Path.GetFileFromUrl(vDocumentFile.Uri.ToString()));
                    vRet.Add(vFileEntry);
                }
            }

            return Tuple.Create(vFileSystem, vRet);
        }

    }
}
