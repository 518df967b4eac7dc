/*
 * UInt16 flag set with one bit, for client resume.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum ResumeFlags : UInt16
    {
        ClientResume = 1,
    }
}
