/*
 * One recipient of a message: display name, address, entry id, type and status values.
 */
namespace ZaltaVex
{
	public interface IRecipient
	{
		string Email { get; set; }

		string EntryID { get; set; }

		int Flag { get; set; }

		string Name { get; set; }

		bool Organizer { get; set; }

		int TrackingStatus { get; set; }

		int Type { get; set; }
	}
}
