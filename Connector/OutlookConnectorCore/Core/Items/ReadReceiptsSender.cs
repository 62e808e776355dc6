/*
 * Receipts queued by AddReadReceipt wait in memory until a 500 ms timer takes them as one batch.
 * Depending on ConnectorSettings, the batch is either kept at once or shown to the user through
 * the GUI and kept only on Yes. Kept receipts are written to the database; Send later reads the
 * pending ones back, mails each through Outlook and deletes it. One lock guards the in-memory
 * queue, and a second keeps the prompt-and-store step and Send from running at the same time.
 */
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
    /// Sends read receipts
    /// </summary>
    public class ReadReceiptsSender
    {
        /// <summary>
        /// Guards m_readReceipts and m_lastTrigger, which the caller of AddReadReceipt and the
        /// timer thread both touch.
        /// </summary>
        private readonly object m_locker = new object();
        /// <summary>
        /// Held while a batch is prompted for and stored and while Send runs, so the two never
        /// overlap on the database.
        /// </summary>
        private readonly object m_exclusiveLocker = new object();
        private Database m_database;
        private System.Collections.Generic.List<ReadReceipt> m_readReceipts = new System.Collections.Generic.List<ReadReceipt>();
        /// <summary>
        /// A System.Timers.Timer keeps firing every interval on thread-pool threads, so handler
        /// runs can overlap; the two locks cover that.
        /// </summary>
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
            m_timer.Interval = 500;
            m_timer.Start();
            m_lastTrigger = DateTime.Now;
        }

        private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
	        System.Collections.Generic.List<ReadReceipt> receipts = null;

	        // The queue is copied and emptied under the short lock, so callers of AddReadReceipt
	        // are not blocked while the user is being asked.
	        lock (m_locker)
	        {
		        if ((m_readReceipts.Count > 0))
		        {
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

				        // For a single receipt the prompt gets its recipient and mail subject; for
				        // several it gets no recipient and the count as subject, e.g. three
				        // receipts give the subject "3".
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

			        // On No the batch is dropped: it was already taken out of the queue and is
			        // never stored.
			        if (send)
			        {
				        foreach (ReadReceipt receipt in receipts)
				        {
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

		        if (elapsed.Milliseconds < 100)
		        {
			        m_lastTrigger = now;
			        // Setting Interval while the timer runs restarts its 500 ms countdown, which
			        // holds back the next batch.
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

					        // Each receipt is deleted only after it was sent; if sending throws,
					        // the loop stops and that receipt and the rest stay pending for the
					        // next Send.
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
	        // Replaces every occurrence of each placeholder, e.g. "Read: %SUBJECT%" with subject
	        // "Hi" becomes "Read: Hi".
	        return text.Replace("%SUBJECT%", subject).Replace("%SENT%", sent).Replace("%TO%", to).Replace("%READ%", read);
        }

        private void SendByOutlook(ReadReceipt pendingReceipt)
        {
	        Microsoft.Office.Interop.Outlook.Folder tmp = OutlookConnectorAddIn.Sessions.TempFolderManagerOOM.Instance.GetTempOOMFolder();
	        Microsoft.Office.Interop.Outlook.MailItem rr = (Microsoft.Office.Interop.Outlook.MailItem)tmp.Items.Add(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);

	        // A failure to set the sender address is only logged; the receipt is still sent.
	        try
	        {
				MAPIAccess.SetProperty(rr.MAPIOBJECT, PropTags.PR_SENDER_EMAIL_ADDRESS, ConnectorSettings.Instance.Email);
	        }
	        catch (Exception ex)
	        {
		        Logger.Instance.WriteLog(LogLevel.Error, string.Format("Unable to set Sender Email Adrdress: {0}", ex.Message));
	        }

	        rr.Recipients.Add(pendingReceipt.Recipient);
	        rr.Body = pendingReceipt.Text;
	        rr.Subject = pendingReceipt.Subject;
	        // The sent receipt is deleted after submission rather than kept, and it requests no
	        // receipt of its own.
	        rr.DeleteAfterSubmit = true;
	        rr.ReadReceiptRequested = false;
	        rr.Send();
        }

        private void SendBySync(ReadReceipt pendingReceipt)
        {
	        // Sends exactly as the Outlook handler does.
	        SendByOutlook(pendingReceipt);
        }
    }
}
