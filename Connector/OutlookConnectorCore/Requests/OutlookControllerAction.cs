/*
 * Request for an add, body add, remote add or remote update on one or more items. A single item is
 * wrapped in a one-element list.
 */
using System;
using System.Collections.Generic;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCore.Requests
{
	public class OutlookControllerAction : Base.RequestBase
	{
		public enum ActionType
		{
			Add,

			AddBody,

			RemoteAdd,

			RemoteUpdate
		}

		public List<Item> SyncedItems { get; private set; }

		public ActionType AType { get; private set; }

		public OutlookControllerAction(Item item, ActionType actionType) : this(new List<Item> { item }, actionType)
		{
		}

		public OutlookControllerAction(List<Item> items, ActionType actionType)
		{
			SyncedItems = items;
			AType = actionType;
		}

		public override string GetHashKey()
		{
			// Every item forms the key, so lists that differ in any item stay distinct.
			List<string> eids = new List<string>();
			foreach (Item it in SyncedItems)
				eids.Add((it == null) ? "NULL" : it.EntryID);
			string eid = String.Join(",", eids.ToArray());

			// Example: items A then B with AddBody give 7_A,B_AddBody; the key changes if the
			// order changes.
			return "7_" + String.Format("{0}_{1}", eid, AType);
		}
	} // class OutlookControllerAction

} // namespace Zaltavex.OutlookConnectorCore.Requests
