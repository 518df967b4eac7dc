/*
 * Int32 type whose only member, Default, is zero.
 */
using System;

namespace SMBLib.Native
{
    internal enum ReservedCode : Int32
    {
        Default = 0,
    }
}
