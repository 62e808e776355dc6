/*
 * Request to sync the properties of the object with the given entry ID; Force defaults to false
 * and is part of the key.
 */
namespace Zaltavex.OutlookConnectorCore.Requests
{
	public class PropertySynchronization : Base.RequestBase
	{
		public string EntryID { get; private set; }

		public bool Force { get; private set; }

		public PropertySynchronization(string entryID)
		{
			EntryID = entryID;
			Force = false;
		}

		public PropertySynchronization(string entryID, bool force)
		{
			EntryID = entryID;
			Force = force;
		}

		public override string GetHashKey()
		{
			// Forced and unforced requests for one ID queue apart, for example 8_E_True and
			// 8_E_False.
			return string.Format("8_{0}_{1}", EntryID, Force);
		}

	} // class PropertySynchronization

} // namespace Zaltavex.OutlookConnectorCore.Requests
