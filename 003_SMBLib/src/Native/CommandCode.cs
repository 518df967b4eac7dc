/*
 * UInt16 command codes named by value: 0 to 8 run without gaps, then come 13 and 16.
 */
using System;

namespace SMBLib.Native
{
    internal enum CommandCode : UInt16
    {
        Code0 = 0,
        Code1 = 1,
        Code2 = 2,
        Code3 = 3,
        Code4 = 4,
        Code5 = 5,
        Code6 = 6,
        Code7 = 7,
        Code8 = 8,
        Code13 = 13,
        Code16 = 16,
    }
}
