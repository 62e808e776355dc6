/*
 * Brings a given window to the front. It briefly joins our window's thread input queue with the
 * queue of the thread owning the current foreground window, because Windows may otherwise refuse
 * SetForegroundWindow. Failures are only logged, never thrown.
 */
using Zaltavex.GarviTra.Log;
using System;
using System.Runtime.InteropServices;

namespace Setup.Core
{
    public class ForegroundUtils
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);

        [DllImport("user32.dll")]
        private static extern IntPtr AttachThreadInput(IntPtr idAttach, IntPtr idAttachTo, int fAttach);
        
        public static void ToForeground(IntPtr ourHwnd)
        {
            try
            {
                IntPtr hCurWnd = GetForegroundWindow();
                if (hCurWnd == ourHwnd)
                {
                    return;
                }
                // dwMyID holds the thread owning the current foreground window and dwCurID the
                // thread owning ourHwnd. The zero second argument skips fetching the process id.
                IntPtr dwMyID = GetWindowThreadProcessId(hCurWnd, IntPtr.Zero);
                IntPtr dwCurID = GetWindowThreadProcessId(ourHwnd, IntPtr.Zero);
                if (dwMyID != dwCurID)
                {
                    // The order is attach, switch, then detach. Leaving the queues attached would
                    // keep the two threads sharing input state.
                    AttachThreadInput(dwCurID, dwMyID, 1);
                    SetForegroundWindow(ourHwnd);
                    AttachThreadInput(dwCurID, dwMyID, 0);
                }
                else
                {
                    SetForegroundWindow(ourHwnd);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteEx("Failed to move Window foreground", ex);
            }
        }
    }
}
