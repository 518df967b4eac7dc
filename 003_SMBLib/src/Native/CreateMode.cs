/*
 * UInt32 holding mode numbers 0 to 3 together with option bits 25 to 27.
 */
using System;

namespace SMBLib.Native
{
    internal enum CreateMode : UInt32
    {
        Mode0 = 0,
        Mode1 = 1,
        Mode2 = 2,
        Mode3 = 3,
        Option25 = 0x02000000,
        Option26 = 0x04000000,
        Option27 = 0x08000000,
    }
}
