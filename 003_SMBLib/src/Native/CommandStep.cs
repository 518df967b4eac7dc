/*
 * UInt16 steps from 1 to 4, so a default value of 0 has no name.
 */
using System;

namespace SMBLib.Native
{
    internal enum CommandStep : UInt16
    {
        Step1 = 1,
        Step2 = 2,
        Step3 = 3,
        Step4 = 4,
    }
}
