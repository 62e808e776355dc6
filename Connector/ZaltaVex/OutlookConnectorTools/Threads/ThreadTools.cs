/*
 * Exposes kernel32's GetCurrentThreadId, the native ID of the calling thread.
 */
using System.Runtime.InteropServices;
namespace ZaltaVex.OutlookConnectorTools.Threads
{
    public static class ThreadTools
    {
        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();
    }
}
