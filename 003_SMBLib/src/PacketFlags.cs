/*
 * Byte flag set whose only named bit, Reply, is 1.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum PacketFlags : Byte
    {
        Reply = 1,
    }
}
