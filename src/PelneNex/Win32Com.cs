/*
 * Holds the Win32 access, creation and escape constants and the serial structures that CommBase
 * fills and passes by reference to the D2XX FT_W32_* functions. Field order and widths follow the
 * Win32 definitions, since the native side reads them by offset.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalriNor
{
    //Win32 serial structures passed to the D2XX FT_W32_* functions, in their Win32 layout
    internal class Win32Com
    {
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const uint OPEN_EXISTING = 3;
        /// <summary>
        /// The handle value -1 that the open call returns on failure.
        /// </summary>
        internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        internal const byte NOPARITY = 0;
        /// <summary>
        /// In Win32, 0 means one stop bit; 1 and 2 mean one and a half and two.
        /// </summary>
        internal const byte ONESTOPBIT = 0;
        internal const uint DCB_BINARY = 0x0001; //fBinary, the first bit of the DCB flags

        /// <summary>
        /// EscapeCommFunction codes for setting and clearing a break.
        /// </summary>
        internal const uint SETBREAK = 8;
        internal const uint CLRBREAK = 9;

        /// <summary>
        /// 3 uints, 3 ushorts, 8 bytes and a trailing ushort make 28 bytes, which Marshal.SizeOf
        /// reports for DCBlength.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DCB
        {
            internal uint DCBlength;
            internal uint BaudRate;
            /// <summary>
            /// Packs the Win32 bit fields (fBinary, fParity, flow control and so on) into one word.
            /// </summary>
            internal uint Flags;
            internal ushort wReserved;
            internal ushort XonLim;
            internal ushort XoffLim;
            internal byte ByteSize;
            internal byte Parity;
            internal byte StopBits;
            internal byte XonChar;
            internal byte XoffChar;
            internal byte ErrorChar;
            internal byte EofChar;
            internal byte EvtChar;
            internal ushort wReserved1;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct COMMTIMEOUTS
        {
            internal uint ReadIntervalTimeout;
            internal uint ReadTotalTimeoutMultiplier;
            internal uint ReadTotalTimeoutConstant;
            internal uint WriteTotalTimeoutMultiplier;
            internal uint WriteTotalTimeoutConstant;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct COMSTAT
        {
            /// <summary>
            /// Packs the Win32 status bit fields into one word; the two counts are the bytes queued
            /// in each direction.
            /// </summary>
            internal uint Flags;
            internal uint cbInQue;
            internal uint cbOutQue;
        }
    }
}
