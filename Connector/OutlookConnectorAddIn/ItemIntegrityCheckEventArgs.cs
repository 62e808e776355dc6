/*
 * Carries one ExpirableItem to event handlers; the item is set in the constructor and cannot be
 * replaced from outside.
 */
using System;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorAddIn.Tools;

namespace Zaltavex.OutlookConnectorAddIn
{
	public class ItemIntegrityCheckEventArgs : EventArgs
	{
		public ExpirableItem Item { get; private set; }
		public ItemIntegrityCheckEventArgs(ExpirableItem expiredItem)
		{
			Item = expiredItem;
		}
	}
}
