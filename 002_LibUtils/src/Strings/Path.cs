/*
 * Normalizes path strings to forward slashes and joins them, and splits a URL at its last slash
 * into directory and file parts.
 */
using System;
using System.Text.RegularExpressions;

namespace LibUtils.Strings
{
    public class Path
    {
        public static string PathCombine(string path1, string path2)
        {
            if (path1 == null)
            {
                return path2;
            }
            // Slashes are unified before the prefix check, so "a\b" and "a/b" compare equal.
            path1 = path1.Replace("\\", "/");

            if (path2 == null)
            {
                return path1;
            }
            path2 = path2.Replace("\\", "/");
            // A second path that already begins with the first is taken as complete and returned
            // unchanged.
            if (path2.StartsWith(path1))
            {
                return path2;
            }

            //HACK : if starts with '/' then "System.IO.Path.Combine" bumps and doesn't join !
            if (path2 != null)
            {
                if (path2.StartsWith("\\") || path2.StartsWith("/"))
                {
                    // Example: "a" with "/x" becomes "a" with "x", so the two are joined.
                    path2 = path2.Substring(1);
                }
            }

            return System.IO.Path.Combine(path1, path2);
        }

        public static string GetUrlWithoutFile(string pUrl)
        {
            // The greedy group keeps everything through the last slash: "a/b/c.txt" gives "a/b/".
            return Regex.Replace(pUrl, @"(.+/).+", "$1");
        }

        public static string GetFileFromUrl(string pUrl)
        {
            // "a/b/c.txt" gives "c.txt"; input without a slash comes back unchanged.
            return Regex.Replace(pUrl, @".+/(.+)", "$1");
        }
    }
}
