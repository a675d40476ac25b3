using System;
using System.Runtime.InteropServices;

namespace Brarovo.Front.Api.FiskalyService
{
    /// <summary>
    /// The user32 calls the plug-in's windows make to stack themselves over the front window.
    /// </summary>
    internal static class WindowHelpers
    {
        /// <summary>
        /// Field order matches the user32 RECT layout. Sequential keeps that order for marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// The return value tells whether the window was already disabled, not whether the call
        /// succeeded.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
    }
}
