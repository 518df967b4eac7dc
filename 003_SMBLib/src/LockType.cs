/*
 * UInt16 lock flags, where Shared and Exclusive are the separate bits 1 and 2.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum LockType : UInt16
    {
        Shared = 1,
        Exclusive = 2,
    }
}
