/*
 * UInt16 reply codes, with only 0 and 2 named.
 */
using System;

namespace SMBLib.Native
{
    internal enum ReplyCode : UInt16
    {
        Code0 = 0,
        Code2 = 2,
    }
}
