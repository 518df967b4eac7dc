/*
 * UInt16 pipe status bits: 256 for message read mode and 32768 for nonblocking.
 */
using System;

namespace SMBLib.Native
{
    [Flags]
    internal enum PipeStatusFlags : UInt16
    {
        ReadModeMessage = 256,
        NonBlocking = 32768,
    }
}
