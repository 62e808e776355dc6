/*
 * Holds the connector's configuration as one process-wide store of string key/value pairs, seeded
 * with defaults and mirrored to rows in a Database. Typed properties convert those strings to and
 * from bools, ints, enums, Base64 text and password ciphertext through a few private get/set
 * helpers, and all of them go through one dictionary guarded by a private lock. Initialize must
 * run first: it attaches the database and builds the cipher key, and only then do Load, Save and
 * Update touch storage. Load merges stored rows over the defaults, Update migrates older stores
 * forward, and Save writes the dictionary back. Runtime-only state such as capability flags, paths
 * and the host version sits alongside the stored settings, and Save does not write it.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorObjects.Objects;

using ZaltaVex.OutlookConnectorTools.Version;

using Setup.Core;

#endregion

namespace Zaltavex.OutlookConnectorStorage
{
    /// <summary>
    /// Every persisted value lives in m_settings as a string under a SettingsKeys name, and the
    /// typed properties parse it on each read. A malformed stored value therefore shows up as an
    /// exception or a fallback when that property is read, not during Load.
    /// </summary>
    public class ConnectorSettings
    {
        #region Constructor

        /// <summary>
        /// Private, so the only instance is the one held by Nested, and every caller reaches it
        /// through Instance.
        /// </summary>
        private ConnectorSettings()
        {
        }

        #endregion

        #region Singleton

        /// <summary>
        /// The instance is created by Nested's static initialization, which the runtime runs once
        /// even under concurrent first access, so the singleton needs no explicit locking.
        /// </summary>
        private class Nested
        {
            internal static readonly ConnectorSettings instance = new ConnectorSettings();
        }

        public static ConnectorSettings Instance
        {
            get { return Nested.instance; }
        }

        #endregion

        #region private

        /// <summary>
        /// Key strings used both as dictionary keys and as the names of stored rows. A row is tied
        /// to a property only by this exact text. Changing a value here makes the property fall
        /// back to its default, while Load still adds the old row to the dictionary and Save writes
        /// it back.
        /// </summary>
        private class SettingsKeys
        {
            public const string Hostname = "HOSTNAME";
            public const string UseSso = "USESSO";
            public const string Username = "USERNAME";
            public const string Password = "PASSWORD";
            public const string Port = "PORT";
            public const string HttpsPort = "HTTPSPORT";
            public const string UseSsl = "USESSL";
            public const string AntivirWarning = "ANTIVIRWARNING";
            public const string Resolution = "RESOLUTION";
            public const string FullSyncThreshold = "FULLSYNCTHRESHOLD";
            public const string ProcessingSleep = "PROCESSINGSLEEP";
            public const string SyncForNDays = "SYNCFORNDAYS";
            public const string EventsSyncForNDays = "EVENNTSSYNCFORNDAYS";
            public const string IsSyncFolderForNDays = "ISSYNCFOLDERFORNDAYS";
            public const string MessageSyncThreshold = "MESSAGESYNCTHRESHOLD";
            public const string MessageSyncThresholdMulti = "MESSAGESYNCTHRESHOLDMULTI";
            public const string ImapAuthenticationType = "IMAPAUTHENTICATIONTYPE";
            public const string FirstRun = "FIRSTRUN";
            public const string ShowNotifyIcon = "SHOWNOTIFYICON";
            public const string Email = "EMAIL";
            public const string DisplayName = "DISPLAYNAME";
            public const string Pop3Port = "POP3PORT";
            public const string SmtpPort = "SMTPPORT";
            public const string ServerSmtpPort = "SERVERSMTPPORT";
            public const string SmtpUseSssl = "SMTPUSESSL";
            public const string SyncSelectedFolders = "SYNCSELECTEDFOLDERS";
            public const string SyncSelectedFoldersStandard = "SYNCSELECTEDFOLDERSSTANDARD";
            public const string ServerPasswordExpiration = "SERVERPASSWORDEXPIRATION";
            public const string FolderSyncInterval = "FOLDERSYNCINTERVAL";
            public const string SyncImmediately = "SYNCIMMEDIATELY";
            public const string SavePassword = "SAVEPASSWORD";
            public const string KeepConnectionAlive = "KEEPCONNECTIONALIVE";
            public const string Language = "LANGUAGE";
            public const string ThresholdSettings = "THRESHOLDSETTINGS";
            public const string UseOutlookTime = "USEOUTLOOKTIME";
            public const string LogLevel = "LOGLEVEL";
            public const string ProtectionLevel = "PROTECTIONLEVEL";
            public const string GroupwareOnly = "GROUPWAREONLY";

            /// <summary>
            /// Update-related keys. Save leaves UPDATEVERSION out of its bulk write, so it is
            /// persisted only through SaveUpdateVersion.
            /// </summary>
            public const string UpdateCheck = "UPDATECHECK";
            public const string UpdateVersion = "UPDATEVERSION";
            public const string UpdateRemind = "UPDATEREMIND";
            public const string UpdateDismissFor = "UPDATEDISMISSFOR";
            public const string UpdateDismissDate = "UPDATEDISMISSDATE";
            public const string UpdateDismissedVersion = "UPDATEDISMISSEDVERSION";
            public const string UpdateDismissed = "UPDATEDISMISSED";
            public const string Updateurl = "UPDATEURL";

            public const string LogEnabled = "LOGENABLED";
            public const string TempFolderCreated = "TEMPFOLDERCREATED";
            public const string AlwaysTrust = "ALWAYSTRUST";
            public const string DisableTnef = "DISABLETNEF";
            public const string DeleteLogs = "DELETELOGS";
            public const string DeleteAfterDays = "DELETEAFTERDAYS";
            public const string NewMailSoundPath = "NEWMAILSOUNDPATH";
            public const string NewMailPlaySound = "NEWMAILPLAYSOUND";
            public const string NewMailShowNotification = "NEWMAILSHOWNOTIFICATION";
            public const string NewMailNotificationDelay = "NEWMAILNOTIFICATIONDELAY";
            public const string NewMailPlayDefaultSound = "NEWMAILPLAYDEFAULTSOUND";

            public const string DownloadFilesFully = "DOWNLOADFILESFULLY";

            public const string ReadReceiptHandle = "READRECEIPTHANDLE";
            public const string ReadReceiptSending = "READRECEIPTSENDING";
            public const string ReadReceiptCustomText = "READRECEIPTCUSTOMTEXT";
            public const string ReadReceiptSender = "READRECEIPTSENDER";

            public const string SynchronizeDraftsFolder = "SYNCHRONIZEDRAFTSFOLDER";

            public const string DoNotShowProgress = "DONOTSHOWPROGRESS";
            public const string DoNotShowLoginErrors = "DONOTSHOWLOGINERRORS";
            public const string DoNotShowConnectErrors = "DONOTSHOWCONNECTERRORS";

            public const string SkipTrashFolderCheck = "SKIPTRASHFOLDERCHECK";

            /// <summary>
            /// Holds the entropy bytes used by level-2 password protection. Save and LogSettings
            /// keep this key out of the log.
            /// </summary>
            public const string DatabaseModifier = "DATABASEMODIFIER";

            public const string SynchronizeGals = "SYNCHRONIZEGALS";

            public const string SynchronizeArchive = "SYNCHRONIZEARCHIVE";

            public const string AddressBooksNamesHandling = "SETADDRESSBOOKSNAMES";

            public const string SetAddedFolderAutoSync = "SETADDEDFOLDERSAUTOSYNC";

            public const string AutoRevertReadOnlyFolders = "AUTOREVERTOFREADONLYFOLDERS";

            public const string SecureLineLevel = "SECURELINELEVEL";
            public const string SmtpSecureLineLevel = "SMTPSECURELINELEVEL";

            public const string ApplyThreshold = "APPLYTHRESHOLD";

            /// <summary>
            /// Update compares this against 10 to decide whether the one-time migration runs.
            /// </summary>
            public const string DatabaseVersion = "DATABASEVERSION";

            public const string SyncSignatures = "SYNCSIGNATURES";
        }

        /// <summary>
        /// Stored string forms. String switches and GetBool use exact, case-sensitive matches, so a
        /// stored "true" reads as false, and an unrecognised enum string falls to each getter's
        /// default case.
        /// </summary>
        private class Values
        {
            public const string True = "TRUE";
            public const string False = "FALSE";

            public const string ImapAuthenticationType_CramMd5 = "CRAMMD5";
            public const string ImapAuthenticationType_Plain = "PLAIN";

            public const string ThresholdSettings_Custom = "CUSTOM";
            public const string ThresholdSettings_Headers = "HEADERS";
            public const string ThresholdSettings_Full = "FULL";

            public const string ReadReceiptSender_Outlook = "OUTLOOK";
            public const string ReadReceiptSender_Sync = "SYNC";

            public const string LogLevel_Debug = "DEBUG";
            public const string LogLevel_Low = "LOW";
            public const string LogLevel_Normal = "NORMAL";
            public const string LogLevel_High = "HIGH";

            public const string ReadReceiptSending_Ask = "ASK";
            public const string ReadReceiptSending_Always = "ALWAYS";
            public const string ReadReceiptSending_Never = "NEVER";

            public const string AddressBooksHandling_Hierarchical = "HIERARCHICAL";
            public const string AddressBooksHandling_NamesOnly = "NAMESONLY";
            public const string AddressBooksHandling_DisplayPath = "DISPLAYPATH";
            public const string AddressBooksHandling_Manual = "MANUAL";

            /// <summary>
            /// Same text as ImapAuthenticationType_Plain, but the two are stored under different
            /// keys, so they never collide.
            /// </summary>
            public const string SecureLineLevel_Plain = "PLAIN";
            public const string SecureLineLevel_StartTls = "STARTTLS";
            public const string SecureLineLevel_Tls = "TLS";
        }

        #endregion

        #region Public Constants

        /// <summary>
        /// Kept equal to the seeded MESSAGESYNCTHRESHOLDMULTI value of 0.7. It returns a fixed
        /// number and does not read the stored setting.
        /// </summary>
        public double MessageSyncThresholdMultiplierDefault
        {
            get { return 0.7; }
        }

        /// <summary>
        /// Kept equal to the seeded MESSAGESYNCTHRESHOLD value of 4096. Like the multiplier
        /// default, it is a constant, not a lookup in the dictionary.
        /// </summary>
        public int MessageSyncThresholdDefault
        {
            get { return 4096; }
        }

        #endregion

        #region Settings

        /// <summary>
        /// Read through GetString, which trims surrounding spaces, tabs and line breaks, so " host
        /// " comes back as "host". The setter stores the value exactly as given.
        /// </summary>
        public string Hostname
        {
            get { return GetString(SettingsKeys.Hostname); }
            set { SetString(SettingsKeys.Hostname, value); }
        }
        public bool NewMailPlayDefaultSound
        {
            get { return GetBool(SettingsKeys.NewMailPlayDefaultSound); }
            set { SetBool(SettingsKeys.NewMailPlayDefaultSound, value); }
        }

        public bool AutoRevertReadOnlyFolders
        {
            get { return GetBool(SettingsKeys.AutoRevertReadOnlyFolders); }
            set { SetBool(SettingsKeys.AutoRevertReadOnlyFolders, value); }
        }

        /// <summary>
        /// Parsed with Int32.Parse on every read. A stored non-numeric value throws FormatException
        /// here instead of falling back to the seeded 10.
        /// </summary>
        public int NewMailNotificationDelay
        {
            get { return GetInt(SettingsKeys.NewMailNotificationDelay); }
            set { SetInt(SettingsKeys.NewMailNotificationDelay, value); }
        }

        public bool NewMailShowNotification
        {
            get { return GetBool(SettingsKeys.NewMailShowNotification); }
            set { SetBool(SettingsKeys.NewMailShowNotification, value); }
        }

        public bool ApplyThresholdToAlreadyExistingMails
        {
            get { return GetBool(SettingsKeys.ApplyThreshold); }
            set { SetBool(SettingsKeys.ApplyThreshold, value); }
        }

        public bool DoNotShowProgress
        {
            get { return GetBool(SettingsKeys.DoNotShowProgress); }
            set { SetBool(SettingsKeys.DoNotShowProgress, value); }
        }

        public bool DoNotShowConnectErrors
        {
            get { return GetBool(SettingsKeys.DoNotShowConnectErrors); }
            set { SetBool(SettingsKeys.DoNotShowConnectErrors, value); }
        }

        public bool DoNotShowLoginErrors
        {
            get { return GetBool(SettingsKeys.DoNotShowLoginErrors); }
            set { SetBool(SettingsKeys.DoNotShowLoginErrors, value); }
        }

        public bool SkipTrashFolderCheck
        {
            get { return GetBool(SettingsKeys.SkipTrashFolderCheck); }
            set { SetBool(SettingsKeys.SkipTrashFolderCheck, value); }
        }

        public bool SynchronizeDraftsFolder
        {
            get { return GetBool(SettingsKeys.SynchronizeDraftsFolder); }
            set { SetBool(SettingsKeys.SynchronizeDraftsFolder, value); }
        }

        public bool SynchronizeGals
        {
            get { return GetBool(SettingsKeys.SynchronizeGals); }
            set { SetBool(SettingsKeys.SynchronizeGals, value); }
        }

        public bool SynchronizeArchive
        {
            get { return GetBool(SettingsKeys.SynchronizeArchive); }
            set { SetBool(SettingsKeys.SynchronizeArchive, value); }
        }


        public bool ReadReceiptHandle
        {
            get { return GetBool(SettingsKeys.ReadReceiptHandle); }
            set { SetBool(SettingsKeys.ReadReceiptHandle, value); }
        }
        public bool SetAddedFolderAutoSync
        {
            get { return GetBool(SettingsKeys.SetAddedFolderAutoSync); }
            set { SetBool(SettingsKeys.SetAddedFolderAutoSync, value); }
        }

        /// <summary>
        /// Stored as Base64 of the UTF-16 bytes, so line breaks and tabs in the text become
        /// ordinary Base64 characters. A null or empty value is stored unchanged. Example: "Hi" is
        /// stored as "SABpAA==". The getter reads the raw value and throws FormatException if it is
        /// not valid Base64.
        /// </summary>
        public string ReadReceiptCustomText
        {
            get
            {
                return DecodeBase64String(GetString(SettingsKeys.ReadReceiptCustomText, false));
            }
            set
            {
                SetString(SettingsKeys.ReadReceiptCustomText, EncodeBase64String(value));
            }
        }

        /// <summary>
        /// The setter turns each byte into a character with ASCII and stores that text as Base64,
        /// as ReadReceiptCustomText does; the getter reverses both steps. With the seeded empty
        /// value the getter returns an empty array rather than null, which is why
        /// NewProfilePassword also checks Length. The value is passed to DataResponder for
        /// protection level 2.
        /// </summary>
        public byte[] DatabaseModifier
        {
            get
            {
                byte[] ret = null;
                string hex = DecodeBase64String(GetString(SettingsKeys.DatabaseModifier, false));
                ret = ASCIIEncoding.ASCII.GetBytes(hex);
                return ret;
            }
            set
            {
                SetString(SettingsKeys.DatabaseModifier, EncodeBase64String(ASCIIEncoding.ASCII.GetString(value)));
            }
        }

        /// <summary>
        /// Unknown stored text reads as Tls, although the seeded value is STARTTLS. The setter
        /// writes one of three strings. A cast value outside the enum keeps the preset TLS string,
        /// because the switch has no default case.
        /// </summary>
        public LineSecurity LineSecurityLevel
        {
            get
            {
                switch (GetValue(SettingsKeys.SecureLineLevel))
                {
                    case Values.SecureLineLevel_Plain:
                        return LineSecurity.Plain;
                    case Values.SecureLineLevel_StartTls:
                        return LineSecurity.StartTls;
                    case Values.SecureLineLevel_Tls:
                        return LineSecurity.Tls;
                    default:
                        return LineSecurity.Tls;
                }
            }
            set
            {
                var val = Values.SecureLineLevel_Tls;
                switch (value)
                {
                    case LineSecurity.Plain:
                        val = Values.SecureLineLevel_Plain;
                        break;
                    case LineSecurity.StartTls:
                        val = Values.SecureLineLevel_StartTls;
                        break;
                    case LineSecurity.Tls:
                        val = Values.SecureLineLevel_Tls;
                        break;
                }

                SetValue(SettingsKeys.SecureLineLevel, val);
            }
        }
        /// <summary>
        /// Same mapping as LineSecurityLevel, kept under the separate SMTPSECURELINELEVEL key so
        /// the SMTP level is set independently.
        /// </summary>
        public LineSecurity SmtpLineSecurityLevel
        {
            get
            {
                switch (GetValue(SettingsKeys.SmtpSecureLineLevel))
                {
                    case Values.SecureLineLevel_Plain:
                        return LineSecurity.Plain;
                    case Values.SecureLineLevel_StartTls:
                        return LineSecurity.StartTls;
                    case Values.SecureLineLevel_Tls:
                        return LineSecurity.Tls;
                    default:
                        return LineSecurity.Tls;
                }
            }
            set
            {
                var val = Values.SecureLineLevel_Tls;
                switch (value)
                {
                    case LineSecurity.Plain:
                        val = Values.SecureLineLevel_Plain;
                        break;
                    case LineSecurity.StartTls:
                        val = Values.SecureLineLevel_StartTls;
                        break;
                    case LineSecurity.Tls:
                        val = Values.SecureLineLevel_Tls;
                        break;
                }

                SetValue(SettingsKeys.SmtpSecureLineLevel, val);
            }
        }

        /// <summary>
        /// Round-trips through ASK, ALWAYS and NEVER. Any unrecognised stored text or enum value
        /// becomes Ask, in both directions.
        /// </summary>
        public ReadReceiptHandling ReadReceiptSendingMethod
        {
            get
            {
                switch (GetValue(SettingsKeys.ReadReceiptSending))
                {
                    case Values.ReadReceiptSending_Ask:
                        return ReadReceiptHandling.Ask;
                    case Values.ReadReceiptSending_Always:
                        return ReadReceiptHandling.SendAlways;
                    case Values.ReadReceiptSending_Never:
                        return ReadReceiptHandling.SendNever;
                    default:
                        return ReadReceiptHandling.Ask;
                }
            }
            set
            {
                var val = Values.ReadReceiptSending_Ask;
                switch (value)
                {
                    case ReadReceiptHandling.Ask:
                        val = Values.ReadReceiptSending_Ask;
                        break;
                    case ReadReceiptHandling.SendAlways:
                        val = Values.ReadReceiptSending_Always;
                        break;
                    case ReadReceiptHandling.SendNever:
                        val = Values.ReadReceiptSending_Never;
                        break;
                    default:
                        val = Values.ReadReceiptSending_Ask;
                        break;
                }

                SetValue(SettingsKeys.ReadReceiptSending, val);
            }
        }

        /// <summary>
        /// OUTLOOK and SYNC map to the two handlers. Anything else is treated as Outlook, on read
        /// and on write.
        /// </summary>
        public ReadReceiptHandler ReadReceiptSender
        {
            get
            {
                switch (GetValue(SettingsKeys.ReadReceiptSender))
                {
                    case Values.ReadReceiptSender_Outlook:
                        return ReadReceiptHandler.Outlook;
                    case Values.ReadReceiptSender_Sync:
                        return ReadReceiptHandler.Sync;
                    default:
                        return ReadReceiptHandler.Outlook;
                }
            }
            set
            {
                var val = Values.ReadReceiptSender_Outlook;
                switch (value)
                {
                    case ReadReceiptHandler.Outlook:
                        val = Values.ReadReceiptSender_Outlook;
                        break;
                    case ReadReceiptHandler.Sync:
                        val = Values.ReadReceiptSender_Sync;
                        break;
                    default:
                        val = Values.ReadReceiptSender_Outlook;
                        break;
                }

                SetValue(SettingsKeys.ReadReceiptSender, val);
            }
        }

        /// <summary>
        /// Unrecognised stored text reads as Manual, which is also the seeded value. The setter
        /// keeps MANUAL for values outside the enum.
        /// </summary>
        public AddressBooksNamesHandling SelectedAddressBooksNamesHandling
        {
            get
            {
                switch (GetValue(SettingsKeys.AddressBooksNamesHandling))
                {
                    case Values.AddressBooksHandling_Hierarchical:
                        return AddressBooksNamesHandling.Hierarchical;
                    case Values.AddressBooksHandling_NamesOnly:
                        return AddressBooksNamesHandling.NamesOnly;
                    case Values.AddressBooksHandling_DisplayPath:
                        return AddressBooksNamesHandling.DisplayPath;
                    case Values.AddressBooksHandling_Manual:
                        return AddressBooksNamesHandling.Manual;
                    default:
                        return AddressBooksNamesHandling.Manual;
                }
            }
            set
            {
                var val = Values.AddressBooksHandling_Manual;
                switch (value)
                {
                    case AddressBooksNamesHandling.Hierarchical:
                        val = Values.AddressBooksHandling_Hierarchical;
                        break;
                    case AddressBooksNamesHandling.NamesOnly:
                        val = Values.AddressBooksHandling_NamesOnly;
                        break;
                    case AddressBooksNamesHandling.DisplayPath:
                        val = Values.AddressBooksHandling_DisplayPath;
                        break;
                    case AddressBooksNamesHandling.Manual:
                        val = Values.AddressBooksHandling_Manual;
                        break;
                }

                SetValue(SettingsKeys.AddressBooksNamesHandling, val);
            }
        }

        public bool DownloadFilesFully
        {
            get { return GetBool(SettingsKeys.DownloadFilesFully); }
            set { SetBool(SettingsKeys.DownloadFilesFully, value); }
        }

        public bool SyncSignatures
        {
            get { return GetBool(SettingsKeys.SyncSignatures); }
            set { SetBool(SettingsKeys.SyncSignatures, value); }
        }

        public bool NewMailPlaySound
            {
                get { return GetBool(SettingsKeys.NewMailPlaySound); }
                set { SetBool(SettingsKeys.NewMailPlaySound, value); }
            }

            /// <summary>
            /// Seeded as 10 for a fresh store. Update treats any lower value as an older store that
            /// needs migrating.
            /// </summary>
            public int DatabaseVersion
            {
                get { return GetInt(SettingsKeys.DatabaseVersion); }
                set { SetInt(SettingsKeys.DatabaseVersion, value); }
            }

            /// <summary>
            /// Used only by NewMailPlaySoundLocation, and only when NewMailPlayDefaultSound is
            /// false.
            /// </summary>
            public string NewMailSoundPath
            {
                get { return GetString(SettingsKeys.NewMailSoundPath); }
                set { SetString(SettingsKeys.NewMailSoundPath, value); }
            }

            public string UpdateUrl
            {
                get { return GetString(SettingsKeys.Updateurl); }
                set { SetString(SettingsKeys.Updateurl, value); }
            }

            public string UpdateDismissedVersion
            {
                get { return GetString(SettingsKeys.UpdateDismissedVersion); }
                set { SetString(SettingsKeys.UpdateDismissedVersion, value); }
            }

            /// <summary>
            /// Kept as a raw trimmed string with a seeded value of "0". This class does not parse
            /// it.
            /// </summary>
            public string UpdateDismissDate
            {
                get { return GetString(SettingsKeys.UpdateDismissDate); }
                set { SetString(SettingsKeys.UpdateDismissDate, value); }
            }

            public bool UpdateDismissed
            {
                get { return GetBool(SettingsKeys.UpdateDismissed); }
                set { SetBool(SettingsKeys.UpdateDismissed, value); }
            }

            public bool TempFolderCreated
            {
                get { return GetBool(SettingsKeys.TempFolderCreated); }
                set { SetBool(SettingsKeys.TempFolderCreated, value); }
            }

            public bool DeleteLogs
            {
                get { return GetBool(SettingsKeys.DeleteLogs); }
                set { SetBool(SettingsKeys.DeleteLogs, value); }
            }

            public bool AlwaysTrustCertificate
            {
                get { return GetBool(SettingsKeys.AlwaysTrust); }
                set { SetBool(SettingsKeys.AlwaysTrust, value); }
            }

            public bool DisableTnef
            {
                get { return GetBool(SettingsKeys.DisableTnef); }
                set { SetBool(SettingsKeys.DisableTnef, value); }
            }

            /// <summary>
            /// Unknown stored text reads as Custom, the seeded value. Values outside the enum are
            /// stored as CUSTOM.
            /// </summary>
            public ThresholdSettings DownloadThresholdSettings
            {
                get
                {
                    switch (GetValue(SettingsKeys.ThresholdSettings))
                    {
                        case Values.ThresholdSettings_Custom:
                            return ThresholdSettings.Custom;
                        case Values.ThresholdSettings_Headers:
                            return ThresholdSettings.Headers;
                        case Values.ThresholdSettings_Full:
                            return ThresholdSettings.Full;
                        default:
                            return ThresholdSettings.Custom;
                    }
                }
                set
                {
                    var val = Values.ThresholdSettings_Custom;
                    switch (value)
                    {
                        case ThresholdSettings.Custom:
                            val = Values.ThresholdSettings_Custom;
                            break;
                        case ThresholdSettings.Headers:
                            val = Values.ThresholdSettings_Headers;
                            break;
                        case ThresholdSettings.Full:
                            val = Values.ThresholdSettings_Full;
                            break;
                        default:
                            val = Values.ThresholdSettings_Custom;
                            break;
                    }

                    SetValue(SettingsKeys.ThresholdSettings, val);
                }
            }

            /// <summary>
            /// CRAMMD5 is both the seeded value and the fallback for unrecognised text or enum
            /// values. Only PLAIN selects Plain.
            /// </summary>
            public ImapAuthentication ImapAuthenticationType
            {
                get
                {
                    switch (GetValue(SettingsKeys.ImapAuthenticationType))
                    {
                        case Values.ImapAuthenticationType_CramMd5:
                            return ImapAuthentication.CramMd5;
                        case Values.ImapAuthenticationType_Plain:
                            return ImapAuthentication.Plain;
                        default:
                            return ImapAuthentication.CramMd5;
                    }
                }
                set
                {
                    var val = Values.ImapAuthenticationType_CramMd5;
                    switch (value)
                    {
                        case ImapAuthentication.CramMd5:
                            val = Values.ImapAuthenticationType_CramMd5;
                            break;
                        case ImapAuthentication.Plain:
                            val = Values.ImapAuthenticationType_Plain;
                            break;
                        default:
                            val = Values.ImapAuthenticationType_CramMd5;
                            break;
                    }

                    SetValue(SettingsKeys.ImapAuthenticationType, val);
                }
            }

            /// <summary>
            /// Unrecognised stored text reads as DebugPriority, while the seeded value is HIGH. The
            /// setter has no default case, so an out-of-range value is stored as DEBUG. For stores
            /// older than version 10, Update raises LOW and NORMAL to HIGH.
            /// </summary>
            public LogLevel LogLevel
            {
                get
                {
                    switch (GetValue(SettingsKeys.LogLevel))
                    {
                        case Values.LogLevel_Debug:
                            return LogLevel.DebugPriority;
                        case Values.LogLevel_Low:
                            return LogLevel.LowPriority;
                        case Values.LogLevel_Normal:
                            return LogLevel.NormalPriority;
                        case Values.LogLevel_High:
                            return LogLevel.HighPriority;
                        default:
                            return LogLevel.DebugPriority;
                    }
                }
                set
                {
                    var val = Values.LogLevel_Debug;
                    switch (value)
                    {
                        case LogLevel.DebugPriority:
                            val = Values.LogLevel_Debug;
                            break;
                        case LogLevel.LowPriority:
                            val = Values.LogLevel_Low;
                            break;
                        case LogLevel.NormalPriority:
                            val = Values.LogLevel_Normal;
                            break;
                        case LogLevel.HighPriority:
                            val = Values.LogLevel_High;
                            break;
                    }

                    SetValue(SettingsKeys.LogLevel, val);
                }
            }

            /// <summary>
            /// Read without trimming, so LanguageNeedsSpace compares the stored text exactly. The
            /// seeded value is "en".
            /// </summary>
            public string Language
            {
                get { return GetString(SettingsKeys.Language, false); }
                set { SetString(SettingsKeys.Language, value); }
            }

            public bool CheckForUpdates
            {
                get { return GetBool(SettingsKeys.UpdateCheck); }
                set { SetBool(SettingsKeys.UpdateCheck, value); }
            }

            public bool LogEnabled
            {
                get { return GetBool(SettingsKeys.LogEnabled); }
                set { SetBool(SettingsKeys.LogEnabled, value); }
            }

            public string UpdateRemindOn
            {
                get { return GetString(SettingsKeys.UpdateRemind); }
                set { SetString(SettingsKeys.UpdateRemind, value); }
            }

            public string UpdateVersion
            {
                get { return GetString(SettingsKeys.UpdateVersion); }
                set { SetString(SettingsKeys.UpdateVersion, value); }
            }

            public int UpdateDismissFor
            {
                get { return GetInt(SettingsKeys.UpdateDismissFor); }
                set { SetInt(SettingsKeys.UpdateDismissFor, value); }
            }

            /// <summary>
            /// Backed by SYNCSELECTEDFOLDERS (seeded 1), not by a key matching the property name.
            /// SynchronizeStandardSyncInterval likewise uses SYNCSELECTEDFOLDERSSTANDARD (seeded
            /// 60).
            /// </summary>
            public int SynchronizePrioritySyncInterval
            {
                get { return GetInt(SettingsKeys.SyncSelectedFolders); }
                set { SetInt(SettingsKeys.SyncSelectedFolders, value); }
            }

            public int SynchronizeStandardSyncInterval
            {
                get { return GetInt(SettingsKeys.SyncSelectedFoldersStandard); }
                set { SetInt(SettingsKeys.SyncSelectedFoldersStandard, value); }
            }

            public int DeleteAfterDays
            {
                get { return GetInt(SettingsKeys.DeleteAfterDays); }
                set { SetInt(SettingsKeys.DeleteAfterDays, value); }
            }

            /// <summary>
            /// Selects how the stored password is encoded: 0 stores the value as given, 1 uses the
            /// Rijndael cipher built in Initialize, and 2 uses DataResponder with DatabaseModifier.
            /// It is private, so only this class changes it; Update moves it forward. The seeded
            /// value is 2.
            /// </summary>
            private int ProtectionLevel
            {
                get { return GetInt(SettingsKeys.ProtectionLevel); }
                set { SetInt(SettingsKeys.ProtectionLevel, value); }
            }

            public int SynchronizeFolderStructureInterval
            {
                get { return GetInt(SettingsKeys.FolderSyncInterval); }
                set { SetInt(SettingsKeys.FolderSyncInterval, value); }
            }

            public bool KeepConnectionAlive
            {
                get { return GetBool(SettingsKeys.KeepConnectionAlive); }
                set { SetBool(SettingsKeys.KeepConnectionAlive, value); }
            }

            public bool SynchronizeImmediately
            {
                get { return GetBool(SettingsKeys.SyncImmediately); }
                set { SetBool(SettingsKeys.SyncImmediately, value); }
            }

            public bool UseOutlookSyncTime
            {
                get { return GetBool(SettingsKeys.UseOutlookTime); }
                set { SetBool(SettingsKeys.UseOutlookTime, value); }
            }

            /// <summary>
            /// Seeded TRUE. Save sets it to false in memory before writing, so it stays true only
            /// until the first Save on an initialized store.
            /// </summary>
            public bool FirstRun
            {
                get { return GetBool(SettingsKeys.FirstRun); }
                set { SetBool(SettingsKeys.FirstRun, value); }
            }

            public bool ShowNotifyIcon
            {
                get { return GetBool(SettingsKeys.ShowNotifyIcon); }
                set { SetBool(SettingsKeys.ShowNotifyIcon, value); }
            }

            public string AntivirWarning
            {
                get { return GetString(SettingsKeys.AntivirWarning); }
                set { SetString(SettingsKeys.AntivirWarning, value); }
            }

            public bool UseSso
            {
                get { return GetBool(SettingsKeys.UseSso); }
                set { SetBool(SettingsKeys.UseSso, value); }
            }

            /// <summary>
            /// Seeded as 143. Like every int setting, it is parsed with Int32.Parse on each read.
            /// </summary>
            public int Port
            {
                get { return GetInt(SettingsKeys.Port); }
                set { SetInt(SettingsKeys.Port, value); }
            }

            public int Pop3Port
            {
                get { return GetInt(SettingsKeys.Pop3Port); }
                set { SetInt(SettingsKeys.Pop3Port, value); }
            }

            /// <summary>
            /// Kept as a string whose seeded value is empty; reading that empty value through
            /// GetInt would throw.
            /// </summary>
            public string HttpsPort
            {
                get { return GetString(SettingsKeys.HttpsPort); }
                set { SetString(SettingsKeys.HttpsPort, value); }
            }

            public int SmtpPort
            {
                get { return GetInt(SettingsKeys.SmtpPort); }
                set { SetInt(SettingsKeys.SmtpPort, value); }
            }

            public int ServerSmtpPort
            {
                get { return GetInt(SettingsKeys.ServerSmtpPort); }
                set { SetInt(SettingsKeys.ServerSmtpPort, value); }
            }

            public string ServerPasswordExpiration
            {
                get { return GetString(SettingsKeys.ServerPasswordExpiration); }
                set { SetString(SettingsKeys.ServerPasswordExpiration, value); }
            }

            public bool IsServerPasswordExpirationDisabled
            {
                get
                {
                    // The pattern splits text such as "x=1&y=30" into name=value pairs. Group 3 is
                    // the value part, which may be empty and stops at '&', '=' or '#'.
                    MatchCollection results = Regex.Matches(ServerPasswordExpiration, @"(([^&=]+)=([^&=#]*))", RegexOptions.Compiled);
                    bool expirationDisabled = false;
                    try
                    {
                        // ToList parses the value of every pair before element 0 is taken, so a
                        // single non-integer value anywhere makes the result false. Examples:
                        // "x=1&y=30" gives 1 and returns true; "x=0" returns false; "x=1&y=z"
                        // throws in Int32.Parse and returns false. An empty string has no matches,
                        // so index 0 throws and the result is false.
                        if (results.Cast<Match>().Select(match => Int32.Parse(match.Groups[3].Value)).ToList()[0] == 1)
                        {
                            expirationDisabled = true;
                        }
                    }
                    catch
                    {
                        expirationDisabled = false;
                    }
                    return expirationDisabled;
                }
            }

            /// <summary>
            /// Any level other than Plain counts as secured, so StartTls and Tls both give true.
            /// Unknown stored text reads as Tls and also counts as secured.
            /// </summary>
            public bool LineSecured
            {
                get { return Instance.LineSecurityLevel != LineSecurity.Plain; }
            }
            public bool SmtpLineSecured
            {
                get { return Instance.SmtpLineSecurityLevel != LineSecurity.Plain; }
            }
            /// <summary>
            /// Derived from LineSecurityLevel, not from the stored USESSL flag; only the migration
            /// in Update still reads that flag. StartTls gives false here.
            /// </summary>
            public bool UseSsl
            {
                get { return LineSecurityLevel==LineSecurity.Tls; }
            }
            /// <summary>
            /// Unlike UseSsl, this reads and writes the stored SMTPUSESSL flag directly. The SMTP
            /// security level itself lives in SmtpLineSecurityLevel.
            /// </summary>
            public bool SmtpUseSsl
            {
                get { return GetBool(SettingsKeys.SmtpUseSssl); }
                set { SetBool(SettingsKeys.SmtpUseSssl, value); }
            }

            public bool GroupwareOnly
            {
                get { return GetBool(SettingsKeys.GroupwareOnly); }
                set { SetBool(SettingsKeys.GroupwareOnly, value); }
            }

            public string Username
            {
                get { return GetString(SettingsKeys.Username); }
                set { SetString(SettingsKeys.Username, value); }
            }

            public string Email
            {
                get { return GetString(SettingsKeys.Email); }
                set { SetString(SettingsKeys.Email, value); }
            }

            public string DisplayName
            {
                get { return GetString(SettingsKeys.DisplayName); }
                set { SetString(SettingsKeys.DisplayName, value); }
            }

            /// <summary>
            /// Decides where Password lives. When true, the password is stored in the settings;
            /// when false, it is kept only in m_temporaryPassword and Save writes an empty password
            /// row.
            /// </summary>
            public bool RememberPassword
            {
                get { return GetBool(SettingsKeys.SavePassword); }
                set { SetBool(SettingsKeys.SavePassword, value); }
            }

            /// <summary>
            /// When the password is remembered, the stored text is read untrimmed and decoded
            /// according to ProtectionLevel; unknown levels return the stored text unchanged. When
            /// it is not remembered, the in-memory value is returned, which starts as an empty
            /// string.
            /// </summary>
            public string Password
            {
                get
                {
                    if (RememberPassword)
                    {
                        string password = GetString(SettingsKeys.Password, false);

                        // Level 1 uses m_rijndael, so Initialize must have run first. A failed
                        // level-1 decryption returns an empty string instead of throwing.
                        switch (ProtectionLevel)
                        {
                            case 0:
                                return password;
                            case 1:
                                return DecryptPassword(password);
                            case 2:
                                return DataResponder.DecryptPassword(password, DatabaseModifier);
                            default:
                                return password;
                        }
                    }
                    else
                    {
                        return m_temporaryPassword;
                    }
                }
                set
                {
                    // The encoding follows the ProtectionLevel in force at the time of the call.
                    // Update therefore re-encodes the stored password before it raises the level.
                    if (RememberPassword)
                    {
                        string encrypted = null;
                        switch (ProtectionLevel)
                        {
                            case 0:
                                encrypted = value;
                                break;
                            case 1:
                                encrypted = EncryptPassword(value);
                                break;
                            case 2:
                                encrypted = DataResponder.EncryptPassword(value, DatabaseModifier);
                                break;
                        }
                        SetString(SettingsKeys.Password, encrypted);
                    }
                    else
                    {
                        // Turning RememberPassword off after a password was stored does not copy
                        // it here. The getter then returns this field, which may still be empty.
                        m_temporaryPassword = value;
                    }
                }
            }

            /// <summary>
            /// Stored under RESOLUTION, seeded TRUE.
            /// </summary>
            public bool ServerWins
            {
                get { return GetBool(SettingsKeys.Resolution); }
                set { SetBool(SettingsKeys.Resolution, value); }
            }

            public int FullSyncThreshold
            {
                get { return GetInt(SettingsKeys.FullSyncThreshold); }
                set { SetInt(SettingsKeys.FullSyncThreshold, value); }
            }

            public int ProcessingSleep
            {
                get { return GetInt(SettingsKeys.ProcessingSleep); }
                set { SetInt(SettingsKeys.ProcessingSleep, value); }
            }

            /// <summary>
            /// Zero, the seeded value, means no day limit: IsSyncForNDays then matches every date.
            /// </summary>
            public int SyncForNDays
            {
                get { return GetInt(SettingsKeys.SyncForNDays); }
                set { SetInt(SettingsKeys.SyncForNDays, value); }
            }

            /// <summary>
            /// Compares whole calendar days between today and the date, ignoring time of day. With
            /// SyncForNDays set to 30, a date 29 days ago gives 29 &lt; 30 and returns true, and a
            /// date 30 days ago returns false. Any future date gives a negative count and returns
            /// true.
            /// </summary>
            public bool IsSyncForNDays(DateTime date)
            {
                return (DateTime.Today - date.Date).Days < SyncForNDays
                       || SyncForNDays == 0;
            }

            public int EventsSyncForNDays
            {
                get { return GetInt(SettingsKeys.EventsSyncForNDays); }
                set { SetInt(SettingsKeys.EventsSyncForNDays, value); }
            }

            /// <summary>
            /// Same rule as IsSyncForNDays, using the events limit seeded at 30. By default, only
            /// the last 30 calendar days match.
            /// </summary>
            public bool IsEventsSyncForNDays(DateTime date)
            {
                return (DateTime.Today - date.Date).Days < EventsSyncForNDays
                       || EventsSyncForNDays == 0;
            }

            /// <summary>
            /// Stored under ISSYNCFOLDERFORNDAYS with the seeded text ",". This class passes it
            /// through trimmed and does not interpret it.
            /// </summary>
            public string ChangedSyncFolderForNDays
            {
                get { return GetString(SettingsKeys.IsSyncFolderForNDays); }
                set { SetString(SettingsKeys.IsSyncFolderForNDays, value); }
            }

            /// <summary>
            /// Message threshold is calculated by multiplier from setting stored in megabytes.
            /// </summary>
            public int MessageSyncThreshold
            {
                // The cast truncates toward zero. With the seeded 0.7, 0.7 × 1,048,576 =
                // 734,003.2, which returns 734003.
                get
                {
                    return (int)(MessageSyncThresholdMultiplier * 1024 * 1024);
                }
            }

            /// <summary>
            /// Returns message threshold multiplier in megabytes.
            /// </summary>
            public double MessageSyncThresholdMultiplier
            {
                get
                {
                    // Parsed with the invariant culture and AllowDecimalPoint only. "0.7" and "2"
                    // parse, while "0,7", "-1", "1e3" or a value with surrounding spaces throws
                    // FormatException.
                    string tmp = GetValue(SettingsKeys.MessageSyncThresholdMulti);
                    return double.Parse(
                        tmp,
                        NumberStyles.AllowDecimalPoint,
                        NumberFormatInfo.InvariantInfo);
                }
                // Written with the invariant culture, so the '.' separator matches what the getter
                // accepts whatever the user's locale.
                set { SetValue(SettingsKeys.MessageSyncThresholdMulti, value.ToString(CultureInfo.InvariantCulture)); }
            }

            /// <summary>
            /// Status flags set only inside this class. Save sets IsSaved and every SetValue clears
            /// it; Load sets IsLoaded; Initialize sets IsInitialized.
            /// </summary>
            public bool IsSaved { get; private set; }
            public bool IsLoaded { get; private set; }
            public bool IsInitialized { get; private set; }

            /// <summary>
            /// These auto-properties hold runtime state such as paths, capabilities and quota
            /// figures. They are not in m_settings, so Save does not write them and Load does not
            /// restore them.
            /// </summary>
            public string ApplicationDataPath { get; set; }
            public string ApplicationTempPath { get; set; }
            public OutlookBitVersion RuntimeOutlookBitVersion { get; set; }
            public string AntivirWarningText { get; set; }

            public bool CredentialsChangeCalled { get; set; }

            public bool HostnameChangeCalled { get; set; }

            public bool CanDoPrivateBusy { get; set; }

            public bool CanDoStartTls { get; set; }

            public bool CanDoProvisions { get; set; }

            public bool CanDoPasswordChange { get; set; }

            public bool LoginDisabled { get; set; }

            public bool PrivateBusyEnabled { get; set; }

            public bool IsAborting { get; set; }

            public bool IgnoreConnectionIssues { get; set; }

            public bool BindingNewProfile { get; set; }

            public bool IsQuota { get; set; }

            public int UsedQuota { get; set; }

            public int MaxQuota { get; set; }

            /// <summary>
            /// True for 2013, 2016 and any version number this class does not map, including the
            /// unset value 0. Only 2007 and 2010 give false.
            /// </summary>
            public bool IsRibbonGui
            {
                get 
                {
                    var ver = GetRuntimeOutlookVersion();
                    if (ver == OutlookVersion.Future ||
                        ver == OutlookVersion.Outlook2013 ||
                        ver == OutlookVersion.Outlook2016)
                        return true;
                    return false;
                }
            }

            public string DatabasePath { get; set; }

        /// <summary>
        /// Guards m_settings and the load, save and migration steps. Monitor locks are reentrant,
        /// so Update and NewProfilePassword can call Save, Load and GetValue while already holding
        /// the lock on the same thread.
        /// </summary>
        private object Locker
        {
            get { return m_locker; }
        }

        /// <summary>
        /// A lock object handed out to callers and kept separate from Locker. Outside code can
        /// serialise its own work with it without blocking access to the settings.
        /// </summary>
        public object CriticalSection
        {
            get { return m_criticalSection; }
        }

        public CalendarType DetectedCalendarType { get; set; }

        /// <summary>
        /// Takes the host's major version number, for example 15, which GetRuntimeOutlookVersion
        /// later maps to a named version.
        /// </summary>
        public void SetRuntimeOutlookVersion(uint version)
        {
            m_outlookVersion = version;
        }

        /// <summary>
        /// Maps the major numbers 12, 14, 15 and 16. Every other number, including 13 and the
        /// initial 0, is reported as Future, so Unsupported is only the starting value and is never
        /// returned.
        /// </summary>
        public OutlookVersion GetRuntimeOutlookVersion()
        {
            OutlookVersion ret = OutlookVersion.Unsupported;
            switch (this.m_outlookVersion)
            {
                case 12:
                    ret = OutlookVersion.Outlook2007;
                    break;
                case 14:
                    ret = OutlookVersion.Outlook2010;
                    break;
                case 15:
                    ret = OutlookVersion.Outlook2013;
                    break;
                case 16:
                    ret = OutlookVersion.Outlook2016;
                    break;
                default:
                    ret = OutlookVersion.Future;
                    break;
            }
            return ret;
        }

        public bool CanDoSso { get; set; }

        public bool CanDoCramMD5 { get; set; }

        public bool CanDoObjectId { get; set; }

        public bool CanDoLogin { get; set; }

        public string InstallLocation { get; set; }

        public string InstallDate { get; set; }

        public RegistryOperations.Location RegistryLocation { get; set; }

        public bool HasAdministratorPrivilegesElevation { get; set; }

        public bool LoggedUserIsAdministrator { get; set; }

        /// <summary>
        /// Per-user installs always allow updates; all-users installs need either the administrator
        /// flag or elevation. Example: AllUsers with both flags false gives false, CurrentUser with
        /// both flags false gives true, and any other RegistryLocation gives false.
        /// </summary>
        public bool UpdatesArePossible
        {
            get
            {
                Logger.Instance.WriteLog(
                    LogLevel.DebugPriority,
                    String.Format(
                        "[UPDATES] Possibility of updates: ((Admin:{0} || Logged:{1}) && LocMach:{2}) || (Curr:{3})",
                        LoggedUserIsAdministrator,
                        HasAdministratorPrivilegesElevation,
                        RegistryLocation == RegistryOperations.Location.AllUsers,
                        RegistryLocation == RegistryOperations.Location.CurrentUser));

                return ((this.LoggedUserIsAdministrator || this.HasAdministratorPrivilegesElevation)
                        && RegistryLocation == RegistryOperations.Location.AllUsers)
                       || RegistryLocation == RegistryOperations.Location.CurrentUser;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the stored code, so "RU" or "pt-BR" give false.
        /// </summary>
        public bool LanguageNeedsSpace
        {
            get
            {
                return this.Language == "ru" || this.Language == "pt";
            }
        }

        /// <summary>
        /// Example: with InstallLocation "C:\App" and the default sound selected, this returns
        /// "C:\App\Sounds\newmail.wav". If InstallLocation is null, String.Format writes nothing
        /// for it and the relative "Sounds\newmail.wav" is returned. The chosen path is logged at
        /// debug level on every read.
        /// </summary>
        public string NewMailPlaySoundLocation
        {
            get
            {
                string newMailPlaySound;
                if (NewMailPlayDefaultSound)
                {
                    newMailPlaySound = String.Format("{0}{1}", this.InstallLocationBackslash, DefaultSoundFile);
                }
                else
                {
                    newMailPlaySound = NewMailSoundPath;
                }

                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Sound path: {0}", newMailPlaySound));

                return newMailPlaySound;
            }
        }

        public string DefaultSoundFile
        {
            get { return "Sounds\\newmail.wav"; }
        }

        /// <summary>
        /// Static, and based on the current thread's culture name rather than on any stored
        /// setting. Only the exact name "th-TH" matches.
        /// </summary>
        public static bool IsThaiCalendar
        {
            get
            {
                return CultureInfo.CurrentCulture.Name == "th-TH";
            }
        }

        public string HelpLocation
        {
            get
            {
                return "https://docs.vendor.example/Content/OutlookSync/";
            }
        }

        /// <summary>
        /// Adds one backslash only when it is missing: "C:\App" becomes "C:\App\", "C:\App\" is
        /// left alone, and null stays null.
        /// </summary>
        public string InstallLocationBackslash
        {
            get
            {
                string instLoc = this.InstallLocation;

                if (instLoc != null && !instLoc.EndsWith("\\"))
                {
                    instLoc += "\\";
                }

                return instLoc;
            }
        }

        /// <summary>
        /// Falls back to the localized default whenever the decoded custom text is null or empty,
        /// so clearing the custom text restores the default wording.
        /// </summary>
        public string ReadReceiptText
        {
            get
            {
                string text = Instance.ReadReceiptCustomText;
                if (string.IsNullOrEmpty(text))
                {
                    text = ReadReceiptDefaultText;
                }

                return text;
            }
        }

        /// <summary>
        /// Builds a heading line, a blank line, three tab-indented lines for recipient, subject and
        /// sent time, another blank line, and a closing sentence ending in a full stop. {0} is the
        /// platform line break and {1} to {5} are localized strings. The %TO%, %SUBJECT%, %SENT%
        /// and %READ% tokens stay as literal text in the result.
        /// </summary>
        public string ReadReceiptDefaultText
        {
            get
            {
                return string.Format(
                    "{1}{0}{0}\t{2}: %TO%{0}\t{3}: %SUBJECT%{0}\t{4}: %SENT%{0}{0}{5} %READ%.",
                    System.Environment.NewLine,
                    Localizer.Instance.GetText("SET_APP_DEFAULT0_RR", false),
                    Localizer.Instance.GetText("SET_APP_TO_RR", false),
                    Localizer.Instance.GetText("SET_APP_SUBJECT_RR", false),
                    Localizer.Instance.GetText("SET_APP_SENT_RR", false),
                    Localizer.Instance.GetText("SET_APP_DEFAULT1_RR", false));
            }
        }

        /// <summary>
        /// Compares the fixed version 11.0.0 with the server's version string. Returns true when
        /// the comparison reports the fixed version as less than or equal to the server's, and
        /// false otherwise.
        /// </summary>
        public bool CommandSubscribeAllowed
        {
            get
            {
                var res = ServerVersion.CompareVersions("11.0.0", ServerVersion.VersionStr);
                return res == ServerVersion.ServerVersionResult.AlessB
                       || res == ServerVersion.ServerVersionResult.AequalB;
            }
        }

        #endregion

        #region Database interface

        /// <summary>
        /// A null database is ignored, and the previous state, including IsInitialized, stays as it
        /// was. Calling it again replaces the database and builds a new cipher from the same
        /// inputs, so ciphertext from earlier calls still decrypts.
        /// </summary>
        public void Initialize(Database database)
        {
            lock (this.Locker)
            {
                if (database != null)
                {
                    m_database = database;

                    this.IsInitialized = true;

                    // A 256-bit key is 32 bytes. PasswordDeriveBytes derives it from the pass
                    // phrase and salt with SHA1 and two iterations, so the same inputs always give
                    // the same key and level-1 passwords stored earlier can be read back.
                    int keySize = 256;
                    string hashAlgorithm = "SHA1";
                    string passPhrase = "<PASS_PHRASE>";
                    string saltValue = "<SALT_VALUE>";
                    string initVector = "PLACEHOLDER_IV16";
                    PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, Encoding.ASCII.GetBytes(saltValue), hashAlgorithm, 2);
                    byte[] keyBytes = password.GetBytes(keySize / 8);
                    // Uses CBC with the ASCII bytes of the init vector string. RijndaelManaged
                    // keeps its default 128-bit block, so the IV must be exactly 16 bytes or the
                    // assignment throws. Padding stays at the default PKCS7, which EncryptPassword
                    // and DecryptPassword rely on.
                    m_rijndael = new RijndaelManaged { Mode = CipherMode.CBC, IV = Encoding.ASCII.GetBytes(initVector), Key = keyBytes };
                }
            }
        }

        /// <summary>
        /// Copies the current values at the time of the call; later changes to the settings do not
        /// reach the returned object. Password may come from memory when RememberPassword is false,
        /// and UseSsl is true only for the Tls level.
        /// </summary>
        public LoginCredentials ConstructCredentials()
        {
            return new LoginCredentials
            {
                Username = Username,
                Password = Password,
                Hostname = Hostname,
                Port = Port,
                UseSsl = UseSsl,
            };
        }

        /// <summary>
        /// Merges stored rows over the current dictionary. Stored names replace existing values,
        /// unknown names are added, and settings with no row keep their defaults. Does nothing
        /// before Initialize.
        /// </summary>
        public void Load()
        {
            lock (Locker)
            {
                if (IsInitialized)
                {
                    try
                    {
                        // Set before reading, so a run that fails partway ends with IsLoaded false
                        // through the catch. Rows applied before the failure stay in the
                        // dictionary.
                        this.IsLoaded = true;

                        foreach (object[] parameters in m_database.LoadSettingsRows())
                        {
                            // Each row is expected as [name, value]. A non-string cell becomes
                            // null, and a null name makes ContainsKey throw, which ends the load
                            // through the catch.
                            string name = parameters[0] as string;
                            string value = parameters[1] as string;

                            LogSettings(name, value);

                            if (!m_settings.ContainsKey(name))
                            {
                                m_settings.Add(name, value);
                            }
                            else
                            {
                                m_settings[name] = value;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        this.IsLoaded = false;
                    }
                }
            }
        }

        /// <summary>
        /// Migrates older stores forward and changes nothing for a store at protection level 2 and
        /// database version 10, the seeded values. Initialize must run first, because the steps use
        /// m_rijndael and Save only writes once initialized.
        /// </summary>
        public void Update()
        {
            lock (Locker)
            {
                if (RememberPassword)
                {
                    string pass = null;
                    // The two level checks run in sequence, so a level-0 store goes to level 1 and
                    // then to level 2 within the same call. Each stage saves and reloads before
                    // the next check reads ProtectionLevel again.
                    if (ProtectionLevel == 0)
                    {
                        pass = GetString(SettingsKeys.Password, false);
                        // The cipher text is written before the level is raised, so the level
                        // always describes the encoding of the stored text when it is read back.
                        SetString(SettingsKeys.Password, EncryptPassword(pass));
                        SetInt(SettingsKeys.ProtectionLevel, 1);
                        Save();
                        Load();
                    }
                    if (ProtectionLevel == 1)
                    {
                        // New entropy is generated before re-encryption. The level-1 text is
                        // decrypted with m_rijndael and then encrypted by DataResponder with the
                        // new value.
                        DatabaseModifier = DataResponder.GenerateEntropy();
                        pass = DecryptPassword(GetString(SettingsKeys.Password, false));
                        SetString(SettingsKeys.Password, DataResponder.EncryptPassword(pass, DatabaseModifier));
                        SetInt(SettingsKeys.ProtectionLevel, 2);
                        Save();
                        Load();
                    }
                }

                // One-time migration for stores older than version 10. It raises logging to at
                // least HighPriority, leaving DebugPriority as it is, and turns the old SSL
                // booleans into line security levels.
                if (DatabaseVersion < 10)
                {
                    if (!LogEnabled)
                    {
                        LogEnabled = true;
                        LogLevel = LogLevel.HighPriority;
                    }
                    else
                    {
                        // Only LowPriority and NormalPriority are raised; DebugPriority and
                        // HighPriority fall through unchanged.
                        switch (LogLevel)
                        {
                            case LogLevel.LowPriority:
                            case LogLevel.NormalPriority:
                                LogLevel = LogLevel.HighPriority;
                                break;
                        }
                    }

                    // The legacy flag maps TRUE to Tls and anything else to StartTls, so the
                    // migration never selects Plain.
                    if (GetBool(SettingsKeys.UseSsl))
                    {
                        LineSecurityLevel = LineSecurity.Tls;
                    }
                    else
                    {
                        LineSecurityLevel = LineSecurity.StartTls;
                    }
                    
                    if (GetBool(SettingsKeys.SmtpUseSssl))
                    {
                        SmtpLineSecurityLevel = LineSecurity.Tls;
                    }
                    else
                    {
                        SmtpLineSecurityLevel = LineSecurity.StartTls;
                    }
                    // Set only after all migrated values are in place; Save then persists them
                    // together with the new version.
                    DatabaseVersion = 10;
                    Save();
                    Load();
                }
            }
        }

        /// <summary>
        /// Writes only the update version and the update URL, each as its own row. Save leaves
        /// UPDATEVERSION out of its bulk write, so this is the path that persists it.
        /// </summary>
        public void SaveUpdateVersion()
        {
            lock (Locker)
            {
                if (IsInitialized)
                {
                    string name;
                    string value;

                    // The assignments inside the call capture the same name and value for the log
                    // entry and for the row write that follows.
                    LogSettings(name = SettingsKeys.UpdateVersion, value = ConnectorSettings.Instance.UpdateVersion);
                    SaveSingleValue(name, value);

                    LogSettings(name = SettingsKeys.Updateurl, value = ConnectorSettings.Instance.UpdateUrl);
                    SaveSingleValue(name, value);
                }
            }
        }

        /// <summary>
        /// Takes no lock and does not check initialization itself; both callers hold Locker and
        /// have already checked IsInitialized.
        /// </summary>
        private void SaveSingleValue(string key, string value)
        {
            m_database.SaveSettingsRow(key, value);
        }

        /// <summary>
        /// Writes the whole dictionary in one SaveSettingsRows call, except UPDATEVERSION and, when
        /// the password is not remembered, PASSWORD. Any exception leaves IsSaved false and is not
        /// rethrown.
        /// </summary>
        public void Save()
        {
            lock (Locker)
            {
                if (IsInitialized)
                {
                    try
                    {
                        // Cleared first so the false value is part of the rows written below. It
                        // stays false in memory even if the write fails.
                        FirstRun = false;

                        if (!RememberPassword)
                        {
                            // Overwrites any previously stored password with an empty row, because
                            // the PASSWORD entry is skipped in the bulk write below.
                            SaveSingleValue(SettingsKeys.Password, string.Empty);
                        }

                        Dictionary<string, string> settings = new Dictionary<string, string>();

                        foreach (var parameter in m_settings)
                        {
                            if (parameter.Key == SettingsKeys.UpdateVersion)
                            {
                                continue;
                            }
                            if (parameter.Key == SettingsKeys.Password && !RememberPassword)
                            {
                                continue;
                            }
                            // Password and DatabaseModifier are saved but never logged; every
                            // other setting written here is logged with its value.
                            if (parameter.Key != SettingsKeys.Password && parameter.Key != SettingsKeys.DatabaseModifier)
                            {
                                LogSettings(parameter.Key, parameter.Value);
                            }

                            settings.Add(parameter.Key, parameter.Value);
                        }

                        m_database.SaveSettingsRows(settings);

                        // Reached only after the database call returns. Any later SetValue clears
                        // it again.
                        this.IsSaved = true;
                    }
                    catch (Exception)
                    {
                        this.IsSaved = false;
                    }
                }
            }
        }

        /// <summary>
        /// Needs Initialize first. The folder tree comes straight from the database while Locker is
        /// held.
        /// </summary>
        public Folder GetDBSyncList()
        {
            lock (Locker)
            {
                return m_database.GetFoldersTree();
            }
        }

        /// <summary>
        /// Makes sure entropy exists before the setter encrypts at the current protection level,
        /// then persists. Save and Load run after the lock is released, but each takes Locker
        /// itself.
        /// </summary>
        public void NewProfilePassword(string password)
        {
            lock (Locker)
            {
                // For the seeded empty value the getter returns an empty array, so the Length test
                // is what triggers generation on a new store.
                if (this.DatabaseModifier == null || this.DatabaseModifier.Length == 0)
                {
                    this.DatabaseModifier = DataResponder.GenerateEntropy();
                }

                this.Password = password;
            }
            Save();
            Load();
        }

        #endregion

        #region Dictionary

        /// <summary>
        /// Only the exact text TRUE reads as true; FALSE, empty, lowercase or any other text reads
        /// as false.
        /// </summary>
        private bool GetBool(string name)
        {
            return GetValue(name) == Values.True;
        }

        private void SetBool(string name, bool value)
        {
            SetValue(name, value ? Values.True : Values.False);
        }

        /// <summary>
        /// Uses the current culture. Empty or non-numeric text throws FormatException, and a value
        /// beyond Int32 range throws OverflowException; there is no fallback to the seeded default.
        /// </summary>
        private int GetInt(string name)
        {
            return Int32.Parse(GetValue(name));
        }

        private void SetInt(string name, int value)
        {
            SetValue(name, value.ToString());
        }

        private string GetString(string name)
        {
            return GetString(name, true);
        }

        /// <summary>
        /// Trims only when asked. Password, DatabaseModifier, ReadReceiptCustomText and Language
        /// are read raw.
        /// </summary>
        private string GetString(string name, bool trim)
        {
            string value = GetValue(name);
            return trim ? Trim(value) : value;
        }

        private void SetString(string name, string value)
        {
            SetValue(name, value);
        }

        /// <summary>
        /// Uses the indexer, so an unknown name throws KeyNotFoundException. Every SettingsKeys
        /// name is seeded in m_settings, so lookups by these keys always find an entry.
        /// </summary>
        private string GetValue(string name)
        {
            lock (Locker)
            {
                return m_settings[name];
            }
        }

        /// <summary>
        /// The indexer adds or replaces the entry. Every write marks the settings as unsaved until
        /// the next successful Save, even when the new value equals the old one.
        /// </summary>
        private void SetValue(string name, string value)
        {
            lock (Locker)
            {
                 m_settings[name] = value;

                this.IsSaved = false;
            }
        }

        /// <summary>
        /// Converts to UTF-16 little-endian bytes, then to Base64: "Hi" becomes the bytes 48 00 69
        /// 00 and then "SABpAA==". Null and empty pass through unchanged.
        /// </summary>
        private string EncodeBase64String(string value)
        {
            return string.IsNullOrEmpty(value) ? value : Convert.ToBase64String(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>
        /// Inverse of EncodeBase64String. Text that is not valid Base64 throws FormatException,
        /// which its callers do not catch.
        /// </summary>
        private string DecodeBase64String(string value)
        {
            return string.IsNullOrEmpty(value) ? value : Encoding.Unicode.GetString(Convert.FromBase64String(value));
        }

        /// <summary>
        /// Keeps Password and DatabaseModifier out of the log; every other name is written together
        /// with its value.
        /// </summary>
        private void LogSettings(string name, string value)
        {
            if (name != SettingsKeys.Password && name != SettingsKeys.DatabaseModifier)
            {
                Logger.Instance.WriteLog(string.Format("SETTINGS: {0}:{1}", name, value));
            }
        }

        /// <summary>
        /// Strips only spaces, tabs, CR and LF from both ends; inner whitespace and all other
        /// characters stay. Null and empty pass through.
        /// </summary>
        private string Trim(string value)
        {
            var text = value;

            if (!string.IsNullOrEmpty(value))
            {
                text = value.Trim(' ', '\n', '\t', '\r');
            }

            return text;
        }

            /// <summary>
            /// UTF-8 bytes go through the CBC encryptor from Initialize and come back as Base64.
            /// PKCS7 padding grows the output to the next 16-byte block: a 5-byte password gives
            /// one block (24 Base64 characters), and a 16-byte one gives two blocks (44
            /// characters). Null or empty input returns an empty string without touching the
            /// cipher.
            /// </summary>
            private string EncryptPassword(string password)
            {
                if (string.IsNullOrEmpty(password))
                {
                    return string.Empty;
                }

                byte[] plainTextBytes = Encoding.UTF8.GetBytes(password);

                byte[] cipherTextBytes;
                using (var encryptor = m_rijndael.CreateEncryptor())
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                            // FlushFinalBlock writes the padded last block; without it, the bytes
                            // read from the memory stream would miss the final block.
                            cryptoStream.FlushFinalBlock();
                            cryptoStream.Close();
                        }

                        // Read after the CryptoStream has closed the memory stream;
                        // MemoryStream.ToArray still works on a closed stream.
                        cipherTextBytes = memoryStream.ToArray();
                        memoryStream.Close();
                    }
                }

                return Convert.ToBase64String(cipherTextBytes);
            }

            /// <summary>
            /// Reverses EncryptPassword. Any failure, such as invalid Base64, a wrong key or bad
            /// padding, is swallowed and gives an empty string, the same result as empty input.
            /// </summary>
            private string DecryptPassword(string password)
            {
                if (string.IsNullOrEmpty(password))
                {
                    return string.Empty;
                }

                try
                {
                    byte[] cipherTextBytes = Convert.FromBase64String(password);
                    // The plain text is never longer than the cipher text, so a buffer of the same
                    // size has room. byteCount limits the decoded text to the bytes that were
                    // actually read.
                    byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                    int byteCount;


                    using (var decryptor = m_rijndael.CreateDecryptor())
                    {
                        using (var memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                byteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                cryptoStream.Close();
                            }

                            memoryStream.Close();
                        }
                    }

                    return Encoding.UTF8.GetString(plainTextBytes, 0, byteCount);
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }

        /// <summary>
        /// This class stores these enums through the Values strings, not as numbers, so the numeric
        /// values here do not change what it writes.
        /// </summary>
        public enum ReadReceiptHandling
        {
            Ask = 0,
            SendNever,
            SendAlways,
        }

        public enum ReadReceiptHandler
        {
            Outlook = 0,
            Sync,
        }

        public enum ThresholdSettings
        {
            Custom = 0,
            Headers,
            Full,
        }

        /// <summary>
        /// LineSecured treats only Plain as unsecured; StartTls and Tls both count as secured, but
        /// only Tls makes UseSsl true.
        /// </summary>
        public enum LineSecurity
        {
            Plain = 0,
            StartTls,
            Tls,
        }

        public enum AddressBooksNamesHandling
        {
            Hierarchical = 0,
            NamesOnly,
            DisplayPath,
            Manual,
        }

        #endregion

        #region private

        /// <summary>
        /// Set by Initialize and null until then; Load, Save and SaveUpdateVersion check
        /// IsInitialized before they reach it.
        /// </summary>
        private Database m_database;
        /// <summary>
        /// Built in Initialize and used by EncryptPassword and DecryptPassword for protection level
        /// 1.
        /// </summary>
        private RijndaelManaged m_rijndael;

        /// <summary>
        /// Zero until SetRuntimeOutlookVersion is called; GetRuntimeOutlookVersion reports 0 as
        /// Future.
        /// </summary>
        private uint m_outlookVersion;

        /// <summary>
        /// Password used when RememberPassword is false. It lives only in memory, and Save writes
        /// an empty password row instead.
        /// </summary>
        private string m_temporaryPassword = string.Empty;

        /// <summary>
        /// Backs Locker, which serialises every read and write of m_settings.
        /// </summary>
        private readonly object m_locker = new object();
        private readonly object m_criticalSection = new object();

        /// <summary>
        /// Seeded with a default for every SettingsKeys name so reads work before Load, which then
        /// overlays stored rows. A fresh store starts at protection level 2 and database version
        /// 10, so Update leaves it unchanged. Settings with no stored row keep these values until
        /// the next Save writes them all.
        /// </summary>
        private Dictionary<string, string> m_settings = new Dictionary<string, string>
                                                            {
                                                                {SettingsKeys.Hostname, string.Empty},
                                                                // Hostname
                                                                {SettingsKeys.UseSso, Values.False},
                                                                // UseSso
                                                                {SettingsKeys.Username, string.Empty},
                                                                // Username
                                                                {SettingsKeys.Password, string.Empty},
                                                                // Password
                                                                {SettingsKeys.Port, "143"},
                                                                // Port
                                                                {SettingsKeys.HttpsPort, ""},
                                                                // HttpsPort
                                                                {SettingsKeys.UseSsl, Values.False},
                                                                // UseSsl
                                                                {SettingsKeys.AntivirWarning, string.Empty},
                                                                // AntivirWarning
                                                                {SettingsKeys.Resolution, Values.True},
                                                                // Resolution
                                                                {SettingsKeys.FullSyncThreshold, "1024"},
                                                                // FullSyncThreshold
                                                                {SettingsKeys.ProcessingSleep, "20"},
                                                                // ProcessingSleep
                                                                {SettingsKeys.SyncForNDays, "0"},
                                                                // SyncForNDays
                                                                {SettingsKeys.EventsSyncForNDays, "30"},
                                                                // EventsSyncForNDays
                                                                {SettingsKeys.IsSyncFolderForNDays, ","},
                                                                // IsSyncFolderForDays
                                                                {SettingsKeys.MessageSyncThreshold, "4096"},
                                                                // MessageSyncThreshold
                                                                {SettingsKeys.MessageSyncThresholdMulti, "0.7" },
                                                                // MessageSyncThreshold multiplier
                                                                {SettingsKeys.ImapAuthenticationType, Values.
                                                                                                          ImapAuthenticationType_CramMd5},
                                                                // ImapAuthentication
                                                                {SettingsKeys.FirstRun, Values.True},
                                                                // FirstRun
                                                                {SettingsKeys.ShowNotifyIcon, Values.False},
                                                                // ShowNotifyIcon
                                                                {SettingsKeys.Email, "@"},
                                                                // Email
                                                                {SettingsKeys.DisplayName, string.Empty},
                                                                // DisplayName
                                                                {SettingsKeys.Pop3Port, "5110"},
                                                                // Pop3Port
                                                                {SettingsKeys.SmtpPort, "5025"},
                                                                // SmtpPort
                                                                {SettingsKeys.ServerSmtpPort, "25"},
                                                                // ServerSmtpPort
                                                                {SettingsKeys.SmtpUseSssl, Values.False},
                                                                // SmtpUseSsl
                                                                {SettingsKeys.SyncSelectedFolders, "1"},
                                                                // SyncSelectedFolders
                                                                {SettingsKeys.SyncSelectedFoldersStandard, "60"},
                                                                // SyncSelectedFoldersStandard
                                                                {SettingsKeys.ServerPasswordExpiration, ""},
                                                                // ServerPasswordExpiration
                                                                {SettingsKeys.FolderSyncInterval, "60"},
                                                                // FolderSyncInterval
                                                                {SettingsKeys.SyncImmediately, Values.True},
                                                                // SyncImmediately
                                                                {SettingsKeys.SavePassword, Values.True},
                                                                // SavePassword
                                                                {SettingsKeys.KeepConnectionAlive, Values.False},
                                                                // KeepConnectionAlive
                                                                {SettingsKeys.Language, "en"},
                                                                // Language
                                                                {SettingsKeys.ThresholdSettings, Values.
                                                                                                     ThresholdSettings_Custom}
                                                                ,
                                                                // DownloadThresholdSettings
                                                                {SettingsKeys.UseOutlookTime, Values.False},
                                                                // UseOutlookTime
                                                                {SettingsKeys.LogLevel, Values.LogLevel_High},
                                                                // LogLevel
                                                                {SettingsKeys.ProtectionLevel, "2"},
                                                                // ProtectionLevel
                                                                {SettingsKeys.GroupwareOnly, Values.False},
                                                                // GroupwareOnly
                                                                {SettingsKeys.UpdateVersion, "0"},
                                                                // UpdateVersion
                                                                {SettingsKeys.UpdateRemind, "0"},
                                                                // UpdateRemind
                                                                {SettingsKeys.UpdateCheck, Values.True},
                                                                // UpdateCheck
                                                                {SettingsKeys.UpdateDismissFor, "10"},
                                                                // UpdateDismissFor
                                                                {SettingsKeys.UpdateDismissDate, "0"},
                                                                // UpdateDismissDate
                                                                {SettingsKeys.UpdateDismissedVersion, "0"},
                                                                // UpdateDismissedVersion
                                                                {SettingsKeys.UpdateDismissed, Values.False},
                                                                // UpdateDismissed
                                                                {SettingsKeys.Updateurl, string.Empty},
                                                                // Updateurl
                                                                {SettingsKeys.LogEnabled, Values.True},
                                                                // LogEnabled
                                                                {SettingsKeys.TempFolderCreated, Values.False},
                                                                // TempFolderCreated
                                                                {SettingsKeys.AlwaysTrust, Values.False},
                                                                // AlwaysTrust
                                                                {SettingsKeys.DisableTnef, Values.True},
                                                                // DisableTnef
                                                                {SettingsKeys.DeleteLogs, Values.True},
                                                                // DeleteLogs
                                                                {SettingsKeys.DeleteAfterDays, "5"},
                                                                // DeleteAfterDays
                                                                {SettingsKeys.NewMailSoundPath, string.Empty},
                                                                // NewMailSoundPath
                                                                {SettingsKeys.NewMailPlaySound, Values.True},
                                                                // NewMailPlaySound
                                                                {SettingsKeys.NewMailShowNotification, Values.True},
                                                                // NewMailShowNotification
                                                                {SettingsKeys.NewMailNotificationDelay, "10"},
                                                                // NewMailNotificationDelay
                                                                {SettingsKeys.NewMailPlayDefaultSound, Values.True},
                                                                // NewMailPlayDefaultSound
                                                                {SettingsKeys.DownloadFilesFully, Values.False},
                                                                // DownloadFilesFully
                                                                {SettingsKeys.ReadReceiptHandle, Values.False},
                                                                // ReadReceiptHandle
                                                                {SettingsKeys.ReadReceiptSending, Values.
                                                                                                      ReadReceiptSending_Ask
                                                                },
                                                                // ReadReceiptSending
                                                                {SettingsKeys.ReadReceiptCustomText, string.Empty},
                                                                // ReadReceiptCustomText
                                                                {SettingsKeys.ReadReceiptSender, Values.
                                                                                                     ReadReceiptSender_Outlook
                                                                },
                                                                // ReadReceiptHandler
                                                                {SettingsKeys.SynchronizeDraftsFolder, Values.False},
                                                                // SynchronizeDraftsFolder
                                                                {SettingsKeys.DoNotShowProgress, Values.False},
                                                                // DoNotShowProgress
                                                                {SettingsKeys.DoNotShowLoginErrors, Values.False},
                                                                // DoNotShowLoginErrors
                                                                {SettingsKeys.DoNotShowConnectErrors, Values.False},
                                                                // DoNotShowConnectErrors
                                                                {SettingsKeys.SkipTrashFolderCheck, Values.False},
                                                                // SkipTrashFolderCheck
                                                                {SettingsKeys.DatabaseModifier, string.Empty}
                                                                ,
                                                                // DatabaseModifier
                                                                {SettingsKeys.SynchronizeGals, Values.True},
                                                                // SynchronizeGals
                                                                {SettingsKeys.SynchronizeArchive, Values.True},
                                                                // SynchronizeArchive
                                                                {SettingsKeys.AddressBooksNamesHandling, Values.AddressBooksHandling_Manual},
                                                                // AddressBooksHandling
                                                                {SettingsKeys.SetAddedFolderAutoSync, Values.False},
                                                                // SetAddedFolderAutoSync
                                                                {SettingsKeys.AutoRevertReadOnlyFolders, Values.True},
                                                                // AutoRevertReadOnlyFolders
                                                                {SettingsKeys.SecureLineLevel, Values.SecureLineLevel_StartTls},
                                                                // Secure line level
                                                                {SettingsKeys.SmtpSecureLineLevel, Values.SecureLineLevel_StartTls},
                                                                // Secure line level
                                                                {SettingsKeys.ApplyThreshold, Values.False},
                                                                // WhetherAlsoApplyThresholdToAlreadyExistingMails
                                                                {SettingsKeys.DatabaseVersion, "10"},
                                                                // DatabaseVersion
                                                                {SettingsKeys.SyncSignatures, Values.False},
                                                                // Sync signatures
                                                            };

        #endregion
    }
}
