namespace Zaltavex.OutlookConnectorDefs.Interfaces
{
    /// <summary>
    /// A folder as IOutlookAddin and IDatabase take it. Nothing calls its members yet.
    /// </summary>
    public interface IFolder
    {
    }
}
