/*
 * Byte that names the side: 0 is client, 1 is server.
 */
using System;

namespace SMBLib.Native
{
    internal enum Side : Byte
    {
        Client = 0,
        Server = 1,
    }
}
