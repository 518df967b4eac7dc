/*
 * Turns UserRight flags into a localized label: READ and WRITE joined by " | " when both are set,
 * only one of them when one is set, and an empty string when neither is.
 */
using System;
using LibUtils.Media;
using LibUtils;
using Qualenix.Strings;
using Qualenix.Models;
using Xamarin.Forms;

namespace Qualenix.Converters
{
    class RightsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string vResult = string.Empty;
            UserRight rights = (UserRight)value;

            if (rights.HasFlag(UserRight.Read))
            {
                vResult += LocalizedStrings.Instance["READ"];
            }

            if (rights.HasFlag(UserRight.Write))
            {
                // The separator is added only when READ text is already present, so Write alone
                // gives just the WRITE string.
                vResult += ((!string.IsNullOrEmpty(vResult) ? " | " : string.Empty) + LocalizedStrings.Instance["WRITE"]);
            }

            return vResult;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
