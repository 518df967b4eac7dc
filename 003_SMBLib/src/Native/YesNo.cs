/*
 * Byte answer where 0 is no and 1 is yes.
 */
using System;

namespace SMBLib.Native
{
    internal enum YesNo : Byte
    {
        No = 0,
        Yes = 1,
    }
}
