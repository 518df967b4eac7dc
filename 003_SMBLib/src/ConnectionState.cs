/*
 * Connection stages rise from disconnected at 0 through connected and negotiated to logged on.
 */
using System;

namespace SMBLib
{
    internal enum ConnectionState : Byte
    {
        Disconnected = 0,
        Connected = 1,
        Negotiated = 2,
        LoggedOn = 3,
    }
}
