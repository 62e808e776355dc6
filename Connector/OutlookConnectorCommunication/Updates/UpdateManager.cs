using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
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
    /// information) soon after start and then daily, while CheckForUpdates is on, or at once when
    /// the user asks, and carries it through the controller's steps: the offer; on yes the
    /// download of the setup from the update URL (update icon and percentage meanwhile) and its
    /// check; the ready dialog; on yes the setup started in its update mode and Outlook quit.
    /// A declined offer is dismissed for UpdateDismissFor days from UpdateDismissDate, a
    /// declined install reminds again on UpdateRemindOn (the next day); the timed checks keep
    /// to both, a check the user asks for does not. Offline, checks are suspended.
    /// </summary>
    public class UpdateManager
    {
        private const int m_firstCheck = 60000;

        private const int m_period = 24 * 60 * 60 * 1000;

        /// <summary>
        /// The form of the dates in the settings (as the installer's install date).
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd";

        /// <summary>
        /// The setup's assembly name; its assembly version is the version it installs.
        /// </summary>
        private const string SetupName = "Setup";

        /// <summary>
        /// The setup finds the installed, older version and updates it, showing only its progress;
        /// it closes an Outlook that is still running.
        /// </summary>
        private const string SetupArguments = "-passive -closeoutlook";

        private static readonly UpdateManager m_instance = new UpdateManager();

        private IUpdateController m_controller;
        private Timer m_timer;
        private volatile bool m_suspended;
        private Logger.Helper m_log = new Logger.Helper("Updates");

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
                m_timer = new Timer(state => CheckForUpdate(false), null, m_firstCheck, m_period);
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

        /// <summary>
        /// The check the user asks for, on a thread of its own: a newer version is offered even
        /// when dismissed; without one, the controller says the add-in is current.
        /// </summary>
        public void CheckNow()
        {
            ThreadPool.QueueUserWorkItem(state => CheckForUpdate(true));
        }

        /// <summary>
        /// The user accepted the offer: the setup is downloaded and checked; a setup of the
        /// announced version is ready to install, anything else is an invalid update.
        /// </summary>
        public void Download(UpdatePackage package)
        {
            m_log.WriteLog(LogLevel.NormalPriority, string.Format("Downloading update {0} from {1}", package.Version, package.Url));
            m_controller.CreateUpdateIcon();
            string file;
            try
            {
                file = WebDownloader.DownloadUrl(package.Url, ConnectorSettings.Instance.Email, ConnectorSettings.Instance.Password, m_controller.DisplayPercentage);
            }
            finally
            {
                m_controller.DestroyUpdateIcon();
            }
            if (file == null || !IsSetupOf(file, package.Version))
            {
                if (file != null)
                {
                    File.Delete(file);
                }
                m_controller.InvalidUpdate();
                return;
            }
            package.SetupFile = Path.ChangeExtension(file, ".exe");
            File.Move(file, package.SetupFile);
            m_log.WriteLog(LogLevel.NormalPriority, string.Format("Update {0} downloaded to {1}", package.Version, package.SetupFile));
            m_controller.ShowUpdateReadyDialog(package);
        }

        /// <summary>
        /// The user agreed to install: the downloaded setup starts in its update mode, and Outlook
        /// quits for it.
        /// </summary>
        public void Install(UpdatePackage package)
        {
            m_log.WriteLog(LogLevel.NormalPriority, string.Format("Starting the setup of update {0}: {1} {2}", package.Version, package.SetupFile, SetupArguments));
            Process.Start(package.SetupFile, SetupArguments);
            m_controller.QuitOutlook();
        }

        /// <summary>
        /// The user declined the offer: the timed checks do not offer this version for
        /// UpdateDismissFor days.
        /// </summary>
        public void Dismiss(UpdatePackage package)
        {
            ConnectorSettings settings = ConnectorSettings.Instance;
            settings.UpdateDismissed = true;
            settings.UpdateDismissedVersion = package.Version;
            settings.UpdateDismissDate = DateTime.Today.ToString(DateFormat, CultureInfo.InvariantCulture);
            settings.Save();
        }

        /// <summary>
        /// The user declined to install now: the downloaded setup goes, and the timed checks
        /// offer the update again from the next day on.
        /// </summary>
        public void RemindLater(UpdatePackage package)
        {
            File.Delete(package.SetupFile);
            ConnectorSettings.Instance.UpdateRemindOn = DateTime.Today.AddDays(1).ToString(DateFormat, CultureInfo.InvariantCulture);
            ConnectorSettings.Instance.Save();
        }

        private void CheckForUpdate(bool asked)
        {
            if (m_suspended || m_controller == null || (!asked && !ConnectorSettings.Instance.CheckForUpdates))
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
                if (update == null || string.IsNullOrEmpty(update.Item1) || ServerVersion.Compare(update.Item1, current, false) <= 0)
                {
                    if (asked)
                    {
                        m_controller.ShowUpdateIsCurrent();
                    }
                    return;
                }
                if (!asked && Postponed(update.Item1))
                {
                    return;
                }
                ConnectorSettings.Instance.UpdateVersion = update.Item1;
                ConnectorSettings.Instance.UpdateUrl = update.Item2;
                ConnectorSettings.Instance.SaveUpdateVersion();
                m_controller.ShowUpdateIsAvailable(new UpdatePackage(update.Item1, update.Item2), current);
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteException("Update check failed", ex);
            }
        }

        /// <summary>
        /// True while the version is dismissed, or before the day to remind on.
        /// </summary>
        private static bool Postponed(string version)
        {
            ConnectorSettings settings = ConnectorSettings.Instance;
            DateTime date;
            if (settings.UpdateDismissed && version == settings.UpdateDismissedVersion && ParseDate(settings.UpdateDismissDate, out date)
                && DateTime.Today < date.AddDays(settings.UpdateDismissFor))
            {
                return true;
            }
            return ParseDate(settings.UpdateRemindOn, out date) && DateTime.Today < date;
        }

        private static bool ParseDate(string text, out DateTime date)
        {
            return DateTime.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// Whether the file is the setup of that version, by the setup's own assembly name and
        /// version.
        /// </summary>
        private bool IsSetupOf(string file, string version)
        {
            try
            {
                AssemblyName name = AssemblyName.GetAssemblyName(file);
                m_log.WriteLog(LogLevel.NormalPriority, string.Format("Downloaded update: {0}, announced {1}", name.FullName, version));
                return name.Name == SetupName && ServerVersion.Compare(name.Version.ToString(), version, false) == 0;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteException("The downloaded update is no assembly", ex);
                return false;
            }
        }
    }
}
