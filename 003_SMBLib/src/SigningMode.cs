/*
 * Byte signing mode where 0 disables and 1 enables, and other values have no name.
 */
using System;

namespace SMBLib
{
    internal enum SigningMode : Byte
    {
        Disabled = 0x00,
        Enabled = 1,
    }
}
