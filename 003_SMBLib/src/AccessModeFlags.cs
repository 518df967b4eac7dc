/*
 * Byte flags for access mode, where ReadDeny (9) is Read (1) combined with Deny (8).
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum AccessModeFlags : Byte
    {
        All = 255,
        Read = 1,
        ReadDeny = 9,
        None = 0,
        Deny = 8,
    }
}
