using System.Collections.Generic;
using Zaltavex.GarviTra.Other;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorAddIn.Sessions
{
    /// <summary>
    /// Entry ids of items the connector itself has just written to Outlook. ItemSync removes them
    /// from its lists of local changes before sending, so they do not go back to the server as
    /// Outlook's own changes.
    /// </summary>
    public class SynchronizedCleanup
    {
        private static readonly SynchronizedCleanup m_instance = new SynchronizedCleanup();
        private readonly Dictionary<string, Folder> m_entries = new Dictionary<string, Folder>();

        public static SynchronizedCleanup Instance
        {
            get { return m_instance; }
        }

        public object Locker { get; } = new object();

        /// <summary>
        /// A null folder matches the next cleanup of any folder.
        /// </summary>
        public void Add(string entryId, Folder folder)
        {
            if (string.IsNullOrEmpty(entryId))
            {
                return;
            }
            lock (Locker)
            {
                m_entries[entryId] = folder;
            }
        }

        /// <summary>
        /// Drops the registered ids from the change lists of this folder; an id is forgotten once it
        /// has been dropped.
        /// </summary>
        public void Cleanup(Folder folder, Dictionary<string, Item> deleted, Dictionary<string, Tuple<Item, Folder>> movedOut,
            Dictionary<string, Item> added, Dictionary<string, Item> movedIn, Dictionary<string, Item> copiedIn)
        {
            lock (Locker)
            {
                foreach (var entry in new List<KeyValuePair<string, Folder>>(m_entries))
                {
                    if (entry.Value != null && folder != null && entry.Value.OutlookId != folder.OutlookId)
                    {
                        continue;
                    }
                    bool found = deleted.Remove(entry.Key) | movedOut.Remove(entry.Key) | added.Remove(entry.Key)
                        | movedIn.Remove(entry.Key) | copiedIn.Remove(entry.Key);
                    if (found)
                    {
                        m_entries.Remove(entry.Key);
                    }
                }
            }
        }
    }
}
