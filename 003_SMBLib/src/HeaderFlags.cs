/*
 * UInt32 header flags using bits 3 through 7, with Reply at 128.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum HeaderFlags : UInt32
    {
        CaseInsensitive = 8,
        CanonicalizedPaths = 16,
        Oplock = 32,
        BatchOplock = 64,
        Reply = 128,
    }
}
