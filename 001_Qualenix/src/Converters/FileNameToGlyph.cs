/*
 * Picks a glyph string for a file list entry. Anything that is not a file gets the directory glyph
 * and files get a plain file glyph. Image, video or audio glyphs are used when the extension or
 * the MIME type from MIMETypes matches. The extension lists are public so that FileNameToColor
 * classifies with the same sets.
 */
using System;
using System.Linq;
using System.Net;
using Xamarin.Forms;
using LibUtils.Media;
using LibUtils;

namespace Qualenix.Converters
{
    class FileNameToGlyph : IValueConverter
    {
        /// <summary>
        /// Lower-case extensions without the dot, matched against the lower-cased last part of the
        /// name.
        /// </summary>
        public static string[] extImage = new string[] { "bmp", "jpg", "png", "gif", "ico", "jpeg", "svg", "tiff", "webp" };
        public static string[] extVideo = new string[] { "avi", "mp4", "mpeg", "ogv", "webm", "mpeg", "3gpp", "3gpp2", "mkv" };
        public static string[] extAudio = new string[] { "mp3", "aac", "midi", "oga", "wav", "weba", "m4a", "ogg" };

        private static string vDefaultDir = WebUtility.HtmlDecode("&#xE2C7;");
        private static string vDefaultFile = WebUtility.HtmlDecode("&#xE24D;");

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string vResult = vDefaultDir;

            try
            {
                FileSystemEntry vFileSystemEntry = value as FileSystemEntry;
                if (vFileSystemEntry != null)
                {
                    if (vFileSystemEntry.IsFile)
                    {
                        vResult = vDefaultFile;
                        if (vFileSystemEntry.Name != null)
                        {
                            string[] fileNameElements = vFileSystemEntry.Name.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                            string contentType = MIMETypes.GetContentType(vFileSystemEntry.Name);
                            string extFileName = fileNameElements.LastOrDefault().ToLower();

                            // Image is tested before video and audio, and the first match wins:
                            // clip.MKV gives mkv, which is found in extVideo, so the video glyph
                            // is used.
                            if (extImage.Contains(extFileName) || contentType.Contains("image"))
                            {
                                vResult = WebUtility.HtmlDecode("&#xE410;");
                            }
                            else if (extVideo.Contains(extFileName) || contentType.Contains("video"))
                            {
                                vResult = WebUtility.HtmlDecode("&#xE404;");
                            }
                            else if (extAudio.Contains(extFileName) || contentType.Contains("audio"))
                            {
                                vResult = WebUtility.HtmlDecode("&#xE405;");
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
