/*
 * Formats a DateTime for display as an invariant short date (MM/dd/yyyy). It returns null for the
 * Extends.First1970 value and for any value that is not a DateTime, and it ignores the culture
 * argument.
 */
using System;
using Xamarin.Forms;

namespace Qualenix.Converters
{
    class DateFileConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string vResult = null;

            try
            {
                var valueDate = (DateTime)value;

                if (valueDate != Extends.First1970)
                {
                    vResult = valueDate.ToString("d", System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception) { }

            return vResult;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
