/*
 * UInt16 option flags at values 1, 4 and 8, with 2 left unnamed.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum OpenFlags : UInt16
    {
        Option1 = 1,
        Option4 = 4,
        Option8 = 8,
    }
}
