/*
 * Byte with four codes: No, Yes, and the two reserved values 2 and 3.
 */
using System;

namespace SMBLib.Media
{
    internal enum TriState : Byte
    {
        No = 0,
        Yes = 1,
        Reserved2 = 2,
        Reserved3 = 3
    }
}
