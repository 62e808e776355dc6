/*
 * Holds one recipient's name, email, entry ID and status values as plain fields, together with the
 * native message, a property view of that message and the address book. The constructor sets
 * defaults that callers such as RecipientsClass.Add keep or adjust afterwards.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZaltaVex
{
	public class RecipientClass : IRecipient
	{
		private string m_name;

		private string m_email;

		private string m_entryId;

		private bool m_organizer;

		private int m_trackingStatus;

		private int m_type;

		private int m_flag;

		private unsafe IMessage* m_iMessage;

		private unsafe IMAPIProp* m_iMapiProp;

		private unsafe IAddrBook* m_iAddrBook;

		private object releaseLock;

		internal uint ulFlags;

		internal int RowID;

		public virtual string Email
		{
			get
			{
				return this.m_email;
			}
			set
			{
				this.m_email = value;
			}
		}

		public virtual string EntryID
		{
			get
			{
				return this.m_entryId;
			}
			set
			{
				this.m_entryId = value;
			}
		}

		public virtual int Flag
		{
			get
			{
				return this.m_flag;
			}
			set
			{
				this.m_flag = value;
			}
		}

		public virtual string Name
		{
			get
			{
				return this.m_name;
			}
			set
			{
				this.m_name = value;
			}
		}

		public virtual bool Organizer
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this.m_organizer;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				this.m_organizer = value;
			}
		}

		public unsafe RecipientClass(IMessage* iMessage, IAddrBook* iAddrBook)
		{
			this.m_iMessage = null;
			this.m_iMapiProp = null;
			this.m_iAddrBook = null;
			this.m_iMessage = iMessage;
			// Stores the same message pointer a second time, viewed as a property interface, so
			// both fields point at one object.
			this.m_iMapiProp = (IMAPIProp*)iMessage;
			this.m_iAddrBook = iAddrBook;
			// Defaults are: not organizer, tracking status 0, type 1 and flag 1. Add in
			// RecipientsClass keeps these and sets only the email, name and ulFlags.
			this.Organizer = false;
			this.TrackingStatus = 0;
			this.Type = 1;
			this.Flag = 1;
			this.releaseLock = new object();
		}

		public virtual int TrackingStatus
		{
			get
			{
				return this.m_trackingStatus;
			}
			set
			{
				this.m_trackingStatus = value;
			}
		}

		public virtual int Type
		{
			get
			{
				return this.m_type;
			}
			set
			{
				this.m_type = value;
			}
		}
	}
}
