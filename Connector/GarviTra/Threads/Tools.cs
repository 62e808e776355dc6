using System;

namespace Zaltavex.GarviTra.Threads
{
    /// <summary>
    /// A parameterless callback, run as a unit of work on a worker thread.
    /// </summary>
    public delegate void DoWorkerThreadHandler();

    /// <summary>
    /// Event queue signaling
    /// </summary>
    public delegate void QueueEventDelegate(object sender, EventArgs args);

    /// <summary>
    /// Events for per-folder update queues
    /// </summary>
    public delegate void FolderQueueEventDelegate(object sender, EventArgs args);

}
