using System;
using System.Runtime.InteropServices;

namespace SelroLix.SPC
{
    #region Public Enumerations
    /// <summary>
    /// Number of data bits in a character (DCB.ByteSize).
    /// </summary>
    public enum FTSPCDataBits : byte
    {
        ftspcDataBits5 = 5,
        ftspcDataBits6 = 6,
        ftspcDataBits7 = 7,
        ftspcDataBits8 = 8
    }

    public enum FTSPCParity : byte
    {
        ftspcParityNone = 0,
        ftspcParityOdd = 1,
        ftspcParityEven = 2,
        ftspcParityMark = 3,
        ftspcParitySpace = 4
    }

    public enum FTSPCStopBits : byte
    {
        ftspcStopBitsOne = 0,
        ftspcStopBitsOne5 = 1,
        ftspcStopBitsTwo = 2
    }

    public enum FTSPCFlowControl
    {
        ftspcFlowNone,
        ftspcFlowDtrDsr,
        ftspcFlowRtsCts,
        ftspcFlowXonXoff,
        ftspcFlowCtsDsr
    }

    /// <summary>
    /// What PurgeQueue does to one direction; ftspcPurgeNone leaves it alone.
    /// </summary>
    public enum FTSPCPurgeFlags
    {
        ftspcPurgeNone = 0,
        ftspcPurgeAbort,
        ftspcPurgeClear,
        ftspcPurgeAbortClear
    }

    /// <summary>
    /// Line error passed to OnError.
    /// </summary>
    public enum FTSPCCommErrors
    {
        ftspcErrorFrame,
        ftspcErrorOverrun,
        ftspcErrorParity
    }

    /// <summary>
    /// Kinds of queued events, one for each event of the component.
    /// </summary>
    public enum FTSPCOnCommEvents
    {
        ftspcEventBreak,
        ftspcEventCts,
        ftspcEventDsr,
        ftspcEventDcd,
        ftspcEventRing,
        ftspcEventError,
        ftspcEventRxChar,
        ftspcEventRxEventChar,
        ftspcEventTxEmpty
    }
    #endregion

    #region Public Classes
    /// <summary>
    /// Thrown by the component; ErrorCode is the Win32 error code that caused it.
    /// </summary>
    public class FTSPCException : Exception
    {
        private int errorCode;

        public FTSPCException(int errorCode, string message) : base(message)
        {
            this.errorCode = errorCode;
        }

        public int ErrorCode
        {
            get
            {
                return this.errorCode;
            }
        }
    }

    /// <summary>
    /// A zeroed Win32 OVERLAPPED in unmanaged memory for the *Overlapped methods. It is freed
    /// when the object is finalized, so keep the object alive until the operation is over.
    /// </summary>
    public class FTSPCOverlapped
    {
        private IntPtr overlapped;

        public FTSPCOverlapped()
        {
            this.overlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(OVERLAPPED)));
            Marshal.StructureToPtr(new OVERLAPPED(), this.overlapped, false);
        }

        ~FTSPCOverlapped()
        {
            Marshal.FreeHGlobal(this.overlapped);
        }

        internal IntPtr _GetOverlapped()
        {
            return this.overlapped;
        }
    }
    #endregion

    /// <summary>
    /// One entry of the component's event queue.
    /// </summary>
    internal class TSPCEvent
    {
        public FTSPCOnCommEvents EV;
        public UInt32 Param;
        public FTSPCCommErrors ErrorEvent;
    }
}
