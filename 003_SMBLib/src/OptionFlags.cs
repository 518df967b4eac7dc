/*
 * UInt16 option flags that use the three lowest bits.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum OptionFlags : UInt16
    {
        Option1 = 1,
        Option2 = 2,
        Option4 = 4,
    }
}
