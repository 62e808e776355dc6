namespace ZaltaVex
{
	/// <summary>
	/// Property access of a MAPI object, by tag or by named property schema name
	/// (http://schemas.microsoft.com/mapi/proptag/..., /mapi/id/{guid}/..., /mapi/string/{guid}/...).
	/// A missing property reads as null.
	/// </summary>
	public interface Properties
	{
		object GetProperty(uint dwProp);

		object GetProperty(string name);

		bool SetProperty(uint dwProp, object value);

		bool SetProperty(string name, object value);

		bool SetProperty(uint dwProp, bool? value);

		bool SetProperty(uint dwProp, ushort? value);

		/// <summary>
		/// The property tag a schema name resolves to (named properties get their id here).
		/// </summary>
		long GetPropertyId(string name);

		/// <summary>
		/// The value of an Outlook user property (the PS_PUBLIC_STRINGS named property of that
		/// name), or null.
		/// </summary>
		object GetUserProperty(string name);
	}
}
