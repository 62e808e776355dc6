/*
 * Works with the current Windows user's mail profiles in three ways: it checks the registry for an
 * existing profile, writes a Key:Value companion file describing the installed profile, and
 * generates a PRF file from which the profile is created. All values come from the shared
 * Installer.Instance.Config, and files are created through the FsManip passed in by the caller.
 * CreatePrf runs on an instance and opens, fills and closes the PRF stream in a single pass,
 * holding it in m_prfStream only for that call. The other two methods are static and independent
 * of each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zaltavex.GarviTra.Log;
using ZaltaVex.OutlookConnectorTools.Version;

namespace Setup.Core
{
    /// <summary>
    /// Handles Outlook profile operations.
    /// </summary>
    public class Profile
    {
        /// <summary>
        /// Open PRF output stream, non-null only from a successful CreatePrfFile until
        /// ClosePrfFile, both within one CreatePrf call; WriteToPrfFile writes to whatever it
        /// holds.
        /// </summary>
        private System.IO.Stream m_prfStream;

        private static readonly object m_locker = new object();        

        /// <summary>
        /// Checks whether given profile exists
        /// </summary>
        /// <param name="profileName">the profile name</param>
        /// <param name="like">if true, find partially matching profiles</param>
        /// <returns>true if the profile exists</returns>
        public static bool ProfileExists(string profileName, bool like=false)
        {
            try
            {
                // Detected types whose numeric value is below 6 read profiles from the Windows
                // Messaging Subsystem key; all others read from the Office key with
                // GetNumericOutlookVersion inserted as the version segment.
                string regPath = (int)Installer.Instance.Config.DetectedOutlookType < 6 ?
                        @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles" :
                        String.Format(@"Software\Microsoft\Office\{0}\Outlook\Profiles", Installer.GetNumericOutlookVersion());
                
                // Opened read-only under HKEY_CURRENT_USER, so only the current user's profiles
                // count; a missing key is treated as no profiles and returns false.
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regPath);
                if (key == null)
                {
                    Log.Instance.Write("Failed to open profiles registry key.");
                    return false;
                }

                // Get an array of the sub key names of the current key.
                String[] names = key.GetSubKeyNames();

                if (names == null)
                {
                    Log.Instance.Write("No outlook profile created yet.");
                    return false;
                }

                // Each subkey name is a profile name. With like set, the test is a case-sensitive
                // prefix match, so Mail matches Mail2 but not mail2; otherwise names must be equal
                // ignoring case, so Mail matches MAIL. The first match returns true, and no match
                // or no subkeys returns false.
                foreach (string name in names)
                {
                    bool match;
                    if (like)
                    {
                        match = name.StartsWith(profileName);
                    } else
                    {

                        //compare string in case insensitive way
                        match = name.ToLowerInvariant() == profileName.ToLowerInvariant();
                    }

                    if (match)
                    {
                        Log.Instance.Write(String.Format("Outlook profile {0}'{1}' exists.", (like ? "like " : ""), profileName));
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Log.Instance.WriteException("Attempt to detect profile existence failed", e);
                return false;
            }
        }

        /// <summary>
        /// Write file that contains the profile info, companion to PRF file.
        /// </summary>
        /// <param name="fsManip"></param>
        /// <returns></returns>
        public static string WriteProfileInfo(ref FsManip fsManip)
        {
            try
            {
                // The file goes into a Profiles subfolder of the selected install folder and is
                // named after the profile, e.g. profile Work gives SelectedFolder\Profiles\Work
                // with the extension below appended.
                var connectorFolder = fsManip.CreateDir(Installer.Instance.Config.SelectedFolder, "Profiles");
                var path = System.IO.Path.Combine(connectorFolder, Installer.Instance.Config.OutlookProfile + ".zaltavexosp");

                // The writer takes ownership of the stream from fsManip, so closing the writer
                // below also closes the file.
                var writer = new System.IO.StreamWriter(fsManip.CreateFile(path));

                if (writer == null)
                {
                    Installer.Instance.Installation.Fail();
                    return null;
                }

                // One Key:Value line per setting, in a fixed order. Passwords are written in their
                // encrypted form, flags as 1 or 0, and a null HttpsPort as an empty value, e.g. an
                // unset port gives the line HttpsPort: with nothing after the colon.
                writer.WriteLine(String.Format("DisplayVersion:{0}", ServerVersion.VersionStr));
                writer.WriteLine(String.Format("InstallLocation:{0}", Installer.Instance.Config.SelectedFolder));
                writer.WriteLine(String.Format("InstallDate:{0}", ServerVersion.GetInstallDate()));
                writer.WriteLine(String.Format("Lang:{0}", Installer.Instance.Config.InstallLanguage));
                writer.WriteLine(String.Format("ProfileName:{0}", Installer.Instance.Config.OutlookProfile));
                writer.WriteLine(String.Format("InUsername:{0}", Installer.Instance.Config.InUsername));
                writer.WriteLine(String.Format("InPassword:{0}", Installer.Instance.Config.InPasswordEncrypted));
                writer.WriteLine(String.Format("OutPassword:{0}", Installer.Instance.Config.OutPasswordEncrypted));
                writer.WriteLine(String.Format("InHostname:{0}", Installer.Instance.Config.InHostname));
                writer.WriteLine(String.Format("EmailAddress:{0}", Installer.Instance.Config.EmailAddress));
                writer.WriteLine(String.Format("DisplayName:{0}", Installer.Instance.Config.ProfileDisplayName));
                // Ports are keyed by role rather than by config name: ServerPort and
                // ServerSmtpPort come from InPort and OutPort, Pop3Port and SmtpPort from PopPort
                // and SmtpPort.
                writer.WriteLine(String.Format("ServerPort:{0}", Installer.Instance.Config.InPort));
                writer.WriteLine(String.Format("Pop3Port:{0}", Installer.Instance.Config.PopPort));
                writer.WriteLine(String.Format("SmtpPort:{0}", Installer.Instance.Config.SmtpPort));
                writer.WriteLine(String.Format("ServerSmtpPort:{0}", Installer.Instance.Config.OutPort));
                writer.WriteLine(String.Format("LineSecurityLevel:{0}", Installer.LineSecurityLevelString(Installer.Instance.Config.InLineSecurityLevel)));
                // SmtpUseSSL is 1 only for the Tls level and 0 for every other level, while
                // SmtpLineSecurityLevel carries the exact level as text.
                writer.WriteLine(String.Format("SmtpUseSSL:{0}", Installer.Instance.Config.OutLineSecurityLevel == InstallerConfig.LineSecurity.Tls ? 1 : 0));
                writer.WriteLine(String.Format("SmtpLineSecurityLevel:{0}", Installer.LineSecurityLevelString(Installer.Instance.Config.OutLineSecurityLevel)));
                writer.WriteLine(String.Format("GroupwareOnly:{0}", Installer.Instance.Config.GroupwareOnlyProfile == true ? 1 : 0));
                writer.WriteLine(String.Format("UseSSO:{0}", Installer.Instance.Config.SsoProfile == true ? 1 : 0));
                writer.WriteLine(String.Format("HttpsPort:{0}", Installer.Instance.Config.HttpsPort != null ? Installer.Instance.Config.HttpsPort.ToString() : ""));

                // Flushed before closing so every buffered line is written before the path is
                // handed back.
                writer.Flush();

                writer.Close();
                writer.Dispose();

                return path;
            }
            catch (System.Exception e)
            {
                Log.Instance.WriteException("Failed to write profile info", e);
                Installer.Instance.Installation.Fail();
            }

            return null;
        }

        /// <summary>
        /// Create prf file.
        /// </summary>
        public void CreatePrf(ref FsManip fsManip)
        {
            // When the file cannot be created, CreatePrfFile has already logged the error and
            // cleared PrfFile, and nothing is written; as this method returns nothing, that
            // cleared path is the only sign of failure left to the caller.
            if (!CreatePrfFile(ref fsManip))
                return;

            // Write PRF file.
            WriteToPrfFile(";Automatically generated PRF file from ZaltaVex Outlook Sync");
            // Every line goes through WriteToPrfFile; lines starting with a semicolon are PRF
            // comments and empty lines only separate sections, so neither affects the profile.
            WriteToPrfFile("");

            WriteToPrfFile("; **************************************************************");
            WriteToPrfFile("; Section 1 - Profile Defaults");
            WriteToPrfFile("; **************************************************************");
            WriteToPrfFile("");
            // Section 1: the profile takes the configured name, is made the default profile, and
            // with OverwriteProfile=Yes replaces an existing profile of that name.
            WriteToPrfFile("[General]");
            WriteToPrfFile("Custom=1");
            // The same OutlookProfile value names the companion file in WriteProfileInfo, so both
            // files refer to one profile.
            WriteToPrfFile(String.Format("ProfileName={0}", Installer.Instance.Config.OutlookProfile));
            WriteToPrfFile("DefaultProfile=Yes");
            WriteToPrfFile("OverwriteProfile=Yes");

            // Set ModifyDefaultProfileIfPresent to false, so when 
            // more than 1 profile is created, it won't be overwriten by next creation.
            WriteToPrfFile("ModifyDefaultProfileIfPresent=FALSE");

            WriteToPrfFile("");
            WriteToPrfFile("; **************************************************************");
            WriteToPrfFile("; Section 2 - Services in Profile");
            WriteToPrfFile("; **************************************************************");
            WriteToPrfFile("");
            // Sections 2 and 3 register one service, Service1, which is the address book, and one
            // internet account, Account1, named Connector_Mail; the [Service1] and [Account1]
            // sections below carry their values and [Connector_Mail] in Section 7 maps the
            // account's keys.
            WriteToPrfFile("[Service List]");
            WriteToPrfFile(";ServiceX=Microsoft Outlook Client");
            WriteToPrfFile("Service1=Outlook Address Book");
            WriteToPrfFile("");
            WriteToPrfFile(";***************************************************************");
            WriteToPrfFile("; Section 3 - List of internet accounts");
            WriteToPrfFile(";***************************************************************");
            WriteToPrfFile("");
            WriteToPrfFile("[Internet Account List]");
            WriteToPrfFile("Account1=Connector_Mail");
            WriteToPrfFile("");
            WriteToPrfFile(";***************************************************************");
            WriteToPrfFile("; Section 4 - Default values for each service.");
            WriteToPrfFile(";***************************************************************");
            WriteToPrfFile("");
            WriteToPrfFile(";[ServiceX]");
            WriteToPrfFile("");
            WriteToPrfFile("");

            // [Service1] holds only commented-out keys, so the address book service is added
            // without values of its own.
            WriteToPrfFile("[Service1]");
            WriteToPrfFile("");

            //Exchange Email Forms feature allows Microsoft Exchange Administrator to put email forms into 
            //public folders or mailbox folders from where Outlook clients can download them without going 
            //through an exhausting and complicated process of installing forms via Setup.msp file. 

            WriteToPrfFile(";FormDirectoryPage=");
            WriteToPrfFile(";-- The URL of Exchange Web Services Form Directory page used to create Web forms.");
            WriteToPrfFile(";WebServicesLocation=");
            WriteToPrfFile(";-- The URL of Exchange Web Services page used to display unknown forms.");
            WriteToPrfFile(";ComposeWithWebServices=");
            WriteToPrfFile(";-- Set to TRUE to use Exchange Web Services to compose forms.");
            WriteToPrfFile(";PromptWhenUsingWebServices=");
            WriteToPrfFile(";-- Set to TRUE to use Exchange Web Services to display unknown forms.");
            WriteToPrfFile(";OpenWithWebServices=");
            WriteToPrfFile(";-- Set to TRUE to prompt user before opening unknown forms when using Exchange Web Services.");
            WriteToPrfFile("");
            WriteToPrfFile("");
            WriteToPrfFile(";***************************************************************");
            WriteToPrfFile("; Section 5 - Values for each internet account.");
            WriteToPrfFile(";***************************************************************");
            WriteToPrfFile("");
            // Account1 takes its values from the configuration; POP3 and SMTP hosts, usernames and
            // ports are read from separate settings, so the two sides can differ.
            WriteToPrfFile("[Account1]");
            WriteToPrfFile("UniqueService=No");
            WriteToPrfFile(String.Format("AccountName={0}", Installer.Instance.Config.EmailAddress));
            WriteToPrfFile(String.Format("POP3Server={0}", Installer.Instance.Config.PopHostname));
            WriteToPrfFile(String.Format("POP3UserName={0}", Installer.Instance.Config.PopUsername));
            WriteToPrfFile(String.Format("POP3Port={0}", Installer.Instance.Config.PopPort));
            // 1 only when PopLineSecurityLevel is Tls and 0 for any other level; SMTPUseSSL below
            // follows the same rule with OutLineSecurityLevel.
            WriteToPrfFile(String.Format("POP3UseSSL={0}", Installer.Instance.Config.PopLineSecurityLevel == InstallerConfig.LineSecurity.Tls ? 1 : 0));

            // Fixed account settings that do not depend on configuration: LeaveOnServer is set,
            // POP3 SPA is off, SMTP authentication is on, and ServerTimeOut is 60.
            WriteToPrfFile("LeaveOnServer=0x1");
            WriteToPrfFile("POP3UseSPA=0");

            WriteToPrfFile(String.Format("SMTPServer={0}", Installer.Instance.Config.OutHostname));
            WriteToPrfFile(String.Format("EmailAddress={0}", Installer.Instance.Config.EmailAddress));
            WriteToPrfFile(String.Format("DisplayName={0}", Installer.Instance.Config.ProfileDisplayName));

            WriteToPrfFile("ReplyEmailAddress=");

            WriteToPrfFile(String.Format("SMTPUseAuth=1"));

            //0 - Same as POP3 account
            //1 - Others
            WriteToPrfFile(String.Format("SMTPAuthMethod={0}", Installer.Instance.Config.UseSameSettingsForSmtp ? 0 : 1));
            WriteToPrfFile("ConnectionType=0");
            WriteToPrfFile("ConnectionOID=MyConnection");
            WriteToPrfFile("ServerTimeOut=60");

            // OutUsername is written whichever SMTPAuthMethod is chosen above.
            WriteToPrfFile(String.Format("SmtpUserName={0}", Installer.Instance.Config.OutUsername));

            WriteToPrfFile(String.Format("SMTPPort={0}", Installer.Instance.Config.OutPort));

            WriteToPrfFile(String.Format("SMTPUseSSL={0}", Installer.Instance.Config.OutLineSecurityLevel == InstallerConfig.LineSecurity.Tls ? 1 : 0));

            // The numeric form of the SMTP level from LineSecurityLevelInt, written next to the
            // Tls-only SMTPUseSSL flag so both keys describe the same setting.
            WriteToPrfFile(String.Format("SMTPSecureConnection={0}", Installer.LineSecurityLevelInt(Installer.Instance.Config.OutLineSecurityLevel)));

            WriteToPrfFile("");

            // Sections 6 and 7 are fixed tables that map the key names used above to their
            // property type and tag. Nothing in them depends on configuration, and Section 7 is
            // marked not to be modified because the Account1 keys resolve through it.
            WriteToPrfFile(";***************************************************************");
            WriteToPrfFile("; Section 6 - Mapping for profile properties");
            WriteToPrfFile(";***************************************************************");

            WriteToPrfFile("");
            WriteToPrfFile("[Microsoft Exchange Server]");
            WriteToPrfFile("ServiceName=MSEMS"); 
            WriteToPrfFile("MDBGUID=5494A1C0297F101BA58708002B2A2517");
            WriteToPrfFile("MailboxName=PT_STRING8,0x6607"); 
            WriteToPrfFile("HomeServer=PT_STRING8,0x6608"); 
            WriteToPrfFile("OfflineAddressBookPath=PT_STRING8,0x660E");
            WriteToPrfFile("OfflineFolderPath=PT_STRING8,0x6610");

            WriteToPrfFile("");
            WriteToPrfFile("[Exchange Global Section]");
            WriteToPrfFile("SectionGUID=13dbb0c8aa05101a9bb000aa002fc45a");
            WriteToPrfFile("MailboxName=PT_STRING8,0x6607");
            WriteToPrfFile("HomeServer=PT_STRING8,0x6608");
            WriteToPrfFile("RPCoverHTTPflags=PT_LONG,0x6623");
            WriteToPrfFile("RPCProxyServer=PT_UNICODE,0x6622");
            WriteToPrfFile("RPCProxyPrincipalName=PT_UNICODE,0x6625");
            WriteToPrfFile("RPCProxyAuthScheme=PT_LONG,0x6627");
            WriteToPrfFile("CachedExchangeConfigFlags=PT_LONG,0x6629");

            WriteToPrfFile("");
            WriteToPrfFile("[Microsoft Mail]");
            WriteToPrfFile("ServiceName=MSFS");
            WriteToPrfFile("ServerPath=PT_STRING8,0x6600");
            WriteToPrfFile("Mailbox=PT_STRING8,0x6601");
            WriteToPrfFile("Password=PT_STRING8,0x67f0");
            WriteToPrfFile("RememberPassword=PT_BOOLEAN,0x6606");
            WriteToPrfFile("ConnectionType=PT_LONG,0x6603");
            WriteToPrfFile("UseSessionLog=PT_BOOLEAN,0x6604");
            WriteToPrfFile("SessionLogPath=PT_STRING8,0x6605");
            WriteToPrfFile("EnableUpload=PT_BOOLEAN,0x6620");
            WriteToPrfFile("EnableDownload=PT_BOOLEAN,0x6621");
            WriteToPrfFile("UploadMask=PT_LONG,0x6622");
            WriteToPrfFile("NetBiosNotification=PT_BOOLEAN,0x6623");
            WriteToPrfFile("NewMailPollInterval=PT_STRING8,0x6624");
            WriteToPrfFile("DisplayGalOnly=PT_BOOLEAN,0x6625");
            WriteToPrfFile("UseHeadersOnLAN=PT_BOOLEAN,0x6630");
            WriteToPrfFile("UseLocalAdressBookOnLAN=PT_BOOLEAN,0x6631");
            WriteToPrfFile("UseExternalToHelpDeliverOnLAN=PT_BOOLEAN,0x6632");
            WriteToPrfFile("UseHeadersOnRAS=PT_BOOLEAN,0x6640");
            WriteToPrfFile("UseLocalAdressBookOnRAS=PT_BOOLEAN,0x6641");
            WriteToPrfFile("UseExternalToHelpDeliverOnRAS=PT_BOOLEAN,0x6639");
            WriteToPrfFile("ConnectOnStartup=PT_BOOLEAN,0x6642");
            WriteToPrfFile("DisconnectAfterRetrieveHeaders=PT_BOOLEAN,0x6643");
            WriteToPrfFile("DisconnectAfterRetrieveMail=PT_BOOLEAN,0x6644");
            WriteToPrfFile("DisconnectOnExit=PT_BOOLEAN,0x6645");
            WriteToPrfFile("DefaultDialupConnectionName=PT_STRING8,0x6646");
            WriteToPrfFile("DialupRetryCount=PT_STRING8,0x6648");
            WriteToPrfFile("DialupRetryDelay=PT_STRING8,0x6649");

            WriteToPrfFile("");
            WriteToPrfFile("[Personal Folders]");
            WriteToPrfFile("ServiceName=MSPST MS");
            WriteToPrfFile("Name=PT_STRING8,0x3001");
            WriteToPrfFile("PathToPersonalFolders=PT_STRING8,0x6700 ");
            WriteToPrfFile("RememberPassword=PT_BOOLEAN,0x6701");
            WriteToPrfFile("EncryptionType=PT_LONG,0x6702");
            WriteToPrfFile("Password=PT_STRING8,0x6703");

            WriteToPrfFile("");
            WriteToPrfFile("[Unicode Personal Folders]");
            WriteToPrfFile("ServiceName=MSUPST MS");
            WriteToPrfFile("Name=PT_UNICODE,0x3001");
            WriteToPrfFile("PathToPersonalFolders=PT_STRING8,0x6700 ");
            WriteToPrfFile("RememberPassword=PT_BOOLEAN,0x6701");
            WriteToPrfFile("EncryptionType=PT_LONG,0x6702");
            WriteToPrfFile("Password=PT_STRING8,0x6703");

            WriteToPrfFile("");
            // This is the service that Service1=Outlook Address Book in the service list refers
            // to.
            WriteToPrfFile("[Outlook Address Book]");
            WriteToPrfFile("ServiceName=CONTAB");

            WriteToPrfFile("");
            WriteToPrfFile("[LDAP Directory]");
            WriteToPrfFile("ServiceName=EMABLT");
            WriteToPrfFile("ServerName=PT_STRING8,0x6600");
            WriteToPrfFile("UserName=PT_STRING8,0x6602");
            WriteToPrfFile("UseSSL=PT_BOOLEAN,0x6613");
            WriteToPrfFile("UseSPA=PT_BOOLEAN,0x6615");
            WriteToPrfFile("DisableVLV=PT_LONG,0x6616");
            WriteToPrfFile("DisplayName=PT_STRING8,0x3001");
            WriteToPrfFile("ConnectionPort=PT_STRING8,0x6601");
            WriteToPrfFile("SearchTimeout=PT_STRING8,0x6607");
            WriteToPrfFile("MaxEntriesReturned=PT_STRING8,0x6608");
            WriteToPrfFile("SearchBase=PT_STRING8,0x6603");

            WriteToPrfFile("");
            WriteToPrfFile("[Microsoft Outlook Client]");
            WriteToPrfFile("SectionGUID=0a0d020000000000c000000000000046");
            WriteToPrfFile("FormDirectoryPage=PT_STRING8,0x0270");
            WriteToPrfFile("WebServicesLocation=PT_STRING8,0x0271");
            WriteToPrfFile("ComposeWithWebServices=PT_BOOLEAN,0x0272");
            WriteToPrfFile("PromptWhenUsingWebServices=PT_BOOLEAN,0x0273");
            WriteToPrfFile("OpenWithWebServices=PT_BOOLEAN,0x0274");
            WriteToPrfFile("CachedExchangeMode=PT_LONG,0x041f"); 
            WriteToPrfFile("CachedExchangeSlowDetect=PT_BOOLEAN,0x0420");

            WriteToPrfFile("");
            WriteToPrfFile("[Personal Address Book]");
            WriteToPrfFile("ServiceName=MSPST AB");
            WriteToPrfFile("NameOfPAB=PT_STRING8,0x001e3001");
            WriteToPrfFile("Path=PT_STRING8,0x001e6600");
            WriteToPrfFile("ShowNamesBy=PT_LONG,0x00036601");

            WriteToPrfFile("");
            WriteToPrfFile("; ************************************************************************");
            WriteToPrfFile("; Section 7 - Mapping for internet account properties.  DO NOT MODIFY.");
            WriteToPrfFile("; ************************************************************************");

            WriteToPrfFile("");
            // The section name must match Account1=Connector_Mail in the internet account list,
            // and the keys written under [Account1] are mapped here; AccountType=POP3 sets the
            // account kind.
            WriteToPrfFile("[Connector_Mail]");
            WriteToPrfFile("AccountType=POP3");
            WriteToPrfFile(";--- POP3 Account Settings ---");
            WriteToPrfFile("AccountName=PT_UNICODE,0x0002");
            WriteToPrfFile("DisplayName=PT_UNICODE,0x000B");
            WriteToPrfFile("EmailAddress=PT_UNICODE,0x000C");
            WriteToPrfFile(";--- POP3 Account Settings ---");
            WriteToPrfFile("POP3Server=PT_UNICODE,0x0100");
            WriteToPrfFile("POP3UserName=PT_UNICODE,0x0101");
            WriteToPrfFile("POP3UseSPA=PT_LONG,0x0108");
            WriteToPrfFile("Organization=PT_UNICODE,0x0107");
            WriteToPrfFile("ReplyEmailAddress=PT_UNICODE,0x0103");
            WriteToPrfFile("POP3Port=PT_LONG,0x0104");
            WriteToPrfFile("POP3UseSSL=PT_LONG,0x0105");
            WriteToPrfFile("; --- SMTP Account Settings ---");
            WriteToPrfFile("SMTPServer=PT_UNICODE,0x0200");
            WriteToPrfFile("SMTPUseAuth=PT_LONG,0x0203");
            WriteToPrfFile("SMTPAuthMethod=PT_LONG,0x0208");
            WriteToPrfFile("SMTPUserName=PT_UNICODE,0x0204");
            WriteToPrfFile("SMTPUseSPA=PT_LONG,0x0207");
            WriteToPrfFile("ConnectionType=PT_LONG,0x000F");
            WriteToPrfFile("ConnectionOID=PT_UNICODE,0x0010");
            WriteToPrfFile("SMTPPort=PT_LONG,0x0201");
            WriteToPrfFile("SMTPUseSSL=PT_LONG,0x0202");
            WriteToPrfFile("SMTPSecureConnection=PT_LONG,0x020A");
            WriteToPrfFile("ServerTimeOut=PT_LONG,0x0209");
            WriteToPrfFile("LeaveOnServer=PT_LONG,0x1000");

            // Reached after all writes whatever they returned, since WriteToPrfFile handles its
            // own errors.
            ClosePrfFile();
        }

        /// <summary>
        /// Create PRF file.
        /// </summary>
        /// <returns></returns>
        private bool CreatePrfFile(ref FsManip fsManip)
        {
            // Only IOException is handled: PrfFile is cleared so later steps see no PRF path, the
            // stream is reset to null, and false stops CreatePrf. Other exception types propagate
            // to the caller of CreatePrf.
            Log.Instance.Write(String.Format("Creating Prf file: {0}", Installer.Instance.Config.PrfFile));
            try
            {
                m_prfStream = fsManip.CreateFile(Installer.Instance.Config.PrfFile);
                return true;
            }
            catch (System.IO.IOException e)
            {
                Log.Instance.WriteException("Failed to create temp PFR file", e);
                Installer.Instance.Config.PrfFile = String.Empty;
                m_prfStream = null;
                return false;
            }
        }

        /// <summary>
        /// Write line into file.
        /// </summary>
        /// <returns></returns>
        private bool WriteToPrfFile(string data)
        {
            try
            {
                // Lines end with CR LF and are encoded as UTF-16 little-endian, with no byte order
                // mark added by GetBytes; e.g. Custom=1 becomes 10 characters and 20 bytes.
                data += "\r\n";
                byte[] dataBuf = System.Text.Encoding.Unicode.GetBytes(data);
                m_prfStream.Write(dataBuf, 0, dataBuf.Length);
                return true;
            }
            catch (System.Exception e)
            {
                Logger.WriteEx("Failed to write data to prf file", e);
                return false;
            }
        }

        /// <summary>
        /// Close opened prf file if exist.
        /// </summary>
        private void ClosePrfFile()
        {
            // Does nothing when no stream is open, and clearing the field after Close makes a
            // repeated call do nothing as well.
            if (m_prfStream != null)
            {
                m_prfStream.Close();
                m_prfStream = null;
            }
        }
    }
}
