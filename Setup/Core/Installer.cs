/*
 * Drives a setup program as one process-wide instance. Initialize parses the command line, detects
 * the installed Outlook and reads any earlier install from the registry to choose the mode held in
 * Config.InitializeAs. Install or RespawnedInstallation then starts one worker thread at a time.
 * That worker either commits an ordered chain of InstallAction steps and rolls back the started
 * ones in reverse on failure, or relaunches the setup executable for a UI pass and an install pass
 * that share Config through a serialized properties file. Progress, messages and completion reach
 * subscribers through three locked events. Running Outlook processes are closed by a helper thread
 * that shares a SyncObject with the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Zaltavex.GarviTra.Other;
using ZaltaVex.OutlookConnectorTools.Version;
using Setup.Core.InstallActions;
using Setup.Core.InstallActions.Base;
using Setup.Enums;
using Setup.Forms;
using Setup.Helpers;
using static Setup.Core.RegistryOperations;

namespace Setup.Core;

public class Installer
{
    /// <summary>
    /// Single shared instance. The constructor is private, so every caller goes through Instance,
    /// and the static helpers read Instance.Arguments and Instance.Config.
    /// </summary>
    private static Installer instance = new Installer();
    /// <summary>
    /// Ordered steps, filled by ConstructActionsChain and run in list order by DoInstallation.
    /// </summary>
    private readonly List<InstallAction> m_installActions = [];
    /// <summary>
    /// Guards only the three event delegate fields; the worker-thread field is guarded by
    /// lock(this) instead.
    /// </summary>
    private readonly object m_locker = new object();
    private readonly Profile m_profile = new Profile();

    /// <summary>
    /// The running worker. Install and RespawnedInstallation set it under lock(this) and
    /// JoinInstallThread clears it, so a second start fails until the first worker has been joined.
    /// </summary>
    private Thread m_installThread;
    private Action<int> m_progressReport;
    private Action<string> m_reportMessage;
    private Action m_installFinished;
    /// <summary>
    /// Set by CloseOutlook when the retry dialog returns Abort; CloseRunningOutlookProcesses reads
    /// it to abort instead of going on to a kill.
    /// </summary>
    private bool m_outlookCloseAborted;

    private Installer() { }

    public Arguments Arguments { get; set; } = new();

    public InstallerConfig Config { get; private set; } = new();

    public InstallationResult Installation { get; set; } = new();

    public List<UnpackedFile> UnpackedFiles { get; } = [];
    
    public static Installer Instance => instance;

    /// <summary>
    /// Each event keeps its handlers in a private field that is changed under m_locker, so
    /// subscribing threads and the worker that raises the event do not race. The On... methods copy
    /// the field under the same lock.
    /// </summary>
    public event Action<int> ProgressReport
    {
        add
        {
            lock (m_locker)
            {
                m_progressReport += value;
            }
        }
        remove
        {
            lock (m_locker)
            {
                m_progressReport -= value;
            }
        }
    }

    public event Action<string> ReportMessage
    {
        add
        {
            lock (m_locker)
            {
                m_reportMessage += value;
            }
        }
        remove
        {
            lock (m_locker)
            {
                m_reportMessage -= value;
            }
        }
    }

    public event Action InstallFinished
    {
        add
        {
            lock (m_locker)
            {
                m_installFinished += value;
            }
        }
        remove
        {
            lock (m_locker)
            {
                m_installFinished -= value;
            }
        }
    }

    public Stream X64Stream { get; set; }

    public Stream X86Stream { get; set; }

    /// <summary>
    /// Picks the payload that matches the detected client's bitness; it stays null until the
    /// matching X64Stream or X86Stream has been assigned.
    /// </summary>
    public Stream DataStream => Config.OutlookIsX64 ? X64Stream : X86Stream;

    /// <summary>
    /// Worker body for RespawnedInstallation. It writes Config to a temporary properties file and
    /// runs the setup executable again through ProcessAsUser at most twice, once for the UI
    /// sequence and once for the install sequence. Installation.Result takes each child's outcome,
    /// and any failure ends the sequence early.
    /// </summary>
    private void DoRespawnedInstallation()
    {
        var fsManip = new FsManip();
        try
        {
            // fsManip tracks the temp file and its Rollback in the finally block removes it, so
            // the file lasts only as long as both child runs.
            Arguments.ArgPropertiesFileName = fsManip.GetTempFileName();

            var SetupArgs = new Arguments(Arguments);

            var setupPath = Application.ExecutablePath;

            Config.RegisterInstaller = true;
            Config.SerializeProperties(Arguments.ArgPropertiesFileName);

            // The UI pass runs only when not silent. It then needs either a non-passive run, or a
            // passive run with SSO requested, a current user authenticated through Kerberos and a
            // new install or new profile. Example: a passive run without SSO goes straight to the
            // install pass with the configuration already serialized.
            if (Arguments.ArgSilent == false &&
                (Arguments.ArgPassive == false ||
                 (Arguments.ArgSso && SmartDiscover.IsCurrentUserAuthTypeKerberos() &&
                  (Config.InitializeAs == InstallerConfig.Initialization.NewInstall ||
                   Config.InitializeAs == InstallerConfig.Initialization.NewProfile))))
                // Sso via kerberos
            {
                // Start setup to perform initial configuration
                SetupArgs.ArgUiSequence = true;
                SetupArgs.ArgInstallSequence = false;

                // The third argument is false here; the install pass below passes true only for
                // machine-wide installs.
                Installation.Result = ProcessAsUser.RespawnSetup(setupPath, SetupArgs, false);
                if (!Installation.Succeeded()) // Configuration of Profile failed
                {
                    return;
                }

                // Reloads Config from the properties file after the UI pass, so the install type
                // checked next is the one stored there, not the one this process started with.
                DeserializeProperties();

                // Choosing only prerequisites ends the run after the UI pass, with no install
                // pass.
                if (Config.SelectedInstallationType == InstallationType.Prerequisites)
                {
                    return;
                }
            }

            SetupArgs.ArgUiSequence = false;
            SetupArgs.ArgInstallSequence = true;

            //Start setup to perform actual installation under right user account
            Installation.Result = ProcessAsUser.RespawnSetup(setupPath, SetupArgs,
                Config.SelectedInstallationType == InstallationType.LocalMachine);
            if (!Installation.Succeeded())
            {
                return;
            }

            if (Config.SelectedInstallationType == InstallationType.CurrentUser &&
                Config.InitializeAs == InstallerConfig.Initialization.Uninstall)
                // Uninstall is running as local system account. Use temp dir
            {
                setupPath = Path.Combine(Config.TempPath, "OutlookSync.exe");
            }

            // Profile finishing applies only to new installs and new profiles, and is skipped when
            // ArgNoProfile is set.
            if (Config.InitializeAs == InstallerConfig.Initialization.NewInstall ||
                Config.InitializeAs == InstallerConfig.Initialization.NewProfile)
            {
                if (!Arguments.ArgNoProfile)
                {
                    // Config is reloaded again so FinishInstallation sees PrfFile and
                    // CreateOutlookProfile as they stand in the properties file after the install
                    // pass.
                    DeserializeProperties();

                    string errorReason;
                    // instance is this same singleton. A failed finish appears as an error dialog
                    // only when the run is neither passive nor silent, and it does not change
                    // Installation.Result.
                    if (!instance.FinishInstallation(out errorReason) &&
                        !instance.Arguments.ArgPassive && !instance.Arguments.ArgSilent)
                    {
                        using (var form = new FormAskQuestion(Localizer.Instance.GetText("GENERIC_ERROR"),
                                   Tools.SafeStringFormat(Localizer.Instance.GetText("UNABLE_RUN_OUTLOOK"), errorReason),
                                   true))
                        {
                            form.ShowDialog();
                        }
                    }
                }
            }
        }
        finally
        {
            fsManip.Rollback();
        }
    }

    /// <summary>
    /// In silent or passive runs only the close-outlook argument counts. In interactive runs that
    /// argument grants permission outright; otherwise the user is asked, and only OK means yes.
    /// </summary>
    private bool CanCloseOutlook()
    {
        if (Arguments.ArgSilent || Arguments.ArgPassive)
        {
            return Arguments.ArgCloseOutlook;
        }

        if (Arguments.ArgCloseOutlook)
        {
            return true;
        }

        using (var form = new FormAskQuestion(Localizer.Instance.GetText("ST_OUTLOOKRUNNING"),
                   Localizer.Instance.GetText("ST_OUTLOOKRUNNING_SOMEWHERE_TEXT_INSIDE"), false))
        {
            return form.ShowDialog() == DialogResult.OK;
        }
    }

    /// <summary>
    /// Maps the install mode to the localized text key shown at the end. NewProfile and any other
    /// mode throw, so callers must not reach this for them.
    /// </summary>
    private string GetFinishedTextId()
    {
        switch (Config.InitializeAs)
        {
            case InstallerConfig.Initialization.NewInstall:
            case InstallerConfig.Initialization.AdministrativeInstall:
                return "INSTALLATION_FINISHED";
            case InstallerConfig.Initialization.Update:
                return "UPDATE_FINISHED";
            case InstallerConfig.Initialization.Repair:
                return "REPAIR_FINISHED";
            case InstallerConfig.Initialization.Uninstall:
                return "UNINSTALL_FINISHED";
            default:
                throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Short pause between progress steps so an interactive window can show each message; silent
    /// and passive runs skip it.
    /// </summary>
    private void SleepIfInteractive()
    {
        if (!Instance.Arguments.ArgSilent && !Instance.Arguments.ArgPassive)
        {
            Thread.Sleep(100);
        }
    }

    // Returns owner of specified Outlook process
    private string GetOutlookProcessOwner(Process outlook)
    {
        var searcher = new ManagementObjectSearcher(string.Format("SELECT * FROM Win32_Process WHERE ProcessID = {0}", outlook.Id));
        foreach (ManagementObject mo in searcher.Get())
        {
            var owner = new string[] { string.Empty, string.Empty };
            var reply = Convert.ToInt32(mo.InvokeMethod("GetOwner", owner));
            if (reply != 0)
            {
                Log.Instance.Write(string.Format("Failed to get Outlook process owner. Return value: {0}", reply));
                return null;
            }
            return string.Format(@"{1}\{0}", owner[0], owner[1]);
        }
        Log.Instance.Write("Too much entries returned by ManagementObjectSearcher().");
        return null;
    }

    // Return list of Outlook processes running under current user
    private ArrayList GetCurrentUserOutlookProcessList(Process[] outlookProcessArray)
    {
        // Works on a copy of the array and removes non-matching entries in place, advancing i only
        // when an entry stays, so no element is skipped after a removal. A process whose owner
        // cannot be read is dropped, just like one owned by another user.
        ArrayList outlookProcessList = new ArrayList(outlookProcessArray);
        var currentUser = WindowsIdentity.GetCurrent();
        int i = 0;
        while (i < outlookProcessList.Count)
        {
            var currentOwner = GetOutlookProcessOwner((Process)outlookProcessList[i]);
            if ((currentOwner == null) || (currentUser.Name.CompareTo(currentOwner) != 0))
            {
                outlookProcessList.RemoveAt(i);
            }
            else
            {
                i++;
            }
        }
        return outlookProcessList;
    }

    // Check if Outlook is running
    private bool OutlookIsRunning()
    {
        // For machine-wide installs any process named Outlook counts; otherwise only processes
        // owned by the current user count. Any exception is logged and treated as not running,
        // which lets installation continue.
        try
        {
            var outlookProcessArray = Process.GetProcessesByName("Outlook");
            // Check if all Outlook instances should be checked for shutdown 
            if (Config.SelectedInstallationType == InstallationType.LocalMachine)
            {
                return outlookProcessArray?.Length > 0;
            }
            // Check if only Outlook instances owned by current user should be checked for shutdown
            if (outlookProcessArray == null)
            {
                return false;
            }
            return GetCurrentUserOutlookProcessList(outlookProcessArray).Count > 0;
        }
        catch (Exception ex)
        {
            Log.Instance.Write(string.Format("Failed to get Outlook process list. Error: {0}", ex.ToString()));
            return false;
        }
    }

    // Get list of running Outlook instances according to the Outlook detection mechanism
    private ArrayList GetOutlookProcessList()
    {
        // Differs from OutlookIsRunning. That method filters by owner for every type except
        // LocalMachine; this one filters only for CurrentUser and keeps every process for any
        // other installation type.
        Process[] runningProcessArray = Process.GetProcessesByName("Outlook");
        if (runningProcessArray == null)
        {
            return null;
        }
        else
        {
            // Check if all Outlook instances should be checked for shutdown 
            if (Config.SelectedInstallationType != InstallationType.CurrentUser)
            {
                return new ArrayList(runningProcessArray);
            }
            // Check if only Outlook instances owned by current user should be checked for shutdown
            return GetCurrentUserOutlookProcessList(runningProcessArray);
        }
    }

    // Try to close all running Outlook instances (kills them by specified shutdown mode)
    private bool CloseOutlook(OutlookCloseType closeType, int waitTimeout)
    {
        // Cleared on every call so an Abort from an earlier call does not reach
        // CloseRunningOutlookProcesses.
        m_outlookCloseAborted = false;
        // SyncObject records StartTime when it is constructed, so both the 7000 ms dialog delay
        // below and the worker's timeout count from here.
        var syncObject = new SyncObject
        {
            OutlookProcessList = GetOutlookProcessList()
        };
        // A null list ends the call at once with success, and no thread is started.
        if (syncObject.OutlookProcessList == null)
        {
            return true;
        }
        syncObject.WaitTimeout = waitTimeout;
        syncObject.CloseType = closeType;
        // WaitForOutlookClose does the closing on its own thread while this thread watches
        // WaitResult. The worker sets WaitResult to OK when the list empties and to Abort on
        // timeout.
        Thread waitThread = new Thread(WaitForOutlookClose);
        waitThread.Start(syncObject);
        // Graceful mode waits until about 7000 ms after StartTime, polling every 200 ms under the
        // SyncObject lock. If no result is in by then, a retry dialog that is given syncObject is
        // shown unless the run is silent; its second argument is true only when not passive. An
        // Abort answer is kept for the caller. Kill mode skips all this and only joins.
        if (closeType != OutlookCloseType.Kill)
        {
            // Wait for close or timeout
            bool closed = false;
            while ((Environment.TickCount < (syncObject.StartTime + 7000)) && !closed)
            {
                Thread.Sleep(200);
                lock (syncObject)
                {
                    closed = (syncObject.WaitResult != DialogResult.None);
                }
            }
            if (!closed && !Arguments.ArgSilent)
            {
                FormRetry retryDialog = new FormRetry(syncObject, !Arguments.ArgPassive);
                m_outlookCloseAborted = (retryDialog.ShowDialog() == DialogResult.Abort);
            }
        }
        // Always joins the worker first, so the result reflects the final list: true only when the
        // list exists and is empty.
        waitThread.Join();
        return syncObject.OutlookProcessList?.Count == 0;
    }

    /// <summary>
    /// Accepts a major version above 6, then 6.2 and later, and 6.1 only when a service pack string
    /// is present. Example: 6.1 with an empty ServicePack gives false, and 10.0 gives true.
    /// </summary>
    public bool IsWindowsSupported()
    {
        int versionMajor = Environment.OSVersion.Version.Major;
        int versionMinor = Environment.OSVersion.Version.Minor;
        return ((versionMajor > 6) ||
                ((versionMajor == 6) && ((versionMinor > 1) || ((versionMinor == 1) && !string.IsNullOrEmpty(Environment.OSVersion.ServicePack)))));
    }

    /// <summary>
    /// BaseDirectory combined with the domain's friendly name; GetSetupDatStream loads this file to
    /// read embedded resources.
    /// </summary>
    public static string GetResourceAssemblyName()
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName);
    }

    /// <summary>
    /// Prefix used both to build manifest resource names and to strip them back to file names in
    /// ResourceNameToFileName.
    /// </summary>
    public static string GetResourceSourceName()
    {
        return "Setup";
    }

    /// <summary>
    /// Replaces the whole Config with the one read from the properties file named in Arguments, so
    /// any in-memory changes not yet serialized are lost.
    /// </summary>
    public static void DeserializeProperties()
    {
        Instance.Config = InstallerConfig.DeserializeProperties(Instance.Arguments.ArgPropertiesFileName);
    }

    /// <summary>
    /// Takes the thread and clears the field under the same lock the starters use, so at most one
    /// caller joins a given worker and a new one may start afterwards. With no worker it returns at
    /// once and skips the registry step.
    /// </summary>
    public void JoinInstallThread()
    {
        Thread installThread = null;
        lock (this)
        {
            if (m_installThread == null)
            {
                return;
            }
            installThread = m_installThread;
            m_installThread = null;
        }
        Log.Instance.Write("Waiting for installation thread to finish its work.");
        installThread.Join();
        if (Installation.Succeeded() && ((Config.InitializeAs == InstallerConfig.Initialization.Repair) ||
            (Config.InitializeAs == InstallerConfig.Initialization.Update)))
        {
            // The registry is refreshed after Repair and Update only once the worker has fully
            // finished, and succeeded.
            RegistryOperations.UpdateRegistry();
        }
        Log.Instance.Write("Installation thread finished its work.");
    }

    /// <summary>
    /// Runs discovery with no interaction. On success it fills Config in SSO mode and requests a
    /// new profile named from the discovered email address. Either failure marks Installation
    /// failed and leaves the profile settings unset.
    /// </summary>
    public void PerformSmartDiscover()
    {
        var tryhost = new SmartDiscover(null);
        tryhost.Configure(null, null, false);
        if (!tryhost.PerfomSmartDiscover())
        {
            Log.Instance.Write("Silent Smart Discover failed.");
            Installation.Fail();
            return;
        }
        if (!ConfigureFromSmartDiscoverDataPack(tryhost.SmartDiscoverDetails, tryhost.SmartDiscoverLicense, true, null))
        {
            Log.Instance.Write("Smart Discover failed.");
            Installation.Fail();
            return;
        }
        Config.OutlookProfile = SmartDiscover.GetNewProfileName(Config.EmailAddress);
        Config.CreateOutlookProfile = true;
    }

    /// <summary>
    /// Unlike Install, this logs and marks Installation failed instead of throwing when a thread is
    /// still registered. The field is assigned under lock(this) but the thread is started outside
    /// the lock.
    /// </summary>
    public void RespawnedInstallation()
    {
        lock (this)
        {
            if (m_installThread != null)
            {
                Log.Instance.Write("Cannot start installation thread. Another thread is running.");
                Installation.Fail();
                return;
            }
            m_installThread = new Thread(DoRespawnedInstallation) { Name = "RespawnedInstallation" };
        }
        m_installThread.Start();
    }

    /// <summary>
    /// Silent and passive runs always activate. When called off the UI thread with a control that
    /// needs marshaling, the method re-enters itself through Invoke, which blocks until the dialog
    /// on the UI thread has set ActivateLicense. With a null control the dialog is shown on the
    /// calling thread.
    /// </summary>
    public void AskLicenseActivation(Control control)
    {
        if (Arguments.ArgPassive || Arguments.ArgSilent)
        {
            Log.Instance.Write("License will be automatically activated in silent/passive mode.");
            Config.ActivateLicense = true;
            return;
        }
        // Ask question if license should be activated
        if ((control != null) && control.InvokeRequired)
        {
            control.Invoke(new Action(() => AskLicenseActivation(control)));
            return;
        }
        using (var form = new FormAskQuestion(Localizer.Instance.GetText("ACT_LICENSE_CAPTION"),
                   Localizer.Instance.GetText("ACT_LICENSE_TEXT")))
        {
            Config.ActivateLicense = form.ShowDialog() == DialogResult.OK;
        }
    }

    public bool ConfigureFromSmartDiscoverDataPack(SmartDiscover.Details details, SmartDiscover.License license,
        bool tryingSso, Control control)
    {
        if (details == null)
        {
            return false;
        }
        Config.InHostname = details.IncomingServer;
        Config.InUsername = details.IncomingLogin;
        Config.InPort = details.IncomingPort;
        Config.InLineSecurityLevel = details.IncomingUseSsl ? InstallerConfig.LineSecurity.Tls : (details.IncomingUseTls ? InstallerConfig.LineSecurity.StartTls : InstallerConfig.LineSecurity.Plain);
        // The outgoing password reuses whatever incoming password Config already holds; this
        // method does not set InPassword.
        Config.OutPassword = Config.InPassword;
        Config.OutHostname = tryingSso ? "127.0.0.1" : details.OutgoingServer;
        Config.OutUsername = tryingSso ? "" : details.OutgoingLogin;
        Config.OutPort = tryingSso ? 5025 : details.OutgoingPort;
        Config.SmtpPort = details.OutgoingPort;
        Config.SmtpLineSecurityLevel = details.OutgoingUseSsl ? InstallerConfig.LineSecurity.Tls : (details.OutgoingUseTls ? InstallerConfig.LineSecurity.StartTls : InstallerConfig.LineSecurity.Plain);
        Config.OutLineSecurityLevel = tryingSso ? InstallerConfig.LineSecurity.Plain : (details.OutgoingUseSsl ? InstallerConfig.LineSecurity.Tls : (details.OutgoingUseTls ? InstallerConfig.LineSecurity.StartTls : InstallerConfig.LineSecurity.Plain));
        Config.UseSameSettingsForSmtp = tryingSso;
        // POP settings are copied only for groupware-only profiles. POP has no StartTls case, so
        // anything other than SSL maps to Plain.
        if (Config.GroupwareOnlyProfile)
        {
            Config.PopHostname = details.PopServer;
            Config.PopUsername = details.PopLogin;
            Config.PopPort = details.PopPort;
            Config.PopLineSecurityLevel = details.PopUseSsl ? InstallerConfig.LineSecurity.Tls : InstallerConfig.LineSecurity.Plain;
        }
        Config.EmailAddress = details.EmailAddress;
        Config.ProfileDisplayName = details.DisplayName;
        // A null license keeps any license key already in Config.
        if (license != null)
        {
            Config.LicenseKey = license.LicenseKey;
        }
        Config.SsoProfile = tryingSso;
        Config.HttpsPort = details.HttpsPort;
        return true;
    }

    public static DialogResult AskQuestion(string caption, string message, bool infoIcon)
    {
        using (var form = new FormAskQuestion(caption, message, infoIcon))
        {
            if (form.Parent == null)
            {
                form.StartPosition =
                    FormStartPosition.CenterScreen; // Workaround for messagebox displayed before splash screen
            }
            return form.ShowDialog();
        }
    }

    /// <summary>
    /// Interactive runs show the problem in a dialog; silent and passive runs only log the message
    /// and drop the caption.
    /// </summary>
    public static void ReportProblem(string caption, string message)
    {
        if (Instance.Arguments.ArgSilent || Instance.Arguments.ArgPassive)
        {
            Log.Instance.Write(message);
            return;
        }
        AskQuestion(caption, message, true);
    }

    // Get setup.{x64/x86}.dat stream from setup.exe or setup.dll (only .NET assemblies supported) or unpacked file
    public static Stream GetSetupDatStream(bool x64)
    {
        // First tries the embedded resource Setup.Resources.setup.x64.dat or setup.x86.dat in the
        // running executable, then falls back to UnpackedSetupDatStream. An empty fallback stream
        // is disposed and null is returned, so callers must check for null.
        Stream ret = null;
        var setupDll = GetResourceAssemblyName();
        if (File.Exists(setupDll))
        {
            var assembly = Assembly.LoadFrom(setupDll);
            ret = Tools.GetStream(string.Format("{0}.Resources.setup.{1}.dat", GetResourceSourceName(), x64 ? "x64" : "x86"),
                assembly);
            if (ret != null)
            {
                return ret;
            }
        }
        ret = new UnpackedSetupDatStream(x64);
        if (ret.Length == 0)
        {
            ret.Dispose();
            return null;
        }
        return ret;
    }

    // Get resource data stream from setup.dll (only .NET assemblies supported) or unpacked file
    public static Stream GetResourceStream(Assembly setupDll, string resourceName)
    {
        // An embedded resource wins. Otherwise the file is opened from the Resources folder beside
        // the entry assembly, with the Setup.Resources. prefix removed from its name;
        // FileMode.Open throws when that file does not exist.
        var ret = Tools.GetStream(resourceName, setupDll);
        if (ret != null)
        {
            return ret;
        }
        return new FileStream(string.Format(@"{0}\Resources\{1}", Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), ResourceNameToFileName(resourceName)), FileMode.Open);
    }

    /// <summary>
    /// Strips the prefix only when it is present. Example: Setup.Resources.logo.png becomes
    /// logo.png, and other.png is returned unchanged.
    /// </summary>
    public static string ResourceNameToFileName(string resourceName)
    {
        var removeString = string.Format("{0}.Resources.", GetResourceSourceName());
        var removeLen = removeString.Length;
        if (!resourceName.StartsWith(removeString))
        {
            return resourceName;
        }
        return resourceName.Remove(0, removeLen);
    }

    /// <summary>
    /// With newThread false the chain runs synchronously on the caller's thread and m_installThread
    /// is left alone, so JoinInstallThread has nothing to wait for. Otherwise a second start before
    /// JoinInstallThread throws.
    /// </summary>
    public void Install(bool newThread = true)
    {
        if (!newThread)
        {
            DoInstallation();
            return;
        }
        lock (this)
        {
            if (m_installThread != null)
            {
                throw new Exception("Installation thread is already running");
            }
            m_installThread = new Thread(DoInstallation) { Name = "Installation" };
        }
        m_installThread.Start();
    }

    /// <summary>
    /// Maps the detected client type to a version string; Unknown and any unlisted value throw.
    /// </summary>
    public static string GetNumericOutlookVersion()
    {
        switch (Instance.Config.DetectedOutlookType)
        {
            case InstallerConfig.OutlookType.Outlook2007:
                return "12.0";
            case InstallerConfig.OutlookType.Outlook2010_32:
            case InstallerConfig.OutlookType.Outlook2010_64:
            case InstallerConfig.OutlookType.Outlook2010SP2_32:
            case InstallerConfig.OutlookType.Outlook2010SP2_64:
                return "14.0";
            case InstallerConfig.OutlookType.Outlook2013_32:
            case InstallerConfig.OutlookType.Outlook2013_64:
                return "15.0";
            case InstallerConfig.OutlookType.Outlook2016_32:
            case InstallerConfig.OutlookType.Outlook2016_64:
            case InstallerConfig.OutlookType.Outlook2019_32:
            case InstallerConfig.OutlookType.Outlook2019_64:
            case InstallerConfig.OutlookType.Outlook2021_32:
            case InstallerConfig.OutlookType.Outlook2021_64:
            case InstallerConfig.OutlookType.Outlook2024_32:
            case InstallerConfig.OutlookType.Outlook2024_64:
            case InstallerConfig.OutlookType.OutlookO365_32:
            case InstallerConfig.OutlookType.OutlookO365_64:
                return "16.0";
            case InstallerConfig.OutlookType.Unknown:
            default:
                throw new NotImplementedException("Unknown Outlook type in GetNumericOutlookVersion()");
        }
    }

    /// <summary>
    /// Lowercase name for a security level; any value other than the three listed falls back to
    /// tls.
    /// </summary>
    public static string LineSecurityLevelString(InstallerConfig.LineSecurity lineSecurityLevel)
    {
        switch (lineSecurityLevel)
        {
            case InstallerConfig.LineSecurity.Plain:
                return "plain";
            case InstallerConfig.LineSecurity.StartTls:
                return "starttls";
            case InstallerConfig.LineSecurity.Tls:
                return "tls";
            default:
                return "tls";
        }
    }

    /// <summary>
    /// The indexes put Plain, Tls and StartTls at 0, 1 and 2, which is not the Plain, StartTls, Tls
    /// order of the cases. Unlisted values map to the Tls index.
    /// </summary>
    public static int LineSecurityLevelInt(InstallerConfig.LineSecurity lineSecurityLevel)
    {
        // This enum corresponds with index of combo box
        switch (lineSecurityLevel)
        {
            case InstallerConfig.LineSecurity.Plain:
                return 0;
            case InstallerConfig.LineSecurity.StartTls:
                return 2;
            case InstallerConfig.LineSecurity.Tls:
                return 1;
            default:
                return 1;
        }
    }

    /// <summary>
    /// A new profile needs an existing installation, which supplies the folder and registry
    /// location. When no stored values are found, a localized exception is thrown after
    /// InitializeAs has already been set to NewProfile.
    /// </summary>
    public void CreateNewProfile()
    {
        Config.InitializeAs = InstallerConfig.Initialization.NewProfile;
        var registryInfo = ReadInstallerValues();
        if (registryInfo != null)
        {
            Config.SelectedFolder = registryInfo.InstallLocation;
            Config.RegistryLocation = registryInfo.RegistryLocation;
            return;
        }
        throw new Exception(Localizer.Instance.GetText("FAILED_TO_READ_INSTALLER_VALUES"));
    }

    /// <summary>
    /// Chooses the install mode in priority order: the new-profile argument first, then the
    /// install-sequence argument, which returns with Config unchanged. Administrative install comes
    /// next, then the registry. Only the registry path reaches the Outlook version check at the
    /// end.
    /// </summary>
    public void InitializeInstallation()
    {
        if (Arguments.ArgNewProfile)
        {
            CreateNewProfile();
            return;
        }
        if (Arguments.ArgInstallSequence)
        {
            return;
        }
        if (Arguments.ArgAdministrativeInstall)
        {
            Config.InitializeAs = InstallerConfig.Initialization.AdministrativeInstall;
            return;
        }
        var registryInfo = ReadInstallerValues();
        if (registryInfo != null)
        {
            // Already installed
            var installedVersion = registryInfo.DisplayVersion;
            Log.Instance.Write(string.Format("Installed: {0}, installer: {1}", installedVersion,
                ServerVersion.VersionStr));
            // Explicit uninstall or repair arguments take precedence over the version comparison.
            if (Arguments.ArgUninstall)
            {
                Config.InitializeAs = InstallerConfig.Initialization.Uninstall;
            }
            else if (Arguments.ArgRepair)
            {
                Config.InitializeAs = InstallerConfig.Initialization.Repair;
            }
            else
            {
                // The comparison decides the mode: an equal version repairs, a newer installer
                // updates, and an older installer uninstalls. Any other return value leaves
                // InitializeAs as it was.
                switch (ServerVersion.Compare(ServerVersion.VersionStr, installedVersion))
                {
                    case 0: // Equal
                        Log.Instance.Write("Repair");
                        Config.InitializeAs = InstallerConfig.Initialization.Repair;
                        break;
                    case 1: // Greater
                        Log.Instance.Write("Update");
                        Config.InitializeAs = InstallerConfig.Initialization.Update;
                        break;
                    case -1: // Lesser
                        Log.Instance.Write("Uninstall");
                        Config.InitializeAs = InstallerConfig.Initialization.Uninstall;
                        break;
                }
            }
            // Language, location and install type come from the existing installation, so the run
            // acts on it in place. A registry location other than CurrentUser or LocalMachine
            // leaves the selected type unchanged.
            Localizer.Instance.SetLanguage(registryInfo.Language, "");
            Config.PreviousInstallLocation = registryInfo.InstallLocation;
            Config.SelectedFolder = registryInfo.InstallLocation;
            Config.InstallLanguage = Localizer.Instance.CurrentLang;
            Config.InstallDate = registryInfo.InstallDate;
            Config.RegistryLocation = registryInfo.RegistryLocation;
            switch (Config.RegistryLocation)
            {
                case Location.CurrentUser:
                    Config.SelectedInstallationType = InstallationType.CurrentUser;
                    break;
                case Location.LocalMachine:
                    Config.SelectedInstallationType = InstallationType.LocalMachine;
                    break;
            }
        }
        else
        {
            // Not installed yet
            Log.Instance.Write("Installer: " + ServerVersion.VersionStr);
            Config.InitializeAs = InstallerConfig.Initialization.NewInstall;
            // Unattended new installs default to machine-wide in English. Interactive ones default
            // to per-user and always create an Outlook profile.
            if (Arguments.ArgSilent || Arguments.ArgPassive)
            {
                Config.InstallLanguage = "en";
                Config.SelectedInstallationType = InstallationType.LocalMachine;
                Config.RegistryLocation = Location.LocalMachine;
            }
            else
            {
                Config.SelectedInstallationType = InstallationType.CurrentUser;
                Config.RegistryLocation = Location.CurrentUser;
                Config.CreateOutlookProfile = true;
            }
            // Computed after the install type is chosen, because the default path depends on it.
            Config.SelectedFolder = GetInstallationPath(Config.SelectedInstallationType);
        }
        Config.InstallDebugVersion = false;
        switch (Config.InitializeAs)
        {
            case InstallerConfig.Initialization.NewInstall:
            case InstallerConfig.Initialization.AdministrativeInstall:
            case InstallerConfig.Initialization.Update:
            case InstallerConfig.Initialization.Repair:
            case InstallerConfig.Initialization.NewProfile:
                // Relies on the OutlookType declaration order: every type declared before
                // Outlook2010SP2_32 is rejected. Uninstall skips both this check and the MAPI
                // registration.
                if (Instance.Config.DetectedOutlookType < InstallerConfig.OutlookType.Outlook2010SP2_32)
                {
                    throw new PlatformNotSupportedException(Localizer.Instance.GetText("PRERUN_NO_OUTLOOK"));
                }
                Prerequisities.Instance.RegisterMAPIFactory();
                break;
        }
    }

    /// <summary>
    /// Must run before any other use of the installer. It parses arguments, fills the
    /// environment-derived parts of Config, and then calls InitializeInstallation, which reads
    /// those values.
    /// </summary>
    public static void Initialize(string[] args)
    {
        Log.Instance.Write("Initializing installer.");
        Instance.Arguments.ParseArguments(args);
        // A relaunched child reuses the directory of the properties file as its temp path instead
        // of creating a new one, so parent and child work in the same temp directory.
        if (Instance.Arguments.ArgInitProperties || Instance.Arguments.ArgFinishInstallation)
        {
            Instance.Config.TempPath = Path.GetDirectoryName(Instance.Arguments.ArgPropertiesFileName);
            Log.Instance.Write(string.Format("Recognized TempPath: {0}", Instance.Config.TempPath));
        }
        else
        {
            Instance.Config.TempPath = Tools.CreateTempDir();
        }
        Instance.Config.ExecutablePath = Path.GetDirectoryName(Application.ExecutablePath);
        Instance.Config.InstallLanguage = Localizer.Instance.CurrentLang;
        Instance.Config.DetectedOutlookType = DetectOutlook();
        Instance.Config.OutlookExecutablePath = GetOutlookExecutablePath();
        Instance.Config.CreateOutlookProfile = true;
        Instance.Config.IsAdmin = ZaltaVex.OutlookConnectorTools.Tools.Permissions.CheckAdministratorRightsElevation();
        Instance.InitializeInstallation();
        // New installs and new profiles get a temporary PrfFile path unless one is already set;
        // FinishInstallation fails without it.
        if (((Instance.Config.InitializeAs == InstallerConfig.Initialization.NewInstall) ||
             (Instance.Config.InitializeAs == InstallerConfig.Initialization.NewProfile)) &&
            string.IsNullOrEmpty(Instance.Config.PrfFile))
        {
            Instance.Config.PrfFile = CustomPath.GetTempFileName(Instance.Config.TempPath);
        }
    }

    /// <summary>
    /// Forces a failure when the fail argument names this action. It logs the action, puts the
    /// localized message into lastErrorStr and marks Installation failed, which DoInstallation
    /// treats as a failed step when it checks after Commit. Otherwise lastErrorStr is untouched.
    /// </summary>
    public void FailUponRequest(string failAction, ref string lastErrorStr)
    {
        if (Arguments.ArgFail.Equals(failAction))
        {
            Log.Instance.Write(string.Format("Failed upon request in {0}", failAction));
            lastErrorStr = Localizer.Instance.GetText("FAILED_UPON_REQUEST");
            Installation.Fail();
        }
    }

    /// <summary>
    /// Appends steps in the order they must run; the list is not cleared here, so a second call
    /// would add every step again. Full installs clean the registry first, lay down folders and
    /// files, and end with file cleanup. In between come the optional profile, the registry update,
    /// class registration when IsWindows10CreatorsUpdate is true, license activation and the
    /// profile manager. An unlisted mode gives an empty chain; DoInstallation then sends no
    /// progress and only raises InstallFinished.
    /// </summary>
    public void ConstructActionsChain()
    {
        switch (Config.InitializeAs)
        {
            case InstallerConfig.Initialization.AdministrativeInstall:
            {
                m_installActions.Add(new UnpackFiles());
                m_installActions.Add(new CopyFiles());
                break;
            }
            case InstallerConfig.Initialization.NewInstall:
            case InstallerConfig.Initialization.Repair:
            case InstallerConfig.Initialization.Update:
            {
                m_installActions.Add(new CleanupRegistry());
                m_installActions.Add(new CreateFolders());
                m_installActions.Add(new UnpackFiles());
                m_installActions.Add(new CopyFiles());
                if (Config.CreateOutlookProfile)
                {
                    m_installActions.Add(new OutlookProfile());
                }
                m_installActions.Add(new UpdateRegistry());
                if (IsWindows10CreatorsUpdate())
                {
                    m_installActions.Add(new RegisterClasses());
                }
                if (Config.ActivateLicense)
                {
                    m_installActions.Add(new ActivateLicense());
                }
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) m_installActions.Add(new AddProfileManager()); // start menu shortcut (shell COM), folder rights: Windows only
                m_installActions.Add(new CleanupFiles());
                break;
            }
            case InstallerConfig.Initialization.Uninstall:
            {
                m_installActions.Add(new CleanupRegistry());
                m_installActions.Add(new DeregisterOutlook());
                m_installActions.Add(new InstallActions.Uninstall.RemoveProfileManager());
                m_installActions.Add(new InstallActions.Uninstall.DeleteFiles());
                break;
            }
            case InstallerConfig.Initialization.NewProfile:
            {
                m_installActions.Add(new OutlookProfile());
                m_installActions.Add(new UpdateRegistry());
                if (Config.ActivateLicense)
                {
                    m_installActions.Add(new ActivateLicense());
                }
                break;
            }
        }
    }

    // Client - Setup
    protected void OnProgressReport(string message)
    {
        // Copies the delegate under the lock and invokes the copy outside it, so handlers run
        // without holding m_locker and can subscribe or unsubscribe without deadlocking.
        Action<string> reportMessage;
        lock (m_locker)
        {
            reportMessage = m_reportMessage;
        }
        reportMessage?.Invoke(message);
    }

    // Client - Setup
    protected void OnProgressReport(int progress)
    {
        // The value is a per-step increment, not a running total; DoInstallation sends
        // int.MaxValue once after the chain.
        Action<int> progressReport;
        lock (m_locker)
        {
            progressReport = m_progressReport;
        }
        progressReport?.Invoke(progress);
    }

    // Client - Setup
    protected void OnInstallFinished()
    {
        // Raised at the end of DoInstallation after both the normal and the exception path.
        Action installFinished;
        lock (m_locker)
        {
            installFinished = m_installFinished;
        }
        installFinished?.Invoke();
    }

    /// <summary>
    /// Returns true and does nothing when installation already failed or no profile was requested,
    /// so false means a real finishing problem. Unattended runs write the import value through
    /// CreateImportPrfValue. Interactive runs launch Outlook.exe as the user with /importprf and
    /// the quoted PrfFile path. An exception becomes false, with its message as errorReason.
    /// </summary>
    public bool FinishInstallation(out string errorReason)
    {
        errorReason = null;
        if (!Installation.Succeeded())
        {
            return true;
        }
        Log.Instance.Write("Finishing installation.");
        if (!Config.CreateOutlookProfile)
        {
            return true;
        }
        if (string.IsNullOrEmpty(Config.PrfFile))
        {
            errorReason = "Missing PrfFile path";
            return false;
        }
        try
        {
            if (Arguments.ArgSilent || Arguments.ArgPassive)
            {
                return CreateImportPrfValue();
            }
            if (string.IsNullOrEmpty(Config.OutlookExecutablePath))
            {
                errorReason = "Unable to find outlook.exe";
                return false;
            }
            return ProcessAsUser.Launch(Path.Combine(Config.OutlookExecutablePath, "Outlook.exe"),
                string.Format("/importprf \"{0}\"", Config.PrfFile), false);
        }
        catch (Exception ex)
        {
            Log.Instance.WriteException("Failed to finish installation", ex);
            errorReason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Delegates to the installer's Profile instance, passing the caller's FsManip by reference.
    /// </summary>
    public void CreatePrfFile(ref FsManip fsManip)
    {
        m_profile?.CreatePrf(ref fsManip);
    }

    /// <summary>
    /// An explicit destination argument overrides the default for either install type.
    /// </summary>
    public string GetInstallationPath(InstallationType installationType)
    {
        // set installation path
        if (!string.IsNullOrEmpty(Arguments.ArgDestDir)) // destination dir is set as part of arguments
        {
            return Arguments.ArgDestDir;
        }
        return GetDefaultInstallationPath(Config.OutlookIsX64, installationType == InstallationType.CurrentUser);
    }

    public bool FindFreePort()
    {
        bool portFound = false;
        var random = new Random();
        int retries = 0;
        int port = 5110;
        Config.PopPort = port;
        do
        {
            try
            {
                Log.Instance.Write(string.Format("Port {0}", port));
                var testSocket = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse("127.0.0.1"), port);
                testSocket.Start(); // If we can bind, then this port is free
                testSocket.Stop();
                portFound = true;
            }
            catch (Exception ex)
            {
                Log.Instance.Write(string.Format("Port {0} failed, because {1}", port, ex.Message));
                port = random.Next(33000, 65535);
                retries++;
            }
        } while (!portFound && retries < 1000);
        Config.PopPort = port;
        return portFound;
    }

    /// <summary>
    /// Escalates step by step. If nothing is running it returns at once; otherwise it needs
    /// permission, then tries a graceful close with a 120000 ms limit, then a forced kill with a
    /// 1000 ms limit. An Abort during the graceful wait marks Installation aborted. Only a kill
    /// that still leaves processes marks it failed. Returns true when installation may continue.
    /// </summary>
    public bool CloseRunningOutlookProcesses()
    {
        Log.Instance.Write("Checking for running Outlook instance...");
        if (!OutlookIsRunning())
        {
            Log.Instance.Write("Outlook is not running. Installation can continue.");
            return true;
        }
        if (!CanCloseOutlook())
        {
            Log.Instance.Write("Kill of Outlook disallowed. Aborting installation.");
            Installation.Abort();
            return false;
        }
        if (CloseOutlook(OutlookCloseType.Graceful, 120000))
        {
            Log.Instance.Write("Gracefully closed all Outlook processes.");
            return true;
        }
        if (m_outlookCloseAborted)
        {
            Log.Instance.Write("Wait for Outlook aborted.");
            Installation.Abort();
            return false;
        }
        if (CloseOutlook(OutlookCloseType.Kill, 1000))
        {
            Log.Instance.Write("Killed some Outlook processes.");
            return true;
        }
        Log.Instance.Write("Failed to kill Outlook processes.");
        Installation.Fail();
        return false;
    }

    /// <summary>
    /// Thread body for CloseOutlook. It keeps taking the first listed process, signals it according
    /// to CloseType, waits up to 200 ms, and removes it only once it has exited. A process that
    /// ignores the request is signalled again on the next pass. The list is read and changed under
    /// lock(syncObject), while the signalling and waiting happen outside the lock.
    /// </summary>
    private static void WaitForOutlookClose(object param)
    {
        var syncObject = (SyncObject)param;
        int lastProcessListRefresh = 0;
        while (true)
        {
            Process process;
            lock (syncObject)
            {
                // Success is recorded under the same lock the watching thread uses to read
                // WaitResult.
                if (syncObject.OutlookProcessList?.Count == 0)
                {
                    syncObject.WaitResult = DialogResult.OK;
                    break;
                }
                // Abort set through syncObject by another holder stops the loop, in the same way
                // as the timeout below.
                if (syncObject.WaitResult == DialogResult.Abort)
                {
                    break;
                }
                // Refresh process list each second
                var ms = Environment.TickCount - syncObject.StartTime;
                // Refreshes when the whole elapsed seconds exceed the last refresh second by more
                // than one. Example: the first refresh comes at 2000 ms (2 > 0 + 1),
                // lastProcessListRefresh becomes 2, and the next comes at 4000 ms. The continue
                // re-checks the new list before touching any process.
                if ((ms / 1000) > (lastProcessListRefresh + 1))
                {
                    syncObject.OutlookProcessList = Instance.GetOutlookProcessList();
                    lastProcessListRefresh = ms / 1000;
                    continue;
                }
                // WaitTimeout is measured from StartTime, not from the last refresh.
                if ((ms > syncObject.WaitTimeout))
                {
                    syncObject.WaitResult = DialogResult.Abort;
                    break;
                }
                process = (Process)syncObject.OutlookProcessList[0];
            }
            // A process that has ended since the last pass is only taken off the list: under Mono,
            // signalling it throws, even where HasExited is still false.
            try
            {
                switch (syncObject.CloseType)
                {
                    case OutlookCloseType.Graceful:
                    {
                        process.CloseMainWindow();
                        break;
                    }
                    case OutlookCloseType.Kill:
                    {
                        process.Kill();
                        break;
                    }
                    default:
                        throw new NotImplementedException("Unknown shutdownType in CloseOutlook() not implemented.");
                }
            }
            catch (InvalidOperationException)
            {
            }
            // WaitForExit(200) both paces the loop and confirms the exit before the entry is
            // removed.
            if (process.WaitForExit(200))
            {
                lock (syncObject)
                {
                    syncObject.OutlookProcessList.RemoveAt(0);
                }
            }
        }
    }

    /// <summary>
    /// Per-user installs go under LocalApplicationData. Machine installs go under ProgramFiles for
    /// 64-bit or ProgramFiles(x86) for 32-bit, falling back to SpecialFolder.ProgramFiles when the
    /// variable is empty or unset. The product folder is appended with a trailing backslash.
    /// </summary>
    private static string GetDefaultInstallationPath(bool x64, bool installForCurrentUser)
    {
        string ret = null;
        if (installForCurrentUser)
        {
            ret = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        else
        {
            ret = Environment.GetEnvironmentVariable(x64 ? "ProgramFiles" : "ProgramFiles(x86)");
            if (string.IsNullOrEmpty(ret))
            {
                ret = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
        }
        return Path.Combine(ret, "ZaltaVex Outlook Sync") + @"\";
    }

    // Revert the process that is not finished due to some failure
    private void DoRollback(List<InstallAction> proceededActions)
    {
        // The last entry is the action that failed or threw, because DoInstallation adds each
        // action before committing it; its error and init message are kept in Config.
        Config.LastError = proceededActions[proceededActions.Count - 1].LastError;
        Config.LastAction = proceededActions[proceededActions.Count - 1].InitMessage;
        // Reverses the caller's list in place so actions are undone in the opposite order of
        // commit, the failed one first. A rollback that throws is logged and the rest still run.
        proceededActions.Reverse();
        foreach (InstallAction action in proceededActions)
        {
            try
            {
                Log.Instance.Write(string.Format("Rolling back: {0}", action.InitMessage));
                action.Rollback();
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException("Attempt to rollback action failed", ex);
            }
        }
    }

    /// <summary>
    /// Worker body for Install. It builds the chain and commits each action in order, checking
    /// Installation.Succeeded after every Commit, since a step can report failure through that
    /// state without throwing.
    /// </summary>
    private void DoInstallation()
    {
        var proceededActions = new List<InstallAction>();
        try
        {
            ConstructActionsChain();
            if ((m_installActions != null) && (m_installActions.Count > 0))
            {
                // Integer step size. Example: 8 actions give 12 per step, 96 in total; a chain
                // longer than 100 actions gives 0 per step.
                int stepProgress = 100 / m_installActions.Count;
                OnProgressReport(Localizer.Instance.GetText("START_INSTALL_CORE"));
                SleepIfInteractive();
                // Execute all actions it the installation chain
                foreach (InstallAction action in m_installActions)
                {
                    OnProgressReport(action.InitMessage);
                    // Added before Commit so a step that fails partway is included in the
                    // rollback.
                    proceededActions.Add(action);
                    action.Commit();
                    if (Installation.Succeeded())
                    {
                        OnProgressReport(stepProgress);
                        SleepIfInteractive();
                    }
                    else
                    {
                        Log.Instance.Write("Installation failed");
                        DoRollback(proceededActions);
                        break;
                    }
                }
                // No finished message for new profiles, for which GetFinishedTextId has no text
                // and would throw.
                if (Installation.Succeeded() && (Config.InitializeAs != InstallerConfig.Initialization.NewProfile))
                {
                    OnProgressReport(Localizer.Instance.GetText(GetFinishedTextId()));
                }
                OnProgressReport(int.MaxValue);
                SleepIfInteractive();
            }
        }
        catch (Exception ex)
        {
            // Actions already started are rolled back, then Installation is marked failed.
            Log.Instance.WriteException("Installation failed with exception", ex);
            DoRollback(proceededActions);
            Installation.Fail();
        }
        OnInstallFinished();
    }
    
    /// <summary>
    /// State passed to CloseOutlook, the WaitForOutlookClose thread and the retry dialog. The loop
    /// reads and writes WaitResult and OutlookProcessList under a lock on this instance. StartTime
    /// is fixed from TickCount at construction, and FormTitle and FormText hold localization keys.
    /// </summary>
    public class SyncObject
    {
        public DialogResult WaitResult { get; set; }
        public int WaitTimeout { get; set; }
        public ArrayList OutlookProcessList { get; set; }
        public OutlookCloseType CloseType { get; set; }
        public int StartTime { get; } = Environment.TickCount;
        public string FormTitle { get; set; } = "ST_OUTLOOKRUNNING";
        public string FormText { get; set; } = "ST_OUTLOOKRUNNING_TEXT";
    }

    public struct UnpackedFile
    {
        public string SourceFullPath;
        public string TargetDir;
        public string FileName;
    }
    
    /// <summary>
    /// WaitForOutlookClose handles Graceful by asking the main window to close and Kill by
    /// terminating the process.
    /// </summary>
    public enum OutlookCloseType
    {
        Graceful = 0,
        Kill = 1
    }
}
