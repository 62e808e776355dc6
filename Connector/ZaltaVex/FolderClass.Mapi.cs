using System;

namespace ZaltaVex
{
	/// <summary>
	/// Opening a folder, and the message and folder operations that go through it.
	/// </summary>
	public partial class FolderClass
	{
		private const uint PR_MESSAGE_CLASS = 0x001A001F;

		public unsafe FolderClass(IMAPIFolder* iMapiFolder, Folder parent)
		{
			this.m_iMapiFolder = iMapiFolder;
			this.m_iMapiProp = (IMAPIProp*)iMapiFolder;
			this.m_parent = parent;
			this.releaseLock = new object();
			this.m_properties = this.GetProperties();
			this.m_hidden = this.IsHidden();
		}

		/// <summary>
		/// A new message of the class in this folder, stored by its Save.
		/// </summary>
		public virtual unsafe Item CreateItem(string messageClass)
		{
			IMessage* message = this.m_iMapiFolder->CreateMessage();
			((IMAPIProp*)message)->SetProp(PR_MESSAGE_CLASS, messageClass);
			return Session.Wrap(message, this);
		}

		/// <summary>
		/// Moves the message to the folder and opens it there.
		/// </summary>
		public virtual unsafe Item MoveMessage(string entryId, Folder folder)
		{
			string movedId = this.m_iMapiFolder->CopyMessage(entryId, ((FolderClass)folder).MapiFolder, true);
			GC.KeepAlive(this);
			return Session.GetItemByEntryID(movedId);
		}

		public virtual unsafe void DeleteMessage(string entryId)
		{
			this.m_iMapiFolder->DeleteMessage(entryId);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Deletes this folder from its parent; released afterwards when asked.
		/// </summary>
		public virtual unsafe void Remove(bool release)
		{
			IMAPIFolder* parent = Session.LpSession->OpenFolder(this.m_iMapiFolder->ParentEntryID);
			if (parent != null)
			{
				parent->DeleteFolder(this.m_iMapiFolder->EntryID);
				parent->Release();
			}
			if (release)
			{
				this.Release();
			}
		}

		public virtual unsafe void Release()
		{
			lock (this.releaseLock)
			{
				if (this.m_iMapiFolder != null)
				{
					this.m_iMapiFolder->Release();
					this.m_iMapiFolder = null;
					this.m_iMapiProp = null;
				}
			}
		}
	}
}
