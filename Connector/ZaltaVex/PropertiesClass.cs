/*
 * Wraps a native property pointer. The two nullable SetProperty overloads here return true without
 * reading the tag or the value.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZaltaVex
{
	public partial class PropertiesClass : Properties
	{
		private unsafe IMAPIProp* m_iMapiProp;

		private object releaseLock;

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool SetProperty(uint dwProp, bool? value)
		{
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool SetProperty(uint dwProp, ushort? value)
		{
			return true;
		}
	}
}
