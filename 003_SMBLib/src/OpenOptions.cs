/*
 * UInt32 single-bit flags plus a two-bit mode field in bits 4 and 5.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum OpenOptions : UInt32
    {
        /// <summary>
        /// Mode0 is 0, so read the mode with value &amp; Mode3 (48) rather than with HasFlag.
        /// </summary>
        Mode0 = 0,
        Mode1 = 16,
        Mode2 = 32,
        Mode3 = 48,
        Bit0 = 1,
        Bit1 = 2,
        Bit8 = 256,
        Bit9 = 512,
        Bit10 = 1024,
        Bit11 = 2048,
        Bit12 = 4096,
        Bit13 = 8192,
        Bit14 = 16384,
        Bit15 = 32768,
    }
}
