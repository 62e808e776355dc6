/*
 * Runs IMAP commands against the configured server, either on the calling thread (synchronous
 * mode) or through two worker threads fed by a request queue and two per-folder command queues
 * (asynchronous mode). Every command goes through ProcessCommand, a session state machine that
 * connects, reads capabilities, secures the line, authenticates, checks the server and password
 * state and selects the command's folder. ExecuteCommand then drives the command's own wire-level
 * states over the shared stream operator and response buffer. The TCP connection, session state
 * and selected folder belong to the instance and are shared by every caller. In asynchronous mode
 * one worker turns queued requests into fetch and append commands, and the other executes them,
 * draining the priority queue after each standard command; Start and Stop bracket this work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using ZaltaVex.OutlookConnectorCommunication.Certificates;
using Zaltavex.GarviTra.Log;
using Zaltavex.GarviTra.Threads;
using Zaltavex.OutlookConnectorCommunication.Commands;
using Zaltavex.OutlookConnectorCommunication.Core;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorCommunication.Enums;
using Zaltavex.OutlookConnectorCommunication.Requests;
using Zaltavex.OutlookConnectorCommunication.Requests.Base;
using Zaltavex.OutlookConnectorCommunication.Requests.Batches;
using Zaltavex.OutlookConnectorCommunication.RequestResults;
using Zaltavex.OutlookConnectorCommunication.Utils;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Exceptions;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorDefs.Services;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;
using ZaltaVex.OutlookConnectorTools.Version;
using Setup.Core;

namespace Zaltavex.OutlookConnectorCommunication.Imap
{
	using Zaltavex.GarviTra.Other;

	public class ImapClient : ImapUnitBase, IDisposable
	{
		/// <summary>
		/// Becomes true only in VerifyPasswordExpired, when the server reports the password as
		/// disabled; nothing in this class sets it back to false.
		/// </summary>
		public bool IsPasswordExpired
		{
			get
			{
				return m_isPasswordExpired;
			}
		}

		/// <summary>
		/// Asynchronous mode wires the queues, idle timer and worker threads in the constructor;
		/// synchronous mode runs every call on the caller's thread and rejects AddRequest.
		/// </summary>
		public enum ClientMode
		{
			Synchronous,
			Asynchronous
		}

		public enum Status
		{
			Online,
			Offline
		}

		/// <summary>
		/// NetworkError makes ProcessCommand drop the connection and retry the command once, while
		/// Error ends the call with no retry.
		/// </summary>
		public enum CommandExecutionResult
		{
			Passed,
			Error,
			NetworkError
		}

		/// <summary>
		/// States of the session machine in ProcessCommand. Offline is the first member, so a new
		/// instance starts disconnected and its first command opens the connection.
		/// </summary>
		public enum SessionState
		{
			Offline,
			Online,
			ConnFailed,
			Unsecured,
			Secured,
			CapabilityDone,
			CapabilityFailed,
			ReadyForAuthentication,
			Authenticated,
			PrivateBusyEnabled,
			AuthFailed,
			AuthRefused,
			WrongServer,
			UnableToReachGroupware,
			Unselected,
			Selected,
			SelectFailed,
			PermanentError,
			PasswordExpired,
			Disconnect
		}

		/// <summary>
		/// Classic runs private busy, the version check and the password check after login;
		/// DirectAuthenticated goes from Authenticated straight to Selected.
		/// </summary>
		private enum ProcessCommandType
		{
			Classic,
			DirectNotAuthenticated,
			DirectAuthenticated
		}

		private enum AuthState
		{
			Authenticated,
			NotAuthenticated,
			NetworkError
		}

		/// <summary>
		/// Wraps the folder data gathered by a SELECT; when Select skips the round trip because the
		/// folder is already selected, it holds an empty Folder.
		/// </summary>
		public class SelectFolderResult
		{
			public Folder GatheredInformation { get; private set; }

			public SelectFolderResult(Folder folder)
			{
				GatheredInformation = folder;
			}
		}

		public ClientMode CurrentClientMode
		{
			get
			{
				return m_clientMode;
			}
		}

		public Status NetworkStatus
		{
			get
			{
				return m_networkStatus;
			}
		}

		/// <summary>
		/// Each read increments the counter before formatting it, so reading the property consumes
		/// a tag. The first read gives "C0000001" and the 26th gives "C000001A" (seven uppercase
		/// hex digits).
		/// </summary>
		internal string GetCommandTag
		{
			get
			{
				return string.Format("C{0}", (++m_commandTag).ToString("X7"));
			}
		}

		/// <summary>
		/// False before the first connect and after DestroyTcpClient has cleared the client.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				return m_tcpClient != null && m_tcpClient.Connected;
			}
		}

		/// <summary>
		/// Add and remove take m_handlerLocker so that OnErrorOccured always reads a complete
		/// delegate.
		/// </summary>
		public event ErrorOccuredHandler ErrorOccured
		{
			add
			{
				lock (m_handlerLocker)
				{
					m_errorOccured += value;
					return;
				}
			}
			remove
			{
				lock (m_handlerLocker)
				{
					m_errorOccured -= value;
				}
			}
		}

		public ImapClient() : this(ClientMode.Synchronous)
		{
		}

		/// <summary>
		/// Every mode creates the wait handles; only asynchronous mode adds the timer, the queue
		/// subscriptions and the two worker handlers.
		/// </summary>
		public ImapClient(ClientMode clientMode)
		{
			m_waitForRequests = new AutoResetEvent(false);
			m_waitForCommands = new AutoResetEvent(false);
			m_currentMessages = new Queue<string>();
			m_receivingBuffer = new StringBuilder();
			m_clientMode = clientMode;
			if (clientMode == ClientMode.Asynchronous)
			{
				// A due time of -1 keeps the timer from firing until its due time is changed; its
				// period is 300000 ms.
				m_idleTimer = new Timer(Idle, null, -1, 300000);
				// Adding an item to a queue signals the matching wait handle, so a worker sleeping
				// in WaitOne wakes at once instead of waiting for its one-second timeout.
				m_requestQueue.NewItemAdded += OnNewItemAdded;
				m_imapCommandsPriorityQueue.NewItemAdded += OnNewCommandAdded;
				m_imapCommandsStandardQueue.NewItemAdded += OnNewCommandAdded;
				// The standard-queue handler also drains the priority queue, so the two handlers
				// registered here are the only loops that run commands in asynchronous mode.
				AddWorkerThreadHandlers("IMAP_ASYNC", DoImapCommandsStandardQueue);
				AddWorkerThreadHandlers("IMAP_REQ", DoRequestWorkerThread);
			}
		}

		/// <summary>
		/// Sets the network status to Offline first, so that ProcessCommand calls already running
		/// leave their loop. It then seals the queues, raises the abort flag, wakes both workers
		/// and closes the socket, and finally waits for the worker threads to end.
		/// </summary>
		public override void Stop()
		{
			lock (Locker)
			{
				m_started = false;
				m_sessionState = SessionState.Offline;
				m_networkStatus = Status.Offline;
				m_currentSelectedFolder = null;

                try
                {
					if (m_clientMode == ClientMode.Asynchronous)
					{
						if (m_imapCommandsPriorityQueue != null)
						{
							m_imapCommandsPriorityQueue.Seal();
						}
						if (m_imapCommandsStandardQueue != null)
						{
							m_imapCommandsStandardQueue.Seal();
						}
					}
					// Both worker loops test m_abort; the two Set calls that follow wake them from
					// WaitOne so they see the flag without waiting out their timeout.
					m_abort = true;
					m_waitForCommands.Set();
					m_waitForRequests.Set();
					// Closing the client makes a worker that is blocked reading the socket fail
					// with an exception, so it can reach its abort check.
					if (m_tcpClient != null)
					{
                        m_tcpClient.Close();
					}
					if (m_clientMode == ClientMode.Asynchronous && m_workerThreads != null)
					{
						foreach (Thread thread in m_workerThreads)
						{
							// Each thread gets 500 ms per join. A thread still waiting, sleeping
							// or joining is interrupted, and the loop repeats until the thread has
							// ended.
							while (thread.IsAlive)
							{
								thread.Join(m_maxAbortTime);
								if (thread.ThreadState == ThreadState.WaitSleepJoin)
								{
									thread.Interrupt();
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Instance.WriteException("Unable to stop imap client", ex);
				}
			}
		}

		/// <summary>
		/// Does nothing if already started. Sets the network status back to Online, which
		/// ProcessCommand needs in order to run at all after a Stop.
		/// </summary>
		public override void Start()
		{
			lock (Locker)
			{
				if (!m_started)
				{
					m_started = true;
					m_abort = false;
					m_networkStatus = Status.Online;
					if (m_clientMode == ClientMode.Asynchronous)
					{
						// Fresh queues are made on each start, because Stop sealed the previous
						// ones.
						m_imapCommandsStandardQueue = new FolderBasedQueue<ImapCommand>();
						m_imapCommandsPriorityQueue = new FolderBasedQueue<ImapCommand>();
                        base.Start();
					}
				}
			}
		}

		/// <summary>
		/// Forwards the folder id to both command queues; either queue may still be null before the
		/// first Start.
		/// </summary>
		public void SetFolder(string entryId)
		{
			if (m_imapCommandsPriorityQueue != null)
			{
				m_imapCommandsPriorityQueue.SetFolder(entryId);
			}
			if (m_imapCommandsStandardQueue != null)
			{
				m_imapCommandsStandardQueue.SetFolder(entryId);
			}
		}

		/// <summary>
		/// Throws in synchronous mode. Enqueuing raises NewItemAdded, which wakes the request
		/// worker.
		/// </summary>
		public void AddRequest(ImapRequest request)
		{
			if (m_clientMode == ClientMode.Synchronous)
			{
				throw new InvalidOperationException("Invalid client mode");
			}
			if (request is AddItems)
			{
				Logger.Instance.WriteLog("Adding async imap upload Request");
			}
			else if (request is GetItems)
			{
				Logger.Instance.WriteLog("Adding async imap download Request");
			}
			m_requestQueue.Enqueue(request);
		}

		/// <summary>
		/// Forces a SELECT even when the folder is already selected, so the result always carries
		/// fresh folder information.
		/// </summary>
		public SelectFolderResult SelectWithStatus(Folder folder)
		{
			return Select(folder, true);
		}

		/// <summary>
		/// Event folders with a positive EventsSyncForNDays setting are limited to the UIDs a
		/// SEARCH SINCE returns. Every other folder gets "1:*", the full UID range.
		/// </summary>
		public string GetUIDs(Folder folder)
		{
			if (folder.DefaultFolderType == DefaultFolderType.Event && ConnectorSettings.Instance.EventsSyncForNDays > 0)
			{
				CmdSearchSince cmdSearchSince = new CmdSearchSince(folder);
                ProcessCommand(cmdSearchSince);
				return cmdSearchSince.UIDsResult;
			}
			return "1:*";
		}

		/// <summary>
		/// The UID range given is copied onto the command before it runs; the result is whatever
		/// the command gathered, which is left unchecked here.
		/// </summary>
		public FetchFastResult FetchFast(Folder folder, long modSeq, long fullDownload, IProgress progress, string progresPattern, string uidsRange = "1:")
		{
			FetchFastResult result = null;
			CmdFetchFast cmdFetchFast = new CmdFetchFast(folder, modSeq, fullDownload, progress, progresPattern);
			cmdFetchFast.UIDs = uidsRange;
			ProcessCommand(cmdFetchFast);
			result = cmdFetchFast.FetchResult;
			return result;
		}

		/// <summary>
		/// Returns null when the UID fetch yields no item, for example when the UID no longer
		/// exists or the command failed.
		/// </summary>
		public Item GetItemFlags(Folder folder, long uid)
		{
			Item result = null;
			CmdUid cmdUid = new CmdUid(folder, uid);
            ProcessCommand(cmdUid);
			if (cmdUid.UidResult.Count > 0)
			{
				result = cmdUid.UidResult[0];
			}
			return result;
		}

		/// <summary>
		/// Groups the items by their parent folder id and issues one copy command per source folder
		/// into the target folder.
		/// </summary>
		public void CopyIn(Folder folder, List<Item> items, bool move, Dictionary<Item, long> okItems)
		{
			Dictionary<string, List<Item>> dictionary = new Dictionary<string, List<Item>>();
			foreach (Item item in items)
			{
				List<Item> list;
				if (!dictionary.TryGetValue(item.ParentFolder.OutlookId, out list))
				{
					list = new List<Item>();
					dictionary.Add(item.ParentFolder.OutlookId, list);
				}
				list.Add(item);
			}
			foreach (KeyValuePair<string, List<Item>> keyValuePair in dictionary)
			{
				if (keyValuePair.Value.Count != 0)
				{
					Folder parentFolder = keyValuePair.Value[0].ParentFolder;
					// A group is skipped when its folder is on a different side of the groupware
					// flag than the target, or when a move would have the same source and target
					// folder.
					if (parentFolder.IsGroupware == folder.IsGroupware && (!move || !(parentFolder.OutlookId == folder.OutlookId)))
					{
						CmdCopy cmdCopy = new CmdCopy(parentFolder, folder, keyValuePair.Value, move, okItems);
                        ProcessCommand(cmdCopy);
					}
				}
			}
		}

		/// <summary>
		/// Groups items by destination path and copies from the given folder to each destination in
		/// turn. okItems is handed to every copy command.
		/// </summary>
		public void CopyOut(Folder folder, List<Tuple<Item, Folder>> items, bool move, Dictionary<Item, long> okItems)
		{
			Dictionary<string, Tuple<Folder, List<Item>>> dictionary = new Dictionary<string, Tuple<Folder, List<Item>>>();
			Tuple<Folder, List<Item>> value = null;
			foreach (Tuple<Item, Folder> tuple in items)
			{
				if (!dictionary.TryGetValue(tuple.Item2.FullPath, out value))
				{
					value = new Tuple<Folder, List<Item>>(tuple.Item2, new List<Item>());
					dictionary.Add(tuple.Item2.FullPath, value);
				}
				value.Item2.Add(tuple.Item1);
			}
			foreach (KeyValuePair<string, Tuple<Folder, List<Item>>> keyValuePair in dictionary)
			{
				// Destinations whose groupware flag differs from the source folder are skipped
				// without a command.
				if (folder.IsGroupware == keyValuePair.Value.Item1.IsGroupware)
				{
					CmdCopy cmdCopy = new CmdCopy(folder, keyValuePair.Value.Item1, keyValuePair.Value.Item2, move, okItems);
                    ProcessCommand(cmdCopy);
				}
			}
		}

		/// <summary>
		/// First adds the Deleted flag to the items, then runs EXPUNGE only if that store
		/// succeeded. The return value reflects the store alone, not the expunge.
		/// </summary>
		public bool DeleteItems(Folder folder, List<Item> items)
		{
			bool result = false;
			CmdStore cmdStore = new CmdStore(Item.Flags.Deleted, items, CmdStore.StoreType.Add, folder);
            ProcessCommand(cmdStore);
			result = cmdStore.StoreResult;
			if (result)
			{
                ProcessCommand(new CmdExpunge());
			}
			return result;
		}

		/// <summary>
		/// Returns null and leaves isInheritted false when the ACL command does not pass.
		/// </summary>
		public List<UserPermissions> FetchAcl(Folder folder, out bool isInheritted)
		{
			Dictionary<string, string> acls = null;
			List<UserPermissions> userPermissions = null;
			isInheritted = false;
			CmdGetAcl cmdGetAcl = new CmdGetAcl(folder);
			if (ProcessCommand(cmdGetAcl) == CommandExecutionResult.Passed)
			{
				acls = cmdGetAcl.Acls;
				userPermissions = cmdGetAcl.UserPermissions;
				isInheritted = cmdGetAcl.IsInheritted;
			}
			return userPermissions;
		}

		public bool CallContact(string number, string address)
		{
			return ProcessCommand(new CmdXZaltavexDial(number, address)) == CommandExecutionResult.Passed;
		}

		public bool DeleteAcl(string folder, string user)
		{
			return ProcessCommand(new CmdDeleteAcl(folder, user)) == CommandExecutionResult.Passed;
		}

		public bool SetAcl(string folder, string user, string acls)
		{
			return ProcessCommand(new CmdSetAcl(folder, user, acls)) == CommandExecutionResult.Passed;
		}

		public bool Unsubscribe(Subscription subscription)
		{
			return ProcessCommand(new CmdUnsubscribe(subscription)) == CommandExecutionResult.Passed;
		}

		public bool Subscribe(Subscription subscription)
		{
			return ProcessCommand(new CmdSubscribe(subscription)) == CommandExecutionResult.Passed;
		}

		public bool ChangePassword(string oldPassword, string newPassword)
		{
			return ProcessCommand(new CmdChangePassword(oldPassword, newPassword)) == CommandExecutionResult.Passed;
		}

		public List<UserPermissions> GetSuggestedContacts()
		{
			List<UserPermissions> suggestedContacts = null;
			CmdSuggestedContacts cmdSuggestedContacts = new CmdSuggestedContacts();
			if (ProcessCommand(cmdSuggestedContacts) == CommandExecutionResult.Passed)
			{
				suggestedContacts = cmdSuggestedContacts.SuggestedContacts;
			}
			return suggestedContacts;
		}

		public List<UserPermissions> GetSubscribedContacts()
		{
			List<UserPermissions> subscribedContacts = null;
			CmdSubscribedContacts cmdSubscribedContacts = new CmdSubscribedContacts();
			if (ProcessCommand(cmdSubscribedContacts) == CommandExecutionResult.Passed)
			{
				subscribedContacts = cmdSubscribedContacts.SubscribedContacts;
			}
			return subscribedContacts;
		}

		/// <summary>
		/// For each item, compares its stored flags with the wanted ones bit by bit and batches the
		/// changes: one STORE per flag to add and one per flag to remove, each covering every item
		/// that needs it. Example: item 1 stored with A and wanted with A|B goes into toAdd[B];
		/// item 2 stored with A|B and wanted with none goes into toRemove[A] and toRemove[B]. That
		/// gives two commands in all. A zero-valued enum member matches neither test.
		/// </summary>
		public bool SetFlags(Folder folder, List<Tuple<Item, Item.Flags>> items)
		{
			bool allStored = true;
			Dictionary<Item.Flags, List<Item>> toAdd = new Dictionary<Item.Flags, List<Item>>();
			Dictionary<Item.Flags, List<Item>> toRemove = new Dictionary<Item.Flags, List<Item>>();
			foreach (Tuple<Item, Item.Flags> tuple in items)
			{
				Item.Flags storedFlags = tuple.Item1.RawFlags;
				Item.Flags wantedFlags = tuple.Item2;
				foreach (object value in Enum.GetValues(typeof(Item.Flags)))
				{
					Item.Flags bit = (Item.Flags)value;
					if ((wantedFlags & bit) != (Item.Flags)0 && (storedFlags & bit) == (Item.Flags)0)
					{
						List<Item> list;
						if (!toAdd.TryGetValue(bit, out list))
						{
							list = new List<Item>();
							toAdd.Add(bit, list);
						}
						list.Add(tuple.Item1);
					}
					if ((wantedFlags & bit) == (Item.Flags)0 && (storedFlags & bit) != (Item.Flags)0)
					{
						List<Item> list2;
						if (!toRemove.TryGetValue(bit, out list2))
						{
							list2 = new List<Item>();
							toRemove.Add(bit, list2);
						}
						list2.Add(tuple.Item1);
					}
				}
				// Items whose tags hash differs from the stored one get a per-item Set store at
				// once, before the batched flag stores below.
				if (tuple.Item1.CreatedTagsHash != tuple.Item1.DBTagsHash)
				{
					CmdStore cmdStore = new CmdStore(tuple.Item1, CmdStore.StoreType.Set, folder);
                    ProcessCommand(cmdStore);
					// Results are ANDed, so one failed store makes the method return false while
					// the other stores still run.
					allStored = (cmdStore.StoreResult && allStored);
				}
			}
			foreach (KeyValuePair<Item.Flags, List<Item>> keyValuePair in toAdd)
			{
				CmdStore cmdStore2 = new CmdStore(keyValuePair.Key, keyValuePair.Value, CmdStore.StoreType.Add, folder);
                ProcessCommand(cmdStore2);
				allStored = (cmdStore2.StoreResult && allStored);
			}
			foreach (KeyValuePair<Item.Flags, List<Item>> keyValuePair2 in toRemove)
			{
				CmdStore cmdStore3 = new CmdStore(keyValuePair2.Key, keyValuePair2.Value, CmdStore.StoreType.Remove, folder);
                ProcessCommand(cmdStore3);
				allStored = (cmdStore3.StoreResult && allStored);
			}
			return allStored;
		}

		/// <summary>
		/// XLIST with an empty reference name; returns null if the command does not pass.
		/// </summary>
		public GetFoldersResult GetFolders(string folders)
		{
			GetFoldersResult result = null;
			CmdXList cmdXList = new CmdXList("", folders);
			if (ProcessCommand(cmdXList) == CommandExecutionResult.Passed)
			{
				result = new GetFoldersResult(cmdXList.RootFolder);
			}
			return result;
		}

		public CallResult RenameFolder(Folder folder, string newFolderPath)
		{
			CallResult result = CallResult.GenericError;
			CmdRename cmdRename = new CmdRename(folder, newFolderPath);
			if (ProcessCommand(cmdRename) == CommandExecutionResult.Passed)
			{
				// The in-memory path is updated only after the server accepted the rename.
				folder.FullPath = newFolderPath;
				result = CallResult.Ok;
			}
			return result;
		}

		/// <summary>
		/// Rights stay iaclNone on failure, so callers can use them without checking the result.
		/// </summary>
		public CallResult GetMyRights(Folder folder, out SessionRights rights)
		{
			CallResult result = CallResult.GenericError;
			rights = SessionRights.iaclNone;
			CmdMyRights cmdMyRights = new CmdMyRights(folder);
			if (ProcessCommand(cmdMyRights) == CommandExecutionResult.Passed)
			{
				rights = cmdMyRights.Rights;
				result = CallResult.Ok;
			}
			return result;
		}

		public CallResult DeleteFolder(Folder folder)
		{
			CallResult result = CallResult.Ok;
			if (ProcessCommand(new CmdDelete(folder)) != CommandExecutionResult.Passed)
			{
				result = CallResult.ImapDeleteFolder;
			}
			return result;
		}

		/// <summary>
		/// The list passed in is replaced only when the metadata command passes; on failure it
		/// keeps its value.
		/// </summary>
		public CallResult GetTagColors(ref List<TagColor> tagColors)
		{
			CallResult result = CallResult.Ok;
			CmdGetMetadata cmdGetMetadata;
			if (ProcessCommand(cmdGetMetadata = new CmdGetMetadata()) != CommandExecutionResult.Passed)
			{
				result = CallResult.ImapGetTagColors;
			}
			else
			{
				tagColors = cmdGetMetadata.TagColors;
			}
			return result;
		}

		public CallResult SetTagColors(List<TagColor> tagColors)
		{
			CallResult result = CallResult.Ok;
			if (ProcessCommand(new CmdSetMetadata(tagColors)) != CommandExecutionResult.Passed)
			{
				result = CallResult.ImapSetTagColors;
			}
			return result;
		}

		public CallResult SetTagColors(TagColor tagColor)
		{
			return SetTagColors(new List<TagColor>
			{
				tagColor
			});
		}

		/// <summary>
		/// Returns null when the SELECT fails. Note that ProcessCommand leaves the session
		/// Unselected after any command, yet m_currentSelectedFolder keeps the path recorded here.
		/// </summary>
		public SelectFolderResult Select(Folder folder, bool force)
		{
			SelectFolderResult result = null;
			CmdSelect cmdSelect = new CmdSelect(folder.FullPath);
			// Without force, a repeat select of the recorded folder skips the server round trip.
			if (force || m_currentSelectedFolder == null || m_currentSelectedFolder.FullPath != folder.FullPath)
			{
				CommandExecutionResult commandExecutionResult = ProcessCommand(cmdSelect, false);
				if (commandExecutionResult == CommandExecutionResult.Passed)
				{
					result = new SelectFolderResult(cmdSelect.SelectInfo);
					m_currentSelectedFolder = folder;
				}
			}
			else
			{
				// The skipped case returns an empty Folder, so callers receive no status data from
				// it.
				result = new SelectFolderResult(new Folder());
			}
			return result;
		}

		public CallResult SetDefault(Folder folder)
		{
			CallResult result = CallResult.Ok;
			if (ProcessCommand(new CmdSetDefault(folder)) == CommandExecutionResult.Passed)
			{
				result = CallResult.Ok;
			}
			else
			{
				result = CallResult.GenericError;
			}
			return result;
		}

		/// <summary>
		/// Creates the folder, then reads its metadata to fill FolderId. The two error codes tell
		/// which of the two steps failed.
		/// </summary>
		public CallResult CreateFolder(Folder folder)
		{
			CallResult result = CallResult.Ok;
			if (ProcessCommand(new CmdCreate(folder)) == CommandExecutionResult.Passed)
			{
				CmdGetMetadata cmdGetMetadata;
				if (ProcessCommand(cmdGetMetadata = new CmdGetMetadata(folder.FullPath)) == CommandExecutionResult.Passed)
				{
					folder.FolderId = cmdGetMetadata.FolderId;
				}
				else
				{
					result = CallResult.ImapGetMetadata;
				}
			}
			else
			{
				result = CallResult.ImapCreateFolder;
			}
			return result;
		}

		/// <summary>
		/// Copies the delegate under the lock and invokes it outside, so handlers never run while
		/// m_handlerLocker is held.
		/// </summary>
		protected virtual void OnErrorOccured(ImapErrorEventArgs e)
		{
			ErrorOccuredHandler errorOccured;
			lock (m_handlerLocker)
			{
				errorOccured = m_errorOccured;
			}
			if (errorOccured != null)
			{
				errorOccured(this, e);
			}
		}

		/// <summary>
		/// Wakes the request worker; the event is auto-reset, so several additions before it wakes
		/// produce a single release.
		/// </summary>
		private void OnNewItemAdded(object sender, EventArgs args)
		{
			m_waitForRequests.Set();
		}

		private void OnNewCommandAdded(object sender, EventArgs args)
		{
			m_waitForCommands.Set();
		}

		/// <summary>
		/// The idle timer's callback. It sends NOOP on the current connection through
		/// ExecuteCommand, bypassing the reconnect logic of ProcessCommand, and ignores the result.
		/// </summary>
		public void Idle(object stateInfo)
		{
			ExecuteCommand(new CmdNoop());
		}

		/// <summary>
		/// Dispatches by request type. Priority requests are tested first and end up on the same
		/// path as GetItems; any other request type is ignored.
		/// </summary>
		private void ProceedRequest(ImapRequest request)
		{
			if (request is GetPriorityItems)
			{
				ProceedGetPriorityItemsRequest(request);
				return;
			}
			if (request is GetItems)
			{
				ProceedGetItemsRequest(request);
				return;
			}
			if (request is AddItems)
			{
				ProceedAddItemsRequest(request);
			}
		}

		/// <summary>
		/// A batch with the NoMessage download order, or with more than one item, becomes one
		/// multi-fetch; a batch with a single item becomes a single-item fetch. An empty batch with
		/// another download order queues nothing.
		/// </summary>
		private void AddBatchesToQueue(List<ItemBatch> batches, ImapRequest parentRequest)
		{
			foreach (ItemBatch itemBatch in batches)
			{
				if (itemBatch.DownloadOrder == ItemPart.NoMessage || itemBatch.Count > 1)
				{
					// Commands are keyed by their parent folder id, so SetFolder can steer which
					// folder's commands the queue hands out.
					m_imapCommandsStandardQueue.Enqueue(itemBatch.ParentFolder.OutlookId, new CmdMultiFetch(itemBatch)
					{
						ParentRequest = parentRequest
					});
				}
				else if (itemBatch.Count == 1)
				{
					m_imapCommandsStandardQueue.Enqueue(itemBatch.ParentFolder.OutlookId, new CmdFetchItem(itemBatch)
					{
						ParentRequest = parentRequest
					});
				}
			}
		}

		/// <summary>
		/// Same split as AddBatchesToQueue, except that it fills the priority queue, which the
		/// standard worker drains after every standard command.
		/// </summary>
		private void AddBatchesToPriorityQueue(List<ItemBatch> batches, ImapRequest parentRequest)
		{
			foreach (ItemBatch itemBatch in batches)
			{
				if (itemBatch.DownloadOrder == ItemPart.NoMessage || itemBatch.Count > 1)
				{
					m_imapCommandsPriorityQueue.Enqueue(itemBatch.ParentFolder.OutlookId, new CmdMultiFetch(itemBatch)
					{
						ParentRequest = parentRequest
					});
				}
				else if (itemBatch.Count == 1)
				{
					m_imapCommandsPriorityQueue.Enqueue(itemBatch.ParentFolder.OutlookId, new CmdFetchItem(itemBatch)
					{
						ParentRequest = parentRequest
					});
				}
			}
		}

		/// <summary>
		/// Releases m_waitSynchronously, the handle created with the instance and closed in
		/// Dispose.
		/// </summary>
		private void OnCmdXlistCommandCompleted(ImapCommand command, EventArgs e)
		{
			m_waitSynchronously.Set();
		}

		/// <summary>
		/// Runs after every ProcessCommand, in both modes. A command that passed and asks to
		/// continue goes back onto the standard queue, whichever queue it came from. Otherwise
		/// fetch and append commands report their batch or item to the parent request whether they
		/// passed or not, and other commands report nothing.
		/// </summary>
		private void ReportSuccess(ImapCommand command, CommandExecutionResult result)
		{
			if (result == CommandExecutionResult.Passed && command.CurrentCommandState == CommandState.Continue)
			{
				m_imapCommandsStandardQueue.Enqueue(command.ParentFolder.OutlookId, command);
				return;
			}
			CmdMultiFetch cmdMultiFetch;
			// The multi-fetch test comes before the single-item test; the first match returns.
			if ((cmdMultiFetch = (command as CmdMultiFetch)) != null)
			{
				command.ParentRequest.ReportItemIsCompleted(new DownloadBatch(cmdMultiFetch.Batch));
				return;
			}
			CmdFetchItem cmdFetchItem;
			if ((cmdFetchItem = (command as CmdFetchItem)) != null)
			{
				command.ParentRequest.ReportItemIsCompleted(new DownloadBatch(cmdFetchItem.Batch));
				return;
			}
			CmdAppend cmdAppend;
			if ((cmdAppend = (command as CmdAppend)) != null)
			{
				command.ParentRequest.ReportItemIsCompleted(new UploadBatch(cmdAppend.Item));
			}
		}

		/// <summary>
		/// Queues one APPEND per item on the priority queue, tagged with the request so that
		/// ReportSuccess can report each upload. A request that is not AddItems raises a
		/// GenericError event.
		/// </summary>
		private void ProceedAddItemsRequest(ImapRequest request)
		{
			AddItems addItems;
			if ((addItems = (request as AddItems)) != null)
			{
				using (List<Item>.Enumerator enumerator = addItems.GetItems().GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Item item = enumerator.Current;
						m_imapCommandsPriorityQueue.Enqueue(item.ParentFolder.OutlookId, new CmdAppend(item)
						{
							ParentRequest = request
						});
					}
					return;
				}
			}
			OnErrorOccured(new ImapErrorEventArgs(ImapClientErrorType.GenericError));
		}

		private void ProceedGetPriorityItemsRequest(ImapRequest request)
		{
			ProceedGetItemsRequest(request);
		}

		/// <summary>
		/// PrepareBatches must run before GetBatches. When it yields null, nothing is queued and no
		/// error is raised. The IsPrioritized flag chooses the queue.
		/// </summary>
		private void ProceedGetItemsRequest(ImapRequest request)
		{
			GetItems getItems;
			if ((getItems = (request as GetItems)) != null)
			{
				getItems.PrepareBatches();
				List<ItemBatch> batches = getItems.GetBatches();
				if (batches != null)
				{
					if (getItems.IsPrioritized)
					{
						AddBatchesToPriorityQueue(batches, request);
						return;
					}
					AddBatchesToQueue(batches, request);
					return;
				}
			}
			else
			{
				OnErrorOccured(new ImapErrorEventArgs(ImapClientErrorType.GenericError));
			}
		}

		/// <summary>
		/// A command that already has a tag keeps it, so a command queued again after Continue is
		/// sent with its first tag. The command string is split on CRLF and each line is sent as a
		/// separate line. A failed line makes the result false, but the remaining lines are still
		/// sent.
		/// </summary>
		private bool SendCommand(ImapCommand command, string commandTag)
		{
			bool result = true;
			if (string.IsNullOrEmpty(command.Tag))
			{
				command.SetTag(commandTag);
			}
			string commandString = command.GetCommandString();
			foreach (string line in commandString.Split(new string[]
			{
				"\r\n"
			}, StringSplitOptions.None))
			{
				if (!SendCommand(line))
				{
					result = false;
				}
				// Commands that are not logged have their AlternativeLog text written once per
				// line in place of the real content.
				if (command.IsLogged)
				{
					LogCommand(line);
				}
				else
				{
					LogCommand(command.AlternativeLog);
				}
			}
			return result;
		}

		/// <summary>
		/// Appends the CRLF line terminator; returns false when no connection has built a stream
		/// operator yet.
		/// </summary>
		private bool SendCommand(string command)
		{
			bool result = false;
			if (m_streamOperator != null)
			{
				result = m_streamOperator.WriteStream(string.Format("{0}\r\n", command));
			}
			return result;
		}

		/// <summary>
		/// Sends the text as is, with no terminator added.
		/// </summary>
		private bool SendData(string data)
		{
			bool result = false;
			if (m_streamOperator != null)
			{
				result = m_streamOperator.WriteStream(string.Format("{0}", data));
			}
			return result;
		}

		/// <summary>
		/// Only the first validBytes bytes of the buffer are written.
		/// </summary>
		private bool SendData(byte[] data, int validBytes)
		{
			bool result = false;
			if (m_streamOperator != null)
			{
				result = m_streamOperator.WriteStream(data, validBytes);
			}
			return result;
		}

		/// <summary>
		/// Reads the server greeting line after connecting. Only an IOException counts as failure;
		/// other exceptions reach the caller.
		/// </summary>
		private bool InvitationReceived()
		{
			bool result = false;
			try
			{
				m_responseBuffer.GetLine();
				result = true;
			}
			catch (IOException)
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Opens a fresh TCP connection, dropping any previous one first. With UseSsl the TLS
		/// handshake runs at once. A failed handshake gives CertificateNotTrusted, and any
		/// exception gives NotConnected with its message kept in m_lastError.
		/// </summary>
		private ConnectionResult Connect(string hostname, int port)
		{
			ConnectionResult result = ConnectionResult.NotConnected;
			try
			{
				DestroyTcpClient();
				m_tcpClient = new TcpClient(hostname, port);
				// Reads time out after 300000 ms (five minutes) and writes after 20000 ms.
				m_tcpClient.ReceiveTimeout = 300000;
				m_tcpClient.SendTimeout = 20000;
				if (m_tcpClient.Connected)
				{
					try
					{
						NetworkStream stream = m_tcpClient.GetStream();
						if (stream != null)
						{
							m_connectStream = (ConnectorSettings.Instance.UseSsl ? StartTlsNegotiation(stream, hostname) : stream);
							if (m_connectStream != null)
							{
								result = ConnectionResult.Connected;
							}
							else if (ConnectorSettings.Instance.UseSsl)
							{
								result = ConnectionResult.CertificateNotTrusted;
							}
							// The stream operator and response buffer are rebuilt over the new
							// stream, so nothing read from an earlier connection remains.
							RespawnDataSources();
						}
					}
					catch (Exception ex)
					{
						m_lastError = ex.Message;
						m_tcpClient.Close();
						result = ConnectionResult.NotConnected;
					}
				}
			}
			catch (Exception ex2)
			{
				m_lastError = ex2.Message;
				result = ConnectionResult.NotConnected;
			}
			return result;
		}

		/// <summary>
		/// Returns null on any exception during the handshake, including a certificate the
		/// validation callback rejects. The SslStream leaves the inner stream open, allows TLS 1.0
		/// to 1.2 and skips the revocation check.
		/// </summary>
		private Stream StartTlsNegotiation(Stream stream, string hostname)
		{
			Stream result = null;
			try
			{
				result = new SslStream(stream, true, CertificateManager.CustomCertificateValidation);
				((SslStream)result).AuthenticateAsClient(hostname, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
			}
			catch (Exception ex)
			{
				result = null;
				DoLog(LogLevel.Error, ex.Message);
			}
			return result;
		}

		/// <summary>
		/// The response buffer reads through the stream operator, so both are replaced together and
		/// the old operator is disposed first.
		/// </summary>
		private void RespawnDataSources()
		{
			if (m_streamOperator != null)
			{
				m_streamOperator.Dispose();
				m_streamOperator = null;
			}
			m_streamOperator = new StreamOperator(m_connectStream);
			m_responseBuffer = new ResponseBuffer(m_log, m_streamOperator);
		}

		private void DestroyTcpClient()
		{
			if (m_tcpClient != null)
			{
				m_tcpClient.Close();
				m_tcpClient = null;
			}
		}

		private void Disconnect()
		{
			Disconnect(false);
		}

		/// <summary>
		/// A non-forced disconnect sends LOGOUT first. The socket is destroyed in every case, even
		/// if the logout throws.
		/// </summary>
		private void Disconnect(bool force)
		{
			try
			{
				if (!force)
				{
					ImapCommand command = new CmdLogout();
					ExecuteCommand(command);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.WriteException("Disconnect failed", ex);
			}
			finally
			{
				Logger.Instance.WriteLog("Destroying TCP client");
				DestroyTcpClient();
			}
		}

		private CommandExecutionResult ExecuteCommand(ImapCommand command)
		{
			return ExecuteCommand(command, GetCommandTag);
		}

		/// <summary>
		/// Drives a single command through its wire-level states until it completes or fails. Each
		/// pass acts on the state the command set when it last received a response or data, then
		/// checks again. Any exception, not only an IOException, ends with NetworkError, so
		/// ProcessCommand reconnects and retries instead of just reporting an error.
		/// </summary>
		private CommandExecutionResult ExecuteCommand(ImapCommand command, string commandTag)
		{
			CommandExecutionResult commandExecutionResult = CommandExecutionResult.Passed;
			m_currentCommand = command;
			bool done = false;
			// Resets the command's state, so a command queued again runs from a fresh state.
			command.InitializeCommandState();
			while (!done)
			{
				try
				{
					switch (command.CurrentCommandState)
					{
					case CommandState.Created:
					// Created and Continue both send the command text and read one response line.
					case CommandState.Continue:
						if (SendCommand(command, commandTag))
						{
							command.SetResponse(m_responseBuffer.GetLine());
						}
						else
						{
							DoLog(LogLevel.Error, "Unable to continue in command");
							commandExecutionResult = CommandExecutionResult.NetworkError;
							done = true;
						}
						break;
					case CommandState.InProgress:
						command.SetResponse(m_responseBuffer.GetLine());
						break;
					// The command has a literal block ready; its bytes are sent and the time taken
					// is added to the command's send total.
					case CommandState.DataReady:
					{
						int validBytes;
						byte[] data = command.GetData(out validBytes);
						DateTime now = DateTime.Now;
						if (!SendData(data, validBytes))
						{
							DoLog(LogLevel.Error, "Unable to send data");
							commandExecutionResult = CommandExecutionResult.NetworkError;
							done = true;
						}
						int milliseconds = (DateTime.Now - now).Milliseconds;
						command.TotalTimeSendingOnNetwork += milliseconds;
						DoLog(LogLevel.DebugPriority, string.Format("Network speed: {0:0.##} KB/s", NetworkTools.GetKiloBytesPerSecond(validBytes, milliseconds)));
						break;
					}
					// Reads exactly the number of bytes the command announced, for example the
					// body of a fetched message, and hands them to the command.
					case CommandState.DataExpected:
					{
						DateTime now = DateTime.Now;
						byte[] received = m_responseBuffer.GetData(command.ExpectedDataSize);
						int milliseconds = (DateTime.Now - now).Milliseconds;
						command.TotalTimeReceivingOnNetwork += milliseconds;
						DoLog(LogLevel.DebugPriority, string.Format("Network speed: {0:0.##} KB/s", NetworkTools.GetKiloBytesPerSecond((received == null) ? 0 : received.Length, milliseconds)));
						command.SetData(received);
						break;
					}
					case CommandState.DataDone:
						command.SetResponse(m_responseBuffer.GetLine());
						break;
					// After a literal upload, a bare CRLF ends the command line before the tagged
					// reply is read.
					case CommandState.DataDepleted:
						if (SendData("\r\n"))
						{
							command.SetResponse(m_responseBuffer.GetLine());
						}
						else
						{
							DoLog(LogLevel.Error, "Unable to finish sending data");
							commandExecutionResult = CommandExecutionResult.NetworkError;
							done = true;
						}
						break;
					case CommandState.Completed:
						done = true;
						break;
					// BadCommand, NoCommand and Error all give Error; callers such as Authenticate
					// and CheckServerVersion read the command's state afterwards to tell them
					// apart.
					case CommandState.BadCommand:
					case CommandState.NoCommand:
					case CommandState.Error:
						DoLog(LogLevel.Error, "Server error during the command execution");
						commandExecutionResult = CommandExecutionResult.Error;
						done = true;
						break;
					case CommandState.Disconnected:
						DoLog(LogLevel.Error, "Execution chain has been disconnected");
						commandExecutionResult = CommandExecutionResult.NetworkError;
						done = true;
						break;
					default:
						continue;
					}
				}
				catch (IOException ex)
				{
					DoLog(LogLevel.Error, string.Format("Network error during the command execution: {0}", ex.Message));
					commandExecutionResult = CommandExecutionResult.NetworkError;
					done = true;
				}
				catch (Exception ex)
				{
					DoLog(LogLevel.Error, string.Format("Master error during the command execution: {0}\n\n{1}\n\n", ex.Message, ex.StackTrace));
					commandExecutionResult = CommandExecutionResult.NetworkError;
					done = true;
				}
			}
			return commandExecutionResult;
		}

		/// <summary>
		/// Acts only when the session is Offline. It records the host and port used, for
		/// VerifySettings to compare against, and clears the selected folder, because a new
		/// connection has nothing selected. A certificate failure gives PermanentError; other
		/// connect failures give ConnFailed.
		/// </summary>
		private void GoOnline()
		{
			if (m_sessionState == SessionState.Offline)
			{
				m_originalHostname = ConnectorSettings.Instance.Hostname;
				m_originalPort = ConnectorSettings.Instance.Port;
				ConnectionResult connectionResult = Connect(m_originalHostname, m_originalPort);
				if (connectionResult == ConnectionResult.Connected)
				{
					m_currentSelectedFolder = null;
					if (InvitationReceived())
					{
						m_sessionState = SessionState.Online;
						ServiceProvider.Instance.GuiProvider.CannotConnect(true);
						return;
					}
					m_sessionState = SessionState.ConnFailed;
					return;
				}
				else
				{
					if (connectionResult == ConnectionResult.NotConnected)
					{
						m_sessionState = SessionState.ConnFailed;
						return;
					}
					if (connectionResult == ConnectionResult.CertificateNotTrusted)
					{
						m_sessionState = SessionState.PermanentError;
					}
				}
			}
		}

		/// <summary>
		/// A failed or unreachable call sets the session Offline, so the next command reconnects
		/// from scratch.
		/// </summary>
		public Tuple<string, string> GetUpdateVersion()
		{
			CmdXZaltavexServer cmdXZaltavexServer;
			Tuple<string, string> result = null;
			switch (ProcessCommand(cmdXZaltavexServer = new CmdXZaltavexServer()))
			{
			case CommandExecutionResult.Passed:
				result = new Tuple<string, string>(cmdXZaltavexServer.UpdateVersion, cmdXZaltavexServer.UpdateUrl);
				break;
			case CommandExecutionResult.Error:
			case CommandExecutionResult.NetworkError:
				m_sessionState = SessionState.Offline;
				break;
			}
			return result;
		}

		/// <summary>
		/// On success the quota values are copied into the global settings; on failure the settings
		/// are left as they were.
		/// </summary>
		public void GetQuota()
		{
			CmdGetQuota cmdGetQuota;
			switch (ProcessCommand(cmdGetQuota = new CmdGetQuota()))
			{
			case CommandExecutionResult.Passed:
				ConnectorSettings.Instance.IsQuota = cmdGetQuota.IsQuota;
				ConnectorSettings.Instance.UsedQuota = cmdGetQuota.UsedQuota;
				ConnectorSettings.Instance.MaxQuota = cmdGetQuota.MaxQuota;
				return;
			case CommandExecutionResult.Error:
			case CommandExecutionResult.NetworkError:
				m_sessionState = SessionState.Offline;
				break;
			default:
				return;
			}
		}

		public List<Provision> GetProvisions()
		{
			List<Provision> loadedProvisions = null;
			CmdXZaltavexProvisions cmdXZaltavexProvisions = new CmdXZaltavexProvisions();
			// DirectAuthenticated skips private busy and the server checks only when this call has
			// to log in; an already established session goes on through its current state.
			switch (ProcessCommand(cmdXZaltavexProvisions, false, ProcessCommandType.DirectAuthenticated))
			{
			case CommandExecutionResult.Passed:
				loadedProvisions = cmdXZaltavexProvisions.LoadedProvisions;
				break;
			case CommandExecutionResult.Error:
			case CommandExecutionResult.NetworkError:
				m_sessionState = SessionState.Offline;
				break;
			}
			return loadedProvisions;
		}

		public bool IsProvisionsAvailable()
		{
			bool canDoProvisions = false;
			CmdCapability cmdCapability = new CmdCapability();
			switch (ProcessCommand(cmdCapability, false, ProcessCommandType.DirectAuthenticated))
			{
			case CommandExecutionResult.Passed:
				canDoProvisions = cmdCapability.CanDoProvisions;
				break;
			case CommandExecutionResult.Error:
			case CommandExecutionResult.NetworkError:
				m_sessionState = SessionState.Offline;
				break;
			}
			return canDoProvisions;
		}

		/// <summary>
		/// On success marks private busy as enabled in the settings; the caller then moves the
		/// session to PrivateBusyEnabled whatever the result.
		/// </summary>
		private void EnablePrivateBusy()
		{
			switch (ExecuteCommand(new CmdXZaltavexPrivateBusy()))
			{
			case CommandExecutionResult.Passed:
				ConnectorSettings.Instance.PrivateBusyEnabled = true;
				return;
			case CommandExecutionResult.Error:
			case CommandExecutionResult.NetworkError:
				m_sessionState = SessionState.Offline;
				break;
			default:
				return;
			}
		}

		/// <summary>
		/// A PassDisableAlias of 1 marks the password expired and moves to Disconnect, which ends
		/// the session. Otherwise the session becomes Unselected and the calendar is initialised
		/// from the server's date.
		/// </summary>
		private void VerifyPasswordExpired()
		{
			CmdXZaltavexServer cmdXZaltavexServer;
			if (ExecuteCommand(cmdXZaltavexServer = new CmdXZaltavexServer()) == CommandExecutionResult.Passed)
			{
				if (cmdXZaltavexServer.PassDisableAlias == 1)
				{
					m_sessionState = SessionState.Disconnect;
					m_isPasswordExpired = true;
					return;
				}
				m_sessionState = SessionState.Unselected;
				CalendarInitializer.Initialize(new CalendarDate(cmdXZaltavexServer.ServerYear, cmdXZaltavexServer.ServerMonth, cmdXZaltavexServer.ServerDay));
			}
			else
			{
				m_sessionState = SessionState.Offline;
			}
		}

		/// <summary>
		/// Compares the server's version and protocol version with a threshold pair: the minimal
		/// pair when either value has the 10.3 prefix, otherwise the expected pair. The server is
		/// rejected only when both values compare lower. Example: protocol "100301" against
		/// "100303" compares as -1, and if ServerVersion.Compare also returns -1, the result is
		/// WrongServer. A server that passes goes on to the password-expiry step.
		/// </summary>
		private void CheckServerVersion()
		{
			CmdXZaltavexServer cmdXZaltavexServer;
			switch (ExecuteCommand(cmdXZaltavexServer = new CmdXZaltavexServer()))
			{
			case CommandExecutionResult.Passed:
				m_foundVersion = cmdXZaltavexServer.Version;
				m_foundProtocolVersion = cmdXZaltavexServer.ProtocolVersion;
				if (m_foundVersion.StartsWith("10.3") || m_foundProtocolVersion.StartsWith("1003"))
				{
					m_comparedVersion = m_minimalVersion;
					m_comparedProtocolVersion = m_minimalProtocolVersion;
				}
				else
				{
					m_comparedVersion = m_expectedVersion;
					m_comparedProtocolVersion = m_expectedProtocolVersion;
				}
				if (ServerVersion.Compare(m_foundVersion, m_comparedVersion) == -1 && string.Compare(m_foundProtocolVersion, m_comparedProtocolVersion) == -1)
				{
					// Null or empty found values mean the server gave no version data, which is
					// reported as an unreachable groupware service instead of a wrong server.
					if (string.IsNullOrEmpty(m_foundVersion) && string.IsNullOrEmpty(m_foundProtocolVersion))
					{
						m_sessionState = SessionState.UnableToReachGroupware;
						return;
					}
					m_sessionState = SessionState.WrongServer;
					return;
				}
				else
				{
					m_sessionState = SessionState.PasswordExpired;
                    return;
				}
			case CommandExecutionResult.Error:
				// A NO reply leaves the command in NoCommand and is reported as an unreachable
				// groupware service; any other server error counts as a wrong server.
				if (cmdXZaltavexServer != null && cmdXZaltavexServer.CurrentCommandState == CommandState.NoCommand)
				{
					m_sessionState = SessionState.UnableToReachGroupware;
					return;
				}
				m_sessionState = SessionState.WrongServer;
				return;
			case CommandExecutionResult.NetworkError:
				m_sessionState = SessionState.Offline;
				return;
			default:
				return;
			}
		}

		/// <summary>
		/// Copies every capability flag into the global settings before looking at the result, so
		/// after a failure the settings hold whatever the command parsed, possibly nothing.
		/// </summary>
		private void Capabilities()
		{
			CmdCapability cmdCapability = new CmdCapability();
			CommandExecutionResult commandExecutionResult = ExecuteCommand(cmdCapability);
			ConnectorSettings.Instance.CanDoPrivateBusy = cmdCapability.CanDoPrivateBusy;
			ConnectorSettings.Instance.CanDoStartTls = cmdCapability.CanDoStartTls;
			ConnectorSettings.Instance.CanDoPasswordChange = cmdCapability.CanDoPasswordChange;
			ConnectorSettings.Instance.LoginDisabled = cmdCapability.LoginDisabled;
			ConnectorSettings.Instance.CanDoSso = cmdCapability.CanDoSso;
			ConnectorSettings.Instance.CanDoCramMD5 = cmdCapability.CanDoCramMD5;
			ConnectorSettings.Instance.CanDoObjectId = cmdCapability.CanDoObjectId;
			ConnectorSettings.Instance.CanDoLogin = cmdCapability.CanDoLogin;
			switch (commandExecutionResult)
			{
			case CommandExecutionResult.Passed:
				m_sessionState = SessionState.CapabilityDone;
				return;
			case CommandExecutionResult.Error:
				m_sessionState = SessionState.CapabilityFailed;
				return;
			case CommandExecutionResult.NetworkError:
				m_sessionState = SessionState.Offline;
				return;
			default:
				return;
			}
		}

		/// <summary>
		/// On a passed STARTTLS, negotiates TLS over the current stream and swaps it into the
		/// existing stream operator, so the response buffer reads the secured stream. A failed
		/// handshake gives PermanentError; a server error or network error gives Offline.
		/// </summary>
		private void StartTls()
		{
			ImapCommand command = new CmdStartTls();
			CommandExecutionResult commandExecutionResult = ExecuteCommand(command);
			if (commandExecutionResult != CommandExecutionResult.NetworkError)
			{
				if (commandExecutionResult == CommandExecutionResult.Passed)
				{
					m_connectStream = StartTlsNegotiation(m_connectStream, m_originalHostname);
					m_streamOperator.AttachStream(m_connectStream);
					if (m_connectStream != null)
					{
						m_sessionState = SessionState.ReadyForAuthentication;
						return;
					}
					m_sessionState = SessionState.PermanentError;
					return;
				}
				else if (commandExecutionResult != CommandExecutionResult.Error)
				{
					return;
				}
			}
			m_sessionState = SessionState.Offline;
		}

		/// <summary>
		/// Builds the command for the chosen mechanism. LOGIN and CRAM-MD5 use the stored user name
		/// and password; GSSAPI uses the host name last connected to.
		/// </summary>
		private void Authenticate(ImapAuthentication authentication)
		{
			ImapCommand command = null;
			switch (authentication)
			{
			case ImapAuthentication.Plain:
				command = new CmdLogin(ConnectorSettings.Instance.Username, ConnectorSettings.Instance.Password);
				break;
			case ImapAuthentication.CramMd5:
				command = new CmdCramMd5(ConnectorSettings.Instance.Username, ConnectorSettings.Instance.Password);
				break;
			case ImapAuthentication.GssApi:
				command = new CmdGssApi(m_originalHostname);
				break;
			}
			CommandExecutionResult commandExecutionResult = ExecuteCommand(command);
			switch (commandExecutionResult)
			{
			case CommandExecutionResult.Passed:
				m_sessionState = SessionState.Authenticated;
				return;
			case CommandExecutionResult.Error:
			{
				CommandState currentCommandState = command.CurrentCommandState;
				// A BAD reply means the server refused the mechanism itself, so ProcessCommand may
				// try another mechanism; any other error counts as wrong credentials.
				if (currentCommandState == CommandState.BadCommand)
				{
					m_sessionState = SessionState.AuthRefused;
					return;
				}
				m_sessionState = SessionState.AuthFailed;
				return;
			}
			case CommandExecutionResult.NetworkError:
				m_sessionState = SessionState.Offline;
				break;
			default:
				return;
			}
		}

		/// <summary>
		/// Commands that do not depend on a folder, without forceSelect, go straight to Selected.
		/// Otherwise the command must have a parent folder or a ConnectorException is thrown, and a
		/// SELECT is sent when no folder is recorded or the recorded path differs from the
		/// parent's.
		/// </summary>
		private void SelectFolder(bool forceSelect, ImapCommand command)
		{
			if (forceSelect || command.FolderDependent)
			{
				if (command.ParentFolder == null)
				{
					throw new ConnectorException(string.Format("ParentFolder of command {0} that is folder dependent is null", command.Name));
				}
				if (command.FolderDependent && command.ParentFolder == null)
				{
					throw new ConnectorException("Command is folder dependent, but parent folder is null");
				}
				// A failed SELECT gives SelectFailed, which makes ProcessCommand end the call and
				// drop the connection.
				if (command.FolderDependent && m_currentSelectedFolder == null || m_currentSelectedFolder.FullPath != command.ParentFolder.FullPath)
				{
					switch (ExecuteCommand(new CmdSelect(command.ParentFolder.FullPath)))
					{
					case CommandExecutionResult.Passed:
						m_currentSelectedFolder = command.ParentFolder;
						m_sessionState = SessionState.Selected;
						return;
					case CommandExecutionResult.Error:
						m_sessionState = SessionState.SelectFailed;
						return;
					case CommandExecutionResult.NetworkError:
						m_sessionState = SessionState.Offline;
						break;
					default:
						return;
					}
				}
				else
				{
					m_sessionState = SessionState.Selected;
					return;
				}
			}
			m_sessionState = SessionState.Selected;
		}

		/// <summary>
		/// Runs on every pass of the ProcessCommand loop. A changed host or port drops the session
		/// to Offline, which also clears PermanentError and Disconnect states once the settings
		/// change.
		/// </summary>
		private void VerifySettings()
		{
			if (m_originalHostname != ConnectorSettings.Instance.Hostname || m_originalPort != ConnectorSettings.Instance.Port)
			{
				m_sessionState = SessionState.Offline;
			}
		}

		private CommandExecutionResult ProcessCommand(ImapCommand command)
		{
			return ProcessCommand(command, false);
		}

		private CommandExecutionResult ProcessCommand(ImapCommand command, bool forceSelect)
		{
			return ProcessCommand(command, forceSelect, ProcessCommandType.Classic);
		}

		/// <summary>
		/// Drives one command through a session state machine: it reconnects, reads capabilities,
		/// secures the line, authenticates, checks the server and selects the folder as needed,
		/// then runs the command. Each pass of the loop handles the current state and moves to the
		/// next. The loop ends when a terminal state sets done, or when the client is
		/// stopped (network status Offline). The result stays Error unless the command itself
		/// actually ran.
		/// </summary>
		private CommandExecutionResult ProcessCommand(ImapCommand command, bool forceSelect, ProcessCommandType commandProcessing)
		{
			CommandExecutionResult commandExecutionResult = CommandExecutionResult.Error;
			// Each counter allows one retry: the loop is done once it exceeds 1.
			int connectionFailures = 0;
			int networkErrorRuns = 0;
			int authenticationFailures = 0;
			// The fallback LOGIN after a refusal is tried at most once per call. ssoTried records
			// that SSO was the last mechanism tried, so a refusal can fall back to CRAM-MD5 or LOGIN.
			bool loginFallbackTried = false;
			bool done = false;
			bool ssoTried = false;
			while (!done && m_networkStatus == Status.Online)
			{
				VerifySettings();
				switch (m_sessionState)
				{
				case SessionState.Offline:
					DoLog(LogLevel.DebugPriority, "Session is offline");
					// A forced disconnect sends no LOGOUT, since the old connection may already be
					// dead.
					Disconnect(true);
					GoOnline();
					break;
				case SessionState.Online:
					DoLog(LogLevel.DebugPriority, "Session is online");
					Capabilities();
					break;
				case SessionState.ConnFailed:
					DoLog(LogLevel.DebugPriority, "Session connection failed");
					if (!ConnectorSettings.Instance.DoNotShowConnectErrors)
					{
						ServiceProvider.Instance.GuiProvider.CannotConnect(false);
					}
					// Example: two refused connects in a row give counts of 1 and then 2, and the
					// call ends with Error.
					connectionFailures++;
					m_sessionState = SessionState.Offline;
					done = (connectionFailures > 1);
					break;
				case SessionState.CapabilityDone:
					DoLog(LogLevel.DebugPriority, "Session is unsecured, ready for TLS");
					// With UseSsl the line is already encrypted by Connect, so STARTTLS is
					// skipped.
					if (ConnectorSettings.Instance.UseSsl)
					{
						m_sessionState = SessionState.ReadyForAuthentication;
					}
					else if (ConnectorSettings.Instance.LineSecurityLevel == ConnectorSettings.LineSecurity.StartTls)
					{
						if (ConnectorSettings.Instance.CanDoStartTls)
						{
							DoLog(LogLevel.DebugPriority, "Starting TLS");
							StartTls();
						}
						else
						{
							DoLog(LogLevel.DebugPriority, "STARTTLS is set, but server is not offering this option amongst capabilities");
							m_sessionState = SessionState.PermanentError;
						}
					}
					else
					{
						DoLog(LogLevel.DebugPriority, "Plain connection is used");
						m_sessionState = SessionState.ReadyForAuthentication;
					}
					break;
				case SessionState.CapabilityFailed:
					DoLog(LogLevel.DebugPriority, "Reading capabilities failed");
					m_sessionState = SessionState.Offline;
					done = true;
					break;
				case SessionState.ReadyForAuthentication:
					DoLog(LogLevel.DebugPriority, "Session is ready for authentication");
					// Tries mechanisms in order of preference: GSSAPI when SSO is enabled and
					// offered, then CRAM-MD5, then LOGIN, which is used only on a secured line.
					if (ConnectorSettings.Instance.UseSso && ConnectorSettings.Instance.CanDoSso)
					{
						Authenticate(ImapAuthentication.GssApi);
						ssoTried = true;
					}
					else if (ConnectorSettings.Instance.CanDoCramMD5)
					{
						Authenticate(ImapAuthentication.CramMd5);
					}
					else if (ConnectorSettings.Instance.CanDoLogin && ConnectorSettings.Instance.LineSecured)
					{
						Authenticate(ImapAuthentication.Plain);
					}
					else
					{
						m_sessionState = SessionState.AuthRefused;
					}
					break;
				case SessionState.AuthRefused:
					// After a refused SSO attempt, CRAM-MD5 and then LOGIN are tried in the same
					// order as above.
					if (ssoTried)
					{
						ssoTried = false;
						if (ConnectorSettings.Instance.CanDoCramMD5)
						{
							Authenticate(ImapAuthentication.CramMd5);
							break;
						}
						if (ConnectorSettings.Instance.CanDoLogin && ConnectorSettings.Instance.LineSecured)
						{
							Authenticate(ImapAuthentication.Plain);
							break;
						}
					}
					// A last LOGIN attempt after every refused mechanism. loginFallbackTried lets it run
					// once, and it is skipped if the server advertised LOGINDISABLED.
					if (ConnectorSettings.Instance.CanDoCramMD5 && ConnectorSettings.Instance.CanDoLogin && ConnectorSettings.Instance.LineSecured && !ConnectorSettings.Instance.LoginDisabled && !loginFallbackTried)
					{
						DoLog(LogLevel.DebugPriority, "Retrying AD login");
						loginFallbackTried = true;
						Authenticate(ImapAuthentication.Plain);
					}
					else
					{
						m_sessionState = SessionState.AuthFailed;
					}
					break;
				case SessionState.AuthFailed:
					DoLog(LogLevel.DebugPriority, "Session authentication failed");
					if (!ConnectorSettings.Instance.DoNotShowLoginErrors)
					{
						ServiceProvider.Instance.GuiProvider.ChangePassword();
					}
					// Going back to Online re-reads capabilities and authenticates again on the
					// same connection, so a password changed in the prompt can be used; a second
					// failure ends the call.
					m_sessionState = SessionState.Online;
					authenticationFailures++;
					done = (authenticationFailures > 1);
					break;
				case SessionState.Authenticated:
					DoLog(LogLevel.DebugPriority, "Session is authenticated");
					switch (commandProcessing)
					{
					// Classic chain: PrivateBusyEnabled leads to CheckServerVersion, then
					// PasswordExpired to VerifyPasswordExpired, then Unselected to SelectFolder,
					// then Selected.
					case ProcessCommandType.Classic:
						if (ConnectorSettings.Instance.CanDoPrivateBusy)
						{
							DoLog(LogLevel.ExtendPriority, "Attempting to enable private busy");
							EnablePrivateBusy();
						}
						m_sessionState = SessionState.PrivateBusyEnabled;
						break;
					case ProcessCommandType.DirectAuthenticated:
						m_sessionState = SessionState.Selected;
						break;
					default:
						continue;
					}
					break;
				case SessionState.PrivateBusyEnabled:
					DoLog(LogLevel.DebugPriority, "Private busy was remedied");
					CheckServerVersion();
					break;
				case SessionState.WrongServer:
					DoLog(LogLevel.DebugPriority, string.Format("Wrong the server protocol version, exp {0}, min {1}, found {2}", m_expectedProtocolVersion, m_minimalProtocolVersion, m_foundProtocolVersion));
					ServiceProvider.Instance.GuiProvider.WrongServerVersion(Tools.SafeStringFormat(Localizer.Instance.GetText("WS_TEXT_NOGO", false), new object[]{
					m_expectedVersion, m_minimalVersion, m_foundVersion}));
					// The session goes Offline, so the next command tries the version check again
					// after reconnecting.
					m_sessionState = SessionState.Offline;
					done = true;
					break;
				case SessionState.UnableToReachGroupware:
					DoLog(LogLevel.DebugPriority, "Unable to login to groupware service.");
					ServiceProvider.Instance.GuiProvider.UnableToReachGroupwareService(Tools.SafeStringFormat(Localizer.Instance.GetText("URG_TEXT_NOGW", false), new object[0]));
					m_sessionState = SessionState.Offline;
					done = true;
					break;
				case SessionState.PasswordExpired:
					DoLog(LogLevel.DebugPriority, "Verify password is expired");
					VerifyPasswordExpired();
					break;
				case SessionState.Disconnect:
					DoLog(LogLevel.DebugPriority, "Session is disconnected");
					// The state stays Disconnect, so every later call ends here at once with Error
					// until GoOffline, Stop or a settings change moves it back to Offline.
					done = true;
					Disconnect(true);
					break;
				case SessionState.Unselected:
					DoLog(LogLevel.DebugPriority, "Session folder is not selected");
					SelectFolder(forceSelect, command);
					break;
				case SessionState.SelectFailed:
					DoLog(LogLevel.DebugPriority, "Session folder selection failed");
					m_sessionState = SessionState.Offline;
					done = true;
					break;
				case SessionState.Selected:
					DoLog(LogLevel.DebugPriority, "Session was selected, executing command");
					// A non-network result ends the call by forcing networkErrorRuns to 2. A network
					// error sends the session Offline and allows exactly one reconnect-and-retry of the
					// same command.
					commandExecutionResult = ExecuteCommand(command);
					if (commandExecutionResult == CommandExecutionResult.NetworkError)
					{
						DoLog(LogLevel.DebugPriority, "Result is network error, going offline");
						m_sessionState = SessionState.Offline;
						networkErrorRuns++;
					}
					else
					{
						DoLog(LogLevel.DebugPriority, string.Format("Result is {0}, going unselected", commandExecutionResult));
						m_sessionState = SessionState.Unselected;
						networkErrorRuns = 2;
					}
					done = (networkErrorRuns > 1);
					break;
				case SessionState.PermanentError:
					DoLog(LogLevel.DebugPriority, "Unable to establish secured connection");
					// PermanentError also stays set, so later calls end with Error at once until
					// VerifySettings sees changed settings.
					done = true;
					commandExecutionResult = CommandExecutionResult.Error;
					break;
				}
			}
			DoLog(LogLevel.DebugPriority, string.Format("Reporting command execution result: {0}", commandExecutionResult));
			// Reported whatever the outcome, so queued fetch and append commands always report
			// back to their parent request.
			ReportSuccess(command, commandExecutionResult);
			return commandExecutionResult;
		}

		/// <summary>
		/// Sends LOGOUT when it can, ignores any failure and sets Offline, so the next command
		/// opens a new connection.
		/// </summary>
		public void GoOffline()
		{
			try
			{
                Disconnect();
			}
			catch (Exception)
			{
			}
			m_sessionState = SessionState.Offline;
		}

		/// <summary>
		/// Body of the standard worker. After each standard command it drains the whole priority
		/// queue, so a priority command waits behind at most one standard command. When the
		/// standard queue is empty it drains the priority queue and waits up to 1000 ms to be
		/// woken.
		/// </summary>
		protected void DoImapCommandsStandardQueue()
		{
			try
			{
				while (!m_abort)
				{
					while (!m_imapCommandsStandardQueue.IsEmpty && !m_abort)
					{
						ProcessCommand(m_imapCommandsStandardQueue.Dequeue());
						ProcessImapCommandsPriorityQueue();
					}
					if (!m_abort)
					{
						ProcessImapCommandsPriorityQueue();
						// The timeout makes the loop check the abort flag and the queues again
						// even when no signal arrives.
						m_waitForCommands.WaitOne(1000);
					}
				}
				if (m_networkStatus != Status.Offline)
				{
					GoOffline();
				}
			}
			catch (Exception ex)
			{
				// An exception outside an abort is logged and ends this worker's loop; during an
				// abort it is logged as a normal end.
				if (!m_abort)
				{
					Logger.Instance.WriteLog(string.Format("EXCEPTION DoImapCommandsStandardQueue {0} {1}", ex.Message, ex.StackTrace));
					return;
				}
				Logger.Instance.WriteLog("Standard termination");
			}
		}

		/// <summary>
		/// Checks the abort flag after each command so that Stop does not wait for the rest of the
		/// queue.
		/// </summary>
		private void ProcessImapCommandsPriorityQueue()
		{
			while (!m_imapCommandsPriorityQueue.IsEmpty && !m_abort)
			{
				ProcessCommand(m_imapCommandsPriorityQueue.Dequeue());
				if (m_abort)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Body of the request worker. It only converts requests into commands on the command
		/// queues, so it never blocks on the network.
		/// </summary>
		protected void DoRequestWorkerThread()
		{
			try
			{
				while (!m_abort)
				{
					while (!m_requestQueue.IsEmpty && !m_abort)
					{
						ProceedRequest(m_requestQueue.Dequeue());
					}
					if (!m_abort)
					{
						m_waitForRequests.WaitOne(1000);
					}
				}
			}
			catch (Exception ex)
			{
				if (!m_abort)
				{
					Logger.Instance.WriteLog(string.Format("EXCEPTION  DoRequestWorkerThread {0} {1}", ex.Message, ex.StackTrace));
					return;
				}
				Logger.Instance.WriteLog("Standard termination");
			}
		}

		private void LogCommand(string command)
		{
			if (m_log != null)
			{
				// Lines longer than 1000 characters keep their first and last 500. Example: a
				// 3000-character line is logged as 500 characters, a note that 2000 were omitted,
				// and the last 500.
				DoLog(LogLevel.DebugPriority, string.Format(">>> {0}", (command.Length > 1000) ? (command.Substring(0, 500) + "\n.." + (command.Length - 1000).ToString() + " chars between ommited..\n" + command.Substring(command.Length - 500, 500)) : command));
			}
		}

		private void DoLog(LogLevel level, string message)
		{
			if (m_log != null)
			{
				m_log.WriteLog(level, message);
			}
		}

		/// <summary>
		/// Calls are removed when DEBUG is not defined, along with the evaluation of their
		/// arguments.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		private void DoDebugLog(string message)
		{
			DoLog(LogLevel.DebugPriority, message);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the wait handles, the timer, the stream operator and the socket once. It does
		/// not stop the worker threads; Stop does that.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!m_isDisposed)
			{
				if (disposing)
				{
					if (m_clientMode == ClientMode.Asynchronous)
					{
						// Failures while unsubscribing are ignored, so the rest of the resources
						// are still released.
						try
						{
							m_requestQueue.NewItemAdded -= OnNewItemAdded;
							m_imapCommandsPriorityQueue.NewItemAdded -= OnNewCommandAdded;
							m_imapCommandsStandardQueue.NewItemAdded -= OnNewCommandAdded;
						}
						catch (Exception)
						{
						}
					}
					if (m_waitSynchronously != null)
					{
						m_waitSynchronously.Close();
						m_waitSynchronously = null;
					}
					if (m_waitForRequests != null)
					{
						m_waitForRequests.Close();
						m_waitForRequests = null;
					}
					if (m_idleTimer != null)
					{
						// The timer is stopped before it is disposed.
						m_idleTimer.Change(-1, -1);
						m_idleTimer.Dispose();
						m_idleTimer = null;
					}
					if (m_waitForRequests != null)
					{
						m_waitForRequests.Close();
						m_waitForRequests = null;
					}
					if (m_waitForCommands != null)
					{
						m_waitForCommands.Close();
						m_waitForCommands = null;
					}
					if (m_streamOperator != null)
					{
						m_streamOperator.Dispose();
						m_streamOperator = null;
					}
					DestroyTcpClient();
				}
				m_isDisposed = true;
			}
		}

		private AutoResetEvent m_waitSynchronously = new AutoResetEvent(false);

		private TcpClient m_tcpClient;

		private AutoResetEvent m_waitForRequests;

		private AutoResetEvent m_waitForCommands;

		private Queue<string> m_currentMessages;

		/// <summary>
		/// Holds requests from AddRequest until the request worker turns them into commands.
		/// </summary>
		private readonly ThreadSafeQueue<ImapRequest> m_requestQueue = new ThreadSafeQueue<ImapRequest>();

		/// <summary>
		/// Replaced on each Start; ProcessImapCommandsPriorityQueue and ReportSuccess add to the
		/// standard queue from the worker threads.
		/// </summary>
		private FolderBasedQueue<ImapCommand> m_imapCommandsStandardQueue = new FolderBasedQueue<ImapCommand>();

		private FolderBasedQueue<ImapCommand> m_imapCommandsPriorityQueue = new FolderBasedQueue<ImapCommand>();

		private StringBuilder m_receivingBuffer;

		private StreamOperator m_streamOperator;

		/// <summary>
		/// Default value Offline, so the first ProcessCommand connects.
		/// </summary>
		private SessionState m_sessionState;

		private ResponseBuffer m_responseBuffer;

		private ErrorOccuredHandler m_errorOccured;

		private ClientMode m_clientMode;

		private ImapCommand m_currentCommand;

		private Folder m_currentSelectedFolder;

		private Logger.Helper m_log = new Logger.Helper("IMAP");

		/// <summary>
		/// Default value Online, so ProcessCommand runs before any Start; after Stop it stays
		/// Offline until the next Start.
		/// </summary>
		private Status m_networkStatus;

		private Timer m_idleTimer;

		private bool m_isDisposed;

		/// <summary>
		/// Incremented on each read of GetCommandTag; never reset in this class, even across
		/// reconnects.
		/// </summary>
		private int m_commandTag;

		/// <summary>
		/// Host and port of the last connect attempt, compared on each loop pass by VerifySettings.
		/// </summary>
		private string m_originalHostname;

		private int m_originalPort;

		private const int m_maxAttempts = 1;

		private const int m_maxWaitTime = 1000;

		/// <summary>
		/// Join timeout in ms per attempt in Stop.
		/// </summary>
		private const int m_maxAbortTime = 500;

		/// <summary>
		/// Threshold pairs for CheckServerVersion: the expected pair is the default and the minimal
		/// pair applies to servers with the 10.3 prefix.
		/// </summary>
		private const string m_expectedVersion = "10.4.0 (2011-08-19)";

		private const string m_minimalVersion = "10.3.3";

		private string m_comparedVersion;

		private string m_foundVersion;

		private const string m_expectedProtocolVersion = "100400";

		private const string m_minimalProtocolVersion = "100303";

		private string m_comparedProtocolVersion;

		private string m_foundProtocolVersion;

		/// <summary>
		/// Volatile because it is read and written under Locker by Start and Stop, which may run on
		/// different threads.
		/// </summary>
		private volatile bool m_started;

		private readonly object m_handlerLocker = new object();

		private bool m_isPasswordExpired = false;
	}
}
