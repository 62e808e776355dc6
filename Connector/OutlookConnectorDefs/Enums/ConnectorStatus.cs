/*
 * Online or offline state of the connector, Online being zero.
 */
namespace Zaltavex.OutlookConnectorDefs.Enums
{
    public enum ConnectorStatus
    {
        Online,
        Offline
    }
}
