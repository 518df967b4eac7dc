/*
 * Picks a resource colour for a file list entry from its extension. Anything that is not a file,
 * null included, gets orange, and files get light gray. Image and video extensions get blue and
 * audio extensions get red, using the extension lists of FileNameToGlyph. Unlike the glyph
 * converter, it does not consult MIME types.
 */
using System;
using System.Linq;
using System.Net;
using Xamarin.Forms;
using LibUtils;

namespace Qualenix.Converters
{
    class FileNameToColor : IValueConverter
    {
        private static string vDefaultDir = WebUtility.HtmlDecode("&#xE2C7;");
        private static string vDefaultFile = WebUtility.HtmlDecode("&#xE24D;");

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Color vResult = (Color)Application.Current.Resources["MyOrange"];

            try
            {
                FileSystemEntry vFileSystemEntry = value as FileSystemEntry;
                if (vFileSystemEntry != null)
                {
                    if (vFileSystemEntry.IsFile)
                    {
                        vResult = (Color)Application.Current.Resources["MyLightGray"];
                        if (vFileSystemEntry.Name != null)
                        {
                            // The extension is the last non-empty dot-separated part, lower-cased:
                            // Photo.JPG gives jpg and MyBlue, while README gives readme and stays
                            // MyLightGray.
                            string extFileName = vFileSystemEntry.Name.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault().ToLower();

                            if (FileNameToGlyph.extImage.Contains(extFileName))
                            {
                                vResult = (Color)Application.Current.Resources["MyBlue"];
                            }
                            else if (FileNameToGlyph.extVideo.Contains(extFileName))
                            {
                                vResult = (Color)Application.Current.Resources["MyBlue"];
                            }
                            else if (FileNameToGlyph.extAudio.Contains(extFileName))
                            {
                                vResult = (Color)Application.Current.Resources["MyRed"];
                            }
                        }
                    }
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
