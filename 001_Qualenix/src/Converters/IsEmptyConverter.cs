/*
 * Returns true when a bound IList has no items. res starts as true, so null or any value that is
 * not an IList also counts as empty. A list of 3 items gives false.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Xamarin.Forms;

namespace Qualenix.Converters
{
    class IsEmptyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var res = true;

            var collection = value as IList;

            if (collection != null)
            {
                res = !(collection.Count > 0);
            }

            return res;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
