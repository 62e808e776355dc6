using System;

namespace ZaltaVex
{
	/// <summary>
	/// Logon to the profile's MAPI session and the lookups by EntryID every wrapper goes through.
	/// </summary>
	public partial class Session
	{
		private const uint PR_MESSAGE_CLASS = 0x001A001F;

		/// <summary>
		/// Logs on to the profile (the default one when empty) and lists its stores.
		/// </summary>
		public static unsafe void InitalizeSession(string profileName)
		{
			Session.ProfileName = profileName;
			Session.LpSession = IMAPISession.Logon(profileName);
			Session.PConverterSession = Session.LpSession->OpenConverter();
			Session.m_stores.Clear();
			foreach (string storeId in Session.LpSession->GetStoreIDs())
			{
				StoreClass store = new StoreClass(Session.LpSession->OpenStore(storeId), storeId);
				store.m_default = storeId == Session.LpSession->DefaultStoreID;
				Session.m_stores.Add(store);
				if (store.m_default)
				{
					Session.DefaultStore = store;
				}
			}
		}

		public static unsafe void UninitalizeSession()
		{
			foreach (Store store in Session.m_stores)
			{
				((StoreClass)store).Release();
			}
			Session.m_stores.Clear();
			Session.DefaultStore = null;
			if (Session.PConverterSession != null)
			{
				Session.PConverterSession->Release();
				Session.PConverterSession = null;
			}
			if (Session.LpSession != null)
			{
				Session.LpSession->Logoff();
				Session.LpSession = null;
			}
		}

		/// <summary>
		/// The message as an AppointmentClass when its class is an appointment, else an ItemClass;
		/// null when there is no session or no such message.
		/// </summary>
		public static unsafe Item GetItemByEntryID(string entryId)
		{
			if (Session.LpSession == null || string.IsNullOrEmpty(entryId))
			{
				return null;
			}
			IMessage* message = Session.LpSession->OpenMessage(entryId);
			if (message == null)
			{
				return null;
			}
			return Session.Wrap(message, null);
		}

		public static unsafe Folder GetFolderByEntryID(string entryId)
		{
			if (Session.LpSession == null || string.IsNullOrEmpty(entryId))
			{
				return null;
			}
			IMAPIFolder* folder = Session.LpSession->OpenFolder(entryId);
			return folder == null ? null : new FolderClass(folder, null);
		}

		internal static unsafe Item Wrap(IMessage* message, Folder parent)
		{
			string messageClass = ((IMAPIProp*)message)->GetProp(PR_MESSAGE_CLASS) as string;
			if (messageClass != null && messageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase))
			{
				return new AppointmentClass(message, Session.LpSession->OpenAddressBook(), parent);
			}
			return new ItemClass(message, parent);
		}
	}
}
