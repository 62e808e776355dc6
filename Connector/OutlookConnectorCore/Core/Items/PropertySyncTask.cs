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
}
