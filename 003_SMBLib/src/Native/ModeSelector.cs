/*
 * Byte that selects one of four modes, numbered 0 to 3.
 */
using System;

namespace SMBLib.Native
{
    internal enum ModeSelector : Byte
    {
        Mode0 = 0,
        Mode1 = 1,
        Mode2 = 2,
        Mode3 = 3,
    }
}
