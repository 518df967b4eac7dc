/*
 * Wraps the image lookup of a bound FileSystemEntry in a TaskCompletionNotifier, so the binding
 * gets a wrapper object at once instead of waiting on the task.
 */
using System;
using System.Threading.Tasks;
using LibUtils;

using Xamarin.Forms;

namespace Qualenix.Converters
{
    class FileSystemEntryToPictureAsync : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Qualenix.Utils.TaskCompletionNotifier<ImageSource> taskCompleted = null;

            FileSystemEntry fse = value as FileSystemEntry;
            if (fse != null)
            {

                taskCompleted = new Utils.TaskCompletionNotifier<ImageSource>(fse.GetImage());

            }
            else
            {
                // A value that is not a FileSystemEntry, null included, still yields the same
                // wrapper type, holding a finished task whose result is null.
                taskCompleted = new Utils.TaskCompletionNotifier<ImageSource>(Task.FromResult(null as ImageSource));
            }

            return taskCompleted;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        
    }
}
