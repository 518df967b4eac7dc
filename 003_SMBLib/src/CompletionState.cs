/*
 * Completion outcome as a UInt32: 0 is completed, 1 failed, 2 pending.
 */
using System;

namespace SMBLib
{
    internal enum CompletionState : UInt32
    {
        Completed = 0,
        Failed = 1,
        Pending = 2,
    }
}
