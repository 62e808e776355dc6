/*
 * Wraps a message that is not an appointment the same way AppointmentClass does, but with no
 * address book, and it guards Release with a SpinLock. MapiLists builds the lists both wrappers
 * hold. It copies each recipient row's display name and e-mail address into a RecipientClass that
 * carries the row index, and it opens each attachment as an AttachmentClass.
 */
using System.Collections.Generic;

namespace ZaltaVex
{
	/// <summary>
	/// Opening, saving and releasing a message, and the recipient and attachment lists read from
	/// it.
	/// </summary>
	public partial class ItemClass
	{
		public unsafe ItemClass(IMessage* iMessage, Folder parent)
			: this()
		{
			this.m_iMessage = iMessage;
			this.m_iMapiProp = (IMAPIProp*)iMessage;
			this.m_entryId = iMessage->EntryID;
			this.m_parent_entryId = iMessage->ParentEntryID;
			this.m_parent = parent;
			this.m_properties = this.GetProperties();
			// The recipients get a null address book here, whereas appointments pass the session's
			// address book.
			this.m_recipients = MapiLists.Recipients(iMessage, null);
			this.m_attachments = MapiLists.Attachments(iMessage);
		}

		/// <summary>
		/// Stores the message; a new one gets its EntryID here.
		/// </summary>
		public virtual unsafe void Save()
		{
			this.m_iMapiProp->SaveChanges();
			// The ids are read again after SaveChanges, because a newly created message has its
			// ids assigned only by the store.
			this.m_entryId = this.m_iMessage->EntryID;
			this.m_parent_entryId = this.m_iMessage->ParentEntryID;
		}

		public virtual unsafe void Release()
		{
			bool taken = false;
			try
			{
				// Enter sets taken only once the lock is actually held, so the finally block exits
				// only a lock that was entered.
				this.spinLock.Enter(ref taken);
				// Nulling the pointers below makes a second Release skip the COM calls.
				if (this.m_iMessage != null)
				{
					this.m_attachments.Release();
					this.m_iMessage->Release();
					this.m_iMessage = null;
					this.m_iMapiProp = null;
				}
			}
			finally
			{
				if (taken)
				{
					this.spinLock.Exit();
				}
			}
		}

		private Folder GetParent()
		{
			if (this.m_parent == null)
			{
				// The parent is opened lazily by its EntryID when the item was opened without one,
				// and the result is cached.
				this.m_parent = Session.GetFolderByEntryID(this.m_parent_entryId);
			}
			return this.m_parent;
		}
	}

	/// <summary>
	/// The recipient and attachment lists of a message, as the item wrappers hold them.
	/// </summary>
	internal static class MapiLists
	{
		private const uint PR_DISPLAY_NAME = 0x3001001F;
		private const uint PR_EMAIL_ADDRESS = 0x3003001F;

		public static unsafe IRecipients Recipients(IMessage* message, IAddrBook* addrBook)
		{
			RecipientsClass recipients = new RecipientsClass(message, addrBook);
			recipients.Recipients = new List<IRecipient>();
			// Rows are read by index from 0 to RecipientCount minus 1, and that index is kept as
			// RowID.
			for (int i = 0; i < message->RecipientCount; i++)
			{
				IMAPIProp* row = message->GetRecipient(i);
				RecipientClass recipient = new RecipientClass(message, addrBook);
				recipient.Name = row->GetProp(PR_DISPLAY_NAME) as string;
				recipient.Email = row->GetProp(PR_EMAIL_ADDRESS) as string;
				recipient.RowID = i;
				// Each row is released right after its two values are copied; the RecipientClass
				// gets the strings, the row index and the message and address book pointers, not
				// the row.
				row->Release();
				recipients.Recipients.Add(recipient);
			}
			// Count is taken from the list, so three rows read give a Count of 3.
			recipients.Count = (uint)recipients.Recipients.Count;
			return recipients;
		}

		public static unsafe IAttachments Attachments(IMessage* message)
		{
			AttachmentsClass attachments = new AttachmentsClass();
			attachments.Items = new List<IAttachment>();
			for (int i = 0; i < message->AttachmentCount; i++)
			{
				// Each attachment stays open inside its AttachmentClass until that object's
				// Release runs.
				attachments.Items.Add(new AttachmentClass(message->GetAttachment(i)));
			}
			attachments.Count = (uint)attachments.Items.Count;
			return attachments;
		}
	}
}
