using System;

namespace SMBLib.Native
{
    /// <summary>
    /// Int32 result codes named by value: 1 and 2, then 8 through 15 without gaps.
    /// </summary>
    internal enum ResultCode : Int32
    {
        Code1 = 1,
        Code2 = 2,
        Code8 = 8,
        Code9 = 9,
        Code10 = 10,
        Code11 = 11,
        Code12 = 12,
        Code13 = 13,
        Code14 = 14,
        Code15 = 15,
    }
}
