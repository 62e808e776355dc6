/*
 * Common base for the result types passed to OperationCompleted. It adds no data of its own.
 */
using System;

namespace Zaltavex.OutlookConnectorCore.Core.Operations.Arguments
{
    public class ThreadOperationCompletedEventArgs : EventArgs
    {
        public ThreadOperationCompletedEventArgs() : base() {}
    }
}
