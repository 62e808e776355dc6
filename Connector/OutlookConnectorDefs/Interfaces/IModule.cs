/*
 * Contract for a named module that can be stopped and reports IsAborting.
 */
namespace Zaltavex.OutlookConnectorDefs.Interfaces
{
    public interface IModule
    {
        string Name { get; }

        bool IsAborting { get; }

        void Stop();
    }
}
