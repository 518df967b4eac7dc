/*
 * Byte holding one of two options, 0 or 1, with no other value named.
 */
using System;

namespace SMBLib.Native
{
    internal enum BinaryOption : Byte
    {
        Option0 = 0,
        Option1 = 1,
    }
}
