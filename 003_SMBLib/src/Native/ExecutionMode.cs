/*
 * Byte modes named by value; Mode17 is declared last, but declaration order never changes the
 * values.
 */
using System;

namespace SMBLib.Native
{
    internal enum ExecutionMode : Byte
    {
        Mode0 = 0,
        Mode5 = 5,
        Mode6 = 6,
        Mode7 = 7,

        Mode8 = 8,

        Mode16 = 16,

        Mode21 = 21,

        Mode22 = 22,

        Mode23 = 23,

        Mode24 = 24,

        Mode17 = 17,
    }
}
