/*
 * UInt16 flags for open behaviour, where the five bits from 1 to 16 can be combined.
 */
using System;

namespace SMBLib.Native
{
    [Flags]
    internal enum OpenFunction : UInt16
    {
        Overwrite = 1,
        OpenOrCreate = 2,
        CreateNew = 4,
        Truncate = 8,
        Append = 16,
    }
}
