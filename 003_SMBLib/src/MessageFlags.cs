/*
 * Byte flags in which only the top bit, 0x80, marks a response.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum MessageFlags : Byte
    {
        Response = 0x80
    }
}
