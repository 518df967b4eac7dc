/*
 * Maps file extensions to content types through one case-insensitive table, and maps a content
 * type back to an extension by scanning that same table. An unknown extension gives
 * DefaultContentType, and an unknown content type gives "bin". Several extensions share one type,
 * so the reverse lookup cannot always recover the extension a type came from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LibUtils.Media
{
    /// <summary>
    /// Content types by file extension, and back.
    /// </summary>
    public static class MIMETypes
    {
        public const string DefaultContentType = "application/octet-stream";

        /// <summary>
        /// Keys are compared case-insensitively, so "JPG" and "jpg" find the same entry; several
        /// keys map to the same value, such as "jpg" and "jpeg".
        /// </summary>
        private static readonly Dictionary<string, string> sTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "txt", "text/plain" }, { "log", "text/plain" }, { "ini", "text/plain" }, { "csv", "text/csv" },
            { "htm", "text/html" }, { "html", "text/html" }, { "css", "text/css" }, { "xml", "text/xml" },
            { "js", "application/javascript" }, { "json", "application/json" }, { "pdf", "application/pdf" },
            { "zip", "application/zip" }, { "apk", "application/vnd.android.package-archive" },
            { "doc", "application/msword" }, { "docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { "xls", "application/vnd.ms-excel" }, { "xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { "jpg", "image/jpeg" }, { "jpeg", "image/jpeg" }, { "png", "image/png" }, { "gif", "image/gif" },
            { "bmp", "image/bmp" }, { "webp", "image/webp" }, { "svg", "image/svg+xml" }, { "ico", "image/x-icon" },
            { "mp4", "video/mp4" }, { "m4v", "video/x-m4v" }, { "mkv", "video/x-matroska" }, { "avi", "video/x-msvideo" },
            { "mov", "video/quicktime" }, { "wmv", "video/x-ms-wmv" }, { "3gp", "video/3gpp" }, { "webm", "video/webm" },
            { "mpg", "video/mpeg" }, { "mpeg", "video/mpeg" }, { "ts", "video/mp2t" },
            { "mp3", "audio/mpeg" }, { "wav", "audio/wav" }, { "ogg", "audio/ogg" }, { "flac", "audio/flac" },
            { "m4a", "audio/mp4" }, { "aac", "audio/aac" }, { "wma", "audio/x-ms-wma" },
        };

        public static string GetContentType(string pFileName)
        {
            // Path.GetExtension keeps the dot, so it is trimmed before the lookup. For example,
            // "photo.JPG" gives "JPG", which yields "image/jpeg". "README" gives "", which is not
            // a key, so the result is the default. A null name is treated as "".
            string vExtension = Path.GetExtension(pFileName ?? "").TrimStart('.');
            return sTypes.TryGetValue(vExtension, out string vType) ? vType : DefaultContentType;
        }

        /// <summary>
        /// The first extension known for the content type, "bin" for an unknown one.
        /// </summary>
        public static string GetExtension(string pContentType)
        {
            // FirstOrDefault on no match yields a default pair whose Key is null, which ?? turns
            // into "bin". The comparison ignores case, so "IMAGE/PNG" matches "image/png".
            return sTypes.FirstOrDefault(p => string.Equals(p.Value, pContentType, StringComparison.OrdinalIgnoreCase)).Key ?? "bin";
        }
    }
}
