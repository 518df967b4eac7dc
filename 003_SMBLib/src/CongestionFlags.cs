/*
 * UInt32 congestion bits from 1 to 64, one per condition, so several can be combined.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum CongestionFlags : UInt32
    {
        SendBufferFull = 1,
        TransportQueueFull = 2,
        HostQueueFull = 4,
        ServerBehind = 8,
        ServerStopped = 16,
        ServerSlow = 32,
        Internal = 64,
    }
}
