/*
 * Reads and writes the registry values the installer owns: the uninstall entry, the product's
 * configuration location, Outlook's add-in registration and several per-user Outlook options. It
 * also runs regsvr32 to register or remove COM servers. Methods that write install values read the
 * setup's InstallerConfig through ConfigSource, so ConfigSource must be assigned before any of
 * them runs; the others take a Location or work on fixed roots. Outlook's version is read from its
 * ProgID under HKCR and names the per-user Office keys that the option methods use. Missing keys
 * and values read as null, false or Unknown, and deletions ignore absent entries.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Setup.Core
{
    /// <summary>
    /// The installer's registry values.
    /// </summary>
    public static class RegistryOperations
    {
        /// <summary>
        /// Where the program is registered: for the current user or for all users of the machine.
        /// </summary>
        public enum Location
        {
            CurrentUser,
            LocalMachine,
            /// <summary>
            /// An alias of LocalMachine, so the two compare equal and GetRoot sends both to HKLM.
            /// </summary>
            AllUsers = LocalMachine
        }

        /// <summary>
        /// Where the installer keeps its values: "Software\Microsoft\Windows\CurrentVersion\Uninstall\
        /// ZaltaVex Outlook Sync" under the root of the install's Location.
        /// </summary>
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZaltaVex Outlook Sync";

        /// <summary>
        /// The add-in's registration that Outlook loads: "Software\Microsoft\Office\Outlook\Addins\
        /// ZaltaVex.OutlookSync", its Manifest value the installed Connector.dll.
        /// </summary>
        public const string AddInKey = @"Software\Microsoft\Office\Outlook\Addins\ZaltaVex.OutlookSync";

        /// <summary>
        /// The product's own key; ConfigurationLocation names the folder of the profile files.
        /// </summary>
        public const string CompanyKey = @"Software\ZaltaVex Ltd\Outlook Sync";

        /// <summary>
        /// The setup's current configuration; set by the setup program at its start.
        /// </summary>
        public static Func<InstallerConfig> ConfigSource { get; set; }

        /// <summary>
        /// Calls the delegate on every read; a null ConfigSource throws NullReferenceException
        /// here.
        /// </summary>
        private static InstallerConfig Config => ConfigSource();

        public class RegistryInfo
        {
            public string DisplayVersion { get; set; }
            public string InstallDate { get; set; }
            public string InstallLocation { get; set; }
            public string Language { get; set; }
            public Location RegistryLocation { get; set; }
        }

        /// <summary>
        /// Every value other than CurrentUser, AllUsers included, maps to HKLM.
        /// </summary>
        private static RegistryKey GetRoot(Location location)
        {
            return location == Location.CurrentUser ? Registry.CurrentUser : Registry.LocalMachine;
        }

        private static void DeleteKey(Location location, string key)
        {
            // Removes the key and everything below it; false makes a missing key no error.
            GetRoot(location).DeleteSubKeyTree(key, false);
        }

        /// <summary>
        /// The installer's values of the install found, the per-user one first; null when the
        /// product is not installed.
        /// </summary>
        public static RegistryInfo ReadInstallerValues()
        {
            // This order gives the per-user install priority when both roots hold the uninstall
            // key.
            foreach (Location location in new[] { Location.CurrentUser, Location.LocalMachine })
            {
                using (RegistryKey key = GetRoot(location).OpenSubKey(UninstallKey))
                {
                    // A key without DisplayVersion is skipped, so a key left by
                    // DeregisterInstallValues, which keeps DisplayVersion, still counts as an
                    // install.
                    if (key?.GetValue("DisplayVersion") == null)
                    {
                        continue;
                    }
                    // DisplayVersion is cast, so a non-string value there throws
                    // InvalidCastException; the other values use "as" and become null when missing
                    // or of another kind.
                    return new RegistryInfo
                    {
                        DisplayVersion = (string)key.GetValue("DisplayVersion"),
                        InstallDate = key.GetValue("InstallDate") as string,
                        InstallLocation = key.GetValue("InstallLocation") as string,
                        Language = key.GetValue("Lang") as string,
                        RegistryLocation = location
                    };
                }
            }
            return null;
        }

        public static string ReadRegistryInstallDate(Location location)
        {
            using (RegistryKey key = GetRoot(location).OpenSubKey(UninstallKey))
            {
                return key?.GetValue("InstallDate") as string;
            }
        }

        /// <summary>
        /// Writes the installer's values (the InstallerConfig members named like them) and the
        /// configuration location for the install's Location.
        /// </summary>
        public static void UpdateRegistry()
        {
            // Read once, so both keys are written from the same configuration even if ConfigSource
            // returns a new one on each call.
            InstallerConfig config = Config;
            using (RegistryKey key = GetRoot(config.RegistryLocation).CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", config.DisplayName);
                key.SetValue("DisplayVersion", config.DisplayVersion);
                key.SetValue("DisplayIcon", config.DisplayIcon);
                key.SetValue("Publisher", config.Publisher);
                key.SetValue("HelpLink", config.HelpLink);
                key.SetValue("InstallLocation", config.InstallLocation);
                key.SetValue("InstallDate", config.InstallDate);
                key.SetValue("Lang", config.Lang);
                // These three flags are written as DWORD; the other values get the kind SetValue
                // infers from their type.
                key.SetValue("NoModify", config.NoModify, RegistryValueKind.DWord);
                key.SetValue("NoRepair", config.NoRepair, RegistryValueKind.DWord);
                key.SetValue("InstallDebug", config.InstallDebug, RegistryValueKind.DWord);
                // Example: InstallLocation C:\Apps\Sync gives
                // "C:\Apps\Sync\Uninstall\OutlookSync.exe" -uninstall, quoted so a path with
                // spaces stays one argument.
                key.SetValue("UninstallString", string.Format("\"{0}\" -uninstall", Path.Combine(config.InstallLocation, "Uninstall", "OutlookSync.exe")));
            }
            using (RegistryKey key = GetRoot(config.RegistryLocation).CreateSubKey(CompanyKey))
            {
                // DeregisterConfigurationLocation removes this value again.
                key.SetValue("ConfigurationLocation", Path.Combine(config.InstallLocation, "Profiles"));
            }
        }

        public static void DeregisterInstaller(Location location)
        {
            // Removes the whole uninstall key, unlike DeregisterInstallValues, which keeps
            // DisplayVersion and the remaining values.
            DeleteKey(location, UninstallKey);
        }

        public static void DeregisterInstallValues(Location location)
        {
            // Opened writable; a missing key leaves nothing to delete.
            using (RegistryKey key = GetRoot(location).OpenSubKey(UninstallKey, true))
            {
                if (key != null)
                {
                    foreach (string name in new[] { "InstallLocation", "InstallDate", "Lang" })
                    {
                        key.DeleteValue(name, false);
                    }
                }
            }
        }

        public static void DeregisterConfigurationLocation(Location location)
        {
            using (RegistryKey key = GetRoot(location).OpenSubKey(CompanyKey, true))
            {
                // Only the value goes; the company key itself stays.
                key?.DeleteValue("ConfigurationLocation", false);
            }
        }

        /// <summary>
        /// Registers the add-in for Outlook to load at start (LoadBehavior 3) and, for an install
        /// that registers its installer, writes the installer's values.
        /// </summary>
        public static void ReenableOutlookAddIn()
        {
            InstallerConfig config = Config;
            using (RegistryKey key = GetRoot(config.RegistryLocation).CreateSubKey(AddInKey))
            {
                key.SetValue("FriendlyName", config.DisplayName);
                key.SetValue("Description", config.DisplayName);
                // LoadBehavior 3 is Office's value for loading the add-in at start; rewriting it
                // restores an add-in whose value had been lowered.
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                key.SetValue("Manifest", Path.Combine(config.InstallLocation, "Connector.dll"));
            }
            // Only installs that register their installer also get the uninstall and company keys.
            if (config.RegisterInstaller)
            {
                UpdateRegistry();
            }
        }

        public static void DeregisterOutlookAddIn(Location location)
        {
            DeleteKey(location, AddInKey);
        }

        /// <summary>
        /// The Outlook installed, from its registered version (Outlook.Application\CurVer) and
        /// bitness (Office\&lt;version&gt;\Outlook, Bitness).
        /// </summary>
        public static InstallerConfig.OutlookType DetectOutlook()
        {
            // With no version found the switch falls to Unknown, whatever the bitness lookup
            // returns.
            string version = GetOutlookVersion();
            bool x64;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(string.Format(@"Software\Microsoft\Office\{0}\Outlook", version)))
            {
                // Calling Equals on the literal keeps a missing key, a missing value or a
                // non-string value at false instead of throwing.
                x64 = "x64".Equals(key?.GetValue("Bitness"));
            }
            switch (version)
            {
                case "12.0":
                    return InstallerConfig.OutlookType.Outlook2007;
                case "14.0":
                    // Only 12.0 ignores bitness; versions not listed give Unknown.
                    return x64 ? InstallerConfig.OutlookType.Outlook2010SP2_64 : InstallerConfig.OutlookType.Outlook2010SP2_32;
                case "15.0":
                    return x64 ? InstallerConfig.OutlookType.Outlook2013_64 : InstallerConfig.OutlookType.Outlook2013_32;
                case "16.0":
                    return x64 ? InstallerConfig.OutlookType.Outlook2016_64 : InstallerConfig.OutlookType.Outlook2016_32;
                default:
                    return InstallerConfig.OutlookType.Unknown;
            }
        }

        private static string GetOutlookVersion()
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"Outlook.Application\CurVer"))
            {
                string progId = key?.GetValue("") as string;
                // Takes the text after the last dot and appends ".0": Outlook.Application.16 gives
                // "16.0"; a ProgID without a dot yields the whole string plus ".0".
                return string.IsNullOrEmpty(progId) ? string.Empty : progId.Substring(progId.LastIndexOf('.') + 1) + ".0";
            }
        }

        public static bool DetectOutlookInstalled()
        {
            // True only for the versions DetectOutlook maps to a named type.
            return DetectOutlook() != InstallerConfig.OutlookType.Unknown;
        }

        /// <summary>
        /// The folder of Outlook.exe (App Paths\OUTLOOK.EXE, Path).
        /// </summary>
        public static string GetOutlookExecutablePath()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE"))
            {
                // Null when Outlook has no App Paths entry or its Path value is not a string.
                return key?.GetValue("Path") as string;
            }
        }

        public static bool IsWindows10CreatorsUpdate()
        {
            Version version = Environment.OSVersion.Version;
            // Build 15063 is the Windows 10 Creators Update, so this holds for that build and
            // later ones on major version 10 or above.
            return Environment.OSVersion.Platform == PlatformID.Win32NT && version.Major >= 10 && version.Build >= 15063;
        }

        private static string OutlookUserKey(string subKey)
        {
            // The per-user Outlook keys depend on the detected version; with none found the path
            // has an empty version segment.
            return string.Format(@"Software\Microsoft\Office\{0}\Outlook\{1}", GetOutlookVersion(), subKey);
        }

        /// <summary>
        /// Has Outlook import the new profile's PRF file at its next start.
        /// </summary>
        public static bool CreateImportPrfValue()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(OutlookUserKey("Setup")))
            {
                // First-Run is removed along with setting ImportPRF; false makes its absence no
                // error.
                key.SetValue("ImportPRF", Config.PrfFile);
                key.DeleteValue("First-Run", false);
            }
            // Always true; failures surface as exceptions instead.
            return true;
        }

        public static void ChangeMailFormatToHTML()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(OutlookUserKey(@"Options\Mail")))
            {
                // Overwrites any editor preference the user had, as a DWORD.
                key.SetValue("EditorPreference", 131072, RegistryValueKind.DWord);
            }
        }

        public static bool TnefIsDisabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(OutlookUserKey(@"Options\Mail")))
            {
                // A missing key or value counts as 0, so TNEF reads as enabled; only exactly 1
                // means disabled.
                return Convert.ToInt32(key?.GetValue("DisableTNEF") ?? 0) == 1;
            }
        }

        public static void EvaluateTnef(bool disable)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(OutlookUserKey(@"Options\Mail")))
            {
                // Writes 1 or 0 as a DWORD, the form TnefIsDisabled reads back.
                key.SetValue("DisableTNEF", disable ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Points Outlook's internet free/busy lookup at the groupware server.
        /// </summary>
        public static void RegisterFreeBusy()
        {
            InstallerConfig config = Config;
            // Example: InHostname host1 with HttpsPort 8443 gives host1:8443; without a port the
            // bare host name is used.
            string host = config.HttpsPort.HasValue ? string.Format("{0}:{1}", config.InHostname, config.HttpsPort) : config.InHostname;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(OutlookUserKey(@"Options\Calendar\Internet Free/Busy")))
            {
                // %NAME% and %SERVER% are left in the URL for Outlook to fill in for each address
                // looked up.
                key.SetValue("Read URL", string.Format("https://{0}/freebusy/%NAME%@%SERVER%.vfb", host));
            }
        }

        public static void RegisterClass(string path)
        {
            // /s suppresses regsvr32's message boxes, and the quotes keep a path with spaces as
            // one argument.
            RunRegsvr32(string.Format("/s \"{0}\"", path));
        }

        public static void DeregisterClass(string path)
        {
            // /u makes regsvr32 unregister the server instead.
            RunRegsvr32(string.Format("/s /u \"{0}\"", path));
        }

        private static void RunRegsvr32(string arguments)
        {
            // UseShellExecute must be false for CreateNoWindow to take effect.
            using (var process = Process.Start(new ProcessStartInfo("regsvr32", arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                // Blocks without a timeout until regsvr32 exits.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    // A non-zero exit code becomes an IOException that names the arguments and the
                    // code.
                    throw new IOException(string.Format("regsvr32 {0} failed with {1}", arguments, process.ExitCode));
                }
            }
        }
    }
}
