namespace ZaltaVex
{
	/// <summary>
	/// A message store of the MAPI session.
	/// </summary>
	public interface Store
	{
		bool Default { get; }

		string DisplayName { get; set; }

		Properties Property { get; }

		string SentFolderID { get; }

		string StoreID { get; }
	}
}
