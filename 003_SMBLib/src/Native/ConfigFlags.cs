/*
 * UInt32 configuration flags that fill the seven low bits, from 1 through 64.
 */
using System;

namespace SMBLib.Native
{
    [Flags]
    internal enum ConfigFlags : UInt32
    {
        Bit0 = 1,
        Bit1 = 2,
        Bit2 = 4,
        Bit3 = 8,
        Bit4 = 16,
        Bit5 = 32,
        Bit6 = 64,
    }
}
