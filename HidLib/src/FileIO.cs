/*
 * kernel32 declarations for overlapped transfers on a device path. CreateFile opens the handle,
 * and ReadFile or WriteFile may return before the transfer ends. The caller then waits on an event
 * from CreateEvent with WaitForSingleObject, reads the byte count with GetOverlappedResult, or
 * abandons the transfer with CancelIo.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace HidLib
{
    /// <summary>
    /// kernel32 file and event functions used for overlapped HID report transfers.
    /// </summary>
    internal static class FileIO
    {
        internal const int FILE_SHARE_READ = 1;
        internal const int FILE_SHARE_WRITE = 2;
        internal const int OPEN_EXISTING = 3;
        /// <summary>
        /// A uint because 0x80000000 is outside int range; OR the two flags together for read-write
        /// access.
        /// </summary>
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// With this flag, a read's buffer must stay valid until the overlapped transfer completes
        /// or is cancelled.
        /// </summary>
        internal const int FILE_FLAG_OVERLAPPED = 0x40000000;
        internal const int WAIT_OBJECT_0 = 0;
        /// <summary>
        /// WaitForSingleObject returns this when the timeout passes before the event is signalled.
        /// </summary>
        internal const int WAIT_TIMEOUT = 0x102;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern SafeFileHandle CreateFile(string A_FileName, uint A_DesiredAccess, int A_ShareMode, IntPtr A_SecurityAttributes, int A_CreationDisposition, int A_FlagsAndAttributes, int A_Template);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CancelIo(SafeFileHandle hFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetOverlappedResult(SafeFileHandle hFile, IntPtr lpOverlapped, ref int lpNumberOfBytesTransferred, bool bWait);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadFile(SafeFileHandle hFile, IntPtr lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool WriteFile(SafeFileHandle hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, IntPtr lpOverlapped);
    }
}
