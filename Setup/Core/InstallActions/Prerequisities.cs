/*
 * Decides whether the .NET Framework and the VSTO runtime are missing on an Outlook machine and,
 * if so, installs them by starting the setup executable again with a list of files to run.
 * DetectPrerequisities resets the shared state and fills it from registry reads in DetectDotNet
 * and DetectVsto. Commence turns that state into a semicolon-separated file list and passes it as
 * an argument to the new process. In that process, the static Install extracts each listed file
 * from the resource assembly and runs it elevated. RegisterMAPIFactory is a separate step that
 * writes COM proxy-stub registrations under the chosen registry hive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Setup.Enums;
using Setup.Helpers;

namespace Setup.Core.InstallActions
{
    /// <summary>
    /// Holds detection results in one shared instance, so DetectPrerequisities must run before
    /// Commence, SuggestedVsto, DotNetRequired or PrerequisitiesMissing give meaningful values.
    /// </summary>
    public class Prerequisities
    {
        /// <summary>
        /// Set once by the static constructor; the private constructor keeps this the only
        /// instance.
        /// </summary>
        private static readonly Prerequisities instance;
        private Prerequisities() { }

        // Explicit static constructor to tell C# compiler
        // not to mark type as beforefieldinit
        static Prerequisities()
        {
            instance = new Prerequisities();
        }
        
        public static Prerequisities Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Vsto.None means no runtime needs installing; Vsto.Redist makes Commence queue
        /// vstor_redist.exe.
        /// </summary>
        private Vsto m_suggestedVsto;
        /// <summary>
        /// Compared with relational operators here and in DetectPrerequisities, which relies on the
        /// enum's underlying values rising with the framework version.
        /// </summary>
        private DotNetVersion m_dotNetVersion;
        /// <summary>
        /// True when either .NET or VSTO is found lacking; stays false when detection is skipped
        /// for an unsupported Outlook.
        /// </summary>
        private bool m_prerequisitiesMissing;

        public Vsto SuggestedVsto
        {
            get { return m_suggestedVsto; }
        }

        /// <summary>
        /// Returns the display name of the framework to install, or null when the detected version
        /// is 4.6.2 or newer. Commence tests it with String.IsNullOrEmpty.
        /// </summary>
        public string DotNetRequired
        {
            get
            {
                // With m_dotNetVersion still at DotNetNotFound, for example after detection was
                // skipped, this yields the 4.6.2 name, so callers must also check
                // m_prerequisitiesMissing.
                bool dotNetIsNewEnough = m_dotNetVersion >= DotNetVersion.DotNet462;
                return dotNetIsNewEnough ? null : ".NET Framework 4.6.2";
            }
        }

        public InstallerConfig.OutlookType DetectedOutlookType { get; set; }

        public bool PrerequisitiesMissing
        {
            get { return m_prerequisitiesMissing; }
        }

        /// <summary>
        /// Maps the numeric Release value from the v4 Full setup key onto a DotNetVersion by
        /// checking thresholds from the highest down, so the first threshold met wins.
        /// </summary>
        private void DetectDotNet()
        {
            // Stays 0 when the key is absent or reading fails, and 0 falls through every threshold
            // to DotNetNotFound.
            uint releaseKey = 0;

            try
            {
                RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\");
                if (ndpKey != null)
                {
                    // A missing Release value gives null here, which Convert.ToUInt32 turns into
                    // 0; a value that cannot be converted throws and is logged below.
                    releaseKey = Convert.ToUInt32(ndpKey.GetValue("Release"));
                    Log.Instance.Write(String.Format(".NET release number: {0}", releaseKey));
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Write(String.Format("Failed to read installed .NET version. Error: {0}", ex.ToString()));
            }

            // The order of these checks matters: each branch only tests a lower bound. For
            // example, a release of 461808 fails 533320 and 528040 but meets 461808, giving
            // DotNet472. A release of 460900 skips down to the 460798 test and gives DotNet47.
            if (releaseKey >= 533320)
            {
                m_dotNetVersion = DotNetVersion.DotNet481;
            }
            else if (releaseKey >= 528040)
            {
                m_dotNetVersion = DotNetVersion.DotNet48;
            }
            // .NET 4.7.2 installed with Windows 10 April 2018 update
            else if (releaseKey >= 461808)
            {
                m_dotNetVersion = DotNetVersion.DotNet472;
            }
            else if (releaseKey >= 461308)
            {
                m_dotNetVersion = DotNetVersion.DotNet471;
            }
            else if (releaseKey >= 460798)
            {
                m_dotNetVersion = DotNetVersion.DotNet47;
            }

            // .NET 4.6.2 installed with Windows 10 Anniversary update
            else if (releaseKey >= 394802)
            {
                m_dotNetVersion = DotNetVersion.DotNet462;
            }

            else if (releaseKey >= 394254)
            {
                m_dotNetVersion = DotNetVersion.DotNet461;
            }
            else if (releaseKey >= 393295)
            {
                m_dotNetVersion = DotNetVersion.DotNet46;
            }
            else if (releaseKey >= 379893)
            {
                m_dotNetVersion = DotNetVersion.DotNet452;
            }
            else if (releaseKey >= 378675)
            {
                m_dotNetVersion = DotNetVersion.DotNet451;
            }
            else if (releaseKey >= 378389)
            {
                m_dotNetVersion = DotNetVersion.DotNet45;
            }
            else
            {
                m_dotNetVersion = DotNetVersion.DotNetNotFound;
            }
        }
               
        /// <summary>
        /// Recomputes all detection state from scratch, so calling it again discards earlier
        /// results. It is the only method here that sets m_prerequisitiesMissing to true.
        /// </summary>
        public void DetectPrerequisities()
        {
            Log.Instance.Write("Detecting prerequisities ...");
            // Copied from the installer configuration so DetectVsto can log it and the Outlook
            // check below can use it.
            DetectedOutlookType = Installer.Instance.Config.DetectedOutlookType;

            // Reset before the early return so a skipped detection reports nothing missing rather
            // than stale results.
            m_suggestedVsto = Vsto.None;
            m_prerequisitiesMissing = false;
            m_dotNetVersion = DotNetVersion.DotNetNotFound;

            // Relies on OutlookType values being ordered by release; anything before
            // Outlook2010Rtm leaves every prerequisite reported as present.
            if (DetectedOutlookType < InstallerConfig.OutlookType.Outlook2010Rtm)
            {
                Log.Instance.Write("Skipping detection of prerequisities. Missing supported version of Microsoft Outlook.");
                return;
            }

            // Both detectors write their own fields and do not depend on each other, so their
            // order here is only for logging.
            DetectDotNet();
            DetectVsto();

            bool dotNetIsMissing = m_dotNetVersion < DotNetVersion.DotNet462;
            // DetectVsto sets a non-None suggestion only when the runtime is absent or older than
            // the required build.
            bool vstoIsMissing = m_suggestedVsto != Vsto.None;

            m_prerequisitiesMissing = dotNetIsMissing || vstoIsMissing;

            Log.Instance.Write(String.Format("Prerequisities detection done. Missing: {0}, .NET: {1}, VSTO: {2}", 
                m_prerequisitiesMissing, dotNetIsMissing, vstoIsMissing));
        }

        /// <summary>
        /// Builds the list of installer files from the detection results and starts a setup process
        /// that installs them. Returns without launching anything when the list is empty.
        /// </summary>
        public void Commence()
        {
            // Each entry ends with ';', so a list like
            // "ndp462-devpack-kb3151934-enu.exe;vstor_redist.exe;" splits into a trailing empty
            // item that Install skips.
            string installFiles = "";

            // add installers to the list
            if (m_prerequisitiesMissing && !String.IsNullOrEmpty(DotNetRequired))
            {
                installFiles += "ndp462-devpack-kb3151934-enu.exe;";
            }
            // Only Redist adds a file. Any other suggestion adds nothing, so a new Vsto value must
            // get its own case to be installed.
            switch (SuggestedVsto)
            {
                case Vsto.Redist:
                    installFiles += "vstor_redist.exe;";
                    break;

                case Vsto.None:
                    break;
            }
            if (String.IsNullOrEmpty(installFiles))
            {
                Log.Instance.Write("No prerequisities to install.");
                return;
            }

            // Copies the current arguments and adds the file list, which the new process reads
            // back through ArgInstallPrerequisities in Install.
            Arguments args = new Arguments(Installer.Instance.Arguments)
            {
                ArgInstallPrerequisities = installFiles
            };
            // Outside the UI sequence the child is given this process's id and its own log file in
            // the temp path, and is started through ProcessAsUser.Launch. A false return marks the
            // whole installation failed.
            if (!Installer.Instance.Arguments.ArgUiSequence)
            {
                args.ArgParentId = Process.GetCurrentProcess().Id;
                args.ArgLogFile = Path.Combine(Installer.Instance.Config.TempPath, "setuplog-prerequisities." + Log.GetDatePart() + ".txt");

                if (!ProcessAsUser.Launch(Application.ExecutablePath, args.ToString(), true))
                {
                    Installer.Instance.Installation.Fail();
                }
            }
            else
            {
                // In UI sequence we are already under Outlook user context
                Installer.Instance.Installation.Result = ProcessAsUser.RespawnSetup(Application.ExecutablePath, args, true);
            }
        }

        /// <summary>
        /// Runs in the process started by Commence. It reads the file list from the command-line
        /// arguments rather than from this instance's detection state, which is why it is static.
        /// </summary>
        public static void Install()
        {
            string filesToInstall = Installer.Instance.Arguments.ArgInstallPrerequisities;

            if (String.IsNullOrEmpty(filesToInstall))
            {
                Log.Instance.Write("No prerequisities to install.");
                return;
            }

            // Splitting the trailing-';' list yields an empty last element, which the loop below
            // filters out.
            string[] files = filesToInstall.Split(';');

            // Loaded from the path returned by Installer.GetResourceAssemblyName; every listed
            // file is read from this assembly's embedded resources.
            Assembly setupDll = Assembly.LoadFrom(Installer.GetResourceAssemblyName());

            FsManip fsManip = new FsManip();
            // The finally block calls Rollback on the FsManip used for every extraction, even when
            // one of them throws and stops the loop.
            try
            {
                foreach (string filename in files)
                {
                    if (!String.IsNullOrEmpty(filename))
                    {
                        // Runs the installers one at a time in list order. Because RunInstaller
                        // catches its own errors, a failed installer marks the installation failed
                        // but does not stop the next one.
                        ExtractInstallerAndRun(setupDll, filename, fsManip);
                    }
                }
            }
            finally
            {
                fsManip.Rollback();
            }
        }

        /// <summary>
        /// Writes COM registrations for a fixed set of interface IDs. Each interface key gets its
        /// name as the default value, plus ProxyStubClsid and ProxyStubClsid32 subkeys that point
        /// at the class registered first. Each write is independent, so one failing key is logged
        /// and the rest still proceed.
        /// </summary>
        public void RegisterMAPIFactory()
        {
            // Pointer size reflects the bitness of the running setup process: 8 bytes in a 64-bit
            // process, 4 in a 32-bit one.
            bool is64BitOS = IntPtr.Size == 8;
            bool is64BitOutlook = is64BitOS && Installer.Instance.Config.OutlookIsX64;
            
            // The installation type picks the hive: LocalMachine writes under HKLM, anything else
            // under HKCU.
            RegistryKey rootKey = Installer.Instance.Config.SelectedInstallationType == InstallationType.LocalMachine ? Registry.LocalMachine : Registry.CurrentUser;
            // Wow6432Node is inserted only for a 64-bit process with non-x64 Outlook. For example,
            // 64-bit with x64 Outlook gives Software\Classes, 64-bit with 32-bit Outlook gives
            // Software\Wow6432Node\Classes, and a 32-bit process always gives Software\Classes.
            string parentSubkey = @"Software\" + (is64BitOutlook || !is64BitOS ? "" : @"Wow6432Node\") + @"Classes";

            // These registry keys are for the 32bit MSMapi32.DLL and should really be included in MSOutlook.DLL
            // https://learn.microsoft.com/en-us/previous-versions/office/developer/office-2007/cc185422(v=office.12)
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\CLSID\{{4D2F086C-6EA3-101B-A18A-00AA00446E07}}", "MAPIPSFactory");
            // Registers the proxy-stub class and its in-process server before the interface
            // entries below refer to its CLSID.
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\CLSID\{{4D2F086C-6EA3-101B-A18A-00AA00446E07}}\InprocServer32", "mapi32.dll");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020300-0000-0000-C000-000000000046}}", "IMAPISession");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020300-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020300-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020301-0000-0000-C000-000000000046}}", "IMAPITable");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020301-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020301-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020302-0000-0000-C000-000000000046}}", "IMAPIAdviseSink");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020302-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020302-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020303-0000-0000-C000-000000000046}}", "IMAPIProp");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020303-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020303-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020304-0000-0000-C000-000000000046}}", "IProfSect");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020304-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020304-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020305-0000-0000-C000-000000000046}}", "IMAPIStatus");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020305-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020305-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020306-0000-0000-C000-000000000046}}", "IMAPIMsgStore");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020306-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020306-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020307-0000-0000-C000-000000000046}}", "Imessage");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020307-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020307-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020308-0000-0000-C000-000000000046}}", "Iattachment");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020308-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020308-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020309-0000-0000-C000-000000000046}}", "IAddrBook");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020309-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020309-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002030A-0000-0000-C000-000000000046}}", "IMailUser");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002030A-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002030A-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002030B-0000-0000-C000-000000000046}}", "IMAPIContainer");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002030B-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002030B-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002030C-0000-0000-C000-000000000046}}", "IMAPIFolder");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002030C-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002030C-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002030D-0000-0000-C000-000000000046}}", "IABContainer");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002030D-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002030D-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002030E-0000-0000-C000-000000000046}}", "IDistList");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002030E-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002030E-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002031B-0000-0000-C000-000000000046}}", "IMAPIControl");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002031B-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002031B-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002031C-0000-0000-C000-000000000046}}", "IProfAdmin");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002031C-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002031C-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002031D-0000-0000-C000-000000000046}}", "IMsgServiceAdmin");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002031D-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002031D-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002031E-0000-0000-C000-000000000046}}", "IMAPISpoolerService");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002031E-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002031E-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002031F-0000-0000-C000-000000000046}}", "IMAPIProgress");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002031F-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002031F-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020321-0000-0000-C000-000000000046}}", "IMAPIViewContext");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020321-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020321-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020322-0000-0000-C000-000000000046}}", "IMAPIFormMgr");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020322-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020322-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020324-0000-0000-C000-000000000046}}", "IMAPIFormInfo");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020324-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020324-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020326-0000-0000-C000-000000000046}}", "IMAPIFormRegistry");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020326-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020326-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020327-0000-0000-C000-000000000046}}", "IMAPIForm");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020327-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020327-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002032A-0000-0000-C000-000000000046}}", "IPersistMessage");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002032A-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002032A-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002032B-0000-0000-C000-000000000046}}", "IMAPIViewAdviseSink");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002032B-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002032B-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002032E-0000-0000-C000-000000000046}}", "IMAPIFormContainer");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002032E-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002032E-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002032F-0000-0000-C000-000000000046}}", "IMAPIFormAdviseSink");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002032F-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{0002032F-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020346-0000-0000-C000-000000000046}}", "IMAPILogonRemote");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020346-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020346-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020349-0000-0000-C000-000000000046}}", "IMAPIProfAdminRemote");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020349-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020349-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020350-0000-0000-C000-000000000046}}", "IMAPIFormFactory");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020350-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020350-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");

            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020370-0000-0000-C000-000000000046}}", "IMAPIMessageSite");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020370-0000-0000-C000-000000000046}}\ProxyStubClsid", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00020370-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{4D2F086C-6EA3-101B-A18A-00AA00446E07}");           

            // This last interface differs from the rest: it records a NumMethods value and only a
            // ProxyStubClsid32 entry, pointing at a different CLSID than the other interfaces.
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00067070-0000-0000-C000-000000000046}}", "IOlkAccountInfo");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00067070-0000-0000-C000-000000000046}}\NumMethods", "4");
            WriteDefaultValueToRegistry(rootKey, $@"{parentSubkey}\Interface\{{00067070-0000-0000-C000-000000000046}}\ProxyStubClsid32", "{0006729A-0000-0000-C000-000000000046}");
        }

        /// <summary>
        /// Sets the unnamed default value of a key, creating the key and any missing parents first.
        /// Errors are logged and swallowed, so a caller cannot tell whether the write happened.
        /// </summary>
        private void WriteDefaultValueToRegistry(RegistryKey rootKey, string subkeyName, string defaultValue)
        {
            try
            {
                // SetValue with an empty name writes the key's default value.
                rootKey.CreateSubKey(subkeyName).SetValue("", defaultValue);
            }
            catch (System.Exception ex)
            {
                Log.Instance.Write("Failed to set default value " + defaultValue + " to registry key " + rootKey.Name + "\\" + subkeyName + ". Error: " + ex.Message);
            }            
        }
        
        /// <summary>
        /// Chooses the quiet-mode switch for an installer. Silent always gives "/q". Passive gives
        /// "/passive" only when the installer is known to support it (knowPassiveMode true) and
        /// "/q" otherwise. With neither flag set it returns an empty string, so the installer shows
        /// its full UI.
        /// </summary>
        private static string GetInstallUiLevel(bool knowPassiveMode)
        {
            if (Installer.Instance.Arguments.ArgSilent || (!knowPassiveMode && Installer.Instance.Arguments.ArgPassive))
            {
                return "/q";
            }

            return Installer.Instance.Arguments.ArgPassive ? "/passive" : "";
        }

        /// <summary>
        /// Starts an installer elevated, waits for it to finish, and ignores its exit code. Only a
        /// failure to start or wait marks the installation failed, and that error is not rethrown.
        /// </summary>
        private static void RunInstaller(string fileName, string arguments)
        {
            // An empty name is only logged, and the installation is not marked failed in that
            // case.
            if (String.IsNullOrEmpty(fileName))
            {
                Log.Instance.Write("RunInstaller: Incorrect file name");
                return;
            }

            Log.Instance.Write(String.Format("Running Installer: {0} {1}", fileName, arguments));

            try
            {
                // The file name is wrapped in quotes so paths with spaces stay one token.
                // UseShellExecute must be true for the "runas" verb to request elevation, which is
                // also why output is not redirected.
                Process process = new Process
                {
                    StartInfo =
                    {
                        FileName = String.Format("\"{0}\"", fileName),
                        Arguments = arguments,
                        Verb = "runas",
                        UseShellExecute = true,
                        CreateNoWindow = false,
                        RedirectStandardOutput = false
                    }
                };

                process.Start();
                // Blocks until the installer exits, so the installers in Install's list run
                // strictly one after another.
                process.WaitForExit();
                process.Close();
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException(String.Format("Running file: {0}", fileName), ex);
                Installer.Instance.Installation.Fail();
            }
        }
               
        /// <summary>
        /// Extracts one embedded installer to a temp file tracked by fsManip and runs it. The
        /// resource name is the resource source name followed by ".Resources." and the file name.
        /// </summary>
        private static void ExtractInstallerAndRun(Assembly setupDll, string filename, FsManip fsManip)
        {
            Log.Instance.Write(String.Format("Going to install {0}", filename));

            Stream stream = Installer.GetResourceStream(setupDll, String.Format("{0}.Resources.{1}", Installer.GetResourceSourceName(), filename));

            string tempFileName = fsManip.DeployStreamToTempFile(stream, filename);

            // MSI packages go through msiexec with /i and the quoted temp path, and are told
            // passive mode is supported. Executables are run directly, so in passive mode they
            // receive "/q" instead of "/passive".
            if (Path.GetExtension(filename).EndsWith(".msi"))
            {
                RunInstaller("msiexec", String.Format("/i \"{0}\" {1}", tempFileName, GetInstallUiLevel(true)));
            }
            else
            {
                RunInstaller(tempFileName, GetInstallUiLevel(false));
            }
        }
        
        /// <summary>
        /// Checks whether the mso.dll file listed under the Office 12.0 FilesPaths key has at least
        /// the given version. It returns true when the key or the value is missing.
        /// </summary>
        private bool CurrentMsoVersionIsEqualOrBigger(int major, int minor, int build, int priv)
        {
            bool retVal = true;

            RegistryKey itemKey;
            // On a 64-bit machine the path is read from the Wow6432Node view of the key.
            if (InstallerConfig.MachineIs64Bit)
            {
                itemKey = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Microsoft\Office\12.0\Common\FilesPaths");
            }
            else
            {
                itemKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Office\12.0\Common\FilesPaths");
            }

            if (itemKey != null)
            {
                string fileName = itemKey.GetValue("mso.dll") as string;

                if (!String.IsNullOrEmpty(fileName))
                {
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(fileName);

                    if (versionInfo.FileMajorPart < major)
                    {
                        retVal = false;
                    }
                    else if (versionInfo.FileMajorPart == major)
                    {
                        // With equal major and minor parts, build is compared first and private
                        // part only on a tie. For example, required 12.0.6425.1000 against a file
                        // at 12.0.6425.999 gives false, and against 12.0.6500.0 gives true.
                        if (versionInfo.FileMinorPart == minor)
                        {
                            if (versionInfo.FileBuildPart < build)
                            {
                                retVal = false;
                            }
                            else if(versionInfo.FileBuildPart == build)
                            {
                                if (versionInfo.FilePrivatePart < priv)
                                {
                                    retVal = false;
                                }
                                else if (versionInfo.FilePrivatePart >= priv)
                                {
                                    retVal = true;
                                }
                            }
                            else
                            {
                                retVal = true;
                            }
                        }
                        else
                        {
                            retVal = true;
                        }
                    }
                    else
                    {
                        retVal = true;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Sets m_suggestedVsto to Redist when the CLR 4.0 VSTO runtime is not registered or is
        /// older than build 10.0.60724, and leaves it None otherwise.
        /// </summary>
        public void DetectVsto()
        {
            // Reset first so a second call does not keep an earlier suggestion.
            m_suggestedVsto = Vsto.None;

            RegistryKey regKey = null;
            try
            {
                regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VSTO Runtime Setup\v4R");
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException("Failed to open v4R key", ex);
            }
            Log.Instance.Write(string.Format("Detecting VSTO: {0}, v4R key {1}found under HKLM\\SOFTWARE.", DetectedOutlookType, regKey == null ? "not " : ""));

            // Falls back to the 32-bit registry view only when the native view has no key and the
            // machine is 64-bit.
            if (regKey == null && InstallerConfig.MachineIs64Bit)
            {
                try
                {
                    regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\VSTO Runtime Setup\v4R");
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteException("Failed to open v4R key", ex);
                }
                Log.Instance.Write(string.Format("v4R key {0}found under WOW6432Node", regKey == null ? "not " : ""));
            }

            // These defaults mean a missing key or a failed read counts as "not installed", which
            // suggests the redistributable.
            var vstoInstalled = false;
            var vstoInstalledVersion = "0.0.0";
            try
            {
                if (regKey != null)
                {
                    // The feature counts as present only when the value converts to exactly 1; a
                    // missing value converts to 0.
                    vstoInstalled = Convert.ToInt32(regKey.GetValue("VSTORFeature_CLR40")) == 1;
                    vstoInstalledVersion = Convert.ToString(regKey.GetValue("Version"));
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException("Failed to read VSTO version or CLR40 feature.", ex);
            }
            Log.Instance.Write(string.Format("VSTO Runtime {0}detected.", vstoInstalled ? "" : "not "));

            // The version is parsed only when the runtime is reported present, so the "0.0.0"
            // default is never used for the check below.
            if (!vstoInstalled)
            {
                m_suggestedVsto = Vsto.Redist;
                return;
            }

            var currentVersion = new Version(vstoInstalledVersion);
            // For example, 10.0.50903 is outdated because its build is below 60724. 10.0.60910 is
            // not outdated, and any 10.1 or 11.x version is not outdated either, because the build
            // is only checked when the major part is 10 and the minor part is 0.
            var outdated = currentVersion.Major < 10 || (currentVersion.Major == 10 && currentVersion.Minor == 0 && currentVersion.Build < 60724); // Visual Studio Tools for Office Runtime 10.0.60724 is October’23 build from https://learn.microsoft.com/en-us/visualstudio/vsto/release-notes-for-vsto-runtime?view=vs-2022
            Log.Instance.Write(string.Format("VSTO version {0} for CLR40 installed. Upgrade is {1}needed.", vstoInstalledVersion, outdated ? "" : "not "));
            if (outdated)
                m_suggestedVsto = Vsto.Redist;
        }        
    }
}
