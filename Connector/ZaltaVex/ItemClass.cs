/*
 * Exposes a native message as an item whose text, time, size and flag values are read and written
 * through the Properties wrapper, either by numeric tag or by a named-property string. Each access
 * is followed by GC.KeepAlive, so the instance stays reachable until the call returns. Entry IDs
 * are plain fields rather than stored properties. Moving and removing go through the parent
 * folder, which both paths cast to FolderClass; MoveTo by ID first resolves the folder through
 * Session.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZaltaVex
{
	public partial class ItemClass : Item
	{
		private string m_entryId;

		private string m_parent_entryId;

		protected unsafe IMessage* m_iMessage;

		protected unsafe IMAPIProp* m_iMapiProp;

		protected Folder m_parent;

		protected Properties m_properties;

		protected IRecipients m_recipients;

		protected IAttachments m_attachments;

		private SpinLock spinLock;

		/// <summary>
		/// Starts with no native message or property pointer; both stay null until other code
		/// assigns them.
		/// </summary>
		public unsafe ItemClass()
		{
			this.m_iMessage = null;
			this.m_iMapiProp = null;
		}

		public virtual string Export(int mymetype)
		{
			return "";
		}

		public virtual int Import(byte[] byteArray)
		{
			return 0;
		}

		public virtual int Import(byte[] byteArray, uint flag)
		{
			return 0;
		}

		public virtual string Body
		{
			get
			{
				// The getters and setters below follow this shape: read or write one tag through
				// Property, then call GC.KeepAlive so the instance is not collected before the
				// native-backed call returns.
				string property = (string)this.Property.GetProperty(268435487u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(268435487u, value);
				GC.KeepAlive(this);
			}
		}

		public virtual string BCc
		{
			get
			{
				string property = (string)this.Property.GetProperty(235012127u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(235012127u, value);
				GC.KeepAlive(this);
			}
		}

		public virtual string Categories
		{
			get
			{
				object obj;
				string str = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/Keywords/0x0000101F";
				// Read by a named-property string rather than a numeric tag. A missing value
				// becomes an empty string instead of null, so callers can compare or split it
				// without a null check.
				obj = this.Property.GetProperty(str);
				if (obj == null)
				{
					GC.KeepAlive(this);
					return "";
				}
				string str1 = obj.ToString();
				GC.KeepAlive(this);
				return str1;
			}
			set
			{
				this.Property.SetProperty("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/Keywords/0x0000101F", value);
				GC.KeepAlive(this);
			}
		}

		public virtual int Codepage
		{
			get
			{
				// Unboxes directly, so a missing (null) value, or one stored as another type,
				// throws rather than defaulting; the other typed getters behave the same way.
				int property = (int)this.Property.GetProperty(1071513603u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(1071513603u, value);
				GC.KeepAlive(this);
			}
		}

		public virtual DateTime CreationTime
		{
			get
			{
				DateTime property = (DateTime)this.Property.GetProperty(805765184u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(805765184u, value);
				GC.KeepAlive(this);
			}
		}

		public virtual string Cc
		{
			get
			{
				string property = (string)this.Property.GetProperty(235077663u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(235077663u, value);
				GC.KeepAlive(this);
			}
		}

		public virtual string EntryID
		{
			get
			{
				// Returned from the field only; unlike Body or Subject, it is not fetched from the
				// message's properties.
				return this.m_entryId;
			}
			set
			{
				this.m_entryId = value;
			}
		}

		public virtual string GlobalObjectID
		{
			get
			{
				string str = "http://schemas.microsoft.com/mapi/id/{6ED8DA90-450B-101B-98DA-00AA003F1305}/00030102";
				// The named value is cast to string, so a value stored as any other type throws.
				string property = (string)this.Property.GetProperty(str);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty("http://schemas.microsoft.com/mapi/id/{6ED8DA90-450B-101B-98DA-00AA003F1305}/00030102", value);
				GC.KeepAlive(this);
			}
		}

		public virtual string HtmlBody
		{
			get
			{
				string property = (string)this.Property.GetProperty(269680898u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(269680898u, value);
				GC.KeepAlive(this);
			}
		}

		public virtual DateTime LastModificationTime
		{
			get
			{
				DateTime property = (DateTime)this.Property.GetProperty(805830720u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(805830720u, value);
				GC.KeepAlive(this);
			}
		}

		public virtual string MsgClass
		{
			get
			{
				string property = (string)this.Property.GetProperty(1703967u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(1703967u, value);
				GC.KeepAlive(this);
			}
		}

		public virtual DateTime ReceivedTime
		{
			get
			{
				DateTime property = (DateTime)this.Property.GetProperty(235274304u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(235274304u, value);
				GC.KeepAlive(this);
			}
		}

		public virtual bool ReadReceiptRequested
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				bool property = false;
				// Any failure while fetching or casting, such as a missing or non-bool value,
				// yields false instead of throwing.
				try
				{
					property = (bool)this.Property.GetProperty(2686987u);
				}
				catch (Exception)
				{
					property = false;
				}
				GC.KeepAlive(this);
				return property;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				this.Property.SetProperty(2686987u, (value ? 1 : 0));
				GC.KeepAlive(this);
			}
		}

		public virtual Folder Parent
		{
			get
			{
				return this.m_parent;
			}
		}

		public virtual string ParentEntryID
		{
			get
			{
				return this.m_parent_entryId;
			}
			set
			{
				this.m_parent_entryId = value;
			}
		}

		public virtual Properties Property
		{
			get
			{
				return this.m_properties;
			}
		}

		public virtual IAttachments Attachments
		{
			get
			{
				return this.m_attachments;
			}
		}

		public virtual IRecipients Recipients
		{
			get
			{
				return this.m_recipients;
			}
		}

		private unsafe Properties GetProperties()
		{
			// Wraps the separate property pointer, not the message pointer.
			return new PropertiesClass(this.m_iMapiProp);
		}

		public virtual int Sensitivity
		{
			get
			{
				int property = (int)this.Property.GetProperty(3538947u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(3538947u, value);
				GC.KeepAlive(this);
			}
		}

		public virtual int Size
		{
			get
			{
				int property = (int)this.Property.GetProperty(235405315u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(235405315u, value);
				GC.KeepAlive(this);
			}
		}

		public virtual string Subject
		{
			get
			{
				string property = (string)this.Property.GetProperty(3604511u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(3604511u, value);
				GC.KeepAlive(this);
			}
		}

		public virtual string To
		{
			get
			{
				string property = (string)this.Property.GetProperty(235143199u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(235143199u, value);
				GC.KeepAlive(this);
			}
		}

		public virtual Item MoveTo(string folderId)
		{
			// Resolves the ID to a folder through Session and then delegates to the Folder
			// overload, so both entry points share one move path.
			Folder folderByEntryID = Session.GetFolderByEntryID(folderId);
			GC.KeepAlive(this);
			return this.MoveTo(folderByEntryID);
		}

		public virtual Item MoveTo(Folder folder)
		{
			// The parent must be a FolderClass or the cast throws. The folder moves the message by
			// this item's EntryID and returns the resulting item.
			Item folder1 = ((FolderClass)this.Parent).MoveMessage(this.EntryID, folder);
			GC.KeepAlive(this);
			return folder1;
		}

		public virtual void Remove()
		{
			// With no parent folder nothing is deleted. Otherwise the parent, cast to FolderClass,
			// deletes the message by this item's EntryID.
			Folder folder = this.GetParent();
			if (folder != null)
			{
				((FolderClass)folder).DeleteMessage(this.EntryID);
			}
			GC.KeepAlive(this);
		}
	}
}
