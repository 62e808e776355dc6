using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.RequestResults
{
	/// <summary>
	/// Result of update folders request
	/// </summary>
	public class GetFoldersResult
	{
		/// <summary>
		/// Tree of Zaltavex folders obtained.
		/// </summary>
		public Folder RootFolder { get; private set; }

		/// <summary>
		/// Constructs new update folders result.
		/// </summary>
		/// <param name="folder">Zaltavex folder.</param>
		public GetFoldersResult( Folder folder)
		{
			// The folder is stored as given; a null folder is not rejected here.
			this.RootFolder = folder;
		}
	}
}
