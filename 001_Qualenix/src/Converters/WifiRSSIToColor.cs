/*
 * Maps a Wi-Fi RSSI in dBm to a colour resource key and returns the Color stored under that key in
 * the application resources. The bands are above -75 green, above -85 blue, above -95 orange, else
 * red, so -80 gives MyBlue.
 */
using System;

using Xamarin.Forms;

namespace Qualenix.Converters
{
    class WifiRSSIToColor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var colorName = "MyGreen";

            try
            {
                // Unboxing throws unless the value is a boxed int, null included; the catch then
                // leaves the default key MyGreen.
                var intValue = (int)value;
                if (intValue > -75)
                {
                    colorName = "MyGreen";
                }
                else if (intValue > -85)
                {
                    colorName = "MyBlue";
                }
                else if (intValue > -95)
                {
                    colorName = "MyOrange";
                }
                else
                {
                    colorName = "MyRed";
                }
            }
            catch (Exception) { }

            return (Color)Xamarin.Forms.Application.Current.Resources[colorName];
        }


        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
