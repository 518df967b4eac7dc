/*
 * Treats any path holding a colon followed by word characters as a named stream, for example
 * "a.txt:meta".
 */
using System.Text.RegularExpressions;

namespace Qualenix.FileEntries
{
    class FileUtils
    {
        public static bool IsNamedStream(string pPath)
        {
            return pPath != null && Regex.Match(pPath, @":\w+").Success;

        }

    }
}
