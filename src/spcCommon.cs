using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SelroLix.SPC
{
    /// <summary>
    /// Turns the thread's Win32 last error into an FTSPCException. Both methods always throw.
    /// </summary>
    internal class spcCommon
    {
        /// <summary>
        /// Reads the code that FTSPCControl.SetLastError stored, which Marshal.GetLastWin32Error
        /// does not see.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        private static extern UInt32 GetLastError();

        internal void CreateExceptionAndError(string where)
        {
            int code = (int)GetLastError();
            throw new FTSPCException(code, new Win32Exception(code).Message + " (" + where + ")");
        }

        internal void CreateExceptionAndError(int code, string where)
        {
            FTSPCControl.SetLastError((UInt32)code);
            CreateExceptionAndError(where);
        }
    }
}
