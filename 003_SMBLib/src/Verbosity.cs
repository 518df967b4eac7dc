/*
 * Byte verbosity levels that rise from None at 0 to Debug at 4.
 */
using System;

namespace SMBLib
{
    internal enum Verbosity : Byte
    {
        None = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4,
    }
}
