/*
 * Defines the Win32 codes and the sequentially laid-out classes that the CommAPI imports pass to
 * kernel32.dll. The enum values are the Win32 ones. Each structure's field order and widths follow
 * its Win32 counterpart, so a class instance is passed as a pointer to memory with that layout.
 * DCB packs its fifteen flag bits into one BitVector32, which is read and written through sections
 * created in bit order.
 */
using System;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

namespace SelroLix.SPC
{
    #region Win32 Constants
    /// <summary>
    /// Codes carried in FTSPCException.ErrorCode; the tests expect 5, 6, 24 and 87 for access,
    /// closed-port, short-buffer and bad-value failures.
    /// </summary>
    internal enum LastWin32Errors
    {
        ERROR_SUCCESS = 0,
        ERROR_ACCESS_DENIED = 5,
        ERROR_INVALID_HANDLE = 6,
        ERROR_BAD_LENGTH = 24,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_IO_PENDING = 997
    }

    /// <summary>
    /// Bits are combined with OR; clearing both queues is PURGE_TXCLEAR | PURGE_RXCLEAR = 0x000C.
    /// </summary>
    [Flags]
    internal enum PurgeConstants : uint
    {
        PURGE_TXABORT = 0x0001,
        PURGE_RXABORT = 0x0002,
        PURGE_TXCLEAR = 0x0004,
        PURGE_RXCLEAR = 0x0008
    }

    /// <summary>
    /// EscapeCommFunction codes.
    /// </summary>
    internal enum CommEscapes : uint
    {
        SETRTS = 3,
        CLRRTS = 4,
        SETDTR = 5,
        CLRDTR = 6,
        SETBREAK = 8,
        CLRBREAK = 9
    }

    /// <summary>
    /// EV_* bits of SetCommMask and WaitCommEvent.
    /// </summary>
    [Flags]
    internal enum CommEventFlags : uint
    {
        RXCHAR = 0x0001,
        RXFLAG = 0x0002,
        TXEMPTY = 0x0004,
        CTS = 0x0008,
        DSR = 0x0010,
        RLSD = 0x0020,
        BREAK = 0x0040,
        ERR = 0x0080,
        RING = 0x0100,
        /// <summary>
        /// ALLPC ORs the nine event bits, giving 0x01FF.
        /// </summary>
        ALLPC = RXCHAR | RXFLAG | TXEMPTY | CTS | DSR | RLSD | BREAK | ERR | RING
    }

    /// <summary>
    /// CE_* bits of ClearCommError.
    /// </summary>
    [Flags]
    internal enum CommErrorFlags : uint
    {
        OVERRUN = 0x0002,
        RXPARITY = 0x0004,
        FRAME = 0x0008,
        BREAK = 0x0010
    }

    /// <summary>
    /// Has no zero (disabled) value; enable and handshake equal DCB.DtrControlFlags.Enable and
    /// Handshake, and RTSControlFlows likewise matches RtsControlFlags.
    /// </summary>
    internal enum DTRControlFlows
    {
        enable = 1,
        handshake = 2
    }

    internal enum RTSControlFlows
    {
        enable = 1,
        handshake = 2
    }
    #endregion

    #region Win32 Structures
    /// <summary>
    /// Win32's 28-byte DCB. The flag properties are bit fields of Control at Win32's positions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class DCB
    {
        internal enum DtrControlFlags
        {
            Disable = 0,
            Enable = 1,
            Handshake = 2
        }

        internal enum RtsControlFlags
        {
            Disable = 0,
            Enable = 1,
            Handshake = 2
        }

        /// <summary>
        /// 28 is the size of this layout: three four-byte fields, four UInt16 fields and eight
        /// one-byte fields.
        /// </summary>
        public UInt32 DCBlength = 28;
        public UInt32 BaudRate;
        public BitVector32 Control;
        public UInt16 wReserved;
        public UInt16 XonLim;
        public UInt16 XoffLim;
        /// <summary>
        /// These enums have byte as their underlying type, so each takes one byte as in Win32.
        /// </summary>
        public FTSPCDataBits ByteSize;
        public FTSPCParity Parity;
        public FTSPCStopBits StopBits;
        public byte XonChar;
        public byte XoffChar;
        public byte ErrorChar;
        public byte EofChar;
        public byte EvtChar;
        public UInt16 wReserved1;

        #region Bit Fields
        /// <summary>
        /// 0x7FFF spans bits 0 to 14, the fifteen flag bits; the other 17 bits of Control lie
        /// outside it.
        /// </summary>
        private static readonly BitVector32.Section allFlags = BitVector32.CreateSection(0x7FFF);
        /// <summary>
        /// Each CreateSection(n, previous) starts right after previous, so binary is bit 0,
        /// dtrControl takes bits 4-5, rtsControl bits 12-13 and abortOnError bit 14, matching
        /// Win32's bit-field order.
        /// </summary>
        private static readonly BitVector32.Section binary = BitVector32.CreateSection(1);
        private static readonly BitVector32.Section parity = BitVector32.CreateSection(1, binary);
        private static readonly BitVector32.Section outxCtsFlow = BitVector32.CreateSection(1, parity);
        private static readonly BitVector32.Section outxDsrFlow = BitVector32.CreateSection(1, outxCtsFlow);
        private static readonly BitVector32.Section dtrControl = BitVector32.CreateSection(3, outxDsrFlow);
        private static readonly BitVector32.Section dsrSensitivity = BitVector32.CreateSection(1, dtrControl);
        private static readonly BitVector32.Section txContinueOnXoff = BitVector32.CreateSection(1, dsrSensitivity);
        private static readonly BitVector32.Section outX = BitVector32.CreateSection(1, txContinueOnXoff);
        private static readonly BitVector32.Section inX = BitVector32.CreateSection(1, outX);
        private static readonly BitVector32.Section errorChar = BitVector32.CreateSection(1, inX);
        private static readonly BitVector32.Section nullDiscard = BitVector32.CreateSection(1, errorChar);
        private static readonly BitVector32.Section rtsControl = BitVector32.CreateSection(3, nullDiscard);
        private static readonly BitVector32.Section abortOnError = BitVector32.CreateSection(1, rtsControl);

        /// <summary>
        /// All 15 flag bits at once.
        /// </summary>
        public BitVector32.Section AllDCBFlags
        {
            get { return allFlags; }
        }

        private Boolean GetFlag(BitVector32.Section section)
        {
            return this.Control[section] != 0;
        }

        /// <summary>
        /// Only for one-bit sections: true stores 1 and false stores 0; the two-bit line controls
        /// go through fDtrControl and fRtsControl.
        /// </summary>
        private void SetFlag(BitVector32.Section section, Boolean value)
        {
            this.Control[section] = value ? 1 : 0;
        }

        public Boolean fBinary { get { return GetFlag(binary); } set { SetFlag(binary, value); } }
        public Boolean fParity { get { return GetFlag(parity); } set { SetFlag(parity, value); } }
        public Boolean fOutxCtsFlow { get { return GetFlag(outxCtsFlow); } set { SetFlag(outxCtsFlow, value); } }
        public Boolean fOutxDsrFlow { get { return GetFlag(outxDsrFlow); } set { SetFlag(outxDsrFlow, value); } }
        public Boolean fDsrSensitivity { get { return GetFlag(dsrSensitivity); } set { SetFlag(dsrSensitivity, value); } }
        public Boolean fTXContinueOnXoff { get { return GetFlag(txContinueOnXoff); } set { SetFlag(txContinueOnXoff, value); } }
        public Boolean fOutX { get { return GetFlag(outX); } set { SetFlag(outX, value); } }
        public Boolean fInX { get { return GetFlag(inX); } set { SetFlag(inX, value); } }
        public Boolean fErrorChar { get { return GetFlag(errorChar); } set { SetFlag(errorChar, value); } }
        public Boolean fNull { get { return GetFlag(nullDiscard); } set { SetFlag(nullDiscard, value); } }
        public Boolean fAbortOnError { get { return GetFlag(abortOnError); } set { SetFlag(abortOnError, value); } }

        /// <summary>
        /// Writes the enum value into bits 4-5; e.g. Handshake (2) on a zero Control gives 0x0020.
        /// </summary>
        public DtrControlFlags fDtrControl
        {
            get { return (DtrControlFlags)this.Control[dtrControl]; }
            set { this.Control[dtrControl] = (int)value; }
        }

        /// <summary>
        /// Writes bits 12-13; e.g. Handshake (2) on a zero Control gives 0x2000.
        /// </summary>
        public RtsControlFlags fRtsControl
        {
            get { return (RtsControlFlags)this.Control[rtsControl]; }
            set { this.Control[rtsControl] = (int)value; }
        }
        #endregion
    }

    /// <summary>
    /// Win32's COMMTIMEOUTS, in milliseconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class CommTimeouts
    {
        /// <summary>
        /// ReadIntervalTimeout is the largest gap allowed between two received bytes; the total
        /// read limit is multiplier × bytes requested + constant.
        /// </summary>
        public UInt32 ReadIntervalTimeout;
        public UInt32 ReadTotalTimeoutMultiplier;
        public UInt32 ReadTotalTimeoutConstant;
        public UInt32 WriteTotalTimeoutMultiplier;
        public UInt32 WriteTotalTimeoutConstant;
    }

    /// <summary>
    /// Win32's COMSTAT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class CommStat
    {
        /// <summary>
        /// Flags holds COMSTAT's one-word bit field of hold and EOF flags; cbInQue and cbOutQue are
        /// the bytes waiting in the input and output queues.
        /// </summary>
        public UInt32 Flags;
        public UInt32 cbInQue;
        public UInt32 cbOutQue;
    }

    /// <summary>
    /// Internal, InternalHigh and hEvent are pointer-sized, so the structure is 20 bytes in a
    /// 32-bit process and 32 bytes in a 64-bit one; FTSPCOverlapped sizes its block with
    /// Marshal.SizeOf, which gives the right size in either.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct OVERLAPPED
    {
        public IntPtr Internal;
        public IntPtr InternalHigh;
        public UInt32 Offset;
        public UInt32 OffsetHigh;
        public IntPtr hEvent;
    }
    #endregion
}
