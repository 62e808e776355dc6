using System;
using System.Windows.Forms;
using Zaltavex.OutlookConnectorAddIn;
using Zaltavex.OutlookConnectorAddIn.Tools;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorStorage;
using Zaltavex.GarviTra.Threads;
using Zaltavex.OutlookConnectorCore.Core.Items.Enums;
using Zaltavex.OutlookConnectorDefs.Objects;
namespace Zaltavex.OutlookConnectorCore.Core.Items
{
    /// <summary>
    /// Tracks items being synchronized by a property sync
    /// </summary>
    public class PropertySyncTask
    {
        /// <summary>
        /// Keys are entry identifiers; the bool value is never read, so only key presence matters.
        /// </summary>
        private ThreadSafeCollection<string, bool> m_tasks;
        private Database m_database;
        /// <summary>
        /// Created lazily by the first AddItem and destroyed when the last tracked item finishes,
        /// so it is null whenever no sync is in progress.
        /// </summary>
        private OutlookConnectorDefs.Interfaces.Core.IProgress m_progress;

        /// <summary>
        /// Creates an instance of PropertySyncTask
        /// </summary>
        public PropertySyncTask(Database database)
        {
            m_database = database;
            m_progress = null;
            m_tasks = new ThreadSafeCollection<string, bool>();
        }

        /// <summary>
        /// CHecks whether an item is being synced by a PropertySync
        /// </summary>
        /// <param name="entryId">Item identifier</param>
        /// <returns>True if item is being synced</returns>
        public bool BeingSynced(string entryId)
        {
            return m_tasks.ContainsKey(entryId);
        }

        /// <summary>
        /// Adds an item to the items being synchronized
        /// </summary>
        /// <param name="entryId">Item identifier</param>
        /// <returns>Always true</returns>
        public  bool AddItem(string entryId)
        {
            try
            {
	            // Any exception here, such as one from a duplicate key if the collection rejects
	            // it, is logged and swallowed, so callers always get true.
	            m_tasks.Add(entryId, true);

	            // Only the first item of a batch creates the progress entry; later items just
	            // refresh its caption.
	            if (m_progress == null)
	            {
		            m_progress = OutlookConnectorDefs.Services.ServiceProvider.Instance.GuiProvider.AddProgress();

		            // The GUI provider may return no progress object; the item is still tracked
		            // and only the caption updates are skipped.
		            if (m_progress != null)
		            {
			            m_progress.ReportProgress (Setup.Core.Localizer.Instance.GetText ("PROPERTY_SYNC_CAPTION", false));
		            }
	            }

	            if (m_progress != null)
	            {
		            m_progress.SetCaption (GetProgress());
	            }
            }
            catch (Exception ex)
            {
	            Logger.Instance.WriteException ("ItemSync-AddItem", ex);
            }

            return true;
        }

        /// <summary>
        /// Sets the item as failed
        /// </summary>
        /// <param name="entryId">Item identifier</param>
        /// <param name="reason">Reason which caused the failure</param>
        /// <returns>True on success</returns>
        public bool ItemFailed(string entryId, ItemSyncTaskFailureCode reason)
        {
	        return ItemDone(entryId, false, reason);
        }

        /// <summary>
        /// Sets the item as finished
        /// </summary>
        /// <param name="entryId">Item identifier</param>
        /// <returns>True on success</returns>
        public bool ItemCompleted(string entryId)
        {
	        return ItemDone(entryId, true, ItemSyncTaskFailureCode.NoError);
        }

        /// <summary>
        /// Sets the item as done
        /// </summary>
        /// <param name="entryId">Item identifier</param>
        /// <param name="success">Turns to true if success, otherwise false</param>
        /// <param name="reason">Reason code to display</param>
        /// <returns>True on success</returns>
        private bool ItemDone(string entryId, bool success, ItemSyncTaskFailureCode reason)
        {
	        bool retval = false;

	        if (m_tasks != null)
	        {
		        // An entry identifier that was never added, or was already finished, returns false
		        // and leaves the progress untouched.
		        if (m_tasks.ContainsKey(entryId))
		        {
			        retval = true;

			        m_tasks.Remove(entryId);

			        if (m_progress != null)
			        {
				        // The caption is refreshed after removal so it shows the remaining count.
				        m_progress.SetCaption(GetProgress());
			        }
			        else
			        {
				        Logger.Instance.WriteLog ("progress is null");
			        }

			        Logger.Instance.WriteLog ("Propertysync: Finishing propertysync of " + entryId);

			        // When the last item finishes, the progress is closed and nulled so the next
			        // AddItem starts a new one.
			        if (m_tasks.Count == 0 && m_progress != null)
			        {
				        m_progress.SetStatus(ProgressStatus.Completed);
                        m_progress.RemoveAndDestroyImmediately();
				        m_progress = null;
			        }
		        }
		        else
		        {
			        Logger.Instance.WriteLog ("m_tasks does not contain requested entryId");
		        }
	        }
	        else
	        {
		        Logger.Instance.WriteLog ("m_tasks null");
	        }

	        return retval;
        }

        /// <summary>
        /// Gets remaining items to process
        /// </summary>
        /// <returns>Remaining items count</returns>
        private string GetProgress()
        {
	        // The localized format receives the remaining count as argument {0}, for example 3
	        // while three items are still tracked.
	        string text = string.Format (Setup.Core.Localizer.Instance.GetText ("PROPERTY_SYNC_QUEUE", false), m_tasks.Count);

	        return text;
        }
    }

    /// <summary>
    /// Sends read receipts
    /// </summary>
    public class ReadReceiptsSender
    {
        /// <summary>
        /// Guards only the pending list, so AddReadReceipt never waits on a dialog or a send.
        /// </summary>
        private readonly object m_locker = new object();
        /// <summary>
        /// Serializes the user prompt, the database writes and Send, so a timer tick and Send never
        /// overlap.
        /// </summary>
        private readonly object m_exclusiveLocker = new object();
        private Database m_database;
        private System.Collections.Generic.List<ReadReceipt> m_readReceipts = new System.Collections.Generic.List<ReadReceipt>();
        private System.Timers.Timer m_timer = new System.Timers.Timer();
        private OutlookConnectorDefs.Interfaces.Core.ILoader m_gui;
        private System.DateTime m_lastTrigger;

        /// <summary>
        /// Creates an instance of this object
        /// </summary>
        /// <param name="database">Database object</param>
        /// <param name="gui">GUI object</param>
        public ReadReceiptsSender(Database database, OutlookConnectorDefs.Interfaces.Core.ILoader gui)
        {
            m_database = database;
            m_gui = gui;

            m_timer.Elapsed += OnTimerElapsed;
            // The timer fires every 500 ms, so receipts arriving close together are grouped into
            // one prompt.
            m_timer.Interval = 500;
            m_timer.Start();
            m_lastTrigger = DateTime.Now;
        }

        /// <summary>
        /// Runs on a thread-pool thread because System.Timers.Timer is used, not on the UI thread.
        /// </summary>
        private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
	        System.Collections.Generic.List<ReadReceipt> receipts = null;

	        lock (m_locker)
	        {
		        if ((m_readReceipts.Count > 0))
		        {
			        // The pending list is copied and cleared under the short lock so new receipts
			        // can be queued while the user is being asked.
			        receipts = new System.Collections.Generic.List<ReadReceipt>(m_readReceipts);
			        m_readReceipts.Clear();
		        }
	        }

	        lock (m_exclusiveLocker)
	        {
		        if ((receipts != null) && (receipts.Count > 0))
		        {
			        bool send = false;

			        if (ConnectorSettings.Instance.ReadReceiptSendingMethod == ConnectorSettings.ReadReceiptHandling.SendAlways)
			        {
				        send = true;
			        }
			        else
			        {
				        string recipient = null;
				        string subject = null;

				        // A single receipt shows its recipient and subject; several show no
				        // recipient and the count in place of a subject, for example "4".
				        if (receipts.Count == 1)
				        {
					        recipient = receipts[0].Recipient;
					        subject = receipts[0].EmailSubject;
				        }
				        else
				        {
					        subject = receipts.Count.ToString();
				        }

				        if (m_gui.AskReadReceipts(recipient, subject) == DialogResult.Yes)
				        {
					        send = true;
				        }
			        }

			        // If the user declines, the copied batch is dropped; the receipts were already
			        // cleared from the pending list and are not asked about again.
			        if (send)
			        {
				        foreach (ReadReceipt receipt in receipts)
				        {
					        // Accepted receipts are only stored here; Send delivers them later.
					        m_database.AddReadReceipt(receipt);
				        }
			        }
		        }
	        }
        }

        /// <summary>
        /// Queues a read receipt for sending
        /// </summary>
        public void AddReadReceipt(ReadReceipt readReceipt)
        {
	        lock (m_locker)
	        {
		        DateTime now = DateTime.Now;
		        TimeSpan elapsed = now - m_lastTrigger;

		        // Milliseconds is only the milliseconds component of the span, 0 to 999, so 2.05
		        // seconds counts as 50 and passes this test.
		        if (elapsed.Milliseconds < 100)
		        {
			        m_lastTrigger = now;
			        // Setting Interval on a running System.Timers.Timer restarts its countdown,
			        // delaying the next tick by a full 500 ms.
			        m_timer.Interval = 500;
		        }

		        m_readReceipts.Add(readReceipt);
	        }
        }

        /// <summary>
        /// Performs sending
        /// </summary>
        public void Send()
        {
	        lock (m_exclusiveLocker)
	        {
		        try
		        {
			        System.Collections.Generic.List<ReadReceipt> rr = m_database.PendingReadReceipts();

			        if (rr.Count > 0)
			        {
				        foreach (ReadReceipt pendingReceipt in rr)
				        {
					        switch (ConnectorSettings.Instance.ReadReceiptSender)
					        {
						        case ConnectorSettings.ReadReceiptHandler.Outlook:
							        SendByOutlook(pendingReceipt);
							        break;
						        case ConnectorSettings.ReadReceiptHandler.Sync:
							        SendBySync(pendingReceipt);
							        break;
					        }

					        // Each receipt is removed from the database only after its send call
					        // returns; an exception stops the loop, and the unsent remainder stays
					        // pending for the next Send.
					        m_database.RemoveReadReceipt(pendingReceipt);
				        }
			        }
		        }
		        catch (Exception ex)
		        {
			        Logger.Instance.WriteLog(LogLevel.Error, string.Format("Unable to send read receipt: {0}", ex.Message));
		        }
	        }
        }

        /// <summary>
        /// Performs operations on the template message
        /// </summary>
        /// <param name="text">The text</param>
        /// <param name="subject">Subject of the mail</param>
        /// <param name="sent">Sent on</param>
        /// <param name="to">Sent to</param>
        /// <param name="read">Read on</param>
        /// <returns>Updated text</returns>
        public static string EvaluateText(string text, string subject, string sent, string to, string read)
        {
	        // Placeholders are replaced one after another, so a value that contains a later
	        // placeholder, such as a subject with %TO%, is substituted as well.
	        return text.Replace("%SUBJECT%", subject).Replace("%SENT%", sent).Replace("%TO%", to).Replace("%READ%", read);
        }

        private void SendByOutlook(ReadReceipt pendingReceipt)
        {
	        Microsoft.Office.Interop.Outlook.Folder tmp = OutlookConnectorAddIn.Sessions.TempFolderManagerOOM.Instance.GetTempOOMFolder();
	        // The message is created in a temporary folder, and DeleteAfterSubmit below keeps no
	        // sent copy.
	        Microsoft.Office.Interop.Outlook.MailItem rr = (Microsoft.Office.Interop.Outlook.MailItem)tmp.Items.Add(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);

	        try
	        {
				// A failure to set the sender address is logged and the message is still sent.
				MAPIAccess.SetProperty(rr.MAPIOBJECT, PropTags.PR_SENDER_EMAIL_ADDRESS, ConnectorSettings.Instance.Email);
	        }
	        catch (Exception ex)
	        {
		        Logger.Instance.WriteLog(LogLevel.Error, string.Format("Unable to set Sender Email Adrdress: {0}", ex.Message));
	        }

	        rr.Recipients.Add(pendingReceipt.Recipient);
	        rr.Body = pendingReceipt.Text;
	        rr.Subject = pendingReceipt.Subject;
	        rr.DeleteAfterSubmit = true;
	        // Keeps the receipt from requesting a receipt of its own.
	        rr.ReadReceiptRequested = false;
	        rr.Send();
        }

        private void SendBySync(ReadReceipt pendingReceipt)
        {
	        // The sync route is currently delivered through Outlook as well.
	        SendByOutlook(pendingReceipt);
        }
    }

    /// <summary>
    /// Implements an object which tracks files being synced
    /// </summary>
    public class SyncInProgress
    {
        /// <summary>
        /// Access goes through Locker; Count reads the dictionary without taking it.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, ItemSyncTask> m_hash;
        private readonly object m_locker = new object();
        private OutlookConnectorDefs.Interfaces.Core.ILoader m_loader;

        /// <summary>
        /// Creates an instance of this object
        /// </summary>
        /// <param name="loader">Loader object</param>
        public SyncInProgress(OutlookConnectorDefs.Interfaces.Core.ILoader loader)
        {
            m_loader = loader;
            m_hash = new System.Collections.Generic.Dictionary<string, ItemSyncTask>();
        }

        /// <summary>
        /// Gets amount of elements in hash
        /// </summary>
        public int Count => m_hash.Count;

        /// <summary>
        /// Locker for thread safety
        /// </summary>
        protected object Locker => m_locker;

        /// <summary>
        /// Checks if key contains
        /// </summary>
        /// <param name="key">Key to check with</param>
        /// <returns>True if key is present</returns>
        public bool ContainsKey(string key)
        {
	        lock (Locker)
	        {
		        return m_hash.ContainsKey(key);
	        }
        }

        /// <summary>
        /// Tries to get value if exists
        /// </summary>
        /// <param name="key">Key of the associated value</param>
        /// <param name="val">Value gathered from the hash</param>
        /// <returns>True if value can be found</returns>
        public bool TryGetValue(string key, out ItemSyncTask val)
        {
	        lock (Locker)
	        {
		        return m_hash.TryGetValue(key, out val);
	        }
        }

        /// <summary>
        /// Appends a key-value pair
        /// </summary>
        /// <param name="key">Key to use to append the data</param>
        /// <param name="val">Value to append</param>
        public void Add(string key, ItemSyncTask val)
        {
	        lock (Locker)
	        {
		        // The icon switches on only for the transition from empty to one entry.
		        if (m_hash.Count == 0)
		        {
			        m_loader.ChangeItemSyncIcon(true);
		        }

		        // Dictionary.Add throws on a duplicate key; by then the icon may already have been
		        // switched on.
		        m_hash.Add(key, val);
	        }
        }

        /// <summary>
        /// Removes an item
        /// </summary>
        /// <param name="key">Key to remove</param>
        public void Remove(string key)
        {
	        lock (Locker)
	        {
		        m_hash.Remove(key);

		        // The icon switches off only when the last entry is removed; removing a missing
		        // key on an empty map switches it off again.
		        if (m_hash.Count == 0)
		        {
			        m_loader.ChangeItemSyncIcon(false);
		        }
	        }
        }
    }
}
