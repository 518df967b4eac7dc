/*
 * UInt16 form of an on/off switch, where 0 is off and 1 is on.
 */
using System;

namespace SMBLib.Native
{
    internal enum ToggleWord : UInt16
    {
        Off = 0,
        On = 1,
    }
}
