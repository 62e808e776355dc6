/*
 * Exposes one calendar message's stored properties as typed C# properties. Each accessor passes a
 * numeric property tag or a named-property URL to the Properties object that Property returns,
 * casts the result to the accessor's type, and then calls GC.KeepAlive. Identity is kept apart
 * from the store: EntryID and ParentEntryID are plain fields. Moving and deleting are handed to
 * the parent folder as a FolderClass. Several writers set one value under more than one ID, and
 * the recipient and organizer helpers write address type, address and name in a single call.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZaltaVex
{
	public partial class AppointmentClass : Item
	{
		/// <summary>
		/// Held only in memory: EntryID reads and writes this field with no MAPI call, so setting
		/// it does not change the stored message, and MoveTo and Remove pass it to the folder as it
		/// stands.
		/// </summary>
		private string m_entryId;

		/// <summary>
		/// Kept apart from m_parent, which Parent returns; assigning ParentEntryID does not change
		/// which folder Parent, MoveTo or Remove use.
		/// </summary>
		private string m_parent_entryId;

		/// <summary>
		/// Raw native interface pointers, usable only in unsafe code; GetProperties builds its
		/// PropertiesClass from m_iMapiProp.
		/// </summary>
		protected unsafe IMessage* m_iMessage;

		protected unsafe IMAPIProp* m_iMapiProp;

		protected unsafe IAddrBook* m_iAddrBook;

		protected Folder m_parent;

		/// <summary>
		/// Backs Property, which every store-backed accessor below dereferences, so it must be
		/// assigned before any of them is used or they throw NullReferenceException.
		/// </summary>
		protected Properties m_properties;

		protected IRecipients m_recipients;

		protected IAttachments m_attachments;

		private object releaseLock;

		public virtual string Body
		{
			get
			{
				// The string cast lets a null result come back as null, whereas the DateTime, int
				// and bool casts elsewhere cannot unbox null and throw.
				string property = (string)this.Property.GetProperty(268435487u);
				// Keeps this instance reachable until the property call has returned, so it cannot
				// be collected, and no cleanup of the native interfaces it holds can run, while
				// the read is still under way.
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

		public DateTime ClientSubmitTime
		{
			get
			{
				// Unboxing to DateTime throws NullReferenceException on a null result and
				// InvalidCastException on a value of another type; each DateTime and int getter in
				// this class behaves this way.
				DateTime property = (DateTime)this.Property.GetProperty(3735616u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(3735616u, value);
				GC.KeepAlive(this);
			}
		}

		public virtual string Categories
		{
			get
			{
				object obj;
				// A named property addressed by its schema URL rather than a numeric tag; the
				// setter repeats the same literal, so the two must change together.
				string str = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/Keywords/0x0000101F";
				obj = this.Property.GetProperty(str);
				// A missing value gives an empty string rather than null, unlike the other string
				// getters; any non-null object is turned into text with ToString.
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

		public virtual string EntryID
		{
			get
			{
				// Returns the stored field without a property read, so no GC.KeepAlive follows,
				// unlike the store-backed accessors.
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
				string property = (string)this.Property.GetProperty(str);
				GC.KeepAlive(this);
				return property;
			}
			// Writes the same value to both the 0x0023 and 0x0003 named IDs so the two copies stay
			// in step; the getter reads only 0x0003.
			set
			{
				// Order matters only if the first write throws, in which case the second one is
				// skipped.
				this.Property.SetProperty("http://schemas.microsoft.com/mapi/id/{6ED8DA90-450B-101B-98DA-00AA003F1305}/00230102", value);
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

		public virtual int Import(byte[] byteArray)
		{
			return 0;
		}

		public virtual int Import(byte[] byteArray, uint flag)
		{
			return 0;
		}

		public virtual string Export(int mymetype)
		{
			return "";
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
				// Any exception from the read or the cast, such as a missing value or one not
				// stored as a bool, is caught and reported as false, so this getter never throws.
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
				// The flag goes to the store as the int 1 or 0, not as a boxed bool.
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

		public DateTime Start
		{
			get
			{
				DateTime property = (DateTime)this.Property.GetProperty(6291520u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(6291520u, value);
				GC.KeepAlive(this);
			}
		}

		public DateTime End
		{
			get
			{
				DateTime property = (DateTime)this.Property.GetProperty(6357056u);
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty(6357056u, value);
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// The getter reads only the 8223 ID, but the setter writes both the 0005 and 8223 IDs.
		/// </summary>
		public bool Recurring
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				// The cast throws when the property is missing on a non-recurring item.
				bool recurring = (bool)this.Property.GetProperty("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/8223000B");
				GC.KeepAlive(this);
				return recurring;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				this.Property.SetProperty("http://schemas.microsoft.com/mapi/id/{6ED8DA90-450B-101B-98DA-00AA003F1305}/0005000B", value);
				this.Property.SetProperty("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/8223000B", value);
				GC.KeepAlive(this);
			}
		}

		public int ResponseStatus
		{
			get
			{
				int status = (int)this.Property.GetProperty("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/82180003");
				GC.KeepAlive(this);
				return status;
			}
			set
			{
				this.Property.SetProperty("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/82180003", value);
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// The same 8201 ID as Sequence.
		/// </summary>
		public int AppointmentSequence
		{
			get
			{
				int sequence = (int)this.Property.GetProperty("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/82010003");
				GC.KeepAlive(this);
				return sequence;
			}
			set
			{
				this.Property.SetProperty("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/82010003", value);
				GC.KeepAlive(this);
			}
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

		/// <summary>
		/// Stored as a plain int under the 8201 ID; the getter throws when the property is missing.
		/// </summary>
		public int Sequence
		{
			get
			{
				int property = (int)this.Property.GetProperty("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/82010003");
				GC.KeepAlive(this);
				return property;
			}
			set
			{
				this.Property.SetProperty("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/82010003", value);
				GC.KeepAlive(this);
			}
		}

		/// <summary>
		/// With a single argument the address also serves as the display name.
		/// </summary>
		public void SetRecieved(string Email)
		{
			this.SetRecieved(Email, Email);
		}

		/// <summary>
		/// Sets the address type to "SMTP" along with the address and name in one call.
		/// </summary>
		public void SetRecieved(string Email, string Name)
		{
			// The three writes are separate calls; if one throws, the earlier ones stay written
			// and the later ones are skipped.
			this.Property.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0075001F", "SMTP");
			this.Property.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0076001F", Email);
			this.Property.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0040001F", Name);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Writes both sets of organizer tags, 0x0C1A/0x0C1F and 0x0042/0x0064/0x0065, so each set
		/// carries the same name and address.
		/// </summary>
		public void SetOrganizer(string Email, string Name)
		{
			this.Property.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0C1A001F", Name);
			this.Property.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0C1F001F", Email);
			this.Property.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0064001F", "SMTP");
			this.Property.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0042001F", Name);
			this.Property.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0065001F", Email);
			GC.KeepAlive(this);
		}

		public virtual Item MoveTo(string folderId)
		{
			// Resolves the ID through the static Session lookup and hands the result, null
			// included, to the Folder overload, which does not check it.
			Folder folderByEntryID = Session.GetFolderByEntryID(folderId);
			GC.KeepAlive(this);
			return this.MoveTo(folderByEntryID);
		}

		public virtual Item MoveTo(Folder folder)
		{
			// The parent folder performs the move by this item's EntryID field, and the folder's
			// result is returned. The cast throws InvalidCastException when Parent is a Folder of
			// another type, and a null Parent gives NullReferenceException.
			Item folder1 = ((FolderClass)this.Parent).MoveMessage(this.EntryID, folder);
			GC.KeepAlive(this);
			return folder1;
		}

		public virtual void Remove()
		{
			// The folder comes from GetParent rather than the Parent property; when it is null
			// nothing is deleted and only KeepAlive runs.
			Folder folder = this.GetParent();
			if (folder != null)
			{
				((FolderClass)folder).DeleteMessage(this.EntryID);
			}
			GC.KeepAlive(this);
		}

		private unsafe Properties GetProperties()
		{
			// Wraps the stored property pointer in a new PropertiesClass on each call; nothing
			// here stores it in m_properties.
			return new PropertiesClass(this.m_iMapiProp);
		}
	}
}
