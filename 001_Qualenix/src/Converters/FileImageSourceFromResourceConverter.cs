/*
 * Turns a bound string into an ImageSource loaded from the embedded resource of that name. Any
 * value that is not a string is passed on as a null name.
 */
using System;
using System.Globalization;

using Xamarin.Forms;

namespace Qualenix.Converters
{
    class FileImageSourceFromResourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ImageSource.FromResource(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
