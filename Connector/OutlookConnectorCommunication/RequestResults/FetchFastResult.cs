using System.Collections.Generic;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.RequestResults
{
	/// <summary>
	/// Contains a retrieved items by fetch fast request
	/// </summary>
	public class FetchFastResult
	{
		/// <summary>
		/// Retrieved structure items
		/// </summary>
		public List<Item> Items
		{
			get;
			private set;
		}

		/// <summary>
		/// Details of messages that have been expunged since the sender's last report 
		/// in an active session or by the EXPUNGED response code at the last selection
		/// </summary>
		public string Vanished
		{
			get;
			set;
		}

		/// <summary>
		/// Indicates the change to a mailbox
		/// </summary>
		public long ModSeq
		{
			get;
			set;
		}

		/// <summary>
		/// Constructs the fast fetch result object
		/// </summary>
		public FetchFastResult()
		{
			// The list is created here so callers can add items without a null check.
			this.Items = new List<Item>();
			// Vanished starts empty and mod sequence zero until the fetch fills them in.
			this.Vanished = string.Empty;
			this.ModSeq = 0;
		}
	}
}
