/*
 * Byte state with four named values, 0 through 3.
 */
using System;

namespace SMBLib.Native
{
    internal enum QuadState : Byte
    {
        State0 = 0,
        State1 = 1,
        State2 = 2,
        State3 = 3,
    }
}
