/*
 * Sequential layout keeps the fields in declaration order so the record can be passed to native
 * code.
 */
using System;
using System.Runtime.InteropServices;

namespace SMBLib
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeFileEntry
    {
        public Int32 Status;
        /// <summary>
        /// IntPtr fields are 4 or 8 bytes depending on process bitness, which moves the offsets of
        /// every later field.
        /// </summary>
        public IntPtr Handle;
        public IntPtr CloseCallback;
        public UInt32 NameLength;
        public IntPtr NamePointer;
        public IntPtr ObjectPointer;
    }
}
