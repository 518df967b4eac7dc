/*
 * UInt16 flags that pick creation, last access and last write times, and they can be combined.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum TimestampFlags : UInt16
    {
        Creation = 1,
        LastAccess = 2,
        LastWrite = 4,
    }
}
