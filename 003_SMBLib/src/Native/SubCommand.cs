/*
 * UInt16 subcommands with the two adjacent codes 32 and 33.
 */
using System;

namespace SMBLib.Native
{
    internal enum SubCommand : UInt16
    {
        Code32 = 32,
        Code33 = 33,
    }
}
