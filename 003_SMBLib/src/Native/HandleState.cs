/*
 * Int32 handle state whose one named value, Timeout, equals 2.
 */
using System;

namespace SMBLib.Native
{
    internal enum HandleState : Int32
    {
        Timeout = 2,
    }
}
