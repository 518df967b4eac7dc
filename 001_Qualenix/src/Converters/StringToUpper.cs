/*
 * Uppercases a bound string with the parameterless ToUpper, which follows the current culture
 * rather than the culture argument. Values that are not strings, null included, come back as null.
 */
using System;

using Xamarin.Forms;

namespace Qualenix.Converters
{
    class StringToUpper : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var res = value as String;
            if (res != null)
            {
                res = res.ToUpper();
            }

            return res;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
