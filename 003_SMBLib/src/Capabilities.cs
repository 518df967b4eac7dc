/*
 * Capability bits are held in a 32-bit word, combined with bitwise OR and tested by masking.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum Capabilities : UInt32
    {
        RawMode = 0x00000001,
        MpxMode = 0x00000002,
        Unicode = 0x00000004,
        LargeFiles = 0x00000008,
        NtSmbs = 0x00000010,
        RpcRemoteApis = 0x00000020,
        NtStatusCodes = 0x00000040,
        Level2Oplocks = 0x00000080,
        LockAndRead = 0x00000100,
        NtFind = 0x00000200,
        Dfs = 0x00001000,
        InfoLevelPassthrough = 0x00002000,
        LargeRead = 0x00004000,
        LargeWrite = 0x00008000,
        LightweightIo = 0x00010000,
        Unix = 0x00800000,
        DynamicReauthentication = 0x20000000,
        /// <summary>
        /// ExtendedSecurity takes the top bit, so the type must stay UInt32, since a signed Int32
        /// cannot hold 0x80000000.
        /// </summary>
        ExtendedSecurity = 0x80000000,
    }
}
