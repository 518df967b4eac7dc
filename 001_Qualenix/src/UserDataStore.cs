/*
 * Keeps the user list in memory and persists it as an XML string under one key of
 * Application.Current.Properties. Current creates the single instance lazily, loading the saved
 * list or, when none is stored, a one-item list holding an inactive guest. Reset deletes the
 * stored value and drops the instance so that the next Current reloads. Each add, update and
 * delete edits the in-memory list and then calls Save, which rewrites the whole serialized list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Qualenix.Models;
using Qualenix.Strings;
using LibUtils;
using static LibUtils.CommonUtils;

namespace Qualenix
{
    public class UserDataStore : IDataStore<User>
    {
        #region CONSTRUCTOR
        /// <summary>
        /// CONSTRUCTOR
        /// </summary>
        private UserDataStore()
        {
            m_Items = Load();
        }
        #endregion

        #region PROPERTIES
        public static UserDataStore Current
        {
            get
            {
                // After Reset sets the field to null, the next access builds a new store and
                // reloads from Properties.
                if (_current == null)
                {
                    _current = new UserDataStore();
                }

                return _current;
            }
        }
        #endregion

        #region STATIC
        public static async Task Reset()
        {
            if (Application.Current.Properties.ContainsKey(KEY_USERS_SETTINGS))
            {
                Application.Current.Properties.Remove(KEY_USERS_SETTINGS);
                // SavePropertiesAsync runs only when a key was actually removed.
                await Application.Current.SavePropertiesAsync();
            }

            _current = null;
        }

        /// <summary>
        /// Clears the users list.
        /// </summary>
        public void Clear()
        {
            m_Items.Clear();
        }

        public static UserCollection Load()
        {
            var lRet = new UserCollection();

            bool lLoadDefault = false;
            try
            {
                // Only a missing key triggers the guest default. If deserialization throws, the
                // exception is logged and the empty collection created above is returned without a
                // guest.
                if (Application.Current.Properties.ContainsKey(KEY_USERS_SETTINGS))
                {
                    lRet = Extends.XmlDeserializeFromString<UserCollection>(Application.Current.Properties[KEY_USERS_SETTINGS] as String);
                }
                else
                {
                    lLoadDefault = true;
                }

            }
            catch(Exception lEx)
            {
                MyDebug.WriteLine($"EXQQ-{lEx}");
            }

            if (lLoadDefault)
            {
                var lItem = CreateDefaultUser();
                lRet.Add(lItem);
            }

            return lRet;
        }

        public UserCollection GetUserCollection()
        {
            return m_Items;
        }

        /// <summary>
        /// Create the default guest user with no privileges access.
        /// </summary>
        private static User CreateDefaultUser()
        {
            // Starts with UserRight.Read, an empty Permissions list and IsActivated false.
            return new User("guest", null, UserRight.Read)
            {
                Permissions = new List<DirectoryRight>(), //NO PERMISSION BY DEFAULT 
                IsActivated = false // This user is not activated by default
            };
        }

        /// <summary>
        /// Save indirect
        /// </summary>
        public async Task<bool> Save()
        {
            bool vRet = false;

            try
            {
                // Any serialization or storage exception is logged and reported as false; a null
                // list also returns false without writing.
                if (m_Items != null)
                {
                    var lxmlSerializedToString = m_Items.XmlSerializeToString();
                    Application.Current.Properties[KEY_USERS_SETTINGS] = lxmlSerializedToString;
                    await Application.Current.SavePropertiesAsync();
                    vRet = true;
                }
            }
            catch (Exception lEx)
            {
                MyDebug.WriteLine($"EXSS-{lEx}");
            }

            return vRet;
        }

        /// <summary>
        /// Add a new user
        /// </summary>
        public async Task<bool> AddItemAsync(User item)
        {
            m_Items.Add(item);
            // The result of Save is not checked, so these methods return true even when persisting
            // failed.
            await Save();
            return true;
        }

        /// <summary>
        /// Update an existing user
        /// </summary>
        public async Task<bool> UpdateItemAsync(User item)
        {
            // Matches on ID, then removes the old entry and adds the new object, so the stored
            // instance is replaced rather than edited in place.
            User lOldItem = m_Items.Where((User arg) => arg.ID.Equals(item.ID)).FirstOrDefault();
            m_Items.Remove(lOldItem);
            m_Items.Add(item);

            await Save();

            return true;
        }

        /// <summary>
        /// Delete an item
        /// </summary>
        public async Task<bool> DeleteItemAsync(Guid pId)
        {
            User lOldItem = m_Items.Where((User arg) => arg.ID.Equals(pId)).FirstOrDefault();
            m_Items.Remove(lOldItem);
            await Save();

            return true;
        }

        /// <summary>
        /// Gets Item
        /// </summary>
        public Task<User> GetItemAsync(Guid pID)
        {
            // Completes synchronously and yields null when no user has the ID.
            return Task.FromResult(m_Items.Where(s => s.ID.Equals(pID)).FirstOrDefault());
        }

        /// <summary>
        /// Get Items
        /// </summary>
        public async Task<IEnumerable<User>> GetItemsAsync(bool forceRefresh = false)
        {
            // Reloading from Properties discards any in-memory changes that were not yet saved.
            if (forceRefresh)
            {
                m_Items = Load();
            }

            return m_Items;
        }

        /// <summary>
        /// Validate user.
        /// </summary>
        public bool Validate(User pUpdatedUser, out string pError)
        {
            pError = null;

            // A null, empty or whitespace name fails first, so the trim below never sees null.
            if (string.IsNullOrWhiteSpace(pUpdatedUser.AccountName))
            {
                pError = LocalizedStrings.Instance["ERROR_ACCOUNT_EMPTY"];
                return false;
            }

            // Trims the caller's object in place before comparing. Example: with an existing user
            // "Bob" under a different ID, an input of " bob " trims to "bob", matches
            // case-insensitively and fails with ERROR_ACCOUNT_ALREADY_EXISTS. A user keeping its
            // own name passes, because its own ID is excluded.
            pUpdatedUser.AccountName = pUpdatedUser.AccountName.Trim();
            if (m_Items.Where((User a) => a.ID.Equals(pUpdatedUser.ID) == false && string.Compare(a.AccountName, pUpdatedUser.AccountName, true) == 0).Count() > 0)
            {
                pError = LocalizedStrings.Instance["ERROR_ACCOUNT_ALREADY_EXISTS"];
                return false;
            }

            return true;
        }
        #endregion

        #region VARIABLES
        private UserCollection m_Items;
        public  const        String KEY_USERS_SETTINGS = "USERS_SETTINGS";
        private static       UserDataStore _current;
        #endregion
    }
}
