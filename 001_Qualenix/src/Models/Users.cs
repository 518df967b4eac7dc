/*
 * Models user accounts with rights and per-directory permissions. It answers two authentication
 * questions from the current Settings and the store from UserDataStore.Current: which password a
 * named account has, and whether guest access is allowed. Lookups go through
 * UserCollection.IndexOf, which matches account names case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Qualenix.Services;
using static Qualenix.Util;
using LibUtils;
using System.ComponentModel;

namespace Qualenix.Models
{
    /// <summary>
    /// A named rights grant identified by a Guid; it holds data only.
    /// </summary>
    public class DirectoryRight
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public UserRight Rights { get; set; }
    }
    public class User : INotifyPropertyChanged
    {

        /// <summary>
        /// ID of user (not account name)
        /// </summary>
        public Guid ID { get; set; }

        private string _AccountName;
        private string _Password;
        private bool _IsActivated = true;
        private UserRight _Rights;

        public User()
        {
            ID = Guid.NewGuid();
        }
        public User(string accountName, string password, UserRight pRight) : this()
        {
            this.AccountName = accountName;
            this.Password = password;
            this.Rights = pRight;
        }

        public string AccountName
        {
            get { return _AccountName; }
            set
            {
                _AccountName = value;
                NotifyPropertyChanged("AccountName");
            }
        }

        public string Password
        {
            get { return _Password; }
            set
            {
                _Password = value;
                NotifyPropertyChanged("Password");
            }
        }

        public UserRight Rights
        {
            get { return _Rights; }
            set
            {
                _Rights = value;
                NotifyPropertyChanged("Rights");
            }
        }

        /// <summary>
        /// True for any casing of "guest", matching how AllowGuestUser looks the account up.
        /// </summary>
        public bool IsGuest
        {
            get { return String.Equals(this.AccountName, "guest", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Shares one field with IsDeactivated; both setters notify both names.
        /// </summary>
        public bool IsActivated
        {
            get { return _IsActivated; }
            set
            {
                _IsActivated = value;
                NotifyPropertyChanged("IsActivated");
                NotifyPropertyChanged("IsDeactivated");
            }
        }

        public bool IsDeactivated
        {
            get { return !_IsActivated; }
            set
            {
                _IsActivated = !value;
                NotifyPropertyChanged("IsDeactivated");
                NotifyPropertyChanged("IsActivated");
            }
        }

        /// <summary>
        /// Both constructors leave this null, and nothing here fills it.
        /// </summary>
        public List<DirectoryRight> Permissions { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class UserCollection : List<User>
    {

        /// <summary>
        /// Wraps the values in a new User with a fresh ID.
        /// </summary>
        public void Add(string accountName, string password, UserRight pRight)
        {
            base.Add(new User(accountName, password, pRight));
        }


        /// <summary>
        /// Returns null unless authentication is UsersWithRights and an activated account with this
        /// name exists. Such an account with a null password yields an empty string, so callers can
        /// tell a blank password from no access.
        /// </summary>
        public static string GetUserPassword(string accountName)
        {
            string retVal = null;
            if (Services.Settings.AuthenticationType == AuthenticationType.UsersWithRights)
            {
                var userCollection = UserDataStore.Current.GetUserCollection();
                if (userCollection != null)
                {
                    int index = userCollection.IndexOf(accountName);
                    if (index >= 0)
                    {
                        if (userCollection[index].IsActivated)
                        {
                            var pass = userCollection[index].Password;
                            retVal = pass == null ? String.Empty : pass;
                        }
                    }
                }
            }
            else
            {
                retVal = null;

            }


            return retVal;
        }

        /// <summary>
        /// Guests are allowed outright in Anonymous mode or when the setting holds the enum's
        /// default value. In any other mode a "guest" account must exist and be activated; a
        /// missing store or account means false.
        /// </summary>
        public static bool AllowGuestUser()
        {

            bool retVal = false;
            if (Services.Settings.AuthenticationType == AuthenticationType.Anonymous || Services.Settings.AuthenticationType == default(AuthenticationType))
            {
                retVal = true;
            }
            else
            {
                var userCollection = UserDataStore.Current.GetUserCollection();
                if (userCollection != null)
                {
                    int index = userCollection.IndexOf("guest");
                    if (index >= 0)
                    {
                        retVal = userCollection[index].IsActivated;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the first index whose AccountName equals the name ignoring case, or -1; a null
        /// name matches only a null AccountName.
        /// </summary>
        public int IndexOf(string accountName)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (String.Equals(this[i].AccountName, accountName, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Returns the account names in list order, nulls included.
        /// </summary>
        public List<string> ListUsers()
        {
            return this.Select(a => a.AccountName).ToList();
        }
    }
}
