/*
 * Byte share flags whose single named bit, Enabled, is 1.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum ShareFlags : Byte
    {
        Enabled = 1,
    }
}
