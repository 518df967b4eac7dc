/*
 * UInt32 signal states where Terminated is 2 and Set is 1, declared out of numeric order.
 */
using System;

namespace SMBLib
{
    internal enum SignalState : UInt32
    {
        Terminated = 2,
        Set = 1,
    }
}
