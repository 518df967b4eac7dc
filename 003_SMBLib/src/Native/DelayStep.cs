/*
 * UInt32 delays named by value, from 300 to 700 in steps of 100.
 */
using System;

namespace SMBLib.Native
{
    internal enum DelayStep : UInt32
    {
        Delay300 = 300,
        Delay400 = 400,
        Delay500 = 500,
        Delay600 = 600,
        Delay700 = 700,
    }
}
