/*
 * The single shared instance needs its syncer and database from Initialize before Start does
 * anything; Start then runs Refresh at once and every hour on a thread-pool timer. Every public
 * step takes the same lock, so Stop and Destroy wait for a running Refresh, and once Destroy has
 * run, later refreshes return at once. When any provision was applied, the settings are saved and
 * the syncer is told to reload them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Threading;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorCommunication.Imap;
using Zaltavex.OutlookConnectorCore.Core;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;

namespace Zaltavex.OutlookConnectorCore.Provisions
{
    /// <summary>
    /// Fetches the settings the server pushes (provisions) while online: at Start and then every
    /// hour. Each provision names a ConnectorSettings property; one that is new or changed since the
    /// last fetch is applied to it, and the fetched list is stored in the database.
    /// </summary>
    public class ProvisionsManager
    {
        /// <summary>
        /// 60 × 60 × 1000 = 3,600,000 ms, one hour.
        /// </summary>
        private const int RefreshInterval = 60 * 60 * 1000;

        private static readonly ProvisionsManager s_instance = new ProvisionsManager();

        private readonly object m_locker = new object();
        private SyncerCore m_syncer;
        private Database m_database;
        private Timer m_timer;

        private ProvisionsManager()
        {
        }

        public static ProvisionsManager Instance
        {
            get { return s_instance; }
        }

        public void Initialize(SyncerCore syncer, Database database)
        {
            lock (m_locker)
            {
                m_syncer = syncer;
                m_database = database;
            }
        }

        public void Start()
        {
            lock (m_locker)
            {
                // A second Start while running, or a Start before Initialize, does nothing.
                if (m_timer == null && m_database != null)
                {
                    // Due time 0 makes the first Refresh run straight away on a thread-pool
                    // thread.
                    m_timer = new Timer(state => Refresh(), null, 0, RefreshInterval);
                }
            }
        }

        public void Stop()
        {
            lock (m_locker)
            {
                if (m_timer != null)
                {
                    m_timer.Dispose();
                    m_timer = null;
                }
            }
        }

        public void Destroy()
        {
            // Stop comes first; a Refresh already queued by the timer then finds m_database null
            // and returns.
            Stop();
            lock (m_locker)
            {
                m_syncer = null;
                m_database = null;
            }
        }

        /// <summary>
        /// One fetch: does nothing when the server has no provisions command or cannot be reached.
        /// </summary>
        public void Refresh()
        {
            lock (m_locker)
            {
                if (m_database == null)
                {
                    return;
                }
                try
                {
                    List<Provision> loaded;
                    using (ImapClient client = new ImapClient())
                    {
                        // The availability flag is updated on every run, including when the server
                        // lacks the command.
                        ConnectorSettings.Instance.CanDoProvisions = client.IsProvisionsAvailable();
                        // GetProvisions is called only when available; a null list leaves stored
                        // provisions and settings untouched.
                        if (!ConnectorSettings.Instance.CanDoProvisions || (loaded = client.GetProvisions()) == null)
                        {
                            return;
                        }
                    }
                    // Stored provisions keyed by name; null entries are skipped and a repeated
                    // name keeps the last one.
                    Dictionary<string, Provision> stored = new Dictionary<string, Provision>();
                    foreach (Provision provision in m_database.LoadProvisions())
                    {
                        if (provision != null)
                        {
                            stored[provision.Name] = provision;
                        }
                    }
                    bool applied = false;
                    foreach (Provision provision in loaded)
                    {
                        Provision last;
                        // E.g. stored Foo=1 and fetched Foo=2 with the same timestamp differ in
                        // value, so Foo is applied; an identical value and timestamp is skipped,
                        // so the setting is not rewritten.
                        if (!stored.TryGetValue(provision.Name, out last) || last.Value != provision.Value || last.Timestamp != provision.Timestamp)
                        {
                            // |= still calls Apply for the remaining provisions after the first
                            // success.
                            applied |= Apply(provision);
                        }
                    }
                    // The whole fetched list replaces the stored one, including provisions Apply
                    // refused, so those are tried again only once their value or timestamp
                    // changes.
                    m_database.ClearProvisions();
                    m_database.AddProvisionedSettings(loaded);
                    if (applied)
                    {
                        ConnectorSettings.Instance.Save();
                        if (m_syncer != null)
                        {
                            m_syncer.RefreshSettings();
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.WriteException("Provisions", e);
                }
            }
        }

        /// <summary>
        /// Sets the ConnectorSettings property the provision names (case ignored) to its value.
        /// </summary>
        public static bool Apply(Provision provision)
        {
            // Matches a public instance property whatever the case of the name; a missing or
            // read-only property is logged and reported as not applied.
            PropertyInfo property = typeof(ConnectorSettings).GetProperty(provision.Name ?? string.Empty, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || !property.CanWrite)
            {
                Logger.Instance.WriteLog(string.Format("Provision {0} names no setting", provision.Name));
                return false;
            }
            try
            {
                // The property type's TypeConverter parses the string with invariant culture, e.g.
                // "true" for a bool or "30" for an int; a bad value or a throwing setter ends in
                // the catch and returns false.
                object value = TypeDescriptor.GetConverter(property.PropertyType).ConvertFromString(null, CultureInfo.InvariantCulture, provision.Value);
                property.SetValue(ConnectorSettings.Instance, value, null);
                Logger.Instance.WriteLog(string.Format("Provision {0} applied", provision.Name));
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteLog(string.Format("Provision {0} has a value its setting does not take: {1}", provision.Name, e.Message));
                return false;
            }
        }
    }
}
