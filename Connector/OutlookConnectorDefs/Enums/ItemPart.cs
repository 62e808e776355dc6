/*
 * Which part of an item applies: Headers (zero), Body, All or NoMessage.
 */
namespace Zaltavex.OutlookConnectorDefs.Enums
{
    public enum ItemPart
    {
        Headers = 0,
        Body,
        All,
        NoMessage
    }
}
