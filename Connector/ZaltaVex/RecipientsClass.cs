/*
 * Builds recipient objects tied to one native message and address book, and holds a recipient list
 * and a count that callers set directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ZaltaVex
{
	public class RecipientsClass : IRecipients
	{
		private unsafe IMessage* m_iMessage;

		private unsafe IMAPIProp* m_iMapiProp;

		private unsafe IAddrBook* m_iAddrBook;

		private uint m_count;

		private List<IRecipient> m_Recipients;

		public virtual uint Count
		{
			get
			{
				return this.m_count;
			}
			set
			{
				this.m_count = value;
			}
		}

		public virtual List<IRecipient> Recipients
		{
			get
			{
				return this.m_Recipients;
			}
			set
			{
				this.m_Recipients = value;
			}
		}

		public unsafe RecipientsClass(IMessage* iMessage, IAddrBook* iAddrBook)
		{
			this.m_iMessage = null;
			this.m_iMapiProp = null;
			this.m_iAddrBook = null;
			this.m_iMessage = iMessage;
			this.m_iMapiProp = (IMAPIProp*)iMessage;
			this.m_iAddrBook = iAddrBook;
		}

		public virtual unsafe IRecipient Add(string Email, string Name)
		{
			// Each new recipient shares this collection's message and address book pointers.
			RecipientClass recipientClass = new RecipientClass(this.m_iMessage, this.m_iAddrBook);
			recipientClass.Email = Email;
			string email;
			// Name falls back to the email when it is null or empty. Add("x", "") gives Name "x",
			// while Add("x", "Ann") gives "Ann".
			if (string.IsNullOrEmpty(Name))
			{
				email = Email;
			}
			else
			{
				email = Name;
			}
			recipientClass.Name = email;
			recipientClass.ulFlags = 2;
			GC.KeepAlive(this);
			return recipientClass;
		}
	}
}
