/*
 * Key/value item for the localized string tables. Setting Key or Value always raises
 * PropertyChanged for that name, even when the value is unchanged, so in-place updates from
 * LocalizedStrings.LoadResources reach listeners. LocalizedRoot hands out the shared
 * LocalizedStrings through an instance property.
 */
using System.ComponentModel;
using Xamarin.Forms;

namespace Qualenix.Strings
{
    /// <summary>
    /// Classes for internalizating strings
    /// </summary>
    public class OneLocalizedStrings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Updates the UI of the user interface
        /// </summary>
        /// <param name="propertyName"></param>
        public void NotifyPropertyChanged(string propertyName)
        {
            // With no subscribers nothing is raised, so the constructor's assignments notify
            // nobody.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public OneLocalizedStrings(string pKey, string pValue)
        {
            Key = pKey;
            Value = pValue;
        }

        string key;
        public string Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
                NotifyPropertyChanged("Key");
            }
        }

        string vvalue;
        public string Value
        {
            get
            {
                return vvalue;
            }
            set
            {
                vvalue = value;
                NotifyPropertyChanged("Value");
            }
        }
    }

    /// <summary>
    /// Wrapper exposing the shared LocalizedStrings instance, encapsulating object
    /// </summary>
    public class LocalizedRoot
    {
        /// <summary>
        /// Every LocalizedRoot returns the same static instance, so all of them see the same data.
        /// </summary>
        public LocalizedStrings Instance
        {
            get
            {
                return LocalizedStrings.Instance;
            }
        }
    }

}
