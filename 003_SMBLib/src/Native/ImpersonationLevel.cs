/*
 * UInt16 impersonation levels that rise from anonymous at 0 to delegate at 3.
 */
using System;

namespace SMBLib.Native
{
    internal enum ImpersonationLevel : UInt16
    {
        Anonymous = 0,
        Identification = 1,
        Impersonation = 2,
        Delegate = 3,
    }
}
