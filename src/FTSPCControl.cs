/*
 * Wraps a Win32 serial port handle in a designer component that opens, configures, reads, writes
 * and reports line and data events. While the port is closed, settings live only in portSettings
 * and the timeout fields. While it is open, setters push changes to the device, either by editing
 * the shared dcb through GetCommState/SetCommState or by rebuilding it in UpdateSettings. Open
 * with the "internal" parameter string starts two background threads. CommEventThread waits on
 * WaitCommEvent and turns port events into queued TSPCEvent items through AddEventToQueue, and
 * CommEventQueueThread dequeues them and runs the subscribed handlers through Fire. The counters,
 * coalescing flags and queue shared between these threads are guarded by thisLock, and failures
 * are reported by setting the thread's Win32 last error and then calling
 * _common.CreateExceptionAndError.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SelroLix.SPC
{
    /// <summary>
    /// The component implements ISupportInitialize so that an instance built by designer code can
    /// open itself in EndInit, after all of its properties have been assigned.
    /// </summary>
    [ToolboxBitmap(typeof(FTSPCControl), "spc-16")]
    public class FTSPCControl : Component, IDisposable, ISupportInitialize
    {
        #region Private Fields
        /// <summary>
        /// Bit masks for the modem status word filled by GetCommModemStatus. Open tests them to
        /// queue initial line events, and the Cts, Dsr, Ring and Dcd getters test them.
        /// </summary>
        private const UInt32 MS_CTS_ON = 0x0010;
        private const UInt32 MS_DSR_ON = 0x0020;
        private const UInt32 MS_RING_ON = 0x0040;
        private const UInt32 MS_RLSD_ON = 0x0080;
        /// <summary>
        /// Bits in the 4-byte value that DeviceIoControl returns for IOCTL_SERIAL_GET_DTRRTS. The
        /// Dtr and Rts getters read them to learn the current output line state.
        /// </summary>
        private const UInt32 SERIAL_DTR_STATE = 0x0001;
        private const UInt32 SERIAL_RTS_STATE = 0x0002;
        private const UInt32 IOCTL_SERIAL_GET_DTRRTS = 0x001B0078;
        /// <summary>
        /// LocalAlloc flag for fixed, zero-filled memory. WriteArray and ReadArray use it to
        /// allocate the unmanaged OVERLAPPED block they pass to WriteFile and ReadFile.
        /// </summary>
        private const int LPTR = 0x0040;
        /// <summary>
        /// Returned by WaitCommEvent, this code ends the event thread, as ERROR_INVALID_HANDLE and
        /// ERROR_ACCESS_DENIED do.
        /// </summary>
        private const int ERROR_BAD_COMMAND = 22;
        /// <summary>
        /// GetPortsItems keeps enlarging its QueryDosDevice buffer while the last error equals this
        /// code and nothing was returned.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// GetSerialPortDescription throws with this code when loading the native library fails.
        /// </summary>
        private const int ERROR_MOD_NOT_FOUND = 126;
        /// <summary>
        /// Bit patterns for the DCB control word. SetSettingsFromString ORs one into dcb before
        /// BuildCommDCB and then tests the result against each pattern to choose fFlowControl.
        /// </summary>
        private const int FLOW_NONE = 4240;
        private const int FLOW_DTR_DSR = 4264;
        private const int FLOW_RTS_CTS = 8340;
        private const int FLOW_XON_XOFF = 5008;
        private const int FLOW_CTS_DSR = 8364;

        /// <summary>
        /// Every failure path in the class ends in a call on this object, usually right after the
        /// thread's last error has been set.
        /// </summary>
        private spcCommon _common = new spcCommon();
        /// <summary>
        /// Guards rxthreshold, fReceivedData, fInQUsedBytes, the four coalescing flags and
        /// EventsQueue. The caller's thread, the event thread and the queue thread all touch these.
        /// </summary>
        private object thisLock = new Object();
        /// <summary>
        /// Coalescing flags. AddEventToQueue sets one when it queues that line event and drops
        /// further events of the same kind while the flag is set. CommEventQueueThread clears the
        /// flag on dequeue.
        /// </summary>
        private bool isCTS = false;
        private bool isDCD = false;
        private bool isDSR = false;
        private bool isRING = false;
        /// <summary>
        /// Snapshots the queue thread takes under thisLock, so its threshold test and the count
        /// passed to OnReceive come from the same moment.
        /// </summary>
        private UInt32 tmp_rxthreshold = 1;
        private UInt32 tmp_fReceivedData;
        /// <summary>
        /// Written by AddEventToQueue and read by CommEventQueueThread, and each of them accesses
        /// it only while holding thisLock.
        /// </summary>
        internal System.Collections.Queue EventsQueue; // Events queue (FIFO).
        /// <summary>
        /// Thread that ran the constructor. Both worker loops keep running only while this thread
        /// is alive.
        /// </summary>
        private Thread MainThread;
        /// <summary>
        /// -1 is INVALID_HANDLE_VALUE and means the port is closed. Most members test this field
        /// rather than isOpen to decide between device and stored settings.
        /// </summary>
        internal IntPtr hPort = new IntPtr(-1);
        /// <summary>
        /// Used only to derive XonLim and XoffLim as a tenth of its value. With 1024 both limits
        /// are 102.
        /// </summary>
        internal int rxBufferSize = 1024;
        /// <summary>
        /// Minimum input-queue byte count before OnReceive is raised. The RxThreshold setter keeps
        /// it at 1 or above.
        /// </summary>
        private UInt32 rxthreshold = 1;
        /// <summary>
        /// One DCB shared by every setter. The property setters refresh it with GetCommState before
        /// changing a field, while UpdateSettings overwrites its managed fields from portSettings
        /// without reading the device first.
        /// </summary>
        private DCB dcb = new DCB();
        /// <summary>
        /// Open blocks on these until each worker has prepared its wait handles. Each worker resets
        /// its own event when it exits, so the next Open waits again.
        /// </summary>
        private ManualResetEvent threadEventStarted = new ManualResetEvent(false);
        private ManualResetEvent threadEventQueueStarted = new ManualResetEvent(false);
        /// <summary>
        /// Manual-reset. AddEventToQueue sets it after each enqueue, and the queue thread resets it
        /// under the lock once the queue is empty.
        /// </summary>
        private ManualResetEvent eventEventAdded = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset close signal for the queue thread, set by Close.
        /// </summary>
        private AutoResetEvent eventEventQueueClose = new AutoResetEvent(false);
        /// <summary>
        /// UInt32.MaxValue here, combined with read total timeouts of 0, gives the Win32 behaviour
        /// where ReadFile returns at once with whatever bytes are already buffered, possibly none.
        /// </summary>
        private UInt32 fReadIntervalTimeout = System.UInt32.MaxValue;
        private string portName;
        private DetailedPortSettings portSettings;
        private Thread eventThread;
        private Thread eventQueueThread;
        /// <summary>
        /// Created in Init and set by Close. The event thread waits on it next to the port's
        /// overlapped event.
        /// </summary>
        private AutoResetEvent closeEvent;
        /// <summary>
        /// Cached line states. While open, the getters refresh them from the driver, and while
        /// closed the getters and setters use only the cache.
        /// </summary>
        private bool fRts;
        private bool fDtr;
        /// <summary>
        /// Last flow-control mode chosen. Open reapplies it by assigning FlowControl, which
        /// rewrites the flow fields of portSettings before the device is configured.
        /// </summary>
        private FTSPCFlowControl fFlowControl;
        /// <summary>
        /// Set by Open and cleared by Close. The IsOpened getter recomputes it from hPort.
        /// </summary>
        private bool isOpen;
        /// <summary>
        /// Set in Init to a WinCommAPI instance, and every native port call in the class goes
        /// through it.
        /// </summary>
        private CommAPI m_CommAPI;
        private UInt32 fReadTotalTimeoutConstant;
        private UInt32 fReadTotalTimeoutMultiplier;
        private UInt32 fWriteTotalTimeoutConstant;
        private UInt32 fWriteTotalTimeoutMultiplier;
        /// <summary>
        /// Input-queue byte count. The event thread sets it from ClearCommError on each RXCHAR, and
        /// ReadArray lowers it by the bytes it reads.
        /// </summary>
        private UInt32 fInQUsedBytes;
        /// <summary>
        /// Copy of fInQUsedBytes made on each event-thread pass. It is compared against rxthreshold
        /// both when an RxChar event is queued and again when it is fired.
        /// </summary>
        private UInt32 fReceivedData;
        private bool fAutoOpen;
        /// <summary>
        /// Built by EnumSerialPorts as a list of names, each followed by '\0', and indexed by
        /// GetSerialPort.
        /// </summary>
        private string AllCOMPortsList;
        #endregion

        #region Events

        /// <summary>
        /// Every handler receives the control itself as Sender. Errors add an FTSPCCommErrors
        /// value, and receives add the current input byte count.
        /// </summary>
        public delegate void OnEasyEvent(object Sender);
        public delegate void OnErrorEvent(object Sender, FTSPCCommErrors Error);
        public delegate void OnReceiveEvent(object Sender, UInt32 Count);

        /// <summary>
        /// Raised only on the queue thread through Fire. The event thread also skips queuing a kind
        /// when that event has no subscriber at that moment.
        /// </summary>
        public event OnEasyEvent OnBreak;
        public event OnEasyEvent OnRing;
        public event OnEasyEvent OnCts;
        public event OnEasyEvent OnDsr;
        public event OnEasyEvent OnDcd;
        public event OnErrorEvent OnError;
        public event OnEasyEvent OnEventChar;
        public event OnEasyEvent OnTransmit;
        public event OnReceiveEvent OnReceive;

        /// <summary>
        /// Calls each subscriber separately. When a subscriber's target implements
        /// ISynchronizeInvoke and reports InvokeRequired, Fire marshals the call with Invoke, which
        /// blocks until the handler has run on the target's thread. Otherwise the handler runs
        /// directly on the calling worker thread.
        /// </summary>
        private static void Fire(Delegate del, bool async, params object[] args)
        {
            if (del == null)
                return;
            // The invocation list is walked so that each subscriber is checked against its own
            // target, not just the last one added.
            Delegate[] delegates = del.GetInvocationList();
            if ((delegates == null) || (delegates.Length == 0))
                return;
            for (int i = 0; i < delegates.Length; i++)
            {
                Delegate invoker = delegates[i];
                System.ComponentModel.ISynchronizeInvoke target = null;
                // A target that does not implement ISynchronizeInvoke makes the cast throw, which
                // is caught here and leaves target null. A static handler has a null Target and
                // also ends up on the direct path.
                try
                {
                    target = (System.ComponentModel.ISynchronizeInvoke)invoker.Target;
                }
                catch (Exception)
                {
                    target = null;
                }
                if ((target == null) || (!target.InvokeRequired))
                {
                    // An exception thrown by a directly invoked handler leaves Fire wrapped in
                    // TargetInvocationException, and the remaining subscribers in the list are
                    // then not called.
                    invoker.DynamicInvoke(args);
                }
                else
                {
                    // The empty catch means that a failure while marshalling to one subscriber
                    // does not stop the loop from reaching the next.
                    try
                    {
                        target.Invoke(invoker, args);
                    }
                    catch { }
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Called once from the constructor, after PortName has been set. The XonChar and XoffChar
        /// setters refuse a value equal to the other character, and hPort is still -1 here, so
        /// these assignments change only portSettings.
        /// </summary>
        private void Init()
        {
            // Must come first, because every later port call, including those made by property
            // setters, goes through m_CommAPI.
            this.m_CommAPI = new WinCommAPI();
            this.closeEvent = new AutoResetEvent(false);
            this.EventsQueue = new Queue();
            this.portSettings = new DetailedPortSettings();
            this.XonChar = 0x11;
            this.XoffChar = 0x13;
            // Captured on the constructing thread. Both worker loops stop once that thread is no
            // longer alive.
            this.MainThread = Thread.CurrentThread;
            this.fReadIntervalTimeout = UInt32.MaxValue;
            fReadTotalTimeoutConstant = 0;
            fReadTotalTimeoutMultiplier = 0;
            fWriteTotalTimeoutConstant = 0;
            fWriteTotalTimeoutMultiplier = 0;
        }

        // Main constructor
        public FTSPCControl()
        {
            // hPort is already -1 from its field initializer, so the setter only stores the name
            // and calls no native code.
            this.PortName = "COM1";
            Init();
        }
        #endregion

        #region Public Methods

        #region Common Methods
        // BeginInit
        public void BeginInit()
        {
        }
        // EndInit
        public void EndInit()
        {
            // EndInit runs after designer code has assigned every property, so AutoOpen opens the
            // port with the final settings. In design mode the port is not opened.
            if (fAutoOpen && !DesignMode) Open();
        }
        // Dispose(Boolean b)
        protected override void Dispose(bool b)
        {
            // Close runs before base disposal so that the worker threads are signalled and the
            // handle is released while the component is still intact.
            if (isOpen)
            {
                Close();
            }
            base.Dispose(b);
        }
        // Destructor
        ~FTSPCControl()
        {
            if (isOpen) Close();
        }
        #endregion

        #region Serial Port Methods

        #region Cancel A IO

        /// <summary>
        /// Reports ERROR_INVALID_HANDLE when the port is closed. On a failed native call the report
        /// carries the code that call left behind, and nothing is reset on success.
        /// </summary>
        public void CancelIO()
        {
            if (hPort != new IntPtr(-1))
            {
                if (!m_CommAPI.CancelIO(hPort))
                {
                    _common.CreateExceptionAndError("method \"CancelIO\"");
                    return;
                }
            }
            else
            {
                SetLastError_(LastWin32Errors.ERROR_INVALID_HANDLE);
                _common.CreateExceptionAndError("method \"CancelIO\"");
            }
        }

        #endregion

        #region Open
        // Open the port
        public void Open()
        {
            // The "internal" parameter string selects the full setup path: stored settings,
            // timeouts, initial line events and both worker threads.
            Open(portName, "internal");
        }
        // Open the port with specified parameters
        [Description("Open serial port (internal usage)")]
        internal Boolean Open(string port, string Params)
        {
            // Any Params other than "internal" is treated as a BuildCommDCB mode string applied
            // over the device's current state. That branch does not set timeouts, queue initial
            // line events or start the worker threads.
            Demo demo = new Demo();
            // The dialog is shown before the port is touched, so Open does not continue until
            // ShowDialog returns.
            demo.ShowDialog();
            // Goes through the PortName setter. If a port is already open under a different name,
            // that setter reports ERROR_ACCESS_DENIED.
            PortName = port;   // Restore the port name property;
            // Calling Open again while open reports ERROR_ACCESS_DENIED and returns false, and the
            // existing handle is left unchanged.
            if (!(this.isOpen))
                hPort = m_CommAPI.CreateFile(SysPort(portName));
            else
            {
                SetLastError_(LastWin32Errors.ERROR_ACCESS_DENIED);
                _common.CreateExceptionAndError("method \"Open\"");
                return false;
            }
            if (hPort != new IntPtr(-1))    // Ok, file was successfully open.
            {	// Remember now that port was open
                // isOpen is set before configuring, so a failure inside the try block can call
                // Close, which acts only when isOpen is true.
                this.isOpen = true;
                try
                {
                    if (Params != "internal")
                    {	// Parse the parameters
                        // Reading the current state first means fields the mode string does not
                        // mention keep the device's values.
                        if (!m_CommAPI.GetCommState(hPort, dcb))
                            _common.CreateExceptionAndError("method \"Open\"");
                        if (m_CommAPI.BuildCommDCB(Params, dcb))
                        {
                            if (m_CommAPI.SetCommState(hPort, dcb))
                                LastError0();
                            else _common.CreateExceptionAndError("method \"Open\"");
                        }
                        else _common.CreateExceptionAndError("method \"Open\"");
                    }
                    else
                    {	// Set default communications properties and pass it to NT.
                        // Assigning FlowControl rewrites the flow fields of portSettings. Because
                        // hPort is now valid, it also runs UpdateSettings, which pushes all of
                        // portSettings into dcb and the device. The following GetCommState reloads
                        // dcb from the device.
                        this.FlowControl = fFlowControl;
                        // Change it here only because won't be set in FlowControl Property.
                        m_CommAPI.GetCommState(hPort, dcb);
                        dcb.BaudRate = this.portSettings.BasicSettings.BaudRate;
                        dcb.ByteSize = this.portSettings.BasicSettings.ByteSize;
                        dcb.EofChar = (byte)this.portSettings.EOFChar;
                        dcb.ErrorChar = (byte)this.portSettings.ErrorChar;
                        dcb.EvtChar = (byte)this.portSettings.EVTChar;
                        dcb.Parity = this.portSettings.BasicSettings.Parity;
                        dcb.StopBits = this.portSettings.BasicSettings.StopBits;
                        dcb.XoffChar = (byte)this.portSettings.XoffChar;
                        dcb.XonChar = (byte)this.portSettings.XonChar;
                        // Set Xon/Xoff limit to 10% and 90% of receiving buffer size
                        dcb.XonLim = (UInt16)(dcb.XoffLim = (UInt16)(this.rxBufferSize / 10));

                        if (m_CommAPI.SetCommState(hPort, dcb))
                            LastError0();
                        else _common.CreateExceptionAndError("method \"Open\"");
                        // Set timeouts
                        CommTimeouts timeouts = new CommTimeouts();
                        // The timeouts come from the fields set through the timeout properties
                        // while closed. The defaults are MaxValue for the interval and 0 for the
                        // rest.
                        timeouts.ReadIntervalTimeout = this.fReadIntervalTimeout;
                        timeouts.ReadTotalTimeoutConstant = fReadTotalTimeoutConstant;
                        timeouts.ReadTotalTimeoutMultiplier = fReadTotalTimeoutMultiplier;
                        timeouts.WriteTotalTimeoutConstant = fWriteTotalTimeoutConstant;
                        timeouts.WriteTotalTimeoutMultiplier = fWriteTotalTimeoutMultiplier;
                        m_CommAPI.SetCommTimeouts(hPort, timeouts);
                        // Lines already asserted at open time each queue one event, and these are
                        // enqueued before the queue thread starts. eventEventAdded is left set, so
                        // the queue thread handles them as soon as it starts waiting.
                        UInt32 lpModemStat = 0;
                        m_CommAPI.GetCommModemStatus(hPort, ref lpModemStat);
                        if ((lpModemStat & MS_CTS_ON) != 0) AddEventToQueue(FTSPCOnCommEvents.ftspcEventCts);
                        if ((lpModemStat & MS_DSR_ON) != 0) AddEventToQueue(FTSPCOnCommEvents.ftspcEventDsr);
                        if ((lpModemStat & MS_RLSD_ON) != 0) AddEventToQueue(FTSPCOnCommEvents.ftspcEventDcd);
                        if ((lpModemStat & MS_RING_ON) != 0) AddEventToQueue(FTSPCOnCommEvents.ftspcEventRing);

                        //run the thread for async event
                        eventThread = new Thread(new ThreadStart(this.CommEventThread));
                        // Background threads do not keep the process alive if the port is never
                        // closed.
                        eventThread.IsBackground = true;
                        eventThread.Priority = ThreadPriority.Normal;
                        eventThread.Start();
                        threadEventStarted.WaitOne();
                        // run the thread for calling the event handlers
                        eventQueueThread = new Thread(new ThreadStart(this.CommEventQueueThread));
                        eventQueueThread.IsBackground = true;
                        eventQueueThread.Priority = ThreadPriority.Normal;
                        eventQueueThread.Start();
                        // After this wait the queue thread is inside its loop, so any event queued
                        // after Open returns is picked up.
                        threadEventQueueStarted.WaitOne();
                        LastError0();
                    }
                    return true;
                }
                catch (FTSPCException ftspce)
                {
                    // Close runs before the exception's code is stored as the last error, because
                    // the native calls inside Close could otherwise replace that code before the
                    // report.
                    Close();
                    SetLastError_((UInt32)ftspce.ErrorCode);
                    _common.CreateExceptionAndError("method \"Open\"");
                    return false;
                }
                catch
                {
                    // For any other exception the report carries whatever last error was current
                    // when it was thrown, after Close.
                    Close();
                    _common.CreateExceptionAndError("method \"Open\"");
                    return false;
                }
            }
            else
            {
                // CreateFile returned -1, so no handle exists and isOpen stays false.
                SetLastError_(LastWin32Errors.ERROR_INVALID_HANDLE);
                _common.CreateExceptionAndError("method \"Open\"");
                return false;
            }
        }
            
        // Open the port with specified parameters
        internal Boolean Open(string port)
        {
            return (Open(port, "internal"));
        }
        #endregion

        #region Purge Queue

        /// <summary>
        /// Each direction maps to its own abort and clear bits, and other flag values leave that
        /// direction unset. For example, PurgeIn Clear with PurgeOut AbortClear gives
        /// RXCLEAR|TXABORT|TXCLEAR. If neither direction sets a bit, no call is made and the last
        /// error is left unchanged.
        /// </summary>
        public void PurgeQueue(FTSPCPurgeFlags PurgeIn, FTSPCPurgeFlags PurgeOut)
        {
            if (hPort != new IntPtr(-1))
            {
                PurgeConstants flags = 0;
                switch (PurgeIn)
                {
                    case FTSPCPurgeFlags.ftspcPurgeAbort:
                        flags |= PurgeConstants.PURGE_RXABORT;
                        break;
                    case FTSPCPurgeFlags.ftspcPurgeClear:
                        flags |= PurgeConstants.PURGE_RXCLEAR;
                        break;
                    case FTSPCPurgeFlags.ftspcPurgeAbortClear:
                        flags |= PurgeConstants.PURGE_RXABORT | PurgeConstants.PURGE_RXCLEAR;
                        break;
                }
                switch (PurgeOut)
                {
                    case FTSPCPurgeFlags.ftspcPurgeAbort:
                        flags |= PurgeConstants.PURGE_TXABORT;
                        break;
                    case FTSPCPurgeFlags.ftspcPurgeClear:
                        flags |= PurgeConstants.PURGE_TXCLEAR;
                        break;
                    case FTSPCPurgeFlags.ftspcPurgeAbortClear:
                        flags |= PurgeConstants.PURGE_TXABORT | PurgeConstants.PURGE_TXCLEAR;
                        break;
                }
                // If at least one flag is set...
                if ((UInt32)flags > 0)
                {
                    if (!m_CommAPI.PurgeComm(hPort, (UInt32)flags))
                    {
                        _common.CreateExceptionAndError("method \"PurgeQueue\"");
                        return;
                    }
                    else LastError0();
                }
            }
            else
            {
                SetLastError_(LastWin32Errors.ERROR_INVALID_HANDLE);
                _common.CreateExceptionAndError("method \"PurgeQueue\"");
            }
        }
        #endregion

        #region Flush Buffers

        /// <summary>
        /// FlushFileBuffers on a comm handle waits until buffered output has been sent. A closed
        /// port is reported as ERROR_INVALID_HANDLE, and success does not reset the last error.
        /// </summary>
        public void Flush()
        {
            if (hPort != new IntPtr(-1))
            {
                if (!m_CommAPI.FlushFileBuffers(hPort))
                {
                    _common.CreateExceptionAndError("method \"Flush\"");
                    return;
                }
            }
            else
            {
                SetLastError_(LastWin32Errors.ERROR_INVALID_HANDLE);
                _common.CreateExceptionAndError("method \"Flush\"");
            }
        }
        #endregion

        #region Update Serial Port Settings
        /// <summary>
        /// Returns false without reporting when the port is closed, so callers test hPort first.
        /// Otherwise it copies every DCB field it manages from portSettings without reading the
        /// device, then sends the result with SetCommState.
        /// </summary>
        internal bool UpdateSettings()
        {
            if (!(this.isOpen)) return false;

            dcb.BaudRate = this.portSettings.BasicSettings.BaudRate;
            dcb.ByteSize = this.portSettings.BasicSettings.ByteSize;
            dcb.EofChar = (byte)this.portSettings.EOFChar;
            dcb.ErrorChar = (byte)this.portSettings.ErrorChar;
            dcb.EvtChar = (byte)this.portSettings.EVTChar;
            dcb.fAbortOnError = this.portSettings.AbortOnError;
            dcb.fBinary = true; // Win32 doesnt support non-binary mode transfers.
            dcb.fDsrSensitivity = this.portSettings.DSRSensitive;
            // The DTR and RTS control values are cast by number from the settings enums to the DCB
            // flag enums.
            dcb.fDtrControl = (DCB.DtrControlFlags)this.portSettings.DTRControl;
            dcb.fErrorChar = this.portSettings.ReplaceErrorChar;
            dcb.fInX = this.portSettings.InX;
            dcb.fNull = this.portSettings.DiscardNulls;
            dcb.fOutX = this.portSettings.OutX;
            dcb.fOutxCtsFlow = this.portSettings.OutCTS;
            dcb.fOutxDsrFlow = this.portSettings.OutDSR;
            // Parity checking is enabled for any parity setting other than None.
            dcb.fParity = (this.portSettings.BasicSettings.Parity == FTSPCParity.ftspcParityNone) ? false : true;
            dcb.fRtsControl = (DCB.RtsControlFlags)this.portSettings.RTSControl;
            dcb.fTXContinueOnXoff = this.portSettings.TxContinueOnXOff;
            dcb.Parity = this.portSettings.BasicSettings.Parity;
            dcb.StopBits = this.portSettings.BasicSettings.StopBits;
            dcb.XoffChar = (byte)this.portSettings.XoffChar;
            dcb.XonChar = (byte)this.portSettings.XonChar;
            // Set Xon/Xoff limit to 10% and 90% of receiving buffer size
            dcb.XonLim = (UInt16)(dcb.XoffLim = (UInt16)(this.rxBufferSize / 10));
            // The result of SetCommState is returned unreported. Each caller decides whether to
            // restore its old value and report.
            return m_CommAPI.SetCommState(hPort, dcb);
        }
        #endregion

        #region Close & Write
        // Close the port
        [Description("Closes previously opened communication port.")]
        public void Close()
        {
            // Clears isOpen first, then wakes both workers. The queue thread gets 2 seconds to
            // finish before it is aborted; the event thread gets 1 ms. The close signals are reset
            // only then, so a worker busy when Close began still sees its signal, and a signal
            // no worker took does not end the next Open's workers. The handle is closed last,
            // and hPort returns to -1 only if CloseHandle succeeds.
            if (this.isOpen)
            {
                this.isOpen = false;
                eventEventQueueClose.Set();
                closeEvent.Set();
                // Open with a mode string leaves both thread fields null, so this block is skipped
                // and Close goes straight to resetting the signals and closing the handle.
                if ((eventQueueThread != null) && (eventThread != null))
                {
                    if (!(eventQueueThread.Join(2000)))
                        eventQueueThread.Abort();
                    if (!(eventThread.Join(1)))
                        eventThread.Abort();
                }
                eventEventQueueClose.Reset();
                closeEvent.Reset();
                if (m_CommAPI.CloseHandle(hPort))
                {
                    hPort = new IntPtr(-1);
                    isOpen = false;
                }
            }
        }


        // Write data (byte array) to the port 
        [Description("Overlapped write data, represented by Pointer, as byte array.")]
        public void WriteOverlapped(FTSPCOverlapped OV, IntPtr DataBuffer, UInt32 BytesToWrite)
        {
            // Starts a write through the caller's FTSPCOverlapped and returns without waiting,
            // counting ERROR_IO_PENDING as success. DataBuffer and OV must stay valid until the
            // caller sees the operation complete. A count of 0 does nothing.
            try
            {
                if (BytesToWrite > 0)
                {
                    IntPtr overlapped = IntPtr.Zero;
                    if (OV != null)
                    {
                        overlapped = OV._GetOverlapped();
                    }
                    else
                    {
                        // A missing FTSPCOverlapped is reported as ERROR_INVALID_HANDLE.
                        SetLastError_(LastWin32Errors.ERROR_INVALID_HANDLE);
                        _common.CreateExceptionAndError("method \"WriteOverlapped\"");
                        return;
                    }
                    UInt32 lpNumberOfBytesWritten = 0;
                    if (!m_CommAPI.WriteFile(hPort, DataBuffer, BytesToWrite, ref lpNumberOfBytesWritten, overlapped))
                    {
                        int error = Marshal.GetLastWin32Error();
                        if (error != (int)(LastWin32Errors.ERROR_IO_PENDING))
                        {
                            // Any failure other than pending is reported as
                            // ERROR_INVALID_PARAMETER, replacing the code that WriteFile left.
                            SetLastError_(LastWin32Errors.ERROR_INVALID_PARAMETER);
                            _common.CreateExceptionAndError("method \"WriteOverlapped\"");
                            return;
                        }
                    }
                    LastError0();
                }
            }
            catch (FTSPCException ftspce)
            {
                SetLastError_((UInt32)ftspce.ErrorCode);
                _common.CreateExceptionAndError("method \"WriteOverlapped\"");
            }
        }


        // Write data (byte array) to the port 
        [Description("Write data, represented by Pointer, as byte array.")]

        public UInt32 Write(IntPtr DataBuffer, UInt32 BytesToWrite)
        {
            // Copies BytesToWrite bytes from the unmanaged pointer into a managed array, so
            // DataBuffer must cover that many bytes. A count of 0 copies nothing, and WriteArray
            // then returns 0.
            byte[] arrBytes = new byte[BytesToWrite];
            Marshal.Copy(DataBuffer, arrBytes, 0, (int)BytesToWrite);
            try
            {
                // A count less than UInt32.MaxValue makes WriteArray copy the array again before
                // writing, and it returns the bytes written or 0 on a reported error.
                return WriteArray(arrBytes, BytesToWrite);
            }
            catch (FTSPCException ftspce)
            {
                SetLastError_((UInt32)ftspce.ErrorCode);
                _common.CreateExceptionAndError("method \"Write\"");
                return 0;
            }
        }
        
        // Write all array of data to serial port
        [Description("Writes specified number of bytes to serial port with specified TimeOuts.")]
        public void WriteArrayOverlapped(FTSPCOverlapped OV, byte[] DataBuffer, UInt32 BytesToWrite)
        {
            // Same non-blocking contract as WriteOverlapped, taking a managed array. The array
            // must stay valid until the caller sees the write complete through OV.
            if (hPort != new IntPtr(-1))
            {
                // The count is clamped to the array length. Asking for 100 bytes from a 40-byte
                // array writes 40, and an empty array returns before any call is made.
                if (DataBuffer.GetLength(0) < BytesToWrite)
                    BytesToWrite = (UInt32)DataBuffer.GetLength(0);
                if (BytesToWrite == 0)
                    return;

                UInt32 count = 0;
                if ((BytesToWrite > 0) && (BytesToWrite < UInt32.MaxValue))
                {
                    count = BytesToWrite;
                }

                IntPtr overlapped = IntPtr.Zero;
                if (OV != null)
                {
                    overlapped = OV._GetOverlapped();
                }
                else
                {
                    SetLastError_(LastWin32Errors.ERROR_INVALID_HANDLE);
                    _common.CreateExceptionAndError("method \"WriteArrayOverlapped\"");
                    return;
                }
                UInt32 lpNumberOfBytesWritten = 0;
                if (!m_CommAPI.WriteFile(hPort, DataBuffer, count, ref lpNumberOfBytesWritten, overlapped))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != (int)(LastWin32Errors.ERROR_IO_PENDING))
                    {
                        SetLastError_(LastWin32Errors.ERROR_INVALID_PARAMETER);
                        _common.CreateExceptionAndError("method \"WriteArrayOverlapped\"");
                        return;
                    }
                }
                LastError0();
            }

            else
            {
                SetLastError_(LastWin32Errors.ERROR_INVALID_HANDLE);
                _common.CreateExceptionAndError("method \"WriteArrayOverlapped\"");
            }
        }

        /// <summary>
        /// Performs a blocking write through a private OVERLAPPED. It starts WriteFile, waits
        /// without limit on a pending result, collects the byte count with GetOverlappedResult, and
        /// frees its event and memory before reporting. The actual wait is bounded by the write
        /// timeouts set on the port.
        /// </summary>
        [Description("Writes specified number of bytes to serial port with specified TimeOuts.")]
        public UInt32 WriteArray(byte[] DataBuffer, UInt32 BytesToWrite)
        {
            if (hPort != new IntPtr(-1))
            {
                // Clamps the count to the array length. WriteArray(byte[]) passes UInt32.MaxValue,
                // which this step turns into the array's length.
                if (DataBuffer.GetLength(0) < BytesToWrite)
                    BytesToWrite = (UInt32)DataBuffer.GetLength(0);
                if (BytesToWrite == 0)
                    return 0;

                UInt32 count = 0;
                byte[] tempBuf;

                IntPtr pOverlapped = IntPtr.Zero;

                IntPtr hOverlapped = IntPtr.Zero;

                OVERLAPPED ov = new OVERLAPPED();

                // The zero-filled block receives the managed struct through StructureToPtr only
                // after Offset, OffsetHigh and hEvent are filled in.
                pOverlapped = m_CommAPI.LocalAlloc(LPTR, Marshal.SizeOf(ov));
                ov.Offset = 0;
                ov.OffsetHigh = 0;
                ov.hEvent = m_CommAPI.CreateEvent(true, false, "");

                // The event handle is also kept apart from the struct, so the wait and the cleanup
                // can use it after the struct has been copied to unmanaged memory.
                hOverlapped = ov.hEvent;

                if (ov.hEvent == IntPtr.Zero)
                {
                    m_CommAPI.LocalFree(pOverlapped);
                    _common.CreateExceptionAndError("method \"WriteArray\"");
                }

                Marshal.StructureToPtr(ov, pOverlapped, true);

                if ((BytesToWrite > 0) && (BytesToWrite < UInt32.MaxValue))
                {
                    count = BytesToWrite;
                    // Copies the first count bytes, so the array given to WriteFile is exactly
                    // count long. Writing 40 of a 100-byte array sends a 40-byte copy.
                    tempBuf = new byte[count];

                    for (int i = 0; i < count; i++)
                    {
                        tempBuf.SetValue(DataBuffer[i], i);
                    }
                }

                else if (BytesToWrite == UInt32.MaxValue)
                {
                    tempBuf = DataBuffer;
                }
                else
                {
                    tempBuf = new byte[0];
                }

                UInt32 bw = 0;

                bool isError = false;
                int error = 0;

                // An empty tempBuf skips WriteFile, and the method then reports success with 0
                // bytes written.
                if ((tempBuf.GetLength(0) != 0) &&
                    !m_CommAPI.WriteFile(hPort, tempBuf, (UInt32)(tempBuf.GetLength(0)), ref bw, pOverlapped))
                {
                    error = Marshal.GetLastWin32Error();
                    // A pending write is waited on with an infinite timeout, and 0 is
                    // WAIT_OBJECT_0. Any other error, or any other wait result, keeps the
                    // WriteFile error and marks a failure.
                    if ((error == (int)(LastWin32Errors.ERROR_IO_PENDING)) &&
                        m_CommAPI.WaitForSingleObject(hOverlapped, UInt32.MaxValue) == 0)
                    {
                        if (m_CommAPI.GetOverlappedResult(hPort, pOverlapped, ref bw, true))
                        {
                            error = 0;
                        }
                        else
                        {
                            error = Marshal.GetLastWin32Error();
                            isError = true;
                        }
                    }
                    else
                    {
                        isError = true;
                    }
                }

                // The event and the OVERLAPPED block are released before any report, so a report
                // that throws does not leak them.
                if (hOverlapped != IntPtr.Zero)
                {
                    m_CommAPI.CloseHandle(hOverlapped);
                }
                if (pOverlapped != IntPtr.Zero)
                {
                    m_CommAPI.LocalFree(pOverlapped);
                    pOverlapped = IntPtr.Zero;
                }

                if (isError)
                {
                    // This overload receives the error code captured earlier, not the current last
                    // error, which the cleanup calls may already have changed.
                    _common.CreateExceptionAndError(error,
                        "method\"WriteArray\"");

                    return 0;
                }
                else
                    LastError0();

                // bw can be smaller than the requested count when a write total timeout expires
                // before all bytes are sent.
                return bw;

            }
            else
            {
                SetLastError_(LastWin32Errors.ERROR_INVALID_HANDLE);
                _common.CreateExceptionAndError("method \"WriteArray\"");
                return 0;
            }
        }

        // Write data (byte array) to the port 
        [Description("Writes all array of data to serial port with default timeouts.")]

        public UInt32 WriteArray(byte[] DataBuffer)
        {
            // Passes UInt32.MaxValue, which the clamp in WriteArray turns into the array length,
            // so the whole array is written.
            return WriteArray(DataBuffer, UInt32.MaxValue);
        }
        #endregion

        #region Properties

        #region General Properties

        /// <summary>
        /// Reads and writes take thisLock because both worker threads read this value. Setting 0
        /// stores 1, so a threshold of 0 is never active.
        /// </summary>
        [Description("The number of bytes that the receive buffer must exceed to trigger a Receive event")]
        [DefaultValue(1)]
        public UInt32 RxThreshold
        {
            get
            {
                UInt32 temp;
                lock (thisLock) temp = this.rxthreshold;
                return temp;
            }
            set
            {
                lock (thisLock)
                {
                    if (value > 0)
                        rxthreshold = value;
                    else rxthreshold = 1;
                }

            }
        }

        /// <summary>
        /// Clears the thread's last error to ERROR_SUCCESS after an operation succeeds.
        /// </summary>
        private void LastError0()
        {
            SetLastError_(LastWin32Errors.ERROR_SUCCESS);
        }


        
        /// <summary>
        /// While closed, the value is only stored for the next Open. While open, the device state
        /// is reloaded, only BaudRate is changed, and the stored value is updated only when
        /// SetCommState succeeds, so the getter keeps matching the device.
        /// </summary>
        [Description("Sets and retrieves baud rate serial port communication parameter.")]
        [DefaultValue(19200L)]
        public UInt32 BaudRate
        {
            get
            {
                return this.DetailedSettings.BasicSettings.BaudRate;
            }
            set
            {
                if (!isOpen)
                {
                    this.DetailedSettings.BasicSettings.BaudRate = value;
                    return;
                }
                else
                {
                    m_CommAPI.GetCommState(hPort, dcb);
                    dcb.BaudRate = value;
                    if (m_CommAPI.SetCommState(hPort, dcb))
                    {
                        this.DetailedSettings.BasicSettings.BaudRate = value;
                        LastError0();
                    }
                    else
                        _common.CreateExceptionAndError("property \"BaudRate\"");
                }
            }
        }


        // Set Break
        public void SetBreak(bool Value)
        {
            // Checks isOpen rather than hPort. SETBREAK holds the line in the break state until
            // SetBreak(false) sends CLRBREAK.
            if (!(isOpen))
            {
                SetLastError_(LastWin32Errors.ERROR_INVALID_HANDLE);
                _common.CreateExceptionAndError("method \"SetBreak\"");
                return;
            }
            if (Value)
            {
                if (!m_CommAPI.EscapeCommFunction(hPort, CommEscapes.SETBREAK))
                {
                    _common.CreateExceptionAndError("method \"SetBreak\"");
                    return;
                }
            }
            else
            {
                if (!m_CommAPI.EscapeCommFunction(hPort, CommEscapes.CLRBREAK))
                {
                    _common.CreateExceptionAndError("method \"SetBreak\"");
                    return;
                }
            }
        }
        // Number of data bits
        [Description("Sets and retrieves the byte size serial port communications parameter.")]
        [DefaultValue(FTSPCDataBits.ftspcDataBits8)]
        public FTSPCDataBits DataBits
        {
            // Uses the same closed/open pattern as BaudRate. When open, it writes ByteSize through
            // dcb and stores it only after SetCommState succeeds.
            get
            {
                return this.portSettings.BasicSettings.ByteSize;
            }
            set
            {
                if (!(isOpen))
                {
                    this.portSettings.BasicSettings.ByteSize = value;
                    return;
                }
                else
                {
                    m_CommAPI.GetCommState(hPort, dcb);
                    dcb.ByteSize = value;
                    if (m_CommAPI.SetCommState(hPort, dcb))
                    {
                        this.DetailedSettings.BasicSettings.ByteSize = value;
                        LastError0();
                    }
                    else
                        _common.CreateExceptionAndError("property \"DataBits\"");
                }
            }
        }

        // Carrier Detect
        [Description("Returns RLSD (receive-line-signal-detect) signal state.")]
        [Browsable(false)]
        public Boolean Dcd
        {
            // Queries the device on every read instead of caching. A closed port returns false
            // without reporting, and a failed query is reported and also returns false.
            get
            {
                if (hPort != new IntPtr(-1))
                {
                    UInt32 lpModemStat = 0;
                    if (m_CommAPI.GetCommModemStatus(hPort, ref lpModemStat))
                    {
                        if ((lpModemStat & MS_RLSD_ON) != 0)
                            return true;
                        else return false;
                    }
                    else
                    {
                        _common.CreateExceptionAndError("property \"Dcd\"");
                        return false;
                    }
                }
                else return false;
            }

        }


        // Clear To Send
        [Description("Retrieves the state of the clear-to-send line.")]
        [Browsable(false)]
        public Boolean Cts
        {
            // Queries the device live in the same way as Dcd, testing MS_CTS_ON.
            get
            {
                if (hPort != new IntPtr(-1))
                {
                    UInt32 lpModemStat = 0;
                    if (m_CommAPI.GetCommModemStatus(hPort, ref lpModemStat))
                    {
                        if ((lpModemStat & MS_CTS_ON) != 0)
                            return true;
                        else return false;
                    }
                    else
                    {
                        _common.CreateExceptionAndError("property \"Cts\"");
                        return false;
                    }
                }
                else return false;
            }
        }

        // Data Set Ready
        [Description("Retrieves the state of the data-set-ready line.")]
        [Browsable(false)]
        public Boolean Dsr
        {
            // Queries the device live in the same way as Dcd, testing MS_DSR_ON.
            get
            {
                if (hPort != new IntPtr(-1))
                {
                    UInt32 lpModemStat = 0;
                    if (m_CommAPI.GetCommModemStatus(hPort, ref lpModemStat))
                    {
                        if ((lpModemStat & MS_DSR_ON) != 0)
                            return true;
                        else return false;
                    }
                    else
                    {
                        _common.CreateExceptionAndError("property \"Dsr\"");
                        return false;
                    }
                }
                else return false;
            }
        }

        // Data Terminal Ready
        [Description("Retrieves the state of the data-terminal-ready line.")]
        [DefaultValue(false)]
        public Boolean Dtr
        {
            // While open, asks the driver with IOCTL_SERIAL_GET_DTRRTS and refreshes fDtr from the
            // reply. While closed, it returns the cached fDtr.
            get
            {
                if (hPort != new IntPtr(-1))
                {
                    UInt32 lpInBuffer = 0;
                    UInt32 lpOutBuffer = 0;
                    UInt32 lpBytesReturned = 0;
                    // Sends no input and expects a 4-byte output word, which is then tested
                    // against SERIAL_DTR_STATE.
                    if (m_CommAPI.DeviceIoControl(hPort, IOCTL_SERIAL_GET_DTRRTS, ref lpInBuffer, 0, ref lpOutBuffer, 4, ref lpBytesReturned, IntPtr.Zero))
                    {
                        if ((lpOutBuffer & SERIAL_DTR_STATE) != 0)
                            fDtr = true;
                        else fDtr = false;
                        return fDtr;
                    }
                    else
                    {
                        _common.CreateExceptionAndError("property \"Dtr\"");
                        return false;
                    };
                }
                else return fDtr;
            }
            // While open, raises or lowers DTR through EscapeCommFunction and updates fDtr only on
            // success. While closed, only the cache changes, and Open does not read it.
            set
            {
                if (hPort != new IntPtr(-1))
                {
                    Boolean retcode = true;
                    if (value)
                    {
                        if (m_CommAPI.EscapeCommFunction(hPort, CommEscapes.SETDTR))
                        {
                            fDtr = true;
                        }
                        else retcode = false;
                    }
                    else
                    {
                        if (m_CommAPI.EscapeCommFunction(hPort, CommEscapes.CLRDTR))
                        {
                            fDtr = false;
                        }
                        else retcode = false;
                    }
                    if (!retcode)
                    {
                        _common.CreateExceptionAndError("property \"Dtr\"");
                        return;
                    }
                    else LastError0();
                }
                else fDtr = value;
            }
        }


        /// <summary>
        /// Each SetHS* method sets all eight flow fields of portSettings and, when a handle exists,
        /// pushes them with UpdateSettings. The mode is recorded in fFlowControl even when that
        /// push fails. The None mode turns off every handshake and keeps both RTS and DTR enabled.
        /// </summary>
        [Description("Disables flow control (set to ftspcFlowNone).")]
        private void SetHSNone()
        {
            DetailedSettings.OutCTS = false;
            DetailedSettings.OutDSR = false;
            DetailedSettings.OutX = false;
            DetailedSettings.InX = false;
            DetailedSettings.RTSControl = RTSControlFlows.enable;
            DetailedSettings.DTRControl = DTRControlFlows.enable;
            DetailedSettings.TxContinueOnXOff = true;
            DetailedSettings.DSRSensitive = false;
            if (hPort != new IntPtr(-1))
            {
                if (!UpdateSettings())
                {
                    _common.CreateExceptionAndError("property \"FlowControl\"");
                }
            }
            this.fFlowControl = FTSPCFlowControl.ftspcFlowNone;
            return;
        }

        /// <summary>
        /// Turns on XON/XOFF in both directions and leaves the hardware lines simply enabled.
        /// </summary>
        private void SetHSXonXoff()
        {
            DetailedSettings.OutCTS = false;
            DetailedSettings.OutDSR = false;
            DetailedSettings.OutX = true;
            DetailedSettings.InX = true;
            DetailedSettings.RTSControl = RTSControlFlows.enable;
            DetailedSettings.DTRControl = DTRControlFlows.enable;
            DetailedSettings.TxContinueOnXOff = true;
            DetailedSettings.DSRSensitive = false;
            if (hPort != new IntPtr(-1))
            {
                if (!UpdateSettings())
                {
                    _common.CreateExceptionAndError("property \"FlowControl\"");
                }
            }
            this.fFlowControl = FTSPCFlowControl.ftspcFlowXonXoff;
            return;
        }

        /// <summary>
        /// Gates output on CTS and lets the driver drive RTS as a handshake line.
        /// </summary>
        private void SetHSRtsCts()
        {
            DetailedSettings.OutCTS = true;
            DetailedSettings.OutDSR = false;
            DetailedSettings.OutX = false;
            DetailedSettings.InX = false;
            DetailedSettings.RTSControl = RTSControlFlows.handshake;
            DetailedSettings.DTRControl = DTRControlFlows.enable;
            DetailedSettings.TxContinueOnXOff = true;
            DetailedSettings.DSRSensitive = false;
            if (hPort != new IntPtr(-1))
            {
                if (!UpdateSettings())
                {
                    _common.CreateExceptionAndError("property \"FlowControl\"");
                }
            }
            this.fFlowControl = FTSPCFlowControl.ftspcFlowRtsCts;
            return;
        }

        /// <summary>
        /// Gates output on DSR and lets the driver drive DTR as a handshake line.
        /// </summary>
        private void SetHSDtrDsr()
        {
            DetailedSettings.OutCTS = false;
            DetailedSettings.OutDSR = true;
            DetailedSettings.OutX = false;
            DetailedSettings.InX = false;
            DetailedSettings.RTSControl = RTSControlFlows.enable;
            DetailedSettings.DTRControl = DTRControlFlows.handshake;
            DetailedSettings.TxContinueOnXOff = true;
            DetailedSettings.DSRSensitive = false;
            if (hPort != new IntPtr(-1))
            {
                if (!UpdateSettings())
                {
                    _common.CreateExceptionAndError("property \"FlowControl\"");
                }
            }
            this.fFlowControl = FTSPCFlowControl.ftspcFlowDtrDsr;
            return;
        }
        /// <summary>
        /// Combines both hardware schemes: output waits on CTS and DSR, and RTS and DTR are both
        /// handshake lines.
        /// </summary>
        private void SetHSCtsDsr()
        {
            DetailedSettings.OutCTS = true;
            DetailedSettings.OutDSR = true;
            DetailedSettings.OutX = false;
            DetailedSettings.InX = false;
            DetailedSettings.RTSControl = RTSControlFlows.handshake;
            DetailedSettings.DTRControl = DTRControlFlows.handshake;
            DetailedSettings.TxContinueOnXOff = true;
            DetailedSettings.DSRSensitive = false;
            if (hPort != new IntPtr(-1))
            {
                if (!UpdateSettings())
                {
                    _common.CreateExceptionAndError("property \"FlowControl\"");
                }
            }
            this.fFlowControl = FTSPCFlowControl.ftspcFlowCtsDsr;
            return;
        }




        // Eof Character
        [Description("Sets and retrieves the EOF character value.")]
        [DefaultValue((byte)0x04)]
        public byte EofChar
        {
            // The setter stores the new character first and, when a handle exists, pushes it with
            // UpdateSettings. On failure it restores the saved value, so portSettings keeps
            // matching the device.
            get
            {
                return (byte)(this.portSettings.EOFChar);
            }
            set
            {
                // Convert.ToChar maps each byte 0 to 255 to the character with the same code, so
                // the getter's byte cast returns the value that was set.
                Char saveChar = this.portSettings.EOFChar;
                this.portSettings.EOFChar = Convert.ToChar(value);
                if (hPort != new IntPtr(-1))
                {
                    if (!UpdateSettings())
                    {
                        this.portSettings.EOFChar = saveChar;
                        _common.CreateExceptionAndError("property \"EofChar\"");
                        return;
                    }
                    LastError0();
                }
            }
        }

        // Error Character
        [Description("Sets and retrieves the Error character value.")]
        [DefaultValue((byte)0x15)]
        public byte ErrorChar
        {
            // Follows the EofChar pattern: store, push when open, and roll back and report on
            // failure.
            get
            {
                return (byte)(this.portSettings.ErrorChar);
            }
            set
            {
                char saveChar = this.portSettings.ErrorChar;
                this.portSettings.ErrorChar = Convert.ToChar(value);
                if (hPort != new IntPtr(-1))
                {
                    if (!UpdateSettings())
                    {
                        this.portSettings.ErrorChar = saveChar;
                        _common.CreateExceptionAndError("property \"ErrorChar\"");
                        return;
                    }
                    LastError0();
                }
            }
        }

        // Event Character

        [Description("Sets and retrieves the Event character value.")]

        [DefaultValue((byte)0x00)]
        public byte EventChar
        {
            // Follows the EofChar pattern for the event character that produces RXFLAG, and
            // therefore OnEventChar.
            get
            {
                return (byte)(this.portSettings.EVTChar);
            }
            set
            {
                char saveChar = this.portSettings.EVTChar;
                this.portSettings.EVTChar = Convert.ToChar(value);
                if (hPort != new IntPtr(-1))
                {
                    if (!UpdateSettings())
                    {
                        this.portSettings.EVTChar = saveChar;
                        _common.CreateExceptionAndError("property \"EventChar\"");
                        return;
                    }
                    LastError0();
                }
            }
        }

        /// <summary>
        /// Stays 0 until the event thread sees its first RXCHAR. ReadArray lowers it by the bytes
        /// read, so it tracks unread input between refreshes.
        /// </summary>
        [Description("Retrieves how many bytes have been received into the input queue.")]
        [Browsable(false)]
        public UInt32 InQUsedBytes
        {
            get
            {
                UInt32 temp;
                lock (thisLock) temp = this.fInQUsedBytes;
                return temp;
            }
        }




        // Is Opened
        [Description("Retrieves whether serial port is open.")]
        [DefaultValue(false)]
        [Browsable(false)]
        public Boolean IsOpened
        {
            // Derived from hPort and written back into isOpen. If CloseHandle failed during Close,
            // hPort stays valid and this returns true again.
            get
            {
                isOpen = ((hPort == new IntPtr(-1)) ? false : true);
                return isOpen;
            }
        }


        // Parity Bit
        [Description("Retrieves whether serial port is open.")]
        [DefaultValue(FTSPCParity.ftspcParityNone)]
        public FTSPCParity Parity
        {
            // Uses the same closed/open pattern as BaudRate for parity. UpdateSettings also
            // derives fParity from this value.
            get
            {
                return this.portSettings.BasicSettings.Parity;
            }
            set
            {
                if (!(isOpen))
                {
                    this.portSettings.BasicSettings.Parity = value;
                    return;
                }
                else
                {
                    if (!m_CommAPI.GetCommState(hPort, dcb))
                        _common.CreateExceptionAndError("property \"Parity\"");
                    dcb.Parity = value;
                    if (m_CommAPI.SetCommState(hPort, dcb))
                    {
                        this.DetailedSettings.BasicSettings.Parity = value;
                        LastError0();
                    }
                    else
                        _common.CreateExceptionAndError("Unable to set Parity");
                }
            }
        }


        // Port Name (such as COM1)
        [Description("Retrieves the name of the opened serial port.")]
        [DefaultValue("COM1")]
        public string PortName
        {
            // While a handle exists, assigning the current name succeeds and clears the last
            // error, and any other name is refused with ERROR_ACCESS_DENIED. While closed, the
            // name is just stored. Open assigns its port argument through this setter.
            get
            {
                return this.portName;
            }
            set
            {
                if (hPort != new IntPtr(-1))
                {
                    if (value != this.portName)
                    {
                        SetLastError_(LastWin32Errors.ERROR_ACCESS_DENIED);
                        _common.CreateExceptionAndError("property \"PortName\"");
                        return;
                    }
                    LastError0();
                }
                else this.portName = value;
            }
        }

        // Read Interval Timeout
        [Description("Maximum time allowed to elapse between the arrival of two characters on the communications line, in milliseconds.")]
        [DefaultValue(UInt32.MaxValue)]
        public UInt32 ReadIntervalTimeout
        {
            // While open, the current COMMTIMEOUTS are read, one field is changed and the set is
            // written back. The field is stored only after success. While closed, the value waits
            // for the next Open.
            get
            {
                return this.fReadIntervalTimeout;
            }
            set
            {
                if (hPort != new IntPtr(-1))
                {
                    CommTimeouts timeouts = new CommTimeouts();
                    if (m_CommAPI.GetCommTimeouts(hPort, timeouts))
                    {
                        timeouts.ReadIntervalTimeout = value;
                        if (!m_CommAPI.SetCommTimeouts(hPort, timeouts))
                        {
                            _common.CreateExceptionAndError("property \"ReadIntervalTimeout\"");
                            return;
                        }
                        this.fReadIntervalTimeout = value;
                    }
                    else
                        _common.CreateExceptionAndError("property \"ReadIntervalTimeout\"");
                }
                else this.fReadIntervalTimeout = value;
            }
        }


        // Read Total Timeout Constant
        [Description("Constant used to calculate the total time-out period for read operations, in milliseconds. For each read operation, this value is added to the product of the ReadTotalTimeoutMultiplier member and the requested number of bytes.")]
        [DefaultValue(0L)]
        public UInt32 ReadTotalTimeoutConstant
        {
            // Total read timeout equals the multiplier times the requested bytes plus this
            // constant. With a multiplier of 2 and a constant of 100, a 50-byte read may wait 200
            // ms.
            get
            {
                return this.fReadTotalTimeoutConstant;
            }
            set
            {
                if (hPort != new IntPtr(-1))
                {
                    CommTimeouts timeouts = new CommTimeouts();
                    if (m_CommAPI.GetCommTimeouts(hPort, timeouts))
                    {
                        timeouts.ReadTotalTimeoutConstant = value;
                        if (!m_CommAPI.SetCommTimeouts(hPort, timeouts))
                        {
                            _common.CreateExceptionAndError("property \"ReadIntervalTimeoutConstant\"");
                            return;
                        }
                        this.fReadTotalTimeoutConstant = value;
                    }
                    else
                        _common.CreateExceptionAndError("property \"ReadIntervalTimeoutConstant\"");
                }
                else this.fReadTotalTimeoutConstant = value;
            }
        }


        // Read Total Timeout Multiplier
        [Description("Multiplier used to calculate the total time-out period for read operations, in milliseconds. For each read operation, this value is multiplied by the requested number of bytes to be read.")]
        [DefaultValue(0L)]
        public UInt32 ReadTotalTimeoutMultiplier
        {
            // Uses the same read-modify-write as ReadIntervalTimeout. A value of 0 here together
            // with a constant of 0 means no total read timeout is applied.
            get
            {
                return this.fReadTotalTimeoutMultiplier;
            }
            set
            {
                if (hPort != new IntPtr(-1))
                {
                    CommTimeouts timeouts = new CommTimeouts();
                    if (m_CommAPI.GetCommTimeouts(hPort, timeouts))
                    {
                        timeouts.ReadTotalTimeoutMultiplier = value;
                        if (!m_CommAPI.SetCommTimeouts(hPort, timeouts))
                        {
                            _common.CreateExceptionAndError("property \"ReadIntervalTimeoutMultiplier\"");
                            return;
                        }
                        this.fReadTotalTimeoutMultiplier = value;
                    }
                    else
                        _common.CreateExceptionAndError("property \"ReadIntervalTimeoutMultiplier\"");
                }
                else this.fReadTotalTimeoutMultiplier = value;
            }
        }

        // Ring
        [Description("Retrieves the state of the ring line.")]
        [DefaultValue(false)]
        [Browsable(false)]
        public Boolean Ring
        {
            // Queries the device live in the same way as Dcd, testing MS_RING_ON.
            get
            {
                if (hPort != new IntPtr(-1))
                {
                    UInt32 lpModemStat = 0;
                    if (m_CommAPI.GetCommModemStatus(hPort, ref lpModemStat))
                    {
                        if ((lpModemStat & MS_RING_ON) != 0)
                            return true;
                        else return false;
                    }
                    else
                    {
                        _common.CreateExceptionAndError("property \"Ring\"");
                        return false;
                    }
                }
                else return false;
            }
        }

        // Request To Send
        [Description("Sets and retrieves the state of the request-to-send signal.")]
        [DefaultValue(false)]
        public Boolean Rts
        {
            // While open, reads the RTS bit through IOCTL_SERIAL_GET_DTRRTS into fRts. While
            // closed, returns the cached value.
            get
            {
                if (hPort != new IntPtr(-1))
                {
                    UInt32 lpInBuffer = 0;
                    UInt32 lpOutBuffer = 0;
                    UInt32 lpBytesReturned = 0;
                    if (m_CommAPI.DeviceIoControl(hPort, IOCTL_SERIAL_GET_DTRRTS, ref lpInBuffer, 0, ref lpOutBuffer, 4, ref lpBytesReturned, IntPtr.Zero))
                    {
                        if ((lpOutBuffer & SERIAL_RTS_STATE) != 0)
                            fRts = true;
                        else fRts = false;
                        return fRts;
                    }
                    else
                    {
                        // On a failed query the cache is set to false before reporting, so later
                        // closed-port reads also return false.
                        fRts = false;
                        _common.CreateExceptionAndError("property \"Rts\"");
                        return fRts;
                    };
                }
                else return fRts;
            }
            // While open, SETRTS or CLRRTS is sent, and fRts becomes false whenever the call
            // fails. While closed, only the cache changes. Under RTS handshake flow control the
            // driver also controls this line.
            set
            {
                if (hPort != new IntPtr(-1))
                {
                    Boolean retcode = true;
                    if (value)
                    {
                        if (m_CommAPI.EscapeCommFunction(hPort, CommEscapes.SETRTS))
                        {
                            fRts = true;
                        }
                        else
                        {
                            fRts = false;
                            retcode = false;
                        }
                    }
                    else
                    {
                        if (m_CommAPI.EscapeCommFunction(hPort, CommEscapes.CLRRTS))
                        {
                            fRts = false;
                        }
                        else
                        {
                            fRts = false;
                            retcode = false;
                        }
                    }
                    if (!retcode)
                    {
                        _common.CreateExceptionAndError("property \"Rts\"");
                        return;
                    }
                    else LastError0();
                }
                else fRts = value;
            }
        }

        // Stop Bits
        [Description("Sets and retrieves the stop bits serial port communication parameter.")]
        [DefaultValue(FTSPCStopBits.ftspcStopBitsOne)]
        public FTSPCStopBits StopBits
        {
            // Uses the same closed/open pattern as BaudRate for the stop-bit setting.
            get
            {
                return this.portSettings.BasicSettings.StopBits;
            }
            set
            {
                if (!(isOpen))
                {
                    this.portSettings.BasicSettings.StopBits = value;
                    return;
                }
                else
                {
                    if (!m_CommAPI.GetCommState(hPort, dcb))
                        _common.CreateExceptionAndError("property \"StopBits\"");
                    dcb.StopBits = value;
                    if (m_CommAPI.SetCommState(hPort, dcb))
                    {
                        this.DetailedSettings.BasicSettings.StopBits = value;
                        LastError0();
                    }
                    else
                        _common.CreateExceptionAndError("property \"StopBits\"");
                }
            }
        }


        // Write Total Timeout Constant
        [Description("Constant used to calculate the total time-out period for write operations, in milliseconds. For each write operation, this value is added to the product of the WriteTotalTimeoutMultiplier member and the number of bytes to be written.")]
        [DefaultValue(0L)]
        public UInt32 WriteTotalTimeoutConstant
        {
            // Total write timeout equals the multiplier times the bytes written plus this
            // constant. With both at 0, writes have no total timeout.
            get
            {
                return this.fWriteTotalTimeoutConstant;
            }
            set
            {
                if (hPort != new IntPtr(-1))
                {
                    CommTimeouts timeouts = new CommTimeouts();
                    if (m_CommAPI.GetCommTimeouts(hPort, timeouts))
                    {
                        timeouts.WriteTotalTimeoutConstant = value;
                        if (!m_CommAPI.SetCommTimeouts(hPort, timeouts))
                        {
                            _common.CreateExceptionAndError("property \"WriteIntervalTimeoutConstant\"");
                            return;
                        }
                        this.fWriteTotalTimeoutConstant = value;
                    }
                    else
                        _common.CreateExceptionAndError("property \"WriteIntervalTimeoutConstant\"");
                }
                else this.fWriteTotalTimeoutConstant = value;
            }
        }

        // Write Total Timeout Multiplier
        [Description("Multiplier used to calculate the total time-out period for write operations, in milliseconds. For each write operation, this value is multiplied by the number of bytes to be written.")]
        [DefaultValue(0L)]
        public UInt32 WriteTotalTimeoutMultiplier
        {
            // Uses the same read-modify-write of COMMTIMEOUTS as the other timeout setters. The
            // value is stored only after SetCommTimeouts succeeds.
            get
            {
                return this.fWriteTotalTimeoutMultiplier;
            }
            set
            {
                if (hPort != new IntPtr(-1))
                {
                    CommTimeouts timeouts = new CommTimeouts();
                    if (m_CommAPI.GetCommTimeouts(hPort, timeouts))
                    {
                        timeouts.WriteTotalTimeoutMultiplier = value;
                        if (!m_CommAPI.SetCommTimeouts(hPort, timeouts))
                        {
                            _common.CreateExceptionAndError("property \"WriteIntervalTimeoutMultiplier\"");
                            return;
                        }
                        this.fWriteTotalTimeoutMultiplier = value;
                    }
                    else
                        _common.CreateExceptionAndError("property \"WriteIntervalTimeoutMultiplier\"");
                }
                else this.fWriteTotalTimeoutMultiplier = value;
            }
        }


        // XoffChar
        [Description("Sets and retrieves the Xoff character value.")]
        [DefaultValue((byte)0x13)]
        public byte XoffChar
        {
            // The setter stores the new value, then refuses it if it equals XonChar, restoring the
            // old one with ERROR_INVALID_PARAMETER before touching the device. With XonChar 0x11,
            // setting XoffChar to 0x11 is rejected.
            get
            {
                return (byte)(this.portSettings.XoffChar);
            }
            set
            {
                char saveChar = this.portSettings.XoffChar;
                this.portSettings.XoffChar = Convert.ToChar(value);
                if (value == (byte)(this.portSettings.XonChar))
                {
                    this.portSettings.XoffChar = saveChar;
                    SetLastError_(LastWin32Errors.ERROR_INVALID_PARAMETER);
                    _common.CreateExceptionAndError("property \"XoffChar\"");
                    return;
                }
                if (hPort != new IntPtr(-1))
                {
                    if (!UpdateSettings())
                    {
                        this.portSettings.XoffChar = saveChar;
                        _common.CreateExceptionAndError("property \"XoffChar\"");
                        return;
                    }
                    LastError0();
                }
            }
        }


        // XonChar
        [Description("Sets and retrieves the Xon character value.")]
        [DefaultValue((byte)0x11)]
        public byte XonChar
        {
            // Mirrors XoffChar. A value equal to the current XoffChar is rolled back and reported
            // before any device call.
            get
            {
                return (byte)(this.portSettings.XonChar);
            }
            set
            {
                Char saveChar = this.portSettings.XonChar;
                this.portSettings.XonChar = Convert.ToChar(value);
                if (value == (byte)(this.portSettings.XoffChar))
                {
                    this.portSettings.XonChar = saveChar;
                    SetLastError_(LastWin32Errors.ERROR_INVALID_PARAMETER);
                    _common.CreateExceptionAndError("property \"XonChar\"");
                    return;
                }
                if (hPort != new IntPtr(-1))
                {
                    if (!UpdateSettings())
                    {
                        this.portSettings.XonChar = saveChar;
                        _common.CreateExceptionAndError("property \"XonChar\"");
                        return;
                    }
                    LastError0();
                }
            }
        }
        #endregion

        #region Custom Properties

        // Hardware handshaking
        [Description("Switching hardware handshaking status.")]
        [DefaultValue(FTSPCFlowControl.ftspcFlowNone)]
        public FTSPCFlowControl FlowControl
        {
            // The setter hands each mode to its SetHS* method, which also stores the mode. Any
            // value not listed falls back to None.
            get
            {
                return fFlowControl;
            }
            set
            {
                switch (value)
                {
                    case FTSPCFlowControl.ftspcFlowDtrDsr:
                        SetHSDtrDsr();
                        break;
                    case FTSPCFlowControl.ftspcFlowRtsCts:
                        SetHSRtsCts();
                        break;
                    case FTSPCFlowControl.ftspcFlowXonXoff:
                        SetHSXonXoff();
                        break;
                    case FTSPCFlowControl.ftspcFlowNone:
                        SetHSNone();
                        break;
                    case FTSPCFlowControl.ftspcFlowCtsDsr:
                        SetHSCtsDsr();
                        break;
                    default:
                        SetHSNone();
                        break;
                }
            }
        }
        // Port Autoopen property
        [Description("If True, port is open when application is running")]
        [DefaultValue(false)]
        public Boolean AutoOpen
        {
            // Read only in EndInit, so changing it after initialization has no effect.
            get
            {
                return this.fAutoOpen;
            }
            set
            {
                this.fAutoOpen = value;
            }
        }
        #endregion

        #endregion

        #endregion // Serial Port Methods

        #region Helpfull methods
        // Get Serial Port Name
        [Description("Retrieves string value of serial port name.")]
        public string GetSerialPort(UInt16 index)
        {
            // Returns the name at index from the last EnumSerialPorts run. The list ends with
            // '\0', so "COM1\0COM3\0" splits into three parts and index 2 returns an empty string.
            // Larger indexes throw IndexOutOfRangeException.
            if (AllCOMPortsList != "")
            {
                char[] splitChar = { '\0' };
                return AllCOMPortsList.Split(splitChar)[index];
            }
            else return ("");
        }

        // Enum Port
        [Description("Retrieves number of serial communication ports found on computer.")]
        public UInt16 EnumSerialPorts()
        {
            // Keeps each DOS device name that starts with COM in any case and whose remaining
            // characters each parse as a digit. "COM12" counts, "COMX" is dropped when int.Parse
            // throws, and a bare "COM" counts because its loop body never runs.
            string[] Entries = GetPortsItems();
            UInt16 count = 0;
            // The list is rebuilt from scratch on each call, so GetSerialPort indexes reflect only
            // the latest enumeration.
            AllCOMPortsList = "";
            foreach (string item in Entries)
            {
                if (item.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        for (int i = 3; i < item.Length; i++)
                        {
                            char c = item[i];
                            int.Parse(c.ToString());
                        }
                        count++;
                        AllCOMPortsList += item + '\0';
                    }
                    catch { }
                }
            }
            return count;
        }

        // Get all DOS device names
        private string[] GetPortsItems()
        {
            // QueryDosDevice with a null name lists every device name, each followed by '\0'. The
            // probe buffer starts at 65535 bytes and grows by 32768 (98303, then 131071 and so on)
            // while the call fails for lack of space. The names are then read again into a buffer
            // of exactly the reported size plus one.
            UInt32 returnSize = 0;
            int maxSize = 65535;
            int step = 32768;
            string allDevices = null;
            IntPtr buffer = IntPtr.Zero;
            string[] devices = null;
            do
            {
                if (buffer != IntPtr.Zero)
                {
                    maxSize += step;
                    Marshal.FreeHGlobal(buffer);
                }
                buffer = Marshal.AllocHGlobal(maxSize);
                if (buffer != IntPtr.Zero)
                    returnSize = m_CommAPI.QueryDosDevice(null, buffer, (UInt32)maxSize);
            } while ((Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER) && (returnSize == 0));
            // Returns null when no listing could be obtained, after freeing the last probe buffer.
            if (returnSize != 0)
            {
                Marshal.FreeHGlobal(buffer);
                buffer = Marshal.AllocHGlobal((int)returnSize + 1);
                if (buffer != IntPtr.Zero)
                {
                    try
                    {
                        returnSize = m_CommAPI.QueryDosDevice(null, buffer, returnSize + 1);
                        if (returnSize != 0)
                        {
                            // Reads returnSize ANSI characters. The listing ends with extra '\0'
                            // characters, so the split leaves empty trailing entries, and
                            // EnumSerialPorts skips them because they do not start with COM.
                            allDevices = Marshal.PtrToStringAnsi(buffer, (int)returnSize);
                            char[] splitChar = { '\0' };
                            devices = allDevices.Split(splitChar);
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            }
            else
                Marshal.FreeHGlobal(buffer);
            return devices;
        }
        #endregion // Helpfull methods

        #endregion //Public Methods

        #region Internal Properties

        /// <summary>
        /// The setter replaces the whole settings object and, while open, pushes it with
        /// UpdateSettings, ignoring the result. While closed, UpdateSettings returns at once.
        /// </summary>
        internal DetailedPortSettings DetailedSettings
        {
            get
            {
                return this.portSettings;
            }
            set
            {
                this.portSettings = value;
                UpdateSettings();
            }
        }

        /// <summary>
        /// Replaces only the basic settings, then pushes the whole portSettings the same way the
        /// DetailedSettings setter does.
        /// </summary>
        internal BasicPortSettings Settings
        {
            get
            {
                return this.portSettings.BasicSettings;
            }
            set
            {
                portSettings.BasicSettings = value;
                UpdateSettings();
            }
        }
        #endregion

        #region Private threads

        /// <summary>
        /// Consumer loop. It waits until an event is added or the close signal arrives, handles one
        /// queued event per wake-up, and runs the matching handler through Fire on this thread.
        /// WaitAny index 1 means Close, and the thread then resets its started flag and returns.
        /// </summary>
        private void CommEventQueueThread()
        {
            TSPCEvent QE = null;
            WaitHandle[] wh = new WaitHandle[2];
            wh[0] = eventEventAdded;
            wh[1] = eventEventQueueClose;
            // Signalled only after both wait handles are in the array, which is the point Open
            // waits for.
            threadEventQueueStarted.Set();
            while (this.MainThread.IsAlive)
            {
                int result = WaitHandle.WaitAny(wh);
                if (result == 0)
                {
                    if (hPort != new IntPtr(-1))
                    {
                        Boolean dequeued = false;
                        int eventsCount = 0;

                        lock (thisLock)
                        {
                            if (this.EventsQueue.Count > 0)
                            {
                                // Only the dequeue happens under the lock. The handlers run after
                                // the lock is released, so a slow handler does not block the event
                                // thread from enqueueing.
                                QE = (TSPCEvent)this.EventsQueue.Dequeue();
                                dequeued = true;
                                eventsCount = this.EventsQueue.Count;
                            }
                            // The manual-reset signal is cleared only once the queue is empty, and
                            // under the lock, so an event queued meanwhile sets it again after.
                            // While events remain, WaitAny returns at once and the next is taken.
                            if (eventsCount == 0)
                            {
                                eventEventAdded.Reset();
                            }
                        }
                        if (!dequeued) continue;
                        switch (QE.EV)
                        {
                            case FTSPCOnCommEvents.ftspcEventBreak:
                                if (OnBreak != null) Fire(OnBreak, true, this);
                                break;
                            case FTSPCOnCommEvents.ftspcEventCts:
                                lock (thisLock) isCTS = false;
                                if (OnCts != null)
                                {
                                    Fire(OnCts, true, this);
                                }
                                break;
                            case FTSPCOnCommEvents.ftspcEventDsr:
                                lock (thisLock) isDSR = false;
                                if (OnDsr != null)
                                {
                                    Fire(OnDsr, true, this);
                                }
                                break;
                            case FTSPCOnCommEvents.ftspcEventError:
                                if (OnError != null)
                                {
                                    Fire(OnError, true, this, QE.ErrorEvent);
                                }
                                break;
                            case FTSPCOnCommEvents.ftspcEventRing:
                                lock (thisLock) isRING = false;
                                if (OnRing != null)
                                {
                                    Fire(OnRing, true, this);
                                }
                                break;
                            case FTSPCOnCommEvents.ftspcEventDcd:
                                lock (thisLock) isDCD = false;
                                if (OnDcd != null)
                                {
                                    Fire(OnDcd, true, this);
                                }
                                break;
                            case FTSPCOnCommEvents.ftspcEventRxChar:
                                if (OnReceive != null)
                                {
                                    // The threshold is checked again at fire time with the current
                                    // count, because ReadArray may have consumed bytes since the
                                    // event was queued. With a threshold of 10, 12 bytes queued
                                    // and 5 read since then, the count is 7 and no event fires.
                                    // Handlers receive this current count, not the queued Param.
                                    lock (thisLock)
                                    {
                                        tmp_rxthreshold = this.rxthreshold;
                                        tmp_fReceivedData = fReceivedData;
                                    }
                                    if ((tmp_rxthreshold != 0) &&
                                        (tmp_fReceivedData >= tmp_rxthreshold))
                                        Fire(OnReceive, true, this, tmp_fReceivedData);
                                }
                                break;
                            case FTSPCOnCommEvents.ftspcEventRxEventChar:
                                if (OnEventChar != null) Fire(OnEventChar, true, this);
                                break;
                            case FTSPCOnCommEvents.ftspcEventTxEmpty:
                                if (OnTransmit != null) Fire(OnTransmit, true, this);
                                break;
                        }
                        continue;
                    }
                    continue;
                }
                threadEventQueueStarted.Reset();
                return;
            }
        }

        /// <summary>
        /// Overload for events that carry no value or error. The error argument is ignored for
        /// every kind except ftspcEventError.
        /// </summary>
        private void AddEventToQueue(FTSPCOnCommEvents CommEvent)
        {
            AddEventToQueue(CommEvent, 0, FTSPCCommErrors.ftspcErrorParity);
        }

        /// <summary>
        /// Overload with a Param value stored on the event. The queue thread's RxChar handling does
        /// not read Param.
        /// </summary>
        private void AddEventToQueue(FTSPCOnCommEvents CommEvent, UInt32 Param1)
        {
            AddEventToQueue(CommEvent, Param1, FTSPCCommErrors.ftspcErrorParity);
        }

        /// <summary>
        /// Overload used for error events, with Param left at 0.
        /// </summary>
        private void AddEventToQueue(FTSPCOnCommEvents CommEvent, FTSPCCommErrors Error)
        {
            AddEventToQueue(CommEvent, 0, Error);
        }

        /// <summary>
        /// Queues one event for the queue thread under thisLock. CTS, DCD, DSR and RING are
        /// coalesced: while one of those kinds is still waiting to be fired, its flag is set and
        /// any further event of that kind is dropped. The queue thread clears the flag when it
        /// dequeues the event, before it fires any handler, so at most one of each line event is
        /// pending at a time. Error is stored only for ftspcEventError; for every other kind it
        /// is ignored.
        /// </summary>
        private void AddEventToQueue(FTSPCOnCommEvents CommEvent, UInt32 Param1, FTSPCCommErrors Error)
        {
            lock (thisLock)
            {
                switch (CommEvent)
                {
                    case FTSPCOnCommEvents.ftspcEventCts:
                        if (isCTS) return;
                        isCTS = true;
                        break;
                    case FTSPCOnCommEvents.ftspcEventDcd:
                        if (isDCD) return;
                        isDCD = true;
                        break;
                    case FTSPCOnCommEvents.ftspcEventDsr:
                        if (isDSR) return;
                        isDSR = true;
                        break;
                    case FTSPCOnCommEvents.ftspcEventRing:
                        if (isRING) return;
                        isRING = true;
                        break;
                }
                TSPCEvent QE = new TSPCEvent();
                QE.EV = CommEvent;
                QE.Param = Param1;
                if (QE.EV == FTSPCOnCommEvents.ftspcEventError) QE.ErrorEvent = Error;
                this.EventsQueue.Enqueue(QE);
            }
            // The signal is raised after the lock is released, so the queue thread can take the
            // lock as soon as it wakes.
            eventEventAdded.Set();
        }

        /// <summary>
        /// Producer loop. It enables every comm event with SetCommMask, issues overlapped
        /// WaitCommEvent calls, and turns each returned mask into queued events. It ends on the
        /// close signal, on an invalid-handle, access-denied or bad-command error, or once hPort is
        /// -1 and the main thread has ended.
        /// </summary>
        private void CommEventThread()
        {
            CommEventFlags Events = 0;
            UInt32 pEvtMask;
            // Local copies for the threshold check; the fields of the same names are the queue
            // thread's.
            UInt32 tmp_rxthreshold, tmp_fReceivedData;

            // The manual-reset event's raw handle goes into NativeOverlapped for the driver, while
            // the same object takes part in WaitAny next to closeEvent.
            ManualResetEvent portEvent = new ManualResetEvent(false);
            // The mask is set before threadEventStarted is signalled, so Open returns only after
            // the port reports events.
            m_CommAPI.SetCommMask(hPort, CommEventFlags.ALLPC);
            NativeOverlapped overlapped = new NativeOverlapped();
            overlapped.EventHandle = portEvent.SafeWaitHandle.DangerousGetHandle();

            WaitHandle[] wh = new WaitHandle[2];
            wh[0] = portEvent;
            wh[1] = closeEvent;

            try
            {
                threadEventStarted.Set();
                while (this.MainThread.IsAlive)
                {
                    while (hPort != new IntPtr(-1))
                    {
                        pEvtMask = 0;
                        // On immediate completion pEvtMask is ready at once. Otherwise a pending
                        // call waits for the port event or Close, and other errors either end the
                        // thread or continue with a mask of 0.
                        if (!(m_CommAPI.WaitCommEvent(hPort, ref pEvtMask, ref overlapped)))
                        {
                            int error = Marshal.GetLastWin32Error();
                            if (error == (int)LastWin32Errors.ERROR_IO_PENDING)
                            {
                                int result = WaitHandle.WaitAny(wh);
                                if (result == 1)
                                {
                                    threadEventStarted.Reset();
                                    return;
                                }
                            }
                            else if (error == (int)LastWin32Errors.ERROR_INVALID_HANDLE ||
                                     error == (int)LastWin32Errors.ERROR_ACCESS_DENIED ||
                                     error == ERROR_BAD_COMMAND)
                            {
                                threadEventStarted.Reset();
                                return;
                            }
                        }
                        // A zero-timeout check of closeEvent, so a Close signalled while the
                        // previous mask was being handled stops the thread before another
                        // WaitCommEvent is issued.
                        int result2 = WaitHandle.WaitAny(wh, 0, true);
                        if (result2 == 1)
                        {
                            threadEventStarted.Reset();
                            return;
                        }
                        // retrieve the reason for wake up
                        Events = (CommEventFlags)pEvtMask;
                        // On ERR, ClearCommError reads and clears the error flags. A break
                        // condition is folded into the BREAK handling below. Otherwise each frame,
                        // overrun or parity flag queues its own error event (only when OnError has
                        // a subscriber), and the rest of this mask is skipped.
                        if ((Events & CommEventFlags.ERR) > 0)
                        {
                            CommErrorFlags lpErrors = 0;
                            CommStat lpStat = new CommStat();
                            m_CommAPI.ClearCommError(hPort, ref lpErrors, lpStat);

                            if ((lpErrors & CommErrorFlags.BREAK) != 0)
                            {
                                Events |= CommEventFlags.BREAK;
                            }
                            else
                            {
                                if (((lpErrors & CommErrorFlags.FRAME) != 0) && (OnError != null))
                                    AddEventToQueue(FTSPCOnCommEvents.ftspcEventError, FTSPCCommErrors.ftspcErrorFrame);
                                if (((lpErrors & CommErrorFlags.OVERRUN) != 0) && (OnError != null))
                                    AddEventToQueue(FTSPCOnCommEvents.ftspcEventError, FTSPCCommErrors.ftspcErrorOverrun);
                                if (((lpErrors & CommErrorFlags.RXPARITY) != 0) && (OnError != null))
                                    AddEventToQueue(FTSPCOnCommEvents.ftspcEventError, FTSPCCommErrors.ftspcErrorParity);
                                continue;
                            }
                        }
                        UInt32 InQUsedBytes = 0;
                        // On RXCHAR the input-queue count is refreshed from ClearCommError, and a
                        // failed call records 0.
                        if ((Events & CommEventFlags.RXCHAR) > 0)
                        {
                            CommErrorFlags lpErrors = 0;
                            CommStat lpStat = new CommStat();
                            if (!m_CommAPI.ClearCommError(hPort, ref lpErrors, lpStat))
                            {
                                lpStat.cbInQue = 0;
                                InQUsedBytes = 0;
                            }
                            else InQUsedBytes = lpStat.cbInQue;
                            lock (thisLock) fInQUsedBytes = InQUsedBytes;
                        }
                        // fReceivedData is copied from fInQUsedBytes on every pass, even without
                        // RXCHAR. With a threshold of 8 and 10 unread bytes, an RxChar event is
                        // queued.
                        lock (thisLock)
                        {
                            fReceivedData = fInQUsedBytes;
                            tmp_rxthreshold = this.rxthreshold;
                            tmp_fReceivedData = fReceivedData;
                        }
                        if ((OnReceive != null) &&
                            (tmp_rxthreshold != 0) &&
                            (tmp_fReceivedData >= tmp_rxthreshold))
                            AddEventToQueue(FTSPCOnCommEvents.ftspcEventRxChar);

                        // ClearCommError is called again to clear the break condition before
                        // OnBreak is queued.
                        if ((Events & CommEventFlags.BREAK) > 0)
                        {
                            CommErrorFlags lpErrors = 0;
                            CommStat lpStat = new CommStat();
                            m_CommAPI.ClearCommError(hPort, ref lpErrors, lpStat);
                            if (OnBreak != null)
                                AddEventToQueue(FTSPCOnCommEvents.ftspcEventBreak, FTSPCCommErrors.ftspcErrorParity);
                        }

                        // Line events are queued only when a handler is subscribed at that moment,
                        // and AddEventToQueue then drops a kind that is already pending.
                        if (((Events & CommEventFlags.CTS) > 0) && (OnCts != null))
                            AddEventToQueue(FTSPCOnCommEvents.ftspcEventCts);

                        if (((Events & CommEventFlags.DSR) > 0) && (OnDsr != null))
                            AddEventToQueue(FTSPCOnCommEvents.ftspcEventDsr);

                        if (((Events & CommEventFlags.RING) > 0) && (OnRing != null))
                            AddEventToQueue(FTSPCOnCommEvents.ftspcEventRing);

                        if (((Events & CommEventFlags.RLSD) > 0) && (OnDcd != null))
                            AddEventToQueue(FTSPCOnCommEvents.ftspcEventDcd);

                        if (((Events & CommEventFlags.TXEMPTY) > 0) && (OnTransmit != null))
                            AddEventToQueue(FTSPCOnCommEvents.ftspcEventTxEmpty);

                        if (((Events & CommEventFlags.RXFLAG) > 0) && (OnEventChar != null))
                            AddEventToQueue(FTSPCOnCommEvents.ftspcEventRxEventChar);

                    }
                    // The inner loop exits once hPort is -1, and this outer check then ends the
                    // thread when the main thread has also ended.
                    if (!(this.MainThread.IsAlive)) break;
                }
            }
            catch { }
        }
        #endregion

        #region Reading methods

        // Read all data from port (overlapped mode)
        [Description("Overlapped read specified number of bytes from serial port.")]
        public void ReadOverlapped(FTSPCOverlapped OV, IntPtr DataBuffer, UInt32 BytesToRead)
        {
            // Starts a read into the caller's pointer and returns without waiting, counting
            // ERROR_IO_PENDING as success. The buffer and OV must stay valid until completion. The
            // byte counters behind InQUsedBytes are not lowered here.
            if (hPort != new IntPtr(-1))
            {
                if (BytesToRead == 0)
                    return;
                IntPtr overlapped = IntPtr.Zero;
                if (OV != null)
                {
                    overlapped = OV._GetOverlapped();
                }
                else
                {
                    SetLastError_(LastWin32Errors.ERROR_INVALID_HANDLE);
                    _common.CreateExceptionAndError("method \"ReadOverlapped\"");
                    return;
                }
                UInt32 lpNumberOfBytesRead = 0;
                if (!m_CommAPI.ReadFile(hPort, DataBuffer, BytesToRead, ref lpNumberOfBytesRead, overlapped))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != (int)LastWin32Errors.ERROR_IO_PENDING)
                    {
                        SetLastError_(LastWin32Errors.ERROR_INVALID_PARAMETER);
                        _common.CreateExceptionAndError("method \"ReadOverlapped\"");
                        return;
                    }
                }
                LastError0();
            }
            else
            {
                SetLastError_(LastWin32Errors.ERROR_INVALID_HANDLE);
                _common.CreateExceptionAndError("method \"ReadOverlapped\"");
            }
        }
        [Description("Reads specified number of bytes from serial port.")]
        public UInt32 Read(IntPtr DataBuffer, uint BytesToRead)
        {
            // Reads into a new zeroed array through ReadArray, then copies the whole requested
            // length to DataBuffer. Asking for 64 bytes when 10 arrive writes the 10 data bytes
            // followed by 54 zeros, and returns 10.
            if (hPort != new IntPtr(-1))
            {
                UInt32 count = 0;
                if (BytesToRead == 0)
                    return 0;
                byte[] arrByte = new byte[BytesToRead];
                try
                {
                    count = ReadArray(ref arrByte, BytesToRead);
                }
                catch (FTSPCException ftspce)
                {
                    SetLastError_((UInt32)ftspce.ErrorCode);
                    _common.CreateExceptionAndError("method \"Read\"");
                    return 0;
                }
                Marshal.Copy(arrByte, 0, DataBuffer, (int)BytesToRead);

                return count;
            }
            else
            {
                SetLastError_(LastWin32Errors.ERROR_INVALID_HANDLE);
                _common.CreateExceptionAndError("method \"Read\"");
                return 0;
            }
        }

        [Description("Overlapped read specified number of bytes from serial port")]
        public void ReadArrayOverlapped(FTSPCOverlapped OV, ref byte[] DataBuffer, UInt32 BytesToRead)
        {
            // Starts a non-blocking read into the managed array, with completion left to the
            // caller through OV. Asking for more than the array holds is reported as
            // ERROR_BAD_LENGTH.
            if (hPort != new IntPtr(-1))
            {
                if ((DataBuffer.GetLength(0) == 0 && BytesToRead > 0) ||
                    (DataBuffer.GetLength(0) < BytesToRead))
                {
                    SetLastError_(LastWin32Errors.ERROR_BAD_LENGTH);
                    _common.CreateExceptionAndError("method \"ReadArrayOverlapped\"");
                }
                // A count of 0 means fill the whole array.
                if (BytesToRead == 0)
                    BytesToRead = (UInt32)(DataBuffer.GetLength(0));

                if ((BytesToRead > 0) && (BytesToRead < UInt32.MaxValue))
                {
                    UInt32 lpNumberOfBytesRead = 0;
                    IntPtr overlapped = IntPtr.Zero;
                    if (OV != null)
                    {
                        overlapped = OV._GetOverlapped();
                    }
                    else
                    {
                        SetLastError_(LastWin32Errors.ERROR_INVALID_HANDLE);
                        _common.CreateExceptionAndError("method \"ReadArrayOverlapped\"");
                        return;
                    }
                    if (!m_CommAPI.ReadFile(hPort, DataBuffer, BytesToRead, ref lpNumberOfBytesRead, overlapped))
                    {
                        int error = Marshal.GetLastWin32Error();
                        if (error != (int)LastWin32Errors.ERROR_IO_PENDING)
                        {
                            SetLastError_(LastWin32Errors.ERROR_INVALID_PARAMETER);
                            _common.CreateExceptionAndError("method \"ReadArrayOverlapped\"");
                            return;
                        }
                    }
                    LastError0();
                }
                return;
            }
            else
            {
                SetLastError_(LastWin32Errors.ERROR_INVALID_HANDLE);
                _common.CreateExceptionAndError("method \"ReadArrayOverlapped\"");
            }
        }

        /// <summary>
        /// Passes a count of 0, which the main overload turns into the array length.
        /// </summary>
        [Description("Overlapped read data from serial port (not more than buffer size)")]
        public void ReadArrayOverlapped(FTSPCOverlapped OV, ref byte[] DataBuffer)
        {
            ReadArrayOverlapped(OV, ref DataBuffer, 0);
        }

        /// <summary>
        /// Blocking read through a private OVERLAPPED, mirroring WriteArray. It returns the bytes
        /// read and lowers the shared counters by that amount. How long it waits depends on the
        /// read timeouts set on the port.
        /// </summary>
        [Description("Reads specified number of bytes from serial port to Array.")]
        public UInt32 ReadArray(ref byte[] DataBuffer, UInt32 BytesToRead)
        {
            if (hPort != new IntPtr(-1))
            {
                if ((DataBuffer.GetLength(0) == 0 && BytesToRead > 0) ||
                    (DataBuffer.GetLength(0) < BytesToRead))
                {
                    SetLastError_(LastWin32Errors.ERROR_BAD_LENGTH);
                    _common.CreateExceptionAndError("method \"ReadArray\"");
                }
                // A count of 0 means the whole array. ReadArray(ref buf) on a 256-byte buffer
                // reads up to 256 bytes.
                if (BytesToRead == 0)
                    BytesToRead = (UInt32)(DataBuffer.GetLength(0));

                if ((BytesToRead > 0) && (BytesToRead < UInt32.MaxValue))
                {
                    UInt32 count = 0;

                    IntPtr pOverlapped = IntPtr.Zero;
                    IntPtr hOverlapped = IntPtr.Zero;
                    try
                    {
                        bool isError = false;
                        OVERLAPPED ov = new OVERLAPPED();

                        pOverlapped = m_CommAPI.LocalAlloc(LPTR, Marshal.SizeOf(ov));
                        ov.Offset = 0;
                        ov.OffsetHigh = 0;
                        ov.hEvent = m_CommAPI.CreateEvent(true, false, "");

                        hOverlapped = ov.hEvent;

                        if (ov.hEvent == IntPtr.Zero)
                        {
                            _common.CreateExceptionAndError("method \"ReadArray\""
                                );
                        }

                        Marshal.StructureToPtr(ov, pOverlapped, true);

                        // Immediate completion. count already holds the bytes read, so the shared
                        // counters can be lowered at once.
                        if (m_CommAPI.ReadFile(hPort, DataBuffer, BytesToRead, ref count, pOverlapped))
                        {
                            lock (thisLock)
                            {
                                // Bytes taken here are subtracted from the counters the event
                                // thread keeps, so InQUsedBytes and the OnReceive threshold check
                                // reflect what is still unread until the next RXCHAR refresh.
                                // Bytes that came after the last count take them down to 0.
                                fReceivedData = (count > fReceivedData) ? 0 : fReceivedData - count;
                                fInQUsedBytes = (count > fInQUsedBytes) ? 0 : fInQUsedBytes - count;
                            }
                            isError = false;
                        }
                        else
                        {
                            int error = Marshal.GetLastWin32Error();
                            // A pending read is waited on with an infinite timeout, and 0 is
                            // WAIT_OBJECT_0. GetOverlappedResult then supplies the final count.
                            if ((error == (int)LastWin32Errors.ERROR_IO_PENDING) &&
                                m_CommAPI.WaitForSingleObject(hOverlapped, UInt32.MaxValue) == 0)
                            {
                                if (!m_CommAPI.GetOverlappedResult(hPort, pOverlapped, ref count, true))
                                {
                                    isError = true;
                                }
                                else
                                {
                                    isError = false;
                                    lock (thisLock)
                                    {
                                        fReceivedData = (count > fReceivedData) ? 0 : fReceivedData - count;
                                        fInQUsedBytes = (count > fInQUsedBytes) ? 0 : fInQUsedBytes - count;
                                    }
                                }
                            }
                            else
                            {
                                isError = true;
                            }
                        }
                        // On failure no report is made here. The method falls through to return 0,
                        // leaving the last error from the failing call.
                        if (!isError)
                        {
                            LastError0();
                            return (count);
                        }
                    }
                    finally
                    {
                        // The finally block releases the event and the OVERLAPPED block on every
                        // path, including the early return with the count.
                        if (hOverlapped != IntPtr.Zero)
                        {
                            m_CommAPI.CloseHandle(hOverlapped);
                        }
                        if (pOverlapped != IntPtr.Zero)
                        {
                            m_CommAPI.LocalFree(pOverlapped);
                            pOverlapped = IntPtr.Zero;
                        }
                    }
                }
                else return 0;
            }
            else
            {
                SetLastError_(LastWin32Errors.ERROR_INVALID_HANDLE);
                _common.CreateExceptionAndError("method \"ReadArray\"");
                return 0;
            }
            return 0;
        }

        /// <summary>
        /// Passes a count of 0, so the read size is the array length.
        /// </summary>
        [Description("Reading all received data from serial port with specified TimeOuts.")]
        public UInt32 ReadArray(ref byte[] DataBuffer)
        {
            return (ReadArray(ref DataBuffer, 0));
        }
        #endregion

        #region Common Private Methods
        // additional Last Error methods
        private void SetLastError_(LastWin32Errors ErrorCode)
        {
            // Both overloads set the calling thread's Win32 last error through kernel32
            // SetLastError before a report is made.
            SetLastError((UInt32)ErrorCode);
        }
        private void SetLastError_(UInt32 ErrorCode)
        {
            SetLastError(ErrorCode);
        }
        #endregion

        #region Set Settings
        /// <summary>
        /// With a handle, the string is applied over the device's current state (read, parse,
        /// write). Without one, dcb is seeded from portSettings and the current flow mode, parsed,
        /// and the parsed values are copied back into portSettings and fFlowControl for the next
        /// Open.
        /// </summary>
        [Description("Sets serial port settings from the string.")]
        public void SetSettingsFromString(string Settings)
        {
            if (hPort != new IntPtr(-1))
            {
                if (!m_CommAPI.GetCommState(hPort, dcb))
                    _common.CreateExceptionAndError("method \"SetSettingsFromString\"");
                if (!m_CommAPI.BuildCommDCB(Settings, dcb))
                    _common.CreateExceptionAndError("method \"SetSettingsFromString\"");
                if (!m_CommAPI.SetCommState(hPort, dcb))
                    _common.CreateExceptionAndError("method \"SetSettingsFromString\"");
            }
            else
            {
                dcb.BaudRate = this.portSettings.BasicSettings.BaudRate;
                dcb.Parity = this.portSettings.BasicSettings.Parity;
                dcb.ByteSize = this.portSettings.BasicSettings.ByteSize;
                dcb.StopBits = this.portSettings.BasicSettings.StopBits;
                dcb.fNull = this.portSettings.DiscardNulls;
                // The flow pattern is ORed into the control word dcb already holds, so bits set by
                // earlier calls stay in place.
                switch (fFlowControl)
                {
                    case FTSPCFlowControl.ftspcFlowDtrDsr:
                        dcb.Control[dcb.AllDCBFlags] |= FLOW_DTR_DSR;
                        break;
                    case FTSPCFlowControl.ftspcFlowRtsCts:
                        dcb.Control[dcb.AllDCBFlags] |= FLOW_RTS_CTS;
                        break;
                    case FTSPCFlowControl.ftspcFlowXonXoff:
                        dcb.Control[dcb.AllDCBFlags] |= FLOW_XON_XOFF;
                        break;
                    case FTSPCFlowControl.ftspcFlowCtsDsr:
                        dcb.Control[dcb.AllDCBFlags] |= FLOW_CTS_DSR;
                        break;
                    default:
                        dcb.Control[dcb.AllDCBFlags] |= FLOW_NONE;
                        break;
                }
                // A string BuildCommDCB rejects is reported, and portSettings is left unchanged.
                if (!m_CommAPI.BuildCommDCB(Settings, dcb))
                {
                    _common.CreateExceptionAndError("method \"SetSettingsFromString\"");
                    return;
                }
                portSettings.BasicSettings.BaudRate = dcb.BaudRate;
                portSettings.BasicSettings.Parity = dcb.Parity;
                portSettings.BasicSettings.ByteSize = dcb.ByteSize;
                portSettings.BasicSettings.StopBits = dcb.StopBits;
                portSettings.DiscardNulls = dcb.fNull;
                if (dcb.fNull)
                    dcb.fNull = false;
                // Patterns are tested in order DtrDsr, RtsCts, XonXoff, CtsDsr, None, and the
                // first whose bits are all present wins. Only fFlowControl changes here, and Open
                // later applies that mode through FlowControl.
                if ((dcb.Control.Data & FLOW_DTR_DSR) == FLOW_DTR_DSR)
                    fFlowControl = FTSPCFlowControl.ftspcFlowDtrDsr;
                else if ((dcb.Control.Data & FLOW_RTS_CTS) == FLOW_RTS_CTS)
                    fFlowControl = FTSPCFlowControl.ftspcFlowRtsCts;
                else if ((dcb.Control.Data & FLOW_XON_XOFF) == FLOW_XON_XOFF)
                    fFlowControl = FTSPCFlowControl.ftspcFlowXonXoff;
                else if ((dcb.Control.Data & FLOW_CTS_DSR) == FLOW_CTS_DSR)
                    fFlowControl = FTSPCFlowControl.ftspcFlowCtsDsr;
                else if ((dcb.Control.Data & FLOW_NONE) == FLOW_NONE)
                    fFlowControl = FTSPCFlowControl.ftspcFlowNone;
                else fFlowControl = FTSPCFlowControl.ftspcFlowNone;
            }
        }
        #endregion

        /// <summary>
        /// While open, the value is stored and pushed with UpdateSettings. Unlike the character
        /// setters, a failed push is reported without restoring the old value.
        /// </summary>
        [Description("")]
        [DefaultValue(false)]
        public Boolean DiscardNull
        {
            get
            {
                return this.portSettings.DiscardNulls;
            }
            set
            {
                if (hPort != new IntPtr(-1))
                {
                    this.portSettings.DiscardNulls = value;
                    if (!UpdateSettings())
                    {
                        _common.CreateExceptionAndError("property \"DiscardNull\"");
                        return;
                    }
                }
                else this.portSettings.DiscardNulls = value;
            }
        }
        
        // Get real serial port name
        [Description("Converts port name to full system format.")]
        private string SysPort(string port)
        {
            // Prefixes the device namespace so that names such as COM10 and above can be opened.
            // "COM12" becomes \\.\COM12, and a name that already contains the prefix is returned
            // unchanged.
            if (!(port.Contains(@"\\.\")))
                return (@"\\.\" + port);
            else
                return (port);
        }

        // Get Serial Port Name
        [Description("Retrieves string value of serial port system friendly name.")]
        public string GetSerialPortDescription(UInt16 index)
        {
            // Looks up the name by index, passes it to the native export as an unmanaged string,
            // and reads the result back with PtrToStringAuto. An exception whose message names the
            // native library becomes FTSPCException with ERROR_MOD_NOT_FOUND. Any other exception
            // is swallowed and an empty string is returned.
            string port = GetSerialPort(index);
            IntPtr unmanagedPortName = Marshal.StringToHGlobalAuto(port);

            uint portDescriptionSize = 260;

            int bufferSize = 260;

            IntPtr unmanagedBuffer = Marshal.AllocHGlobal(bufferSize);

            string portDescription = "";
            try
            {
                FtGetSerialPortDescription(unmanagedPortName, unmanagedBuffer, portDescriptionSize);
                portDescription = Marshal.PtrToStringAuto(unmanagedBuffer);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("ftspclib.dll"))
                    throw new FTSPCException(ERROR_MOD_NOT_FOUND, "method \"GetSerialPortDescription\"");
            }
            finally
            {
                // Both unmanaged buffers are freed on every path, including when the native call
                // throws.
                Marshal.FreeHGlobal(unmanagedBuffer);
                Marshal.FreeHGlobal(unmanagedPortName);
            }
            return portDescription;
        }

        /// <summary>
        /// Imported so this class can set the thread's last-error code directly before reporting.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetLastError")]
        internal static extern void SetLastError(UInt32 dwErrCode);

        /// <summary>
        /// Native export using the cdecl convention. It takes the port name and an output buffer as
        /// raw pointers, plus the buffer's character capacity.
        /// </summary>
        [DllImport("ftspclib.dll",
EntryPoint = "ftGetSerialFriendlyName",
SetLastError = true,
CallingConvention = CallingConvention.Cdecl)]
        private static extern void
FtGetSerialPortDescription(IntPtr PortName,
                           IntPtr PortDescription,
                           UInt32 cchPortDescription);

    }
}
