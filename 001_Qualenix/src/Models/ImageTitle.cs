/*
 * Holds an image with its title, a formatted set of titles and a description for display. It
 * raises PropertyChanged on every change so bound views refresh.
 */
using Xamarin.Forms;
using System.ComponentModel;

namespace Qualenix.Models
{
    public class ImageTitle : INotifyPropertyChanged
    {
        private ImageSource _Image;
        private string _Title;
        private FormattedString _AllTitles;
        private string _Description;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name; the null check skips the call when nothing
        /// is subscribed.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public ImageSource Image
        {
            get { return _Image; }
            // Every setter notifies even when the new value equals the old one, so bindings
            // refresh on each assignment.
            set
            {
                _Image = value;
                NotifyPropertyChanged("Image");
            }
        }

        public string Title
        {
            get { return _Title; }
            set
            {
                _Title = value;
                NotifyPropertyChanged("Title");
            }
        }


        public FormattedString AllTitles
        {
            get { return _AllTitles; }
            set
            {
                _AllTitles = value;
                NotifyPropertyChanged("AllTitles");
            }
        }

        public string Description
        {
            get { return _Description; }
            set
            {
                _Description = value;
                NotifyPropertyChanged("Description");
            }
        }
    }
}
