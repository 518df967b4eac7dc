using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Qualenix
{
    using LibUtils;
    using Models;
    using Strings;
    using Services;
    using Xamarin.Forms;
    using SMBLib.Server;
    using Qualenix.Droid;
    using Guid = System.Guid;
    using System.IO;
    using Qualenix.FileEntries;
    using System.Runtime.InteropServices;
    using global::Android.OS;
    using global::Android.Content;
    using Qualenix.Utils;

    internal class SharingDataStore : IDataStore<Sharing>
    {
        internal enum GET_FILEEX_INFO_LEVELS : uint
        {
            GetFileExInfoStandard = 0,
            GetFileExMaxInfoLevel = 1
        }

        /// <summary>
        /// Sequential Unicode layout with fixed 260- and 14-character name buffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode), BestFitMapping(false)]
        internal struct WIN32_FIND_DATA
        {
            internal uint dwFileAttributes;
            internal FILE_TIME ftCreationTime;
            internal FILE_TIME ftLastAccessTime;
            internal FILE_TIME ftLastWriteTime;
            internal uint nFileSizeHigh;
            internal uint nFileSizeLow;
            internal uint dwReserved0;
            internal uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            internal string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            internal string cAlternateFileName;
        }

        internal struct FILE_TIME
        {
            internal FILE_TIME(long fileTime)
            {
                // Splits the 64-bit value into two halves, e.g. 0x1_00000005 gives low 5 and high
                // 1. ToTicks joins them back.
                dwLowDateTime = (uint)fileTime;
                dwHighDateTime = (uint)(fileTime >> 32);
            }

            internal long ToTicks()
            {
                return ((long)dwHighDateTime << 32) + dwLowDateTime;
            }

            internal uint dwLowDateTime;
            internal uint dwHighDateTime;
        }

        internal struct WIN32_FILE_ATTRIBUTE_DATA
        {
            /// <summary>
            /// Copies every field from the find data except the reserved one.
            /// </summary>
            internal void PopulateFrom(ref WIN32_FIND_DATA findData)
            {
                /* Intentionally not setting the reserved 0 field */
                fileAttributes = (int)findData.dwFileAttributes;
                ftCreationTimeLow = findData.ftCreationTime.dwLowDateTime;
                ftCreationTimeHigh = findData.ftCreationTime.dwHighDateTime;
                ftLastAccessTimeLow = findData.ftLastAccessTime.dwLowDateTime;
                ftLastAccessTimeHigh = findData.ftLastAccessTime.dwHighDateTime;
                ftLastWriteTimeLow = findData.ftLastWriteTime.dwLowDateTime;
                ftLastWriteTimeHigh = findData.ftLastWriteTime.dwHighDateTime;
                fileSizeHigh = findData.nFileSizeHigh;
                fileSizeLow = findData.nFileSizeLow;
            }

            internal int fileAttributes;
            internal uint ftCreationTimeLow;
            internal uint ftCreationTimeHigh;
            internal uint ftLastAccessTimeLow;
            internal uint ftLastAccessTimeHigh;
            internal uint ftLastWriteTimeLow;
            internal uint ftLastWriteTimeHigh;
            internal uint fileSizeHigh;
            internal uint fileSizeLow;
        }

        #region Static members

        /// <summary>
        /// Returns all the available system sharings.
        /// </summary>
        /// <returns></returns>
        static async Task<IList<Sharing>> GetSystemSharings()
        {
            IList<Sharing> vRet = new List<Sharing>();

            // The in-app entry is added before the try block, so it is always returned, even when
            // storage detection throws.
            vRet.Add(new Sharing("QualeNix", LocalizedStrings.Instance["STORAGE_IN_APP"], false, true));

            // Any exception ends detection. Entries added up to that point are still returned.
            try
            {
                bool isRootAvailable = AndroidRootAccess.IsRootAvailable;
                var locations = StorageHelper.GetAllStorageLocations();

                // When no location is detected, internal storage is shared as a fallback.
                if (locations == null || locations.Count == 0)
                    vRet.Add(new Sharing("InternalStorage", LocalizedStrings.Instance["INTERNAL_STORAGE"], false, true, new StorageFileSystem(StorageHelper.GetInternalStorage())));
                else
                {
                    foreach (var vPath in locations)
                    {
                        // A prefix marks the kind of storage, e.g. an SD card named "1" becomes
                        // "SDCard-1".
                        var mountPoint = vPath.IsSDCard ? $"SDCard-{vPath.Name}" : vPath.IsUSB ? $"USB-{vPath.Name}" : vPath.IsHDD ? $"HDD-{vPath.Name}" : vPath.Name;
                        var mountPointDesc = vPath.Name == "InternalStorage" ? LocalizedStrings.Instance["INTERNAL_STORAGE"] : vPath.IsSDCard ? $"{LocalizedStrings.Instance["SDCARD"]} n°{vPath.Name}" : vPath.IsUSB ? $"{LocalizedStrings.Instance["USBSTORAGE"]} n°{vPath.Name}" : vPath.IsHDD ? $"{LocalizedStrings.Instance["HARDDRIVE"]} n°{vPath.Name}" : $"{LocalizedStrings.Instance["EXTERNAL_STORAGE"]} {vPath.Name}";

                        // Locations other than internal storage are only listed when root is
                        // available, and they are served through RootFileSystem.
                        if (vPath.IsInternalStorage || isRootAvailable)
                            vRet.Add(new Sharing(mountPoint, mountPointDesc, false, true, vPath.IsInternalStorage ? (IFileSystem)new StorageFileSystem(vPath.MountPath) : new RootFileSystem(vPath.MountPath)));
                    }
                }
                if (isRootAvailable)
                {
                    vRet.Add(new Sharing(LocalizedStrings.Instance["ROOT_STORAGE_NAME"], LocalizedStrings.Instance["ROOT_STORAGE_DESCRIPTION"], false, true, new RootFileSystem("/")));
                }
            }
            catch (Exception)
            {

            }            

            return vRet;
        }

        static IList<FileSystemShare> mOldShares = null;

        /// <summary>
        /// Returns the availables shares.
        /// </summary>
        /// <param name="bShowDeactivated">If true, then deactivated shares will be also returned.</param>
        /// <returns></returns>
        public static async Task<IList<FileSystemShare>> GetShares(bool bShowDeactivated)
        {
            // Handlers are detached from the previous list so only the shares from the latest call
            // answer access requests.
            if (mOldShares != null)
            {
                foreach (var vShare in mOldShares)
                    vShare.AccessRequested -= ShareFiles_AccessRequested;
            }

            IList<FileSystemShare> vRet = new List<FileSystemShare>();
            var vSharings = await Load();

            foreach (var vSharing in vSharings.Where(a => bShowDeactivated || a.IsActivated))
            {
                try
                {
                    // A sandbox sharing that already holds an IFileSystem is reused as is. Every
                    // other sharing reloads its native object on each call.
                    if (!(vSharing.NativeObject is IFileSystem) || !vSharing.IsSandbox)
                        await vSharing.LoadNativeObject();

                    var fsShare = new FileSystemShare(vSharing.Name, vSharing.Description, FileAccess.ReadWrite, vSharing.NativeObject as IFileSystem);
                    fsShare.AccessRequested += ShareFiles_AccessRequested;
                    vRet.Add(fsShare);
                }
                catch(Exception ex) { MyDebug.WriteLine("Ex-GetShares:{0}", ex); }
            }

            // Kept so the next call can detach its handlers.
            mOldShares = vRet;

            return vRet;
        }

        private static void ShareFiles_AccessRequested(object sender, AccessRequestArgs e)
        {
            // With any other authentication type, e.Allow is left as the share set it.
            if (Settings.AuthenticationType == AuthenticationType.UsersWithRights)
            {
                /// Don't use Id of the share since we can't control it and it may change at any moment.
                FileSystemShare vFileSystemShare = sender as FileSystemShare;
                var vUsers = UserDataStore.Load();
                if (vUsers?.Count > 0)
                {
                    /// Get the logged user.
                    var vUser = vUsers.FirstOrDefault(a => string.Compare(a.AccountName, e.UserName, true) == 0);
                    // An unknown account name, or an empty user list, also leaves e.Allow
                    // unchanged.
                    if (vUser != null)
                    {
                        /// We set the global right for QualeNix File system.
                        if (e.RequestedAccess == FileAccess.Read)
                            e.Allow = vUser.Rights.HasFlag(UserRight.Read);
                        else if (e.RequestedAccess == FileAccess.Write)
                            e.Allow = vUser.Rights.HasFlag(UserRight.Write);
                        else if (e.RequestedAccess == FileAccess.ReadWrite)
                            e.Allow = vUser.Rights.HasFlag(UserRight.ReadWrite);

                        // A per-share permission can only narrow the global right, because it is
                        // checked only when the global right already allows access. Shares are
                        // matched by name, ignoring case.
                        if (e.Allow)
                        {
                            /// Now set the specific permissions.
                            var vDirRight = vUser.Permissions.FirstOrDefault(a => string.Compare(a.Name, vFileSystemShare.Name, true) == 0);
                            if (vDirRight != null)
                            {
                                if (e.RequestedAccess == FileAccess.Read)
                                    e.Allow = vDirRight.Rights.HasFlag(UserRight.Read);
                                else if (e.RequestedAccess == FileAccess.Write)
                                    e.Allow = vDirRight.Rights.HasFlag(UserRight.Write);
                                else if (e.RequestedAccess == FileAccess.ReadWrite)
                                    e.Allow = vDirRight.Rights.HasFlag(UserRight.ReadWrite);
                            }

                        }
                    }
                }
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Builds a new instance of the Sharing items.
        /// </summary>
        private SharingDataStore() { Load().ContinueWith(a => { try { m_Items = a.Result; } catch (Exception) { } }, TaskContinuationOptions.ExecuteSynchronously); }

        #endregion

        #region Properties

        public const string KEY_SHARINGS_SETTINGS = "USERS_SHARINGS";

        /// <summary>
        /// Returns the singleton of the data store.
        /// </summary>
        public static SharingDataStore Current
        {
            get
            {
                // The instance is created on first use. Its items are loaded as it is built (Load
                // finishes at once), so they are ready when this returns.
                if (_current == null)
                    _current = new SharingDataStore();

                return _current;
            }
        }
        static SharingDataStore _current;

        #endregion

        #region Methods

        /// <summary>
        /// Removes all the configured shares.
        /// </summary>
        /// <returns></returns>
        public static async Task Reset()
        {
            /// Removes the latest configuration.
            if (Application.Current.Properties.ContainsKey(KEY_SHARINGS_SETTINGS))
            {
                Application.Current.Properties.Remove(KEY_SHARINGS_SETTINGS);
                /// Saves the shares.
                await Application.Current.SavePropertiesAsync();
            }

            // Dropping the instance makes the next Current read reload from settings, which no
            // longer hold user shares.
            _current = null;
        }

        public void Clear()
        {
            m_Items.Clear();
        }

        /// <summary>
        /// Loads the shares from the settings and returns an exact copy of the data.
        /// </summary>
        /// <returns></returns>
        public static async Task<SharingCollection> Load()
        {
            // System sharings are rebuilt first on every load, so user entries are merged into a
            // fresh list.
            SharingCollection vItems = new SharingCollection();
            /// Add the system items.
            vItems.AddRange(await GetSystemSharings());

            try
            {
                // Saved entries with IsCanDelete false that match nothing are dropped, so only the
                // entries built by GetSystemSharings can carry that flag.
                if (Application.Current.Properties.ContainsKey(KEY_SHARINGS_SETTINGS))
                {
                    /// Now add the user items and sync them if needed.
                    foreach (var vItem in (Application.Current.Properties[KEY_SHARINGS_SETTINGS] as string).XmlDeserializeFromString<SharingCollection>())
                    {
                        /// Use name & ID to make sure both are not sharing the same information.
                        var item = vItems.FirstOrDefault(a => (a.IsCanDelete == vItem.IsCanDelete && a.Name == vItem.Name) || (a.IsCanDelete == vItem.IsCanDelete && a.ID == vItem.ID));
                        // Saved entries are matched to loaded entries only when IsCanDelete is the
                        // same on both, by name or by ID. For a deletable entry the saved
                        // description wins; otherwise the loaded description overwrites the saved
                        // one. The activation state always comes from the saved copy.
                        if (item != null)
                        {
                            if (item.IsCanDelete)
                                item.Description = vItem.Description;
                            else
                                vItem.Description = item.Description;
                            /// The configuration may be changed from sharing to sharing if the sharing was changed from outside the app.
                            item.IsActivated = vItem.IsActivated;
                        }
                        else if (vItem.IsCanDelete)
                            /// If this is not a system sharing then add the sharing.
                            vItems.Add(vItem);
                    }
                }
            }
            catch (Exception exQQ) { MyDebug.WriteLine(string.Format("EXQQ-{0}", exQQ)); }

            return vItems;
        }

        /// <summary>
        /// Set by the load the constructor starts; null only if that load failed. Save skips
        /// writing while it is null.
        /// </summary>
        SharingCollection m_Items;

        public SharingCollection GetSharingCollection()
        {
            return m_Items;
        }

        /// <summary>
        /// Save the data collection to the settings, create a mirror collection using Linq if you want to save different info.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> Save()
        {
            bool vRet = false;

            try
            {
                if (m_Items != null)
                {
                    /// First serialize the list.
                    var vSerialized = m_Items.XmlSerializeToString();
                    /// Store the serialized list in the configuration.
                    Application.Current.Properties[KEY_SHARINGS_SETTINGS] = vSerialized;
                    /// Saves the shares.
                    await Application.Current.SavePropertiesAsync();
                    vRet = true;
                }
            }
            catch (Exception exSS) { MyDebug.WriteLine(string.Format("EXSS-{0}", exSS)); }

            return vRet;
        }

        public async Task<bool> AddItemAsync(Sharing item)
        {
            /// Don't start the shares from here, we will have problems since this will load the shares again with the old data.
            m_Items.Add(item);
            return await Save();
        }

        public async Task<bool> UpdateItemAsync(Sharing item)
        {
            /// Don't start the shares from here, we will have problems since this will load the shares again with the old data.
            var oldItem = m_Items.Where((Sharing arg) => arg.ID.Equals(item.ID)).FirstOrDefault();
            // The updated item is re-added at the end, so its position in the list changes.
            m_Items.Remove(oldItem);
            m_Items.Add(item);
            return await Save();
        }

        public async Task<bool> DeleteItemAsync(Guid pId)
        {
            var _item = m_Items.Where((Sharing arg) => arg.ID.Equals(pId)).FirstOrDefault();

            if (_item != null)
                await _item.Delete();

            m_Items.Remove(_item);
            return await Save();
        }

        public Task<Sharing> GetItemAsync(Guid pID)
        {
            return Task.FromResult(m_Items.FirstOrDefault(s => s.ID.Equals(pID)));
        }

        public async Task<IEnumerable<Sharing>> GetItemsAsync(bool forceRefresh = false)
        {
            if (forceRefresh)
                m_Items = await Load();

            return m_Items;
        }

        public bool Validate(Sharing pUpdateSharing, out string pError)
        {
            pError = null;

            if (string.IsNullOrWhiteSpace(pUpdateSharing.Name))
            {
                pError = LocalizedStrings.Instance["ERROR_SHARING_EMPTY"];
                return false;
            }
            // The name is trimmed in place before the remaining checks, so the duplicate test
            // compares trimmed names.
            pUpdateSharing.Name = pUpdateSharing.Name.Trim();
            try
            {
                // Used only as a name check. Any exception from path parsing rejects the name.
                Path.GetFullPath(pUpdateSharing.Name);
            }
            catch (Exception)
            {
                // The character list is only inserted into the message and is not checked here.
                pError = string.Format(LocalizedStrings.Instance["ERROR_INCORRECT_NAME"], "& \" ? < > # { } % ~ / \\ .");
                return false;
            }
            // Names compare case-insensitively. The item with the same ID is excluded, so an
            // update can keep its own name.
            if (m_Items.Where((Sharing a) => !a.ID.Equals(pUpdateSharing.ID) && string.Compare(a.Name, pUpdateSharing.Name, true) == 0).Count() > 0)
            {
                pError = LocalizedStrings.Instance["ERROR_SHARING_ALREADY_EXISTS"];
                return false;
            }

            // Only non-sandbox sharings need a path.
            if (!pUpdateSharing.IsSandbox)
            {
                if (String.IsNullOrWhiteSpace(pUpdateSharing.Path))
                {
                    pError = LocalizedStrings.Instance["PATH_CANT_BE_EMPTY"];
                    return false;
                }
            }

            return true;
        }

        #endregion
    }
}
