/*
 * UInt16 flags that cover the four low bits, with values 1 through 8.
 */
using System;

namespace SMBLib.Native
{
    [Flags]
    internal enum AttributeSelect : UInt16
    {
        Bit0 = 1,
        Bit1 = 2,
        Bit2 = 4,
        Bit3 = 8,
    }
}
