/*
 * Wraps an appointment message. The constructor reads the entry ids, properties, recipients and
 * attachments at once. Save refreshes the ids after storing, and Release frees the message, its
 * attachments and the address book under one lock. The parent folder is opened from the stored
 * parent id only on first use.
 */
namespace ZaltaVex
{
	/// <summary>
	/// Opening, saving and releasing an appointment message.
	/// </summary>
	public partial class AppointmentClass
	{
		public unsafe AppointmentClass(IMessage* iMessage, IAddrBook* iAddrBook, Folder parent)
		{
			this.m_iMessage = iMessage;
			this.m_iMapiProp = (IMAPIProp*)iMessage;
			this.m_iAddrBook = iAddrBook;
			this.m_entryId = iMessage->EntryID;
			this.m_parent_entryId = iMessage->ParentEntryID;
			this.m_parent = parent;
			this.m_properties = this.GetProperties();
			this.m_recipients = MapiLists.Recipients(iMessage, iAddrBook);
			this.m_attachments = MapiLists.Attachments(iMessage);
			this.releaseLock = new object();
		}

		/// <summary>
		/// Stores the appointment; a new one gets its EntryID here.
		/// </summary>
		public virtual unsafe void Save()
		{
			this.m_iMapiProp->SaveChanges();
			// The ids are read again after SaveChanges because a new message gets its ids from the
			// store only when it is saved.
			this.m_entryId = this.m_iMessage->EntryID;
			this.m_parent_entryId = this.m_iMessage->ParentEntryID;
		}

		public virtual unsafe void Release()
		{
			lock (this.releaseLock)
			{
				// The null check, and the nulling that follows under the lock, make a repeated
				// Release do nothing.
				if (this.m_iMessage != null)
				{
					this.m_attachments.Release();
					this.m_iMessage->Release();
					this.m_iMessage = null;
					this.m_iMapiProp = null;
				}
				// The address book is a separate reference from Session.Wrap's OpenAddressBook
				// call, so it is released apart from the message.
				if (this.m_iAddrBook != null)
				{
					this.m_iAddrBook->Release();
					this.m_iAddrBook = null;
				}
			}
		}

		private Folder GetParent()
		{
			if (this.m_parent == null)
			{
				// The folder is opened lazily when the wrapper was built without a parent, as
				// Session.GetItemByEntryID builds it. It stays null when the parent id is empty or
				// there is no session.
				this.m_parent = Session.GetFolderByEntryID(this.m_parent_entryId);
			}
			return this.m_parent;
		}
	}
}
