/*
 * UInt16 listing modes: 0 is default, 1 detailed, 2 resume.
 */
using System;

namespace SMBLib
{
    internal enum ListMode : UInt16
    {
        Default = 0,
        Detailed = 1,
        Resume = 2,
    }
}
