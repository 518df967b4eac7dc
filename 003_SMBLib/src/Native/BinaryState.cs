/*
 * Byte state that takes 0 or 1, and other byte values have no name.
 */
using System;

namespace SMBLib.Native
{
    internal enum BinaryState : Byte
    {
        State0 = 0,
        State1 = 1,
    }
}
