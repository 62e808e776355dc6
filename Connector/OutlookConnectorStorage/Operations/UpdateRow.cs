/*
 * Holds no state, and its constructor performs no work.
 */
namespace Zaltavex.OutlookConnectorStorage.Operations
{
    public class UpdateRow
    {
        public UpdateRow()
        {
        }
    }
}
