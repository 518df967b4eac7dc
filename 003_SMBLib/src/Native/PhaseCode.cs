/*
 * UInt16 phase numbers from 0 through 3, with no gaps.
 */
using System;

namespace SMBLib.Native
{
    internal enum PhaseCode : UInt16
    {
        Phase0 = 0,
        Phase1 = 1,
        Phase2 = 2,
        Phase3 = 3,
    }
}
