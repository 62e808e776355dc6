/*
 * Event data carrying only whether a network operation succeeded, fixed at construction.
 */
using System;

namespace Setup.Core
{
    public class NetworkEventArgs : EventArgs
    {
        public bool Success { get; private set; }
        public NetworkEventArgs(bool success)
        {
            Success = success;
        }
    }
}
