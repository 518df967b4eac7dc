/*
 * Byte flag set for closing, in which only bit 0 is named.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum CloseFlags : Byte
    {
        PostQueryAttributes = 1,
    }
}
