/*
 * The Win32 calls the wait window uses to bring the host's window to the front.
 */
using System;
using System.Runtime.InteropServices;
using static Brarovo.Front.Api.SolbeTia.Views.WaitWindow;

namespace Brarovo.Front.Api.SolbeTia
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern bool AllowSetForegroundWindow(int dwProcessId);

        [DllImport("user32.dll")]
        internal static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
