/*
 * UInt16 pipe modes: 0 is message, 1 byte, 2 message read.
 */
using System;

namespace SMBLib
{
    internal enum PipeMode : UInt16
    {
        Message = 0,
        Byte = 1,
        MessageRead = 2,
    }
}
