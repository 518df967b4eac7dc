/*
 * UInt16 dialect numbers whose hex digits follow the digits in each name, and Smb2Wildcard is
 * 0x02FF.
 */
using System;

namespace SMBLib
{
    internal enum DialectRevision : UInt16
    {
        Smb202 = 0x0202,
        Smb210 = 0x0210,
        Smb300 = 0x0300,
        Smb302 = 0x0302,
        Smb311 = 0x0311,
        Smb2Wildcard = 0x02FF,
    }
}
