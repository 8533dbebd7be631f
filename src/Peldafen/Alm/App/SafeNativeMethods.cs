using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Peldafen.Alm.App
{
    /// <summary>
    /// Wrappers for native methods used in this application.
    /// </summary>
    internal static class SafeNativeMethods
    {
        /// <summary>
        /// Delegate for notifications invoked by EnumWindows <see cref="EnumWindows(EnumWindowsProc, int)"/>
        /// for each top-level window.
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="lParam"></param>
        /// <returns></returns>
        internal delegate bool EnumWindowsProc(IntPtr hWnd, int lParam);

        /// <summary>
        /// Enumerates all top-level windows on the screen by passing the handle to
        /// each window to a callback function.
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-enumwindows"/>
        /// </summary>
        /// <param name="lpEnumFunc"></param>
        /// <param name="lParam"></param>
        /// <returns>If the function succeeds, the return value is nonzero. If the function fails, the return value is zero.</returns>
        [DllImport("user32.dll")]
        internal static extern int EnumWindows(EnumWindowsProc lpEnumFunc, int lParam);

        /// <summary>
        /// Obtains the name of the specified window's class.
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-getclassnamea"/>
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="lpString"></param>
        /// <param name="nMaxCount"></param>
        /// <returns>If the function succeeds, the return value is the number of characters copied to the buffer,
        /// not including the terminating null character. If the function fails, the return value is 0.</returns>
        [DllImport("user32.dll")]
        internal static extern int GetClassName(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
        
        /// <summary>
        /// Obtains the window title text of the window, if it has have one.
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-getwindowtextw"/>
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="lptrString"></param>
        /// <param name="nMaxCount"></param>
        /// <returns>If the function succeeds, the return value is the length, in characters, of the copied string, not
        /// including the terminating null character.If the window has no title bar or text, if the title bar is empty,
        /// or if the window or control handle is invalid, the return value is zero.</returns>
        [DllImport("user32")]
        internal static extern int GetWindowText(IntPtr hwnd, StringBuilder lptrString, int nMaxCount);

        /// <summary>
        /// Retrieves the identifier of the thread that created the specified window and, optionally, the identifier
        /// of the process that created the window.
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="processId"></param>
        /// <returns>The return value is the identifier of the thread that created the window.</returns>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int GetWindowThreadProcessId(IntPtr hwnd, out IntPtr processId);
    }
}
