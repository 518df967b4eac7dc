/*
 * Byte flag set whose single bit, Complete, is 1.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum ResponseFlags : Byte
    {
        Complete = 1,
    }
}
