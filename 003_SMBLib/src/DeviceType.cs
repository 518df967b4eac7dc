/*
 * UInt16 device kinds, where Invalid is 65535, the largest value the type holds.
 */
using System;

namespace SMBLib
{
    internal enum DeviceType : UInt16
    {
        Unknown = 0,
        DirectAccess = 1,
        CdRom = 2,
        Scanner = 3,
        OpticalMemory = 4,
        Invalid = 65535,
    }
}
