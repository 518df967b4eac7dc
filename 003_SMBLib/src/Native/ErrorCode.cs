/*
 * Byte error codes named by value, where 1 and 4 to 10 have no member.
 */
using System;

namespace SMBLib.Native
{
    internal enum ErrorCode : Byte
    {
        Code0 = 0,
        Code2 = 2,
        Code3 = 3,
        Code11 = 11,
        Code12 = 12,
        Code13 = 13,
        Code14 = 14,
        Code15 = 15,
        Code17 = 17,
        Code18 = 18,
        Code19 = 19,
    }
}
