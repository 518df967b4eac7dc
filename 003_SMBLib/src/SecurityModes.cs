/*
 * Byte security flags, where None is 0 and the other bits, 1 to 16, can be combined.
 */
using System;

namespace SMBLib
{
    [Flags]
    internal enum SecurityModes : Byte
    {
        None = 0,
        UserLevel = 1,
        EncryptPasswords = 2,
        SignaturesEnabled = 4,
        SignaturesRequired = 8,
        Reserved = 16,
    }
}
