/*
 * Byte transport kinds numbered 1 to 3, and 0 has no member.
 */
using System;

namespace SMBLib
{
    internal enum TransportType : Byte
    {
        NetBios = 1,
        Direct = 2,
        Pipe = 3,
    }
}
