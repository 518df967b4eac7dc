/*
 * Byte option flags named by bit position, with no member for bit 3.
 */
using System;

namespace SMBLib.Native
{
    [Flags]
    internal enum HeaderOptions : Byte
    {
        Bit0 = 1,
        Bit1 = 2,
        Bit2 = 4,
        Bit4 = 16,
        Bit5 = 32,
        Bit6 = 64,
        Bit7 = 128,
    }
}
