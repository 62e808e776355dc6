using System;
using System.Threading;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorCommunication.Imap;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorStorage;
using ZaltaVex.OutlookConnectorTools.Version;

namespace Zaltavex.OutlookConnectorCommunication.Updates
{
    /// <summary>
    /// Checks the server for a newer add-in (the update version and URL of the server
    /// information) soon after start and then daily, while CheckForUpdates is on, and shows it
    /// through the controller unless the user dismissed that version. Offline, checks are
    /// suspended.
    /// </summary>
    public class UpdateManager
    {
        private const int m_firstCheck = 60000;

        private const int m_period = 24 * 60 * 60 * 1000;

        private static readonly UpdateManager m_instance = new UpdateManager();

        private IUpdateController m_controller;
        private Timer m_timer;
        private volatile bool m_suspended;

        private UpdateManager()
        {
        }

        public static UpdateManager Instance
        {
            get { return m_instance; }
        }

        public void Initialize(IUpdateController controller)
        {
            m_controller = controller;
        }

        public void Start()
        {
            if (m_timer == null)
            {
                m_timer = new Timer(state => CheckForUpdate(), null, m_firstCheck, m_period);
            }
        }

        public void Stop()
        {
            if (m_timer != null)
            {
                m_timer.Dispose();
                m_timer = null;
            }
        }

        public void Suspend()
        {
            m_suspended = true;
        }

        public void Resume()
        {
            m_suspended = false;
        }

        private void CheckForUpdate()
        {
            if (m_suspended || m_controller == null || !ConnectorSettings.Instance.CheckForUpdates)
            {
                return;
            }
            try
            {
                Zaltavex.GarviTra.Other.Tuple<string, string> update;
                using (ImapClient client = new ImapClient(ImapClient.ClientMode.Synchronous))
                {
                    update = client.GetUpdateVersion();
                    client.GoOffline();
                }
                string current = ServerVersion.VersionStr;
                if (update == null || string.IsNullOrEmpty(update.Item1) || ServerVersion.Compare(update.Item1, current, false) <= 0
                    || update.Item1 == ConnectorSettings.Instance.UpdateDismissedVersion)
                {
                    return;
                }
                ConnectorSettings.Instance.UpdateVersion = update.Item1;
                ConnectorSettings.Instance.UpdateUrl = update.Item2;
                m_controller.ShowUpdateIsAvailable(new UpdatePackage(update.Item1, update.Item2), current);
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteException("Update check failed", ex);
            }
        }
    }
}
