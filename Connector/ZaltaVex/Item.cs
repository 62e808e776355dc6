/*
 * Members every message wrapper exposes: identity and parent folder, property access, recipient
 * and attachment lists, common header fields, and saving, removing, moving and releasing the
 * underlying message.
 */
using System;

namespace ZaltaVex
{
	/// <summary>
	/// A message opened through MAPI: ItemClass, or AppointmentClass for appointments.
	/// </summary>
	public interface Item
	{
		string EntryID { get; set; }

		string ParentEntryID { get; set; }

		Folder Parent { get; }

		Properties Property { get; }

		IRecipients Recipients { get; }

		IAttachments Attachments { get; }

		string MsgClass { get; set; }

		string Subject { get; set; }

		string Body { get; set; }

		string HtmlBody { get; set; }

		string Categories { get; set; }

		int Sensitivity { get; set; }

		DateTime CreationTime { get; set; }

		DateTime LastModificationTime { get; set; }

		void Save();

		void Remove();

		Item MoveTo(Folder folder);

		Item MoveTo(string folderId);

		void Release();
	}
}
