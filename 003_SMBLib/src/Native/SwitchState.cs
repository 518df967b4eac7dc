/*
 * Byte switch where 0 is off and 1 is on, and other values have no name.
 */
using System;

namespace SMBLib.Native
{
    internal enum SwitchState : Byte
    {
        Off = 0,
        On = 1,
    }
}
