namespace ZaltaVex
{
	/// <summary>
	/// A folder opened through MAPI.
	/// </summary>
	public interface Folder
	{
		string EntryID { get; set; }

		string Name { get; set; }

		int Hidden { get; set; }

		Folder Parent { get; }

		Properties Property { get; }

		/// <summary>
		/// A new, unsaved message of the given class; IPM.Appointment gives an AppointmentClass.
		/// </summary>
		Item CreateItem(string messageClass);

		void Remove();

		void Release();
	}
}
