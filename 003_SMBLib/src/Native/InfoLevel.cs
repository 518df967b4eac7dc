/*
 * UInt16 information levels named by value, where the numbering skips 3, 4, 12, 14 to 19 and 21.
 */
using System;

namespace SMBLib.Native
{
    internal enum InfoLevel : UInt16
    {
        Level0 = 0,
        Level1 = 1,
        Level2 = 2,
        Level5 = 5,
        Level6 = 6,
        Level7 = 7,
        Level8 = 8,
        Level9 = 9,
        Level10 = 10,
        Level11 = 11,
        Level13 = 13,
        Level20 = 20,
        /// <summary>
        /// From 22 through 30 the levels run without gaps.
        /// </summary>
        Level22 = 22,
        Level23 = 23,
        Level24 = 24,
        Level25 = 25,
        Level26 = 26,
        Level27 = 27,
        Level28 = 28,
        Level29 = 29,
        Level30 = 30,
    }
}
