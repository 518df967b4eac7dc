/*
 * Byte read kinds numbered 0 to 2, and values from 3 up have no name.
 */
using System;

namespace SMBLib.Native
{
    internal enum ReadKind : Byte
    {
        Kind0 = 0,
        Kind1 = 1,
        Kind2 = 2,
    }
}
