/*
 * UInt16 mailslot class: 1 is reliable, 2 unreliable, and 0 has no name.
 */
using System;

namespace SMBLib
{
    internal enum MailslotClass : UInt16
    {
        Reliable = 1,
        Unreliable = 2,
    }
}
