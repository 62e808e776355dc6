using Zaltavex.OutlookConnectorAddIn.Tools;

namespace Zaltavex.OutlookConnectorCore.Requests
{
	public class IntegrityCheck : Base.RequestBase
	{
		private ExpirableItem m_expirableItem = null;

		/// <summary>
		/// Gets Item.
		/// </summary>
		public ExpirableItem Item => m_expirableItem;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="expirableItem">ExpirableItem object.</param>
		public IntegrityCheck(ExpirableItem expirableItem)
		{
			m_expirableItem = expirableItem;
		}

		public override string GetHashKey()
		{
			// Keyed by entry id only, so a second check for the same item is dropped while the
			// first waits.
			return string.Format("42321_{0}", m_expirableItem.EntryId);
		}
	} // class IntegrityCheck

} // namespace Zaltavex.OutlookConnectorCore.Requests
