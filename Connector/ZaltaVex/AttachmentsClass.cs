/*
 * Keeps a list of attachments and a separately stored count, and releases each listed attachment
 * in turn when Release is called.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ZaltaVex
{
	public class AttachmentsClass : IAttachments
	{
		private uint m_count;

		private List<IAttachment> m_Attachment;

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

		public virtual List<IAttachment> Items
		{
			get
			{
				return this.m_Attachment;
			}
			set
			{
				this.m_Attachment = value;
			}
		}

		private List<IAttachment> GetAttachments()
		{
			return new List<IAttachment>();
		}

		/// <summary>
		/// Calls Release on the items in Items in list order, so an empty list releases nothing;
		/// Count is not read here.
		/// </summary>
		public virtual void Release()
		{
			List<IAttachment>.Enumerator enumerator = this.Items.GetEnumerator();
			if (enumerator.MoveNext())
			{
				do
				{
					enumerator.Current.Release();
				}
				while (enumerator.MoveNext());
			}
			// Keeps this instance reachable until the loop above has finished.
			GC.KeepAlive(this);
		}
	}
}
