using System;

namespace Zaltavex.OutlookConnectorDefs.Enums
{
    /// <summary>
    /// Status of currently executed progress.
    /// </summary>
    public enum ProgressStatus
    {
        /// <summary>
        /// Progress just reports a progress.
        /// </summary>
        Info = 0,

        /// <summary>
        /// Progress reports a warning.
        /// </summary>
        Warning,

        /// <summary>
        /// Progress reports an error.
        /// </summary>
        Error,

        /// <summary>
        /// Progress has been finished.
        /// </summary>
        Completed,

        /// <summary>
        /// Aborted before completion
        /// </summary>
        Aborted,

        /// <summary>
        /// Nothing is running
        /// </summary>
        Idle
    }
}
