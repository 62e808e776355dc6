using System;
using System.Globalization;

namespace ZaltaVex
{
	/// <summary>
	/// Property access over the object's IMAPIProp: by tag, or by schema name for named
	/// properties. Values are passed through as the store holds them; a missing property reads
	/// as null.
	/// </summary>
	public partial class PropertiesClass
	{
		private const string PS_PUBLIC_STRINGS = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/";

		public unsafe PropertiesClass(IMAPIProp* iMapiProp)
		{
			this.m_iMapiProp = iMapiProp;
			this.releaseLock = new object();
		}

		public virtual unsafe object GetProperty(uint dwProp)
		{
			return this.m_iMapiProp->GetProp(dwProp);
		}

		public virtual unsafe object GetProperty(string name)
		{
			return this.m_iMapiProp->GetProp(name);
		}

		public virtual unsafe bool SetProperty(uint dwProp, object value)
		{
			this.m_iMapiProp->SetProp(dwProp, value);
			return true;
		}

		public virtual unsafe bool SetProperty(string name, object value)
		{
			this.m_iMapiProp->SetProp(name, value);
			return true;
		}

		/// <summary>
		/// The tag a schema name stands for: a proptag schema gives its tag, a named property its
		/// id and type (the last eight hex digits of the name).
		/// </summary>
		public virtual long GetPropertyId(string name)
		{
			string tag = name.Substring(name.LastIndexOf('/') + 1);
			if (tag.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				tag = tag.Substring(2);
			}
			return long.Parse(tag, NumberStyles.HexNumber);
		}

		/// <summary>
		/// An Outlook user property is the named property of that name in PS_PUBLIC_STRINGS.
		/// </summary>
		public virtual object GetUserProperty(string name)
		{
			return this.GetProperty(PS_PUBLIC_STRINGS + name);
		}
	}
}
