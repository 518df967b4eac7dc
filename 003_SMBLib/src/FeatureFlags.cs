/*
 * Byte flag bits named by their position, with no member for bit 5.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum FeatureFlags : Byte
    {
        Bit0 = 1,
        Bit1 = 2,
        Bit2 = 4,
        Bit3 = 8,
        Bit4 = 16,
        Bit6 = 64,
        Bit7 = 128,
    }
}
