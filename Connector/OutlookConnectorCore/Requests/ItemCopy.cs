/*
 * Request to copy listed items into a target folder, or to move them when Move is set.
 */
using System.Collections.Generic;

namespace Zaltavex.OutlookConnectorCore.Requests
{
	public class ItemCopy : Base.RequestBase
	{
		public string TargetFolderID { get; private set; }

		public List<string> Items { get; private set; }

		public bool Move { get; private set; }

		public ItemCopy(string entryID, List<string> items, bool move)
		{
			TargetFolderID = entryID;
			Items = items;
			Move = move;
		}

		public override string GetHashKey()
		{
			// The key keeps the item order and leaves out Move, so a copy and a move of the same
			// items share one key.
			return "5_" + TargetFolderID + "_" + string.Join("_", Items.ToArray());
		}
	} // class ItemCopy

} // namespace Zaltavex.OutlookConnectorCore.Requests
