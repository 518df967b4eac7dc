/*
 * Byte packet types: a session message is 0x00, and the rest run from 0x81 to 0x85.
 */
using System;

namespace SMBLib.Native
{
    internal enum SessionPacketType : Byte
    {
        SessionMessage = 0x00,
        SessionRequest = 0x81,
        PositiveResponse = 0x82,
        NegativeResponse = 0x83,
        RetargetResponse = 0x84,
        KeepAlive = 0x85,
    }
}
