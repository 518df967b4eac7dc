/*
 * Int32 codes with two members, where 17 is declared before 16.
 */
using System;

namespace SMBLib.Native
{
    internal enum PortCode : Int32
    {
        Code17 = 17,
        Code16 = 16,
    }
}
