/*
 * Formats a numeric byte rate as a display size with "/s" appended, using
 * Extends.SizeToDisplaySize. Any failure in converting or formatting is swallowed, and the result
 * is null.
 */
using System;

using Xamarin.Forms;

namespace Qualenix.Converters
{
    class SpeedSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string res = null;

            try
            {
                res = Extends.SizeToDisplaySize(System.Convert.ToDouble(value)) + "/s";
            }
            catch (Exception) { }

            return res;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
