/*
 * UInt16 entry codes for kinds of access, kept as their raw numbers.
 */
using System;

namespace SMBLib.Native
{
    internal enum EntryCode : UInt16
    {
        Read = 1,
        /// <summary>
        /// ReadAlternate shares the value 1 with Read, so formatting that value may print either
        /// name.
        /// </summary>
        ReadAlternate = 1,
        Append = 17,
        Write = 33,
        ReadWrite = 34,
        ExclusiveWrite = 35,
        ExclusiveReadWrite = 38,
        Overwrite = 49,
        SharedReadWrite = 54,
        SharedWrite = 55,
        OverwriteReadOnly = 83,
        DirectoryRead = 84,
    }
}
