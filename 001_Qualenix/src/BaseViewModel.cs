/*
 * Base for view models: raises PropertyChanged for bindings, holds busy, title and error state,
 * and hands out the shared user, sharing and credential stores and the localized string table.
 * Property setters go through SetProperty so that change events fire only on real changes. Dispose
 * does nothing here and can be overridden.
 */
using Qualenix.Models;
using Qualenix.Strings;
using Qualenix.Utils;
using SMBLib.Client;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Qualenix
{
    public class BaseViewModel : INotifyPropertyChanged, IDisposable
    {
        #region PUBLICS
        /// <summary>
        /// Each access returns whatever UserDataStore.Current holds at that moment, so after
        /// UserDataStore.Reset the next read yields a freshly loaded store.
        /// </summary>
        public IDataStore<User> UserDataStore
        {
            get { return Qualenix.UserDataStore.Current; }
        }

        public IDataStore<Sharing> SharingDataStore
        {
            get { return Qualenix.SharingDataStore.Current; }
        }

        public IDataStore<SMBCredential> CredentialDataStore
        {
            get { return Qualenix.CredentialDataStore.Current; }
        }

        public MyObservableCollection<OneLocalizedStrings> Strings
        {
            get { return LocalizedStrings.Instance.STRINGS; }
        }
        #endregion

        #region VARIABLES
        bool     isBusy;
        /// <summary>
        /// Read once per instance at construction, so a later change to the localized string does
        /// not update this default.
        /// </summary>
        string   busyText       = LocalizedStrings.Instance["LOADING"];
        string   title          = string.Empty;

        private string    _ErrorMessage;
        private bool      _IsError;
        #endregion

        #region PROPERTIES
        public bool IsBusy
        {
            get { return isBusy; }
            set { SetProperty(ref isBusy, value); }
        }

        public string BusyText
        {
            get { return busyText; }
            set { SetProperty(ref busyText, value); }
        }

        public string Title
        {
            get { return title; }
            set { SetProperty(ref title, value); }
        }
        #endregion

        #region CONSTRUCTORS
        #endregion

        /// <summary>
        /// Sets the property.
        /// </summary>
        /// <returns><c>true</c>, if property was set, <c>false</c> otherwise.</returns>
        /// <param name="backingStore">Backing store.</param>
        /// <param name="value">Value.</param>
        /// <param name="propertyName">Property name.</param>
        /// <param name="onChanged">On changed.</param>
        protected bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName]string propertyName = "",
            Action onChanged = null)
        {
            // Equal values return false without touching the field or raising PropertyChanged. On
            // a change, onChanged runs before the notification, and propertyName defaults to the
            // calling property's name.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            if (onChanged != null)
                onChanged();

            OnPropertyChanged(propertyName);
            return true;
        }

        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set 
            { 
                // Unlike SetProperty, this notifies even when the value is unchanged. It then
                // derives IsError: null, empty or whitespace-only text gives false and anything
                // else gives true, so IsError listeners are notified after ErrorMessage listeners.
                _ErrorMessage = value;
                OnPropertyChanged();
                IsError = !String.IsNullOrWhiteSpace(_ErrorMessage);
            }
        }

        public bool IsError
        {
            get { return _IsError; }
            set { _IsError = value; OnPropertyChanged(); }
        }

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Nothing is raised when no handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion


        #region IDisposable
        public virtual void Dispose()
        {
        }
        #endregion

        
        public Android.App.Activity AndroidActivity
        {
            get { return App.AndroidActivity;  }
        }
    }
}
