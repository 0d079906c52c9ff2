/*
 * Declares Win32 window, menu and process calls for direct use, and wraps one of them.
 * GetCurrentThreadId asks kernel32 for the OS thread id on NT-family Windows, and otherwise
 * returns the managed thread id, which is a different kind of id.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zaldalor.Utils
{
    /// <summary>
    /// The Win32 calls of user32 and kernel32 that the utilities make. Off Windows these DLLs are
    /// absent; the thread id then comes from the managed thread.
    /// </summary>
    public static class Interop32
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        public static extern int GetMenuItemCount(IntPtr hMenu);

        [DllImport("user32.dll")]
        public static extern bool RemoveMenu(IntPtr hMenu, int uPosition, int uFlags);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool IsWow64Process(IntPtr hProcess, out bool wow64Process);

        /// <summary>
        /// Private and renamed so that callers go through GetCurrentThreadId and its platform
        /// check.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern int Win32GetCurrentThreadId();

        public static int GetCurrentThreadId()
        {
            // Other platforms have no kernel32.dll to load, so the import is called only when the
            // platform is Win32NT.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return Win32GetCurrentThreadId();
            return Thread.CurrentThread.ManagedThreadId;
        }
    }
}
