/*
 * Byte status flags at bit 0 and bits 3 to 6.
 */
using System;

namespace SMBLib.Native
{
    [Flags]
    internal enum StatusFlags : Byte
    {
        Bit0 = 1,
        Bit3 = 0x08,
        Bit4 = 16,
        Bit5 = 32,
        Bit6 = 64,
    }
}
