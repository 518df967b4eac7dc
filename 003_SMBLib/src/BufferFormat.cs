/*
 * Byte codes that mark a buffer as a data block, a dialect or a pathname.
 */
using System;

namespace SMBLib
{
    internal enum BufferFormat : Byte
    {
        None = 0,
        DataBlock = 1,
        Dialect = 2,
        Pathname = 3,
    }
}
