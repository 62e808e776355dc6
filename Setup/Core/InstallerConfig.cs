/*
 * Holds the settings the setup collects: target folder, install scope, detected Outlook build,
 * profile and mail-server accounts, ports and license. It moves them between processes as an XML
 * properties file. SerializeProperties writes the public read/write properties with XmlSerializer,
 * and DeserializeProperties rebuilds an instance from that file. XmlIgnore members, get-only
 * members and statics are not carried, so the receiving side recomputes them or gets their initial
 * values. Derived members turn the stored values into registry path parts, display strings and 0/1
 * flags, and passwords are stored only in their encrypted form. Both file operations echo the
 * written XML into the log with secret values masked.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Zaltavex.GarviTra.Log;
using ZaltaVex.OutlookConnectorTools.License;
using Setup.Enums;
using System.IO;
using System.Xml.Serialization;
using ZaltaVex.OutlookConnectorTools.Version;

namespace Setup.Core
{
    public class InstallerConfig
    {
        /// <summary>
        /// Folder path with a backslash appended when it lacks one, so child paths can be built by
        /// concatenation. "C:\App" becomes "C:\App\", "C:\App\" stays as is, and an empty folder
        /// stays empty rather than becoming "\".
        /// </summary>
        [XmlIgnore]
        public string SelectedFolderNormalized
        {
            get
            {
                string result = SelectedFolder;
                if (!string.IsNullOrEmpty(result) && !result.EndsWith("\\"))
                {
                    result += "\\";
                }
                return result;
            }
        }

        /// <summary>
        /// Starts empty rather than null, so SelectedFolderNormalized, InstallLocation and
        /// DisplayIcon work on a fresh instance.
        /// </summary>
        public string SelectedFolder { get; set; } = string.Empty;

        public bool RegisterInstaller { get; set; }

        /// <summary>
        /// Outlook builds by version and bitness, numbered upward from 0 in declaration order.
        /// Unknown (0) is what a fresh instance holds in DetectedOutlookType.
        /// </summary>
        public enum OutlookType
        {
            Unknown = 0,
            Outlook2007,
            Outlook2010_32,
            Outlook2010_64,
            Outlook2010SP2_32,
            Outlook2010SP2_64,
            Outlook2013_32,
            Outlook2013_64,
            Outlook2016_32,
            Outlook2016_64,
            Outlook2019_32,
            Outlook2019_64,
            Outlook2021_32,
            Outlook2021_64,
            Outlook2024_32,
            Outlook2024_64,
            OutlookO365_32,
            OutlookO365_64,
            // The first release of Outlook 2010, the oldest Outlook the prerequisites are checked for.
            Outlook2010Rtm = Outlook2010_32
        };

        public OutlookType DetectedOutlookType { get; set; }

        /// <summary>
        /// Every *_32 member and Outlook2007 give false, and every *_64 member gives true. Unknown,
        /// or any value outside the enum, logs a line and counts as 32-bit, so each read on an
        /// undetected config adds a log entry.
        /// </summary>
        [XmlIgnore]
        public bool OutlookIsX64
        {
            get
            {
                switch (DetectedOutlookType)
                {
                    case OutlookType.Outlook2007:
                    case OutlookType.Outlook2010_32:
                    case OutlookType.Outlook2010SP2_32:
                    case OutlookType.Outlook2013_32:
                    case OutlookType.Outlook2016_32:
                    case OutlookType.Outlook2019_32:
                    case OutlookType.Outlook2021_32:
                    case OutlookType.Outlook2024_32:
                    case OutlookType.OutlookO365_32:
                        return false;
                    case OutlookType.Outlook2010_64:
                    case OutlookType.Outlook2010SP2_64:
                    case OutlookType.Outlook2013_64:
                    case OutlookType.Outlook2016_64:
                    case OutlookType.Outlook2019_64:
                    case OutlookType.Outlook2021_64:
                    case OutlookType.Outlook2024_64:
                    case OutlookType.OutlookO365_64:
                        return true;
                    case OutlookType.Unknown:
                    default:
                        Logger.Write("Unknown Outlook type in OutlookIsX64");
                        return false;
                }
            }
        }

        public string TempPath { get; set; } = string.Empty;
        public string ExecutablePath { get; set; } = string.Empty;
        public string InstallLanguage { get; set; } = "en";
        public InstallationType SelectedInstallationType { get; set; }
        public RegistryOperations.Location RegistryLocation { get; set; }

        /// <summary>
        /// Not written to the properties file, so a deserialized instance reads false until the
        /// receiving process sets it again.
        /// </summary>
        [XmlIgnore]
        public bool IsAdmin { get; set; }

        /// <summary>
        /// SP2 builds share their base release's text, e.g. Outlook2010SP2_64 gives "Outlook 2010
        /// (64-bit)". Unknown or an out-of-range value gives "Unknown".
        /// </summary>
        [XmlIgnore]
        public string DetectedOutlookTypeString
        {
            get
            {
                switch (DetectedOutlookType)
                {
                    case OutlookType.Outlook2007:
                        return "Outlook 2007";
                    case OutlookType.Outlook2010_32:
                    case OutlookType.Outlook2010SP2_32:
                        return "Outlook 2010 (32-bit)";
                    case OutlookType.Outlook2010_64:
                    case OutlookType.Outlook2010SP2_64:
                        return "Outlook 2010 (64-bit)";
                    case OutlookType.Outlook2013_32:
                        return "Outlook 2013 (32-bit)";
                    case OutlookType.Outlook2013_64:
                        return "Outlook 2013 (64-bit)";
                    case OutlookType.Outlook2016_32:
                        return "Outlook 2016 (32-bit)";
                    case OutlookType.Outlook2016_64:
                        return "Outlook 2016 (64-bit)";
                    case OutlookType.Outlook2019_32:
                        return "Outlook 2019 (32-bit)";
                    case OutlookType.Outlook2019_64:
                        return "Outlook 2019 (64-bit)";
                    case OutlookType.Outlook2021_32:
                        return "Outlook 2021 (32-bit)";
                    case OutlookType.Outlook2021_64:
                        return "Outlook 2021 (64-bit)";
                    case OutlookType.Outlook2024_32:
                        return "Outlook 2024 (32-bit)";
                    case OutlookType.Outlook2024_64:
                        return "Outlook 2024 (64-bit)";
                    case OutlookType.OutlookO365_32:
                        return "Outlook 365 (32-bit)";
                    case OutlookType.OutlookO365_64:
                        return "Outlook 365 (64-bit)";
                    case OutlookType.Unknown:
                    default:
                        return "Unknown";
                }
            }
        }

        public bool CreateOutlookProfile { get; set; } // Create new outlook profile or configure existing?

        public bool ConfigureManually { get; set; }

        public string OutlookProfile { get; set; }

        public string EmailAddress { get; set; }

        public string ProfileDisplayName { get; set; }

        public bool SsoProfile { get; set; }

        /// <summary>
        /// The part of EmailAddress before its first "@", matched lazily: "name@domain" gives
        /// "name" and "a@b@c" gives "a". A null or empty address, or one with no "@" or nothing
        /// before it, gives an empty string.
        /// </summary>
        [XmlIgnore]
        public string SuggestedUsername
        {
            get
            {
                string suggestedUsername = string.Empty;
                if (!string.IsNullOrEmpty(EmailAddress))
                {
                    Regex emailUserName = new Regex("(?<USERNAME>.+?)@.*");
                    Match userName = emailUserName.Match(EmailAddress);
                    if (userName.Success)
                    {
                        suggestedUsername = userName.Groups["USERNAME"].Value;
                    }
                }
                return suggestedUsername;
            }
        }

        public string OutUsername { get; set; }

        /// <summary>
        /// Only this encrypted form is stored in the properties file. OutPassword below is
        /// XmlIgnore and converts through DataResponder on every read and write, so no field holds
        /// the clear text.
        /// </summary>
        public string OutPasswordEncrypted { get; set; }

        [XmlIgnore]
        public string OutPassword
        {
            get => DataResponder.DecryptPassword(OutPasswordEncrypted);
            set => OutPasswordEncrypted = DataResponder.EncryptPassword(value);
        }

        public string OutHostname { get; set; }

        public string InUsername { get; set; }

        /// <summary>
        /// InPassword and PopPassword wrap their *Encrypted properties the same way as OutPassword,
        /// and only the encrypted forms are serialized.
        /// </summary>
        public string InPasswordEncrypted { get; set; }

        [XmlIgnore]
        public string InPassword
        {
            get => DataResponder.DecryptPassword(InPasswordEncrypted);
            set => InPasswordEncrypted = DataResponder.EncryptPassword(value);
        }

        public string InHostname { get; set; }

        public bool UseSameSettingsForSmtp { get; set; }

        public string PopUsername { get; set; }

        public string PopPasswordEncrypted { get; set; }

        [XmlIgnore]
        public string PopPassword
        {
            get => DataResponder.DecryptPassword(PopPasswordEncrypted);
            set => PopPasswordEncrypted = DataResponder.EncryptPassword(value);
        }

        public string PopHostname { get; set; }

        public string PrfFile { get; set; }

        public enum LineSecurity
        {
            Plain = 0,
            StartTls,
            Tls
        }

        public LineSecurity OutLineSecurityLevel { get; set; }


        public LineSecurity InLineSecurityLevel { get; set; }

        /// <summary>
        /// True for StartTls and Tls alike; only Plain counts as unsecured.
        /// </summary>
        public bool InLineSecured => InLineSecurityLevel != LineSecurity.Plain;


        public LineSecurity SmtpLineSecurityLevel { get; set; }


        public LineSecurity PopLineSecurityLevel { get; set; }

        public bool ActivateLicense { get; set; }

        public string LicenseKey { get; set; }

        public bool GroupwareOnlyProfile { get; set; }

        public bool InstallDebugVersion { get; set; }

        public int OutPort { get; set; }

        public int InPort { get; set; }

        public int PopPort { get; set; }

        public int SmtpPort { get; set; }
        /// <summary>
        /// Unlike the other ports, this is nullable, so a value absent from the file stays null
        /// after deserialization instead of becoming 0.
        /// </summary>
        public int? HttpsPort { get; set; }

        public string OutlookExecutablePath { get; set; }

        /// <summary>
        /// True when this process is 64-bit (8-byte pointers). It is also true when a 32-bit
        /// process sees PROCESSOR_ARCHITEW6432, which Windows sets under WOW64 on a 64-bit system.
        /// Being static, it is never serialized.
        /// </summary>
        [XmlIgnore]
        public static bool MachineIs64Bit => IntPtr.Size == 8 || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"));

        /// <summary>
        /// Last Outlook related part of path for registry keys 
        /// </summary>
        [XmlIgnore]
        public string WowStringOutlookRelated
        {
            // Returns "\" when the machine is 32-bit, Outlook is 64-bit or the install is
            // per-user. Returns "\Wow6432Node\" for 32-bit Outlook on a 64-bit machine with any
            // installation type other than CurrentUser. Through OutlookIsX64, an Unknown Outlook
            // counts as 32-bit and logs on every read.
            get
            {
                if (!MachineIs64Bit || OutlookIsX64 || SelectedInstallationType == InstallationType.CurrentUser)
                {
                    return @"\";
                }
                return @"\Wow6432Node\";
            }
        }

        /// <summary>
        /// Last machine/current user related part of path for registry keys 
        /// </summary>
        [XmlIgnore]
        public static string WowStringMachineRelated
        {
            // Depends on the machine alone, ignoring Outlook bitness and install scope: "\" on
            // 32-bit, "\Wow6432Node\" on 64-bit.
            get
            {
                if (!MachineIs64Bit)
                {
                    return @"\";
                }
                return @"\Wow6432Node\";
            }
        }

        /// <summary>
        /// Get-only, so XmlSerializer skips it and each process reads its own entry assembly.
        /// </summary>
        public string ExeName => System.Reflection.Assembly.GetEntryAssembly().Location; // MainModule is the runtime under Mono

        public enum Initialization
        {
            NotDetermined = 0,
            NewInstall,
            Repair,
            Update,
            Uninstall,
            NewProfile,
            AdministrativeInstall
        }

        /// <summary>
        /// Alias of SelectedFolder. This and the other get-only members below, DisplayName through
        /// InstallDebug, are not written by XmlSerializer, which handles only read/write
        /// properties.
        /// </summary>
        public string InstallLocation => SelectedFolder;

        /// <summary>
        /// Null means not yet determined; the getter then fills it from the registry.
        /// </summary>
        string m_installDate = null;
        public string InstallDate
        {
            get
            {
                // Filled lazily on first read, and assigning null makes the next read query the
                // registry again. Because the property is read/write, SerializeProperties reads it
                // too, so writing the file triggers this lookup when nothing was set.
                if (m_installDate == null)
                {
                    m_installDate = InitInstallDate();
                }
                return m_installDate;
            }

            set
            {
                m_installDate = value;
                Logger.Write($"Setting InstallDate to {m_installDate}");
            }
        }

        public Initialization InitializeAs { get; set; }
        public string Lang => InstallLanguage;

        public string DisplayName { get; } = Constants.FullSyncName;
        public string HelpLink { get; } = Constants.CompanyWebPage;
        public string DisplayIcon => Path.Combine(SelectedFolder, @"Profile Manager\\OutlookSyncProfileManager.exe");
        public string DisplayVersion { get; } = ServerVersion.VersionStr;
        public string Publisher { get; } = Constants.CompanyName;

        public int NoModify { get; } = 1;
        public int NoRepair { get; } = 0;

        /// <summary>
        /// Integer form of InstallDebugVersion, like NoModify and NoRepair: 1 when true, 0 when
        /// false.
        /// </summary>
        public int InstallDebug => InstallDebugVersion ? 1 : 0;

        public string LastError { get; set; }
        public string LastAction { get; set; }
        public string PreviousInstallLocation { get; set; }

        /// <summary>
        /// A null or empty name is logged and throws, and any read or parse failure is logged and
        /// rethrown. Members absent from the file keep their initial values, e.g. InstallLanguage
        /// "en" and SelectedFolder empty.
        /// </summary>
        public static InstallerConfig DeserializeProperties(string propertiesFileName)
        {
            if (string.IsNullOrEmpty(propertiesFileName))
            {
                Logger.Write("Installer requires -propertiesfilename argument in order to deserialize installer properties.");
                throw new Exception("Missing properties file.");
            }
            Logger.Write($"Going to deserialize properties from {propertiesFileName}");

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(InstallerConfig));
                TextReader reader = new StreamReader(propertiesFileName);
                InstallerConfig properties = (InstallerConfig)serializer.Deserialize(reader);
                reader.Dispose();

                // Dumped only after a successful parse, so a malformed file produces the failure
                // entry without its contents in the log.
                DumpPropertiesFile(propertiesFileName);

                Logger.Write($"Properties were deserialized from {propertiesFileName}");
                return properties;
            }
            catch (Exception e)
            {
                Logger.WriteEx("Failed to deserialize properties", e);
                throw e;
            }
        }

        /// <summary>
        /// Overwrites any existing file. Unlike DeserializeProperties, a missing name only logs and
        /// returns without throwing; write failures are logged and rethrown.
        /// </summary>
        public void SerializeProperties(string propertiesFileName)
        {
            if (string.IsNullOrEmpty(propertiesFileName))
            {
                Logger.Write("Installer requires -propertiesfilename argument in order to serialize installer properties.");
                return;
            }
            Logger.Write($"Going to serialize properties to {propertiesFileName}");

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(InstallerConfig));
                using (TextWriter writer = new StreamWriter(propertiesFileName))
                {
                    serializer.Serialize(writer, this);
                    writer.Flush();
                    writer.Dispose();
                }
                // Re-reads the file after the writer is closed, so the log shows what the next
                // process will load.
                DumpPropertiesFile(propertiesFileName);
                Logger.Write($"Properties were serialized to {propertiesFileName}");
            }
            catch (Exception e)
            {
                Logger.WriteEx("Failed to serialize properties", e);
                throw e;
            }
        }

        /// <summary>
        /// Copies the file line by line into the log between a header and "EOF". On any line
        /// containing "Password" or "LicenseKey", every run between "&gt;" and "&lt;" becomes
        /// "***", e.g. "&lt;OutPasswordEncrypted&gt;x&lt;/OutPasswordEncrypted&gt;" is logged as
        /// "&lt;OutPasswordEncrypted&gt;***&lt;/OutPasswordEncrypted&gt;".
        /// </summary>
        private static void DumpPropertiesFile(string propertiesFileName)
        {
            using (TextReader reader = new StreamReader(propertiesFileName))
            {
                Logger.Write("Dump of properties file:");
                string line;
                while (null != (line = reader.ReadLine()))
                {
                    if (line.Contains("Password") || line.Contains("LicenseKey"))
                    {
                        line = Regex.Replace(line, ">[^<]*<", ">***<");
                    }
                    Logger.Write(line);
                }
                Logger.Write("EOF");
            }
        }

        /// <summary>
        /// Takes whichever of the LocalMachine and CurrentUser dates
        /// InstallDateOperator.GetOlderDate picks. Only when that is null or empty does it fall
        /// back to ServerVersion.GetInstallDate().
        /// </summary>
        private static string InitInstallDate()
        {
            var installDateLM = RegistryOperations.ReadRegistryInstallDate(RegistryOperations.Location.LocalMachine);
            var installDateCU = RegistryOperations.ReadRegistryInstallDate(RegistryOperations.Location.CurrentUser);
            var retDate = InstallDateOperator.GetOlderDate(installDateLM, installDateCU);
            if (!string.IsNullOrEmpty(retDate))
            {
                return retDate;
            }
            return ServerVersion.GetInstallDate();
        }
    }
}
