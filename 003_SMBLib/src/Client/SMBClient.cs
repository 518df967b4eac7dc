/*
 * Holds one SMB2 session with a device. Connect finds the device's address, connects and logs in,
 * and the calls on the connection then run through one async lock, executing on a pool thread.
 * Most file and folder operations take a store from TreeConnectAsync, open a handle through
 * WithHandle, apply one request and close the handle before the lock is released. GetTreeAndPath
 * splits a path into a share name and a backslash path inside that share. The static helpers
 * QueryName and EnumNetworkDevices use NetBIOS over UDP broadcast to find one device's address or
 * to list the devices that answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LibUtils;
using LibUtils.Threading;
using SMBLibrary;
using SMBLibrary.Client;
using SMBLibrary.NetBios;
using FileAttributes = SMBLibrary.FileAttributes;

namespace SMBLib.Client
{
    /// <summary>
    /// One connection to an SMB device, over SMBLibrary's SMB2Client. An SMB2Client can't be used by two tasks at once:
    /// every call goes through this connection's lock. Kept cheap and XML-neutral: it is a field of the stored SMBCredential.
    /// </summary>
    public class SMBClient
    {
        /// <summary>
        /// Reaches the port-taking Connect, which SMB2Client keeps protected internal.
        /// </summary>
        class Connection : SMB2Client
        {
            /// <summary>
            /// The transport cast maps by numeric value, so SMBLib.SMBTransportType must keep the
            /// same values as SMBLibrary's; Connect treats a false result as an unreachable device.
            /// </summary>
            public bool Connect(IPAddress pAddress, SMBLib.SMBTransportType pTransport, int pPort)
            {
                return base.Connect(pAddress, (SMBLibrary.SMBTransportType)pTransport, pPort);
            }
        }

        public class TreePath
        {
            public string IPCTreeName { get; set; }
            public string PathWithoutIPC { get; set; }
            public string PathWithIPC { get; set; }
        }

        /// <summary>
        /// Bounds QueryName's wait for a matching answer; once it passes, the receive is cancelled
        /// and Connect falls back to IPAddressTemp.
        /// </summary>
        const int NAME_QUERY_TIMEOUT_MS = 1500;

        /// <summary>
        /// Connect, DisconnectAsync and every RunLocked call take this lock, so at most one
        /// SMBLibrary call runs on mClient at a time.
        /// </summary>
        readonly AsyncLock mLock = new AsyncLock();
        /// <summary>
        /// Set only after both the connection and the login have succeeded, so RunLocked never gets
        /// a half-open client; null before the first Connect and after Close.
        /// </summary>
        Connection mClient;
        bool mIsLoggedIn;
        /// <summary>
        /// Assigned before the connection attempt, so it holds the last credential tried even when
        /// that attempt failed.
        /// </summary>
        SMBCredential mCredential;

        public static bool IsLairt { get; set; }
        public static bool IsBatchWriting { get; set; }

        public bool IsConnected
        {
            get { return mClient != null && mClient.IsConnected; }
        }
        /// <summary>
        /// Becomes false as soon as the transport drops, even though mIsLoggedIn stays set; this
        /// lets Connect reconnect with the same credential instead of returning early.
        /// </summary>
        public bool IsLoggedIn
        {
            get { return mIsLoggedIn && IsConnected; }
        }
        public SMBCredential Credential
        {
            get { return mCredential; }
        }
        /// <summary>
        /// Both sizes are 0 while there is no connection.
        /// </summary>
        public uint MaxReadSize
        {
            get { return mClient != null ? mClient.MaxReadSize : 0; }
        }
        public uint MaxWriteSize
        {
            get { return mClient != null ? mClient.MaxWriteSize : 0; }
        }

        /// <summary>
        /// Any non-success status throws, converted to SMBLib's NTStatus by numeric value. Callers
        /// that accept another status, such as STATUS_NO_MORE_FILES, test for it before calling
        /// this.
        /// </summary>
        internal static void Check(SMBLibrary.NTStatus pStatus)
        {
            if (pStatus != SMBLibrary.NTStatus.STATUS_SUCCESS)
            {
                throw new SMBClientException((NTStatus)pStatus);
            }
        }

        /// <summary>
        /// Runs pAction on the connection's SMB2Client, alone, off the caller's thread.
        /// </summary>
        internal async Task<T> RunLocked<T>(Func<SMB2Client, T> pAction)
        {
            // The lock is held until pAction finishes on the pool thread, so one long call delays
            // every other call on this connection.
            using (await mLock.LockAsync().ConfigureAwait(false))
            {
                // mClient is read once under the lock. Null means the instance was never connected
                // or was closed, and the call fails with STATUS_USER_SESSION_DELETED.
                Connection vClient = mClient;
                if (vClient == null)
                {
                    throw new SMBClientException(NTStatus.STATUS_USER_SESSION_DELETED);
                }
                return await Task.Run(() => pAction(vClient)).ConfigureAwait(false);
            }
        }

        public async Task Connect(IPAddress pLocalIP, IPAddress pBroadcast, string pLocalName, SMBCredential pCredential)
        {
            using (await mLock.LockAsync().ConfigureAwait(false))
            {
                if (IsLoggedIn && mCredential == pCredential)
                {
                    return; // another task connected it meanwhile
                }
                // The old session is closed first, so a failed attempt leaves the instance
                // disconnected rather than still on the previous device.
                Close();
                mCredential = pCredential;
                IPAddress vAddress = ParseIP(pCredential.DeviceName) ?? await QueryName(pLocalIP, pBroadcast, pCredential.UDPPort, pCredential.DeviceName).ConfigureAwait(false)
                    ?? ParseIP(pCredential.IPAddressTemp);
                if (vAddress == null)
                {
                    throw new SMBClientException(NTStatus.STATUS_BAD_NETWORK_NAME);
                }
                Connection vClient = new Connection();
                // Connect and Login block, so they run on a pool thread. A failed login
                // disconnects vClient before Check throws, and the exception skips the assignments
                // below, leaving mClient null.
                await Task.Run(() =>
                {
                    if (!vClient.Connect(vAddress, pCredential.Transport, pCredential.TCPPort))
                    {
                        throw new SMBClientException(NTStatus.STATUS_BAD_NETWORK_NAME);
                    }
                    SMBLibrary.NTStatus vStatus = vClient.Login(pCredential.Domain, pCredential.UserName, pCredential.Password);
                    if (vStatus != SMBLibrary.NTStatus.STATUS_SUCCESS)
                    {
                        vClient.Disconnect();
                        Check(vStatus);
                    }
                }).ConfigureAwait(false);
                mClient = vClient;
                mIsLoggedIn = true;
            }
        }

        /// <summary>
        /// The address written in pText (the device name may be an IP address), or null.
        /// </summary>
        static IPAddress ParseIP(string pText)
        {
            IPAddress vAddress;
            return IPAddress.TryParse(pText ?? string.Empty, out vAddress) && vAddress.ToString() == pText.Trim() ? vAddress : null;
        }

        /// <summary>
        /// Asks the broadcast domain (NetBIOS name query on pPort) for the address of pName; null when nobody answers.
        /// </summary>
        static async Task<IPAddress> QueryName(IPAddress pLocalIP, IPAddress pBroadcast, int pPort, string pName)
        {
            // With no name or no broadcast address there is nothing to ask, and Connect goes on to
            // IPAddressTemp.
            if (string.IsNullOrEmpty(pName) || pBroadcast == null)
            {
                return null;
            }
            try
            {
                // Port 0 lets the system choose the local port; a null pLocalIP binds to all
                // interfaces.
                using (UdpClient vUdp = new UdpClient(new IPEndPoint(pLocalIP ?? IPAddress.Any, 0)))
                using (CancellationTokenSource vCts = new CancellationTokenSource(NAME_QUERY_TIMEOUT_MS))
                {
                    vUdp.EnableBroadcast = true;
                    NameQueryRequest vRequest = new NameQueryRequest();
                    // Random.Next excludes its upper bound, so the id lies between 1 and 65534;
                    // answers carrying another id are skipped below.
                    vRequest.Header.TransactionID = (ushort)new Random().Next(1, ushort.MaxValue);
                    vRequest.Header.Flags = OperationFlags.Broadcast | OperationFlags.RecursionDesired;
                    vRequest.Header.QDCount = 1;
                    vRequest.Question.Name = NetBiosUtils.GetMSNetBiosName(pName.ToUpperInvariant(), NetBiosSuffix.FileServerService);
                    byte[] vBytes = vRequest.GetBytes();
                    await vUdp.SendAsync(vBytes, vBytes.Length, new IPEndPoint(pBroadcast, pPort)).ConfigureAwait(false);
                    // Waits until a matching answer arrives. A packet that does not parse as a
                    // positive answer, or that has another id or no address, is ignored. When the
                    // token fires, ReceiveAsync throws, and the outer catch logs the error and
                    // returns null.
                    while (true)
                    {
                        UdpReceiveResult vResult = await vUdp.ReceiveAsync(vCts.Token).ConfigureAwait(false);
                        try
                        {
                            PositiveNameQueryResponse vResponse = new PositiveNameQueryResponse(vResult.Buffer, 0);
                            if (vResponse.Header.TransactionID == vRequest.Header.TransactionID && vResponse.Addresses.Count > 0)
                            {
                                // Only the first address of the answer is used.
                                return new IPAddress(vResponse.Addresses[0].Key);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("SMBClient: no answer to the name query for {0}: {1}", pName, ex.Message);
                return null;
            }
        }

        public Task<List<string>> EnumShares()
        {
            return RunLocked(c =>
            {
                SMBLibrary.NTStatus vStatus;
                List<string> vShares = c.ListShares(out vStatus);
                Check(vStatus);
                return vShares;
            });
        }

        /// <summary>
        /// The store is tied to this SMBClient: its calls go through this instance's lock, and they
        /// fail once the connection is closed.
        /// </summary>
        public Task<ISMBFileStore> TreeConnectAsync(string pShareName)
        {
            return RunLocked<ISMBFileStore>(c =>
            {
                SMBLibrary.NTStatus vStatus;
                SMBLibrary.Client.ISMBFileStore vStore = c.TreeConnect(pShareName, out vStatus);
                Check(vStatus);
                return new SMBFileStore(this, vStore);
            });
        }

        /// <summary>
        /// Opens pPath in the store, runs pAction on the handle and closes it.
        /// </summary>
        static Task<T> WithHandle<T>(ISMBFileStore pStore, string pPath, AccessMask pAccess, FileAttributes pAttributes, CreateDisposition pDisposition, CreateOptions pOptions, Func<INTFileStore, object, T> pAction)
        {
            // pStore must come from TreeConnectAsync, because the cast throws for any other
            // ISMBFileStore.
            return ((SMBFileStore)pStore).RunLocked(s =>
            {
                object vHandle;
                FileStatus vFileStatus;
                // FILE_SYNCHRONOUS_IO_ALERT asks for synchronous I/O on the handle, which NT
                // allows only with SYNCHRONIZE access, so both are always added. Sharing read,
                // write and delete leaves other openers free to use the same entry.
                Check(s.CreateFile(out vHandle, out vFileStatus, pPath, pAccess | AccessMask.SYNCHRONIZE, pAttributes, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, pDisposition, pOptions | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null));
                try
                {
                    return pAction(s, vHandle);
                }
                finally
                {
                    // Closing in finally releases the handle even when pAction or its Check
                    // throws.
                    s.CloseFile(vHandle);
                }
            });
        }

        public Task<List<FileSystemEntry>> ListEntriesInDirectoryToFSE(ISMBFileStore pStore, string pPath, string pFullNamePrefix)
        {
            return WithHandle(pStore, pPath, AccessMask.GENERIC_READ, FileAttributes.Directory, CreateDisposition.FILE_OPEN, CreateOptions.FILE_DIRECTORY_FILE, (s, h) =>
            {
                List<QueryDirectoryFileInformation> vList;
                // Opens the folder itself, then asks for all its entries with the "*" pattern.
                SMBLibrary.NTStatus vStatus = s.QueryDirectory(out vList, h, "*", FileInformationClass.FileDirectoryInformation);
                // STATUS_NO_MORE_FILES marks an ordinary end of the listing and is not treated as
                // an error.
                if (vStatus != SMBLibrary.NTStatus.STATUS_NO_MORE_FILES)
                {
                    Check(vStatus);
                }
                // The "." and ".." entries are dropped. Each FullName is pFullNamePrefix joined to
                // the entry name by PathCombine, times are converted to local time, and Size is
                // the end-of-file offset.
                return vList.Cast<FileDirectoryInformation>().Where(a => a.FileName != "." && a.FileName != "..").Select(a => new FileSystemEntry(
                    LibUtils.Strings.Path.PathCombine(pFullNamePrefix, a.FileName), a.FileName, (a.FileAttributes & FileAttributes.Directory) != 0, (ulong)a.EndOfFile,
                    a.CreationTime.ToLocalTime(), a.LastWriteTime.ToLocalTime(), a.LastAccessTime.ToLocalTime(),
                    (a.FileAttributes & FileAttributes.Hidden) != 0, (a.FileAttributes & FileAttributes.ReadOnly) != 0, (a.FileAttributes & FileAttributes.Archive) != 0, null)).ToList();
            });
        }

        public async Task<Stream> OpenFileStream(SMBClient pClient, bool pOwnsClient, ISMBFileStore pStore, bool pOwnsStore, string pPath)
        {
            SMBFileStore vStore = (SMBFileStore)pStore;
            bool vCanWrite = true;
            // Tries read-write first and falls back to read-only only on STATUS_ACCESS_DENIED; any
            // other failure, such as a missing file, throws at once. vCanWrite keeps the access of
            // the attempt that succeeded and tells the stream whether it may write.
            object vHandle = await vStore.RunLocked(s =>
            {
                object vH;
                FileStatus vFileStatus;
                SMBLibrary.NTStatus vStatus = SMBLibrary.NTStatus.STATUS_ACCESS_DENIED;
                foreach (AccessMask vAccess in new[] { AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE, AccessMask.GENERIC_READ })
                {
                    vCanWrite = (vAccess & AccessMask.GENERIC_WRITE) != 0;
                    vStatus = s.CreateFile(out vH, out vFileStatus, pPath, vAccess | AccessMask.SYNCHRONIZE, FileAttributes.Normal, ShareAccess.Read | ShareAccess.Write, CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null);
                    if (vStatus != SMBLibrary.NTStatus.STATUS_ACCESS_DENIED)
                    {
                        Check(vStatus);
                        return vH;
                    }
                }
                Check(vStatus);
                return null;
            }).ConfigureAwait(false);
            // The handle stays open here and goes to the SMBStream together with the ownership
            // flags for the client and the store.
            return new SMBStream(pClient, pOwnsClient, vStore, pOwnsStore, vHandle, vCanWrite);
        }

        public Task CreateDirectory(ISMBFileStore pStore, string pPath, bool pOpenIfExists)
        {
            // FILE_OPEN_IF also accepts a folder that already exists, while FILE_CREATE throws
            // when the name is taken; the handle is closed right away.
            return WithHandle(pStore, pPath, AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE, FileAttributes.Directory, pOpenIfExists ? CreateDisposition.FILE_OPEN_IF : CreateDisposition.FILE_CREATE, CreateOptions.FILE_DIRECTORY_FILE, (s, h) => true);
        }

        public Task CreateFile(ISMBFileStore pStore, string pPath, bool pOverwrite)
        {
            // FILE_OVERWRITE_IF creates the file or empties an existing one, while FILE_CREATE
            // throws when the file exists.
            return WithHandle(pStore, pPath, AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE, FileAttributes.Normal, pOverwrite ? CreateDisposition.FILE_OVERWRITE_IF : CreateDisposition.FILE_CREATE, CreateOptions.FILE_NON_DIRECTORY_FILE, (s, h) => true);
        }

        async Task<bool> IsExists(ISMBFileStore pStore, string pPath, CreateOptions pOptions)
        {
            try
            {
                // Opening the path as the wanted kind of entry and closing it again tests whether
                // it exists.
                return await WithHandle(pStore, pPath, AccessMask.GENERIC_READ, FileAttributes.Normal, CreateDisposition.FILE_OPEN, pOptions, (s, h) => true).ConfigureAwait(false);
            }
            catch (SMBClientException ex) when (ex.ErrorNTStatus == NTStatus.STATUS_OBJECT_NAME_NOT_FOUND || ex.ErrorNTStatus == NTStatus.STATUS_OBJECT_PATH_NOT_FOUND
                    || ex.ErrorNTStatus == NTStatus.STATUS_FILE_IS_A_DIRECTORY || ex.ErrorNTStatus == NTStatus.STATUS_NOT_A_DIRECTORY)
                    {
                // Reached for a missing name or path, or for an entry of the other kind (a folder
                // asked for as a file, or the reverse); other errors, such as access denied,
                // propagate.
                return false;
            }
        }

        public Task<bool> IsFileExists(ISMBFileStore pStore, string pPath)
        {
            return IsExists(pStore, pPath, CreateOptions.FILE_NON_DIRECTORY_FILE);
        }

        public Task<bool> IsDirectoryExists(ISMBFileStore pStore, string pPath)
        {
            return IsExists(pStore, pPath, CreateOptions.FILE_DIRECTORY_FILE);
        }

        public Task SetDates(ISMBFileStore pStore, string pPath, DateTime pCreation, DateTime pLastWrite, DateTime pLastAccess, DateTime pChange)
        {
            FileBasicInformation vInfo = new FileBasicInformation();
            vInfo.CreationTime = new SetFileTime(pCreation);
            vInfo.LastWriteTime = new SetFileTime(pLastWrite);
            vInfo.LastAccessTime = new SetFileTime(pLastAccess);
            vInfo.ChangeTime = new SetFileTime(pChange);
            // All four times are written in one request; options 0 let pPath be either a file or a
            // folder.
            return WithHandle(pStore, pPath, AccessMask.GENERIC_WRITE, FileAttributes.Normal, CreateDisposition.FILE_OPEN, 0, (s, h) => { Check(s.SetFileInformation(h, vInfo)); return true; });
        }

        public Task Delete(ISMBFileStore pStore, string pPath)
        {
            FileDispositionInformation vInfo = new FileDispositionInformation();
            vInfo.DeletePending = true;
            // Marks the open entry delete-pending; the server removes it when WithHandle closes
            // the handle.
            return WithHandle(pStore, pPath, AccessMask.DELETE, FileAttributes.Normal, CreateDisposition.FILE_OPEN, 0, (s, h) => { Check(s.SetFileInformation(h, vInfo)); return true; });
        }

        public Task Rename(ISMBFileStore pStore, string pPath, string pNewName, bool pIsDirectory)
        {
            FileRenameInformationType2 vInfo = new FileRenameInformationType2();
            // The new name stays in pPath's folder: "dir\sub\old.txt" with "new.txt" gives
            // "dir\sub\new.txt", and "old.txt" gives "new.txt". Only backslashes are searched, so
            // pPath takes the form of GetTreeAndPath's PathWithoutIPC.
            int vSlash = pPath.LastIndexOf('\\');
            vInfo.FileName = vSlash < 0 ? pNewName : pPath.Substring(0, vSlash + 1) + pNewName;
            return WithHandle(pStore, pPath, AccessMask.DELETE, FileAttributes.Normal, CreateDisposition.FILE_OPEN,
                pIsDirectory ? CreateOptions.FILE_DIRECTORY_FILE : CreateOptions.FILE_NON_DIRECTORY_FILE, (s, h) => { Check(s.SetFileInformation(h, vInfo)); return true; });
        }

        /// <summary>
        /// Logs off and drops the connection (the caller holds the lock).
        /// </summary>
        void Close()
        {
            // The fields are cleared before talking to the server, so the instance counts as
            // disconnected even if Logoff or Disconnect throws; such errors are only logged.
            Connection vClient = mClient;
            mClient = null;
            mIsLoggedIn = false;
            if (vClient != null)
            {
                try
                {
                    // Logoff is skipped when the transport has already dropped.
                    if (vClient.IsConnected)
                    {
                        vClient.Logoff();
                    }
                    vClient.Disconnect();
                }
                catch (Exception ex)
                {
                    MyDebug.WriteLine("SMBClient: disconnect: {0}", ex.Message);
                }
            }
        }

        public async Task DisconnectAsync()
        {
            using (await mLock.LockAsync().ConfigureAwait(false))
            {
                // Close blocks on the network, so it runs on a pool thread while this method holds
                // the lock.
                await Task.Run(Close).ConfigureAwait(false);
            }
        }

        public Task DisposeAsync()
        {
            return DisconnectAsync();
        }

        /// <summary>
        /// "share/dir/name" (either separator) → the share, the path inside it for SMB ("dir\name"), the whole path ("share/dir/name").
        /// </summary>
        public static TreePath GetTreeAndPath(string pPath)
        {
            // For example, "/share\dir//name" gives IPCTreeName "share", PathWithoutIPC "dir\name"
            // and PathWithIPC "share/dir/name". Empty segments are dropped, and null or empty
            // input gives three empty strings.
            string[] vParts = (pPath ?? string.Empty).Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            TreePath vRet = new TreePath();
            vRet.IPCTreeName = vParts.Length > 0 ? vParts[0] : string.Empty;
            vRet.PathWithoutIPC = string.Join("\\", vParts.Skip(1));
            vRet.PathWithIPC = string.Join("/", vParts);
            return vRet;
        }

        /// <summary>
        /// Broadcasts a NetBIOS node status query on pUDPPort and reports, in the background: Start, Add per answering device,
        /// End at the timeout (Update with the error instead, if the query fails).
        /// </summary>
        public static void EnumNetworkDevices(IPAddress pLocalIP, IPAddress pBroadcast, int pUDPPort, TimeSpan pTimeout, Action<EnumNetworkMessage> pOnMessage)
        {
            // Runs detached: the method returns at once, and pOnMessage is called from a pool
            // thread.
            Task.Run(async () =>
            {
                // Start is sent before the try, so it comes first even when opening the socket
                // fails.
                pOnMessage(new EnumNetworkMessage { Action = EnumAction.Start, UDPPort = pUDPPort });
                try
                {
                    using (UdpClient vUdp = new UdpClient(new IPEndPoint(pLocalIP, 0)))
                    using (CancellationTokenSource vCts = new CancellationTokenSource(pTimeout))
                    {
                        vUdp.EnableBroadcast = true;
                        NodeStatusRequest vRequest = new NodeStatusRequest();
                        vRequest.Header.TransactionID = (ushort)new Random().Next(1, ushort.MaxValue);
                        vRequest.Header.Flags = OperationFlags.Broadcast;
                        vRequest.Header.QDCount = 1;
                        // The NetBIOS wildcard name, padded to 16 characters, asks each node that
                        // hears the broadcast for its name table.
                        vRequest.Question.Name = "*" + new string('\0', 15);
                        byte[] vBytes = vRequest.GetBytes();
                        await vUdp.SendAsync(vBytes, vBytes.Length, new IPEndPoint(pBroadcast, pUDPPort)).ConfigureAwait(false);
                        HashSet<IPAddress> vSeen = new HashSet<IPAddress>();
                        while (true)
                        {
                            UdpReceiveResult vResult;
                            try
                            {
                                // The timeout ends the loop through cancellation, which leads to
                                // the End message.
                                vResult = await vUdp.ReceiveAsync(vCts.Token).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException)
                            {
                                break;
                            }
                            string vName = null;
                            try
                            {
                                NodeStatusResponse vResponse = new NodeStatusResponse(vResult.Buffer, 0);
                                if (vResponse.Header.TransactionID == vRequest.Header.TransactionID)
                                {
                                    // Takes a unique (non-group) name registered as a file server,
                                    // or else one registered as a workstation. A response with
                                    // neither, with another id, or that fails to parse leaves
                                    // vName null and is skipped.
                                    vName = vResponse.Names.Where(a => !a.Value.WorkGroup && NetBiosUtils.GetSuffixFromMSNetBiosName(a.Key) == NetBiosSuffix.FileServerService)
                                        .Concat(vResponse.Names.Where(a => !a.Value.WorkGroup && NetBiosUtils.GetSuffixFromMSNetBiosName(a.Key) == NetBiosSuffix.WorkstationService))
                                        .Select(a => NetBiosUtils.GetNameFromMSNetBiosName(a.Key)).FirstOrDefault();
                                }
                            }
                            catch (Exception)
                            {
                            }
                            // vSeen allows one Add per answering address, even when a device
                            // answers twice.
                            if (vName != null && vSeen.Add(vResult.RemoteEndPoint.Address))
                            {
                                pOnMessage(new EnumNetworkMessage { Action = EnumAction.Add, DeviceName = vName, IP = vResult.RemoteEndPoint.Address, UDPPort = pUDPPort });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure reports Update with the exception and returns, so no End
                    // message follows.
                    pOnMessage(new EnumNetworkMessage { Action = EnumAction.Update, Error = ex, UDPPort = pUDPPort });
                    return;
                }
                pOnMessage(new EnumNetworkMessage { Action = EnumAction.End, UDPPort = pUDPPort });
            });
        }
    }
}
