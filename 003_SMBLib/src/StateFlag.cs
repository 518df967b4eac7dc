/*
 * Byte flag state where 0 is off and 1 is on, with nothing else named.
 */
using System;

namespace SMBLib
{
    internal enum StateFlag : Byte
    {
        Off = 0,
        On = 1,
    }
}
