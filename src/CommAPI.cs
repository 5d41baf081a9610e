/*
 * Declares the serial-port operations the component uses as an abstract API and implements them
 * over kernel32.dll. Each WinCommAPI override forwards its arguments unchanged to a private
 * P/Invoke declaration, with three exceptions: CreateFile fixes the access, sharing and creation
 * arguments, CreateEvent passes no security attributes, and LocalAlloc converts its int arguments
 * to the native types. Every import sets SetLastError, so after a failing call the Win32 error
 * code can be read with Marshal.GetLastWin32Error. Structures travel as the sequential-layout
 * classes of Win32Types, passed by reference as class instances.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace SelroLix.SPC
{
    /// <summary>
    /// The serial API the component calls; WinCommAPI is the Win32 one.
    /// </summary>
    internal abstract class CommAPI
    {
        /// <summary>
        /// DCB and the other structure classes are reference types, so they reach Windows as
        /// pointers without ref; callers fill or read them in place.
        /// </summary>
        internal abstract Boolean BuildCommDCB(string def, DCB lpDCB);
        internal abstract Boolean CancelIO(IntPtr hPort);
        /// <summary>
        /// lpErrors receives the CE_* bits of CommErrorFlags; lpStat receives the queue counts.
        /// </summary>
        internal abstract Boolean ClearCommError(IntPtr hPort, ref CommErrorFlags lpErrors, CommStat lpStat);
        internal abstract Boolean CloseHandle(IntPtr hObject);
        internal abstract IntPtr CreateEvent(Boolean bManualReset, Boolean bInitialState, string lpName);
        /// <summary>
        /// Takes only the name; the access, sharing and open flags are fixed by the implementation.
        /// </summary>
        internal abstract IntPtr CreateFile(string FileName);
        /// <summary>
        /// Both buffers are single UInt32 values passed by reference, so only a four-byte input and
        /// a four-byte output can be exchanged through this signature.
        /// </summary>
        internal abstract Boolean DeviceIoControl(IntPtr hDevice, UInt32 dwIoControlCode, ref UInt32 lpInBuffer, UInt32 nInBufferSize, ref UInt32 lpOutBuffer, UInt32 nOutBufferSize, ref UInt32 lpBytesReturned, IntPtr lpOverlapped);
        internal abstract Boolean EscapeCommFunction(IntPtr hPort, CommEscapes dwFunc);
        internal abstract Boolean FlushFileBuffers(IntPtr hPort);
        internal abstract Boolean GetCommModemStatus(IntPtr hPort, ref UInt32 lpModemStat);
        internal abstract Boolean GetCommState(IntPtr hPort, DCB lpDCB);
        internal abstract Boolean GetCommTimeouts(IntPtr hPort, CommTimeouts lpCommTimeouts);
        /// <summary>
        /// lpOverlapped is a raw pointer to unmanaged OVERLAPPED memory, such as the block
        /// FTSPCOverlapped allocates; bWait true blocks until the operation completes.
        /// </summary>
        internal abstract Boolean GetOverlappedResult(IntPtr hPort, IntPtr lpOverlapped, ref UInt32 lpNumberOfBytesTransferred, Boolean bWait);
        /// <summary>
        /// Takes int sizes; the Win32 override converts them to UInt32 and UIntPtr.
        /// </summary>
        internal abstract IntPtr LocalAlloc(int uFlags, int uBytes);
        internal abstract IntPtr LocalFree(IntPtr hMem);
        internal abstract Boolean PurgeComm(IntPtr hPort, UInt32 dwFlags);
        /// <summary>
        /// lpTargetPath is an unmanaged buffer of ucchMax ANSI characters; the return is the number
        /// of characters stored, or 0 on failure.
        /// </summary>
        internal abstract UInt32 QueryDosDevice(string lpDeviceName, IntPtr lpTargetPath, UInt32 ucchMax);
        /// <summary>
        /// ReadFile and WriteFile each have two overloads: one takes a managed byte array, the
        /// other an IntPtr to memory the caller owns and keeps valid for the whole operation.
        /// </summary>
        internal abstract Boolean ReadFile(IntPtr hPort, byte[] buffer, UInt32 cbToRead, ref UInt32 cbRead, IntPtr lpOverlapped);
        internal abstract Boolean ReadFile(IntPtr hPort, IntPtr buffer, UInt32 cbToRead, ref UInt32 cbRead, IntPtr lpOverlapped);
        internal abstract Boolean SetCommMask(IntPtr hPort, CommEventFlags dwEvtMask);
        internal abstract Boolean SetCommState(IntPtr hPort, DCB lpDCB);
        internal abstract Boolean SetCommTimeouts(IntPtr hPort, CommTimeouts lpCommTimeouts);
        /// <summary>
        /// Unlike the other overlapped-capable calls, this one takes a managed NativeOverlapped by
        /// reference rather than an IntPtr.
        /// </summary>
        internal abstract Boolean WaitCommEvent(IntPtr hPort, ref UInt32 lpEvtMask, ref NativeOverlapped lpOverlapped);
        /// <summary>
        /// Returns the raw Win32 wait code; dwMilliseconds of 0xFFFFFFFF waits without limit.
        /// </summary>
        internal abstract UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds);
        internal abstract Boolean WriteFile(IntPtr hPort, byte[] buffer, UInt32 cbToWrite, ref UInt32 cbWritten, IntPtr lpOverlapped);
        internal abstract Boolean WriteFile(IntPtr hPort, IntPtr buffer, UInt32 cbToWrite, ref UInt32 cbWritten, IntPtr lpOverlapped);
    }

    /// <summary>
    /// CommAPI over kernel32.dll.
    /// </summary>
    internal class WinCommAPI : CommAPI
    {
        /// <summary>
        /// Standard Win32 access-right bits; OR'ed together they request both directions,
        /// 0xC0000000.
        /// </summary>
        private const UInt32 GENERIC_READ = 0x80000000;
        private const UInt32 GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// OPEN_EXISTING makes CreateFile fail rather than create anything when the name does not
        /// exist.
        /// </summary>
        private const UInt32 OPEN_EXISTING = 3;
        /// <summary>
        /// Has the same bit value as GENERIC_WRITE; they go into separate CreateFile arguments, so
        /// they do not clash.
        /// </summary>
        private const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;

        #region Overrides
        internal override Boolean BuildCommDCB(string def, DCB lpDCB) { return WinBuildCommDCB(def, lpDCB); }
        internal override Boolean CancelIO(IntPtr hPort) { return WinCancelIo(hPort); }
        internal override Boolean ClearCommError(IntPtr hPort, ref CommErrorFlags lpErrors, CommStat lpStat) { return WinClearCommError(hPort, ref lpErrors, lpStat); }
        internal override Boolean CloseHandle(IntPtr hObject) { return WinCloseHandle(hObject); }
        /// <summary>
        /// IntPtr.Zero for the security attributes gives the event default security and a handle
        /// that is not inherited.
        /// </summary>
        internal override IntPtr CreateEvent(Boolean bManualReset, Boolean bInitialState, string lpName) { return WinCreateEvent(IntPtr.Zero, bManualReset, bInitialState, lpName); }

        /// <summary>
        /// Opens the port for reading and writing, unshared and overlapped.
        /// </summary>
        internal override IntPtr CreateFile(string FileName)
        {
            // Share mode 0 opens the port exclusively, so a second open of the same port fails
            // while this handle is held. FILE_FLAG_OVERLAPPED makes the handle accept overlapped
            // I/O. On failure Win32 CreateFile returns INVALID_HANDLE_VALUE (-1), not IntPtr.Zero.
            return WinCreateFile(FileName, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero);
        }

        internal override Boolean DeviceIoControl(IntPtr hDevice, UInt32 dwIoControlCode, ref UInt32 lpInBuffer, UInt32 nInBufferSize, ref UInt32 lpOutBuffer, UInt32 nOutBufferSize, ref UInt32 lpBytesReturned, IntPtr lpOverlapped)
        {
            return WinDeviceIoControl(hDevice, dwIoControlCode, ref lpInBuffer, nInBufferSize, ref lpOutBuffer, nOutBufferSize, ref lpBytesReturned, lpOverlapped);
        }

        internal override Boolean EscapeCommFunction(IntPtr hPort, CommEscapes dwFunc) { return WinEscapeCommFunction(hPort, dwFunc); }
        internal override Boolean FlushFileBuffers(IntPtr hPort) { return WinFlushFileBuffers(hPort); }
        internal override Boolean GetCommModemStatus(IntPtr hPort, ref UInt32 lpModemStat) { return WinGetCommModemStatus(hPort, ref lpModemStat); }
        internal override Boolean GetCommState(IntPtr hPort, DCB lpDCB) { return WinGetCommState(hPort, lpDCB); }
        internal override Boolean GetCommTimeouts(IntPtr hPort, CommTimeouts lpCommTimeouts) { return WinGetCommTimeouts(hPort, lpCommTimeouts); }
        internal override Boolean GetOverlappedResult(IntPtr hPort, IntPtr lpOverlapped, ref UInt32 lpNumberOfBytesTransferred, Boolean bWait) { return WinGetOverlappedResult(hPort, lpOverlapped, ref lpNumberOfBytesTransferred, bWait); }
        /// <summary>
        /// The int values pass through UInt32, so a negative value is reinterpreted as a large
        /// unsigned one; e.g. -1 becomes 0xFFFFFFFF.
        /// </summary>
        internal override IntPtr LocalAlloc(int uFlags, int uBytes) { return WinLocalAlloc((UInt32)uFlags, (UIntPtr)(UInt32)uBytes); }
        internal override IntPtr LocalFree(IntPtr hMem) { return WinLocalFree(hMem); }
        internal override Boolean PurgeComm(IntPtr hPort, UInt32 dwFlags) { return WinPurgeComm(hPort, dwFlags); }
        internal override UInt32 QueryDosDevice(string lpDeviceName, IntPtr lpTargetPath, UInt32 ucchMax) { return WinQueryDosDevice(lpDeviceName, lpTargetPath, ucchMax); }
        internal override Boolean ReadFile(IntPtr hPort, byte[] buffer, UInt32 cbToRead, ref UInt32 cbRead, IntPtr lpOverlapped) { return WinReadFile(hPort, buffer, cbToRead, ref cbRead, lpOverlapped); }
        internal override Boolean ReadFile(IntPtr hPort, IntPtr buffer, UInt32 cbToRead, ref UInt32 cbRead, IntPtr lpOverlapped) { return WinReadFile(hPort, buffer, cbToRead, ref cbRead, lpOverlapped); }
        internal override Boolean SetCommMask(IntPtr hPort, CommEventFlags dwEvtMask) { return WinSetCommMask(hPort, dwEvtMask); }
        internal override Boolean SetCommState(IntPtr hPort, DCB lpDCB) { return WinSetCommState(hPort, lpDCB); }
        internal override Boolean SetCommTimeouts(IntPtr hPort, CommTimeouts lpCommTimeouts) { return WinSetCommTimeouts(hPort, lpCommTimeouts); }
        internal override Boolean WaitCommEvent(IntPtr hPort, ref UInt32 lpEvtMask, ref NativeOverlapped lpOverlapped) { return WinWaitCommEvent(hPort, ref lpEvtMask, ref lpOverlapped); }
        internal override UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds) { return WinWaitForSingleObject(hHandle, dwMilliseconds); }
        internal override Boolean WriteFile(IntPtr hPort, byte[] buffer, UInt32 cbToWrite, ref UInt32 cbWritten, IntPtr lpOverlapped) { return WinWriteFile(hPort, buffer, cbToWrite, ref cbWritten, lpOverlapped); }
        internal override Boolean WriteFile(IntPtr hPort, IntPtr buffer, UInt32 cbToWrite, ref UInt32 cbWritten, IntPtr lpOverlapped) { return WinWriteFile(hPort, buffer, cbToWrite, ref cbWritten, lpOverlapped); }
        #endregion

        #region kernel32.dll
        /// <summary>
        /// The A entry points with CharSet.Ansi marshal strings as ANSI. BuildCommDCBA parses a
        /// mode string such as "9600,e,7,2" into the DCB, and [In, Out] copies the parsed fields
        /// back into the managed object.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "BuildCommDCBA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern Boolean WinBuildCommDCB(string lpDef, [In, Out] DCB lpDCB);

        [DllImport("kernel32.dll", EntryPoint = "CancelIo", SetLastError = true)]
        private static extern Boolean WinCancelIo(IntPtr hFile);

        /// <summary>
        /// [In, Out] makes the counts Windows writes into CommStat visible in the managed object
        /// after the call.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "ClearCommError", SetLastError = true)]
        private static extern Boolean WinClearCommError(IntPtr hFile, ref CommErrorFlags lpErrors, [In, Out] CommStat lpStat);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern Boolean WinCloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", EntryPoint = "CreateEventA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr WinCreateEvent(IntPtr lpEventAttributes, Boolean bManualReset, Boolean bInitialState, string lpName);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr WinCreateFile(string lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        private static extern Boolean WinDeviceIoControl(IntPtr hDevice, UInt32 dwIoControlCode, ref UInt32 lpInBuffer, UInt32 nInBufferSize, ref UInt32 lpOutBuffer, UInt32 nOutBufferSize, ref UInt32 lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", EntryPoint = "EscapeCommFunction", SetLastError = true)]
        private static extern Boolean WinEscapeCommFunction(IntPtr hFile, CommEscapes dwFunc);

        [DllImport("kernel32.dll", EntryPoint = "FlushFileBuffers", SetLastError = true)]
        private static extern Boolean WinFlushFileBuffers(IntPtr hFile);

        /// <summary>
        /// lpModemStat receives the MS_*_ON bits of the modem input lines.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCommModemStatus", SetLastError = true)]
        private static extern Boolean WinGetCommModemStatus(IntPtr hFile, ref UInt32 lpModemStat);

        [DllImport("kernel32.dll", EntryPoint = "GetCommState", SetLastError = true)]
        private static extern Boolean WinGetCommState(IntPtr hFile, [In, Out] DCB lpDCB);

        [DllImport("kernel32.dll", EntryPoint = "GetCommTimeouts", SetLastError = true)]
        private static extern Boolean WinGetCommTimeouts(IntPtr hFile, [In, Out] CommTimeouts lpCommTimeouts);

        [DllImport("kernel32.dll", EntryPoint = "GetOverlappedResult", SetLastError = true)]
        private static extern Boolean WinGetOverlappedResult(IntPtr hFile, IntPtr lpOverlapped, ref UInt32 lpNumberOfBytesTransferred, Boolean bWait);

        /// <summary>
        /// Returns IntPtr.Zero on failure; memory it returns must be released with LocalFree.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LocalAlloc", SetLastError = true)]
        private static extern IntPtr WinLocalAlloc(UInt32 uFlags, UIntPtr uBytes);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr WinLocalFree(IntPtr hMem);

        [DllImport("kernel32.dll", EntryPoint = "PurgeComm", SetLastError = true)]
        private static extern Boolean WinPurgeComm(IntPtr hFile, UInt32 dwFlags);

        [DllImport("kernel32.dll", EntryPoint = "QueryDosDeviceA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern UInt32 WinQueryDosDevice(string lpDeviceName, IntPtr lpTargetPath, UInt32 ucchMax);

        /// <summary>
        /// [Out] on the array copies the bytes read back into it; WriteFile's array has no [Out]
        /// because it is only read.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
        private static extern Boolean WinReadFile(IntPtr hFile, [Out] byte[] lpBuffer, UInt32 nNumberOfBytesToRead, ref UInt32 lpNumberOfBytesRead, IntPtr lpOverlapped);

        /// <summary>
        /// Same ReadFile entry point with a raw pointer; the caller must keep that memory valid
        /// until the read completes.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
        private static extern Boolean WinReadFile(IntPtr hFile, IntPtr lpBuffer, UInt32 nNumberOfBytesToRead, ref UInt32 lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", EntryPoint = "SetCommMask", SetLastError = true)]
        private static extern Boolean WinSetCommMask(IntPtr hFile, CommEventFlags dwEvtMask);

        [DllImport("kernel32.dll", EntryPoint = "SetCommState", SetLastError = true)]
        private static extern Boolean WinSetCommState(IntPtr hFile, [In, Out] DCB lpDCB);

        [DllImport("kernel32.dll", EntryPoint = "SetCommTimeouts", SetLastError = true)]
        private static extern Boolean WinSetCommTimeouts(IntPtr hFile, [In, Out] CommTimeouts lpCommTimeouts);

        /// <summary>
        /// lpEvtMask receives the EV_* bits of CommEventFlags that ended the wait.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "WaitCommEvent", SetLastError = true)]
        private static extern Boolean WinWaitCommEvent(IntPtr hFile, ref UInt32 lpEvtMask, ref NativeOverlapped lpOverlapped);

        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
        private static extern UInt32 WinWaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds);

        [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
        private static extern Boolean WinWriteFile(IntPtr hFile, byte[] lpBuffer, UInt32 nNumberOfBytesToWrite, ref UInt32 lpNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
        private static extern Boolean WinWriteFile(IntPtr hFile, IntPtr lpBuffer, UInt32 nNumberOfBytesToWrite, ref UInt32 lpNumberOfBytesWritten, IntPtr lpOverlapped);
        #endregion
    }
}
