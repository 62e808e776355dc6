/*
 * Contract for a task that can be started and aborted and reports whether it is completed, pending
 * or failed.
 */
namespace Zaltavex.OutlookConnectorDefs.Interfaces
{
    public interface ITask
    {
        bool IsCompleted { get; }

        bool IsPending { get; }

        bool IsFailed { get; }

        void Start();

        void Abort();
    }
}
