/*
 * UInt32 attribute bits, with only ReadOnly at 0x01 and Compressed at 0x40 named.
 */
using System;

namespace SMBLib.Native
{
    internal enum FileAttributeCode : UInt32
    {
        ReadOnly = 0x00000001,
        Compressed = 0x00000040,
    }
}
