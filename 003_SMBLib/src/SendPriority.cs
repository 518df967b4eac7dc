/*
 * UInt16 priority where 1 is normal and 2 urgent, and 0 has no name.
 */
using System;

namespace SMBLib
{
    internal enum SendPriority : UInt16
    {
        Normal = 1,
        Urgent = 2,
    }
}
