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
			// Only the first item forms the key; lists sharing a first item and action type
			// collapse. An empty list throws here.
			string eid = (SyncedItems[0] == null) ? "NULL" : SyncedItems[0].EntryID;

			return "7_" + String.Format("{0}_{1}", eid, AType);
		}
	} // class OutlookControllerAction

} // namespace Zaltavex.OutlookConnectorCore.Requests
