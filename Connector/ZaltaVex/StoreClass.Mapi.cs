/*
 * Wraps one message store of the session. Its display name is read once at construction, and
 * Release frees the store and clears the pointer so that a later call does nothing.
 */
namespace ZaltaVex
{
	public partial class StoreClass
	{
		public unsafe StoreClass(IMAPIProp* iMapiProp, string storeId)
		{
			this.m_iMapiProp = iMapiProp;
			this.m_storeId = storeId;
			this.m_properties = this.GetProperties();
			this.m_displayName = this.m_properties.GetProperty(0x3001001Fu) as string;
		}

		public virtual unsafe void Release()
		{
			if (this.m_iMapiProp != null)
			{
				this.m_iMapiProp->Release();
				this.m_iMapiProp = null;
			}
		}
	}
}
