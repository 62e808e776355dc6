/*
 * Contract for an item that exposes readable and writable string Content.
 */
namespace Zaltavex.OutlookConnectorDefs.Interfaces
{
    public interface IConnectorItem
    {
        string Content { get; set; }
    }
}
