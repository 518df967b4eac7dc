/*
 * Wraps the video-file lookup of a bound FileSystemEntry, which yields a string, in a
 * TaskCompletionNotifier, so the binding gets a wrapper object immediately.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

using LibUtils;

namespace Qualenix.Converters
{
    class FileSystemEntryToVideoAsync : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Qualenix.Utils.TaskCompletionNotifier<string> taskCompleted = null;
            LibUtils.FileSystemEntry fse;
            fse = value as FileSystemEntry;
            if (fse != null)
            {

                taskCompleted = new Utils.TaskCompletionNotifier<string>(fse.GetVideoFile());

            }
            else
            {
                // A value that is not a FileSystemEntry still yields the same wrapper type, around
                // a finished task whose result is a null string.
                taskCompleted = new Utils.TaskCompletionNotifier<string>(Task.FromResult<string>(null));
            }

            return taskCompleted;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
