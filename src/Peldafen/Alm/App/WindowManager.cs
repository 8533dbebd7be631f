using System;
using System.Collections.Generic;
using System.Text;

namespace Peldafen.Alm.App
{
    /// <summary>
    /// Lists top-level windows through <see cref="SafeNativeMethods"/>.
    /// </summary>
    internal static class WindowManager
    {
        private const int MaxTextLength = 256;

        /// <summary>
        /// Returns the handle (Item1) and title (Item2) of each top-level window of the given
        /// class, or of every class when it is null.
        /// </summary>
        internal static List<Tuple<IntPtr, string>> EnumWindows(string windowClassName)
        {
            var windows = new List<Tuple<IntPtr, string>>();
            SafeNativeMethods.EnumWindows((hWnd, lParam) =>
            {
                var className = new StringBuilder(MaxTextLength);
                SafeNativeMethods.GetClassName(hWnd, className, className.Capacity);
                if (windowClassName == null || className.ToString() == windowClassName)
                {
                    var title = new StringBuilder(MaxTextLength);
                    SafeNativeMethods.GetWindowText(hWnd, title, title.Capacity);
                    windows.Add(Tuple.Create(hWnd, title.ToString()));
                }
                return true;
            }, 0);
            return windows;
        }
    }
}
