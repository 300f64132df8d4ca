using System;
using System.Runtime.InteropServices;

namespace Obrotro.Health.api.Win32API
{
    /// <summary>
    /// Functions of kernel32.dll
    /// </summary>
    public static class Kernel32API
    {
        /// <summary>
        /// Sets the working set limits of a process; -1 for both trims it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetProcessWorkingSetSize(IntPtr hProcess, int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize);

        /// <summary>
        /// The operating system's id of the calling thread
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        public static extern uint GetCurrentWin32ThreadId();

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, EntryPoint = "LoadLibraryA")]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);
    }

    /// <summary>
    /// Functions of wtsapi32.dll
    /// </summary>
    public static class Wts32API
    {
        /// <summary>
        /// Queries one piece of session information; the buffer is freed with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
        public static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr pMemory);
    }

    /// <summary>
    /// Session information classes of WTSQuerySessionInformation
    /// </summary>
    public enum WTS_INFO_CLASS
    {
        WTSClientProtocolType = 16
    }

    /// <summary>
    /// Functions of shlwapi.dll
    /// </summary>
    public static class ShlwAPI
    {
        /// <summary>
        /// Checks the operating system against an OS_* selector, e.g. 29 for a server.
        /// </summary>
        [DllImport("shlwapi.dll", SetLastError = true)]
        public static extern bool IsOS(int dwOS);
    }
}
