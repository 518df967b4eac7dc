/*
 * UInt32 session flags, in which only bit 0, IsGuest, is named.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum SessionFlags : UInt32
    {
        IsGuest = 1,
    }
}
