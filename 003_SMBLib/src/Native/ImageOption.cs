/*
 * Byte choice where 0 means included and 1 means excluded.
 */
using System;

namespace SMBLib.Native
{
    internal enum ImageOption : Byte
    {
        Included = 0,
        Excluded = 1,
    }
}
