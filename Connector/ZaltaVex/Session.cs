/*
 * Keeps process-wide session state in static fields: the store list, the default store, the native
 * session and converter pointers, and the profile name. RestartSession tears the session down and
 * then starts it again with the stored profile name.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ZaltaVex
{
	public partial class Session
	{
		public static Store DefaultStore;

		public static List<Store> m_stores;

		internal static unsafe IMAPISession* LpSession;

		internal static unsafe IConverterSession* PConverterSession;

		internal static string ProfileName;

		public static List<Store> Stores
		{
			get
			{
				return Session.m_stores;
			}
		}

		static unsafe Session()
		{
			Session.m_stores = new List<Store>();
			Session.PConverterSession = null;
		}

		public Session()
		{
		}

		public static void InitalizeMsgStore(string StoreID)
		{
		}

		public static void RestartSession()
		{
			Session.UninitalizeSession();
			Session.InitalizeSession(Session.ProfileName);
		}
	}
}
