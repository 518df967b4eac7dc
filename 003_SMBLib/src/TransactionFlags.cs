/*
 * UInt16 transaction flags with two bits, 1 and 2, that can be combined.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum TransactionFlags : UInt16
    {
        DisconnectTreeId = 1,
        NoResponse = 2,
    }
}
