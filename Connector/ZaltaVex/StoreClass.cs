/*
 * Describes one message store by display name, store ID and default flag, and reads its
 * sent-folder ID by numeric tag through the Properties wrapper.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZaltaVex
{
	public partial class StoreClass : Store
	{
		private string m_displayName;

		/// <summary>
		/// Internal so that code in this assembly can mark the default store directly, since the
		/// Default setter is private.
		/// </summary>
		internal bool m_default;

		private unsafe IMAPIProp* m_iMapiProp;

		private string m_storeId;

		private Properties m_properties;

		public virtual bool Default
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this.m_default;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			private set
			{
				this.m_default = value;
			}
		}

		public virtual string DisplayName
		{
			get
			{
				return this.m_displayName;
			}
			set
			{
				this.m_displayName = value;
			}
		}

		private unsafe Properties GetProperties()
		{
			// Wraps the store's property pointer in a new PropertiesClass on each call.
			return new PropertiesClass(this.m_iMapiProp);
		}

		public virtual Properties Property
		{
			get
			{
				return this.m_properties;
			}
		}

		public virtual string SentFolderID
		{
			get
			{
				string property = (string)this.Property.GetProperty(904134914u);
				GC.KeepAlive(this);
				return property;
			}
		}

		public virtual string StoreID
		{
			get
			{
				return this.m_storeId;
			}
		}
	}
}
