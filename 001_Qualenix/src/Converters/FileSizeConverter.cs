/*
 * Turns a numeric value into display text through Extends.SizeToDisplaySize. Values that
 * Convert.ToInt64 cannot handle give null, while a null value first becomes 0.
 */
using System;
using Xamarin.Forms;
using LibUtils.Media;
using LibUtils;
using Qualenix.Strings;
using Qualenix.Models;

namespace Qualenix.Converters
{
    class FileSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string vResult = null;

            try
            {
                // Convert.ToInt64 accepts any integral type and numeric strings, not only long.
                vResult = Extends.SizeToDisplaySize(System.Convert.ToInt64(value));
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
