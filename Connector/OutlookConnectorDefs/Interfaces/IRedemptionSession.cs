namespace Zaltavex.OutlookConnectorDefs.Interfaces
{
    /// <summary>
    /// The session IOutlookAddin.EstablishSession opens. Nothing calls its members yet.
    /// </summary>
    public interface IRedemptionSession
    {
    }
}
