/*
 * Keeps a license record stored as XML through LicenseActions under the product code, and loads
 * its fields into one shared LicenseData instance. The constructor first moves any registry value
 * whose name matches the reference-code pattern into that record, then builds the reference key
 * from the resulting reference code. Verify is the entry point. With no stored record, it tries
 * activation with a key read from the groupware server. Otherwise DetectStateLicense sorts the
 * record by remaining days, checks it with the licensing client and may reactivate. Nearly every
 * method reads or writes m_licenseData, so ParseXmlString has to run before its fields mean
 * anything.
 */
using System;
using System.IO;
using System.Net.Http;
using Zaltavex.GarviTra.Log;
using Setup.Core;
using OutlookConnectorLicense.Tools;
using System.Text.RegularExpressions;
using System.Xml;
using Zaltavex.GarviTra.Api;
using System.Windows.Forms;
using Zaltavex.OutlookConnectorStorage;
using System.Runtime.InteropServices;

namespace OutlookConnectorLicense.Core
{
    public class LicensePlugin
    {
        /// <summary>
        /// Fixed in the constructor and used as the LicenseActions key for the stored license XML.
        /// </summary>
        private string m_productCode;
        /// <summary>
        /// Built once in the constructor from m_licenseData.ReferenceCode, so later changes to that
        /// field do not reach this key.
        /// </summary>
        private ReferenceKeyIdentifier m_referenceKey;
        private ZaltavexLicensingClient m_licensingClient;

        /// <summary>
        /// In-memory copy of the fields in the license XML; CreateDate and LastRunDate hold
        /// DateTime ticks.
        /// </summary>
        internal class LicenseData
        {
            public long CreateDate { get; set; }
            /// <summary>
            /// Days until expiry as written by the server response or by the trial default in
            /// Verify.
            /// </summary>
            public int ExpiredDay { get; set; }
            public string Email { get; set; }
            public string Secret { get; set; }
            public string ReferenceCode { get; set; }
            /// <summary>
            /// True when LastRunDate is less than one whole day before today; it decides whether
            /// DetectStateLicense contacts the server.
            /// </summary>
            public bool IsRunToday { get; set; }
            public long LastRunDate { get; set; }
            public bool Active { get; set; }
            /// <summary>
            /// Allows automatic reactivation; it defaults to true when the XML has no reactivate
            /// element.
            /// </summary>
            public bool Reactivate { get; set; }
        }
        /// <summary>
        /// Shared by every method here; each ParseXmlString call overwrites it field by field.
        /// </summary>
        private LicenseData m_licenseData = new LicenseData();

        public LicensePlugin()
        {
            m_productCode = "ZaltavexOsyncId";
            // Must run before the next line, because it fills m_licenseData.ReferenceCode that the
            // reference key is built from.
            GetCorrectReferenceCodes(false);
            this.m_referenceKey = new ReferenceKeyIdentifier(this.m_licenseData.ReferenceCode);
            this.m_licensingClient = new ZaltavexLicensingClient(new HttpClient(), "", null, null);
        }

        /// <summary>
        /// Scans the registry key's value names. Names shaped like a reference code are deleted,
        /// except the current one, whose license is copied into the product-code record before it
        /// is removed. When nothing was copied, the product-code record is parsed and a reference
        /// code is chosen.
        /// </summary>
        private void GetCorrectReferenceCodes(bool cretedNewRefCode = false)
        {
            string newCode = RefKeys.Instance.CreateReferenceCodes();
            // Matches 8 alphanumerics followed by three groups of 4 and one of 12, separated by
            // hyphens.
            Regex codeRegex = new Regex("^[a-zA-Z0-9]{8}(-[a-zA-Z0-9]{4}){3}-[A-Za-z0-9]{12}$");
            bool overwrite = false;

            Registers reg = new Registers();

            foreach (string valueName in reg.ReferenceKey.GetValueNames())
            {
                if (codeRegex.IsMatch(valueName))
                {
                    if (valueName != RefKeys.Instance.GetCurrentReferenceCode())
                    {
                        // A reference-code value that is not the current one is dropped without
                        // reading its license.
                        reg.RemoveValue(valueName);
                    }
                    else
                    {
                        var oldActions = new LicenseActions(valueName);
                        // Loads the old record so its days, email, secret and active flag can be
                        // written again under the product code, with the registry value name as
                        // the reference key.
                        ParseXmlString(oldActions.LicenseXml);
                        LicenseActions actions = new LicenseActions(m_productCode);
                        actions.LicenseXml = XmlStringLicense(this.m_licenseData.ExpiredDay, this.m_licenseData.Email, this.m_licenseData.Secret, this.m_licenseData.Active ? "1" : "0", valueName);
                        // Parsed back with isFix so m_licenseData matches what was just stored,
                        // leaving IsRunToday untouched.
                        ParseXmlString(actions.LicenseXml, true);
                        reg.RemoveValue(valueName);
                        overwrite = true;
                    }
                }
            }

            if (!overwrite)
            {
                LicenseActions actions = new LicenseActions(m_productCode);
                ParseXmlString(actions.LicenseXml, true);

                // The parsed code is kept unless it is null or empty, or a new one is requested;
                // for example, a record with no referenceKey element leaves the code empty, so a
                // fresh one is created.
                this.m_licenseData.ReferenceCode = String.IsNullOrEmpty(this.m_licenseData.ReferenceCode) || cretedNewRefCode ? RefKeys.Instance.CreateReferenceCodes() : this.m_licenseData.ReferenceCode;
            }

            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("License XML data before verification: IsActive - {0}, CreateDate - {1}, Email - {2}, ExpiredDay - {3}, ReferenceCode - {4}.", this.m_licenseData.Active, this.m_licenseData.CreateDate, this.m_licenseData.Email, this.m_licenseData.ExpiredDay, this.m_licenseData.ReferenceCode));
        }

        /// <summary>
        /// Win32 call that reports whether the machine has an internet connection.
        /// </summary>
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

        public string ProductCode { get { return m_productCode; } }

        public string Secret { get { return this.m_licenseData.Secret; } }

        public bool IsActivated { get { return this.m_licenseData.Active; } }
        
        public string Email { get { return this.m_licenseData.Email; } }

        public int ExpiredDay { get { return this.m_licenseData.ExpiredDay; } }

        /// <summary>
        /// Reads one XML license string into m_licenseData. A missing required element makes
        /// nodeList[0] null and throws. The outer catch then only logs, so fields read before the
        /// failure are updated and later ones keep their old values.
        /// </summary>
        public void ParseXmlString(string license, bool isFix = false)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(license);

                XmlNodeList nodeList;

                nodeList = doc.GetElementsByTagName("createDate");
                this.m_licenseData.CreateDate = Int64.Parse(nodeList[0].InnerText);

                nodeList = doc.GetElementsByTagName("expiredDay");
                this.m_licenseData.ExpiredDay = Int32.Parse(nodeList[0].InnerText);

                nodeList = doc.GetElementsByTagName("email");
                this.m_licenseData.Email = nodeList[0].InnerText;

                nodeList = doc.GetElementsByTagName("secret");
                this.m_licenseData.Secret = nodeList[0].InnerText;

                nodeList = doc.GetElementsByTagName("lastRunDate");
                this.m_licenseData.LastRunDate = Int64.Parse(nodeList[0].InnerText);

                nodeList = doc.GetElementsByTagName("active");
                this.m_licenseData.Active = nodeList[0].InnerText == "1" ? true : false;

                // Both elements are optional: a missing reactivate element becomes true, and a
                // missing referenceKey keeps the previous ReferenceCode.
                try
                {
                    nodeList = doc.GetElementsByTagName("reactivate");
                    this.m_licenseData.Reactivate = nodeList[0].InnerText == "1" ? true : false;
                }
                catch
                {
                    this.m_licenseData.Reactivate = true;
                }
                try
                {
                    nodeList = doc.GetElementsByTagName("referenceKey");
                    this.m_licenseData.ReferenceCode = nodeList[0].InnerText;
                }
                catch (Exception e)
                {
                    Logger.Instance.WriteLog(LogLevel.Error, string.Format("Error referenceKey: {0}", e.Message));
                }
                // isFix skips the daily-run check, so callers that are only syncing memory with
                // storage keep the current IsRunToday.
                if (!isFix)
                {
                    // TimeSpan.Days truncates. A LastRunDate of today gives 0, so IsRunToday is
                    // true. Yesterday gives 1, so it is false.
                    Int64 days = DateTime.Today.Ticks - this.m_licenseData.LastRunDate;
                    TimeSpan ts = new TimeSpan(days);
                    this.m_licenseData.IsRunToday = ts.Days == 0 ? true : false;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("Unexpected license XML Parse: {0}", e.Message));

            }
        }

        /// <summary>
        /// None is only the starting value in Verify; the other states come from
        /// DetectStateLicense.
        /// </summary>
        private enum State { Ok, Trial, Cancel, None, End }

        /// <summary>
        /// Returns false only when the license is cancelled, or when an expired license cannot be
        /// renewed. Trial and Ok both count as success.
        /// </summary>
        public bool Verify()
        {
            State currentState = State.None;

            LicenseActions actions = new LicenseActions(m_productCode);
            string license = actions.LicenseXml;

            bool result = true;

            if (!string.IsNullOrEmpty(license))
            {
                currentState = this.DetectStateLicense(license);

                if (currentState == State.Cancel)
                {
                    Logger.Instance.WriteLog(LogLevel.NormalPriority, string.Format("Canceled trial license"));
                    result = false;
                }
                else if (currentState == State.End)
                {
                    Logger.Instance.WriteLog(LogLevel.NormalPriority, "Expired trial/regular license");
                    // Without a connection, the expired license is rejected right away, without
                    // trying to reactivate.
                    if (!CheckInternetConnect()) return false;
                    result = Reactivate();
                    if (!result)
                    {
                        // When reactivation fails, the current ReferenceCode is passed to Activate
                        // as the activation key.
                        bool res = AskDisplayFormLicenseDialog() != DialogResult.Cancel ? Activate(this.m_licenseData.ReferenceCode) : false;
                        result = res;
                    }
                }
            }
            else
            {

                // With no stored license, activation with the server-side key comes first; only if
                // that fails is a 14-day inactive trial record written.
                if (!RunActivate())
                {
                    actions.LicenseXml = XmlStringLicense(14, "", "", "0");
                    if (AskDisplayFormLicenseDialog() == DialogResult.Cancel)
                    {
                        currentState = this.DetectStateLicense(actions.LicenseXml);
                        if (currentState == State.Cancel)
                        {
                            result = false;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sends the reference key and activation key to the licensing client. A negative
        /// ExpireSafter or an empty secret returns false and writes nothing. Otherwise an active
        /// record is stored with the returned days, email and secret. Any exception is logged and
        /// returns false.
        /// </summary>
        public bool Activate(string activationKey, bool oldActived = false)
        {
            int statusId = -1;
            try
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("License XML before activation: {0}, {1}, {2}, {3}, {4}.", this.m_licenseData.Active, this.m_licenseData.CreateDate, this.m_licenseData.Email, this.m_licenseData.ExpiredDay, this.m_licenseData.ReferenceCode));

                ZaltavexLicense license = m_licensingClient.Activate(this.m_referenceKey, activationKey);

                LicenseActions actions = new LicenseActions(m_productCode);

                if (license.ExpireSafter < 0 || string.IsNullOrEmpty(license.Secret))
                {
                    Logger.Instance.WriteLog(LogLevel.NormalPriority, string.Format("License is invalid. Contact the license store."));
                    return false;
                }
                else
                {
                    // The stored reference key is m_referenceKey's value, not
                    // m_licenseData.ReferenceCode.
                    actions.LicenseXml = XmlStringLicense(license.ExpireSafter, license.CustomerEmail, license.Secret, "1", this.m_referenceKey.Value);
                    Logger.Instance.WriteLog(LogLevel.NormalPriority, string.Format("License is activated"));
                }
            }
            catch (Exception e)
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("Unexpected Server Response Exception: {0}", e.Message));
                statusId = -1;
                return false;
            }
            return true;
        }

        public void Deactivate(bool displayPopup = true)
        {

            LicenseActions actions = new LicenseActions(m_productCode);
            // Re-reads the stored record so that the email and secret sent to the server are the
            // stored ones, not whatever is in memory.
            ParseXmlString(actions.LicenseXml);

            bool deactivated = false;
            try
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("License XML before dectivate: CreateDate - {0}, Email - {1}, ExpiredDay - {2}, ReferenceCode - {3}.", this.m_licenseData.CreateDate, this.m_licenseData.Email, this.m_licenseData.ExpiredDay, this.m_licenseData.ReferenceCode));

                // A failure is only logged; the local record is not changed here.
                deactivated = m_licensingClient.Deactivate(m_referenceKey, m_licenseData.Email, m_licenseData.Secret);
            }
            catch (Exception e)
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("Could not deactivate license {0}", e.Message));
            }
        }

        /// <summary>
        /// Activates only when the server returns a non-empty key; otherwise returns false without
        /// calling the licensing client.
        /// </summary>
        private bool RunActivate()
        {
            string licenseCode = GetLicenseKeyFromServer();

            return !string.IsNullOrEmpty(licenseCode) ? Activate(licenseCode, true) : false;
        }

        /// <summary>
        /// Logs in with the connector settings and reads the activation key property. Any exception
        /// yields an empty string, which callers treat as no key. The log line records only whether
        /// a key was found, never the key itself.
        /// </summary>
        private string GetLicenseKeyFromServer() 
        {
            string email = ConnectorSettings.Instance.Email;
            string password = ConnectorSettings.Instance.Password;
            string hostname = ConnectorSettings.Instance.Hostname;
            string port = ConnectorSettings.Instance.HttpsPort;

            string licenseKey = String.Empty;

            try 
            { 
                Authentication auth = new Authentication(email, password, hostname, port, (Func<bool, string>)null, 0, 1);
                PropertyAccess.Instance.Initialize(auth.Sid, auth);
                licenseKey = PropertyAccess.Instance.GetProperty("u_activationkey_outconn", "val");
                Logger.Instance.WriteLog(LogLevel.NormalPriority, string.Format("Groupware API login as {0}: activation key {1}", email, string.IsNullOrEmpty(licenseKey) ? "not set" : "read"));
                return licenseKey;
            } 

            catch 
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("Property u_activationkey_outconn cannot read from server."));
                return licenseKey;
            }
        }

        /// <summary>
        /// Deactivates first, then activates again with the server key under a newly created
        /// reference code. Without a key it returns false, and the stored XML stays in place.
        /// </summary>
        private bool Reactivate()
        {
            Deactivate(false);

            string licenseCode = GetLicenseKeyFromServer();
            if (!string.IsNullOrEmpty(licenseCode))
            {
                LicenseActions actions = new LicenseActions(m_productCode);
                // The old record is deleted before activating, so a failed Activate leaves no
                // license XML.
                actions.DeleteLicenseXml();

                this.m_licenseData.ReferenceCode = RefKeys.Instance.CreateReferenceCodes();

                return Activate(licenseCode, true);
            }
            return false;
        }

        /// <summary>
        /// Parses the stored XML, then, at most once per day, checks it with the server and sorts
        /// it by remaining days. Records checked today, or with 10 or more days left, go to the
        /// final active/secret test.
        /// </summary>
        private State DetectStateLicense(string xml)
        {
            // parse license expiration parameters and show appropriate prompt (Activation, Trial, Expiration)
            ParseXmlString(xml);
            CheckInternetConnect();
            if (!m_licenseData.IsRunToday)
            {
                if (!String.IsNullOrEmpty(m_licenseData.Secret))
                {
                    try
                    {

                        Logger.Instance.WriteLog(LogLevel.Error, string.Format("License XML verification: IsActive - {0}, CreateDate - {1}, Email - {2}, ExpiredDay - {3}, ReferenceCode{4}.", this.m_licenseData.Active, this.m_licenseData.CreateDate, this.m_licenseData.Email, this.m_licenseData.ExpiredDay, this.m_licenseData.ReferenceCode));

                        // On success the record is rewritten with the server's remaining days and
                        // parsed again. If those days are 0 or fewer, XmlStringLicense dates the
                        // last run yesterday, so the next check runs again.
                        var license = this.m_licensingClient.Verify(this.m_referenceKey, m_licenseData.Email, m_licenseData.Secret);
                        LicenseActions actions = new LicenseActions(m_productCode);
                        actions.LicenseXml = XmlStringLicense(license.ExpireSafter, m_licenseData.Email, m_licenseData.Secret, "1", this.m_referenceKey.Value);
                        ParseXmlString(actions.LicenseXml);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.WriteLog(LogLevel.Error, string.Format("License is invalid! ({0})", ex.Message));
                        // Any verification failure, including a server rejection, is treated as an
                        // expired license.
                        return State.End;
                    }
                }

                if (this.m_licenseData.ExpiredDay < 0)
                {
                    // Expired: reactivation success gives Ok, failure gives Cancel.
                    return Reactivate() ? State.Ok : State.Cancel;
                }
                // 0 to 4 days left. For example, 3 days with the reactivate flag set but no server
                // key means Reactivate fails, a warning is built, and the state is Trial.
                if (this.m_licenseData.ExpiredDay < 5 && this.m_licenseData.ExpiredDay >= 0)
                {
                    if (this.m_licenseData.Reactivate)
                    if (Reactivate()) 
                    { 
                        return State.Ok; 
                    }
                    
                    DialogResult @continue = AskDisplayFormLicenseExpired(this.m_licenseData.ExpiredDay, "error", true, string.Format(Localizer.Instance.GetText("FRM_LABLE_DAYS_TO_EXPIRED", false), this.m_licenseData.ExpiredDay, Environment.NewLine + Environment.NewLine));
                    
                    return State.Trial;
                }
                
                if (this.m_licenseData.ExpiredDay >= 5 && this.m_licenseData.ExpiredDay < 10)
                {
                    // Short-circuits, so Verify runs only after a successful reactivation and
                    // re-enters this method on the newly written record.
                    if (this.m_licenseData.Reactivate && Reactivate() && Verify()) return State.Ok;
                    return State.Trial;
                }
            }

            // Set only in memory; the stored lastRunDate is not changed here.
            this.m_licenseData.IsRunToday = true;
            // A record with no secret or an inactive flag is a trial, unless the prompt returns
            // Cancel.
            if (String.IsNullOrEmpty(this.m_licenseData.Secret) || !this.m_licenseData.Active)
            {
                DialogResult @continue = AskDisplayFormLicenseExpired(this.m_licenseData.ExpiredDay, "trial");
                if (@continue != DialogResult.Cancel)
                {
                    return State.Trial;
                }
                return State.Cancel;
            }
            
            if (this.m_licenseData.Active)
            {
                return State.Ok;
            }
            
            return State.Cancel;
        }

        /// <summary>
        /// Returns the connected state and discards the description flags.
        /// </summary>
        private bool CheckInternetConnect() {

            int desc;
            return InternetGetConnectedState(out desc, 0);
        }

        /// <summary>
        /// Builds the license XML that ParseXmlString reads; createDate is always today.
        /// </summary>
        private string XmlStringLicense(int expiredDay = 14, string email = "", string secret = "", string active = "0", string referenceKey = null, bool reactivate = true)
        {
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(stringWriter);
            writer.Formatting = Formatting.Indented;

            writer.WriteStartElement("license");
            writer.WriteElementString("createDate", DateTime.Today.Ticks.ToString());
            writer.WriteElementString("expiredDay", expiredDay.ToString());
            writer.WriteElementString("email", email);
            writer.WriteElementString("secret", secret);
            // With 0 or fewer days, lastRunDate is set to yesterday so the next parse gives
            // IsRunToday false and forces a server check; otherwise it is today.
            writer.WriteElementString("lastRunDate", expiredDay <= 0 ? DateTime.Today.AddDays(-1).Ticks.ToString() : DateTime.Today.Ticks.ToString());
            writer.WriteElementString("active", active);
            writer.WriteElementString("reactivate", reactivate ? "1" : "0");
            writer.WriteElementString("referenceKey", referenceKey);
            writer.WriteEndElement();

            writer.Close();
            // The writer is closed first so that all content is flushed into the StringWriter
            // before it is read.
            return stringWriter.ToString();
        }

        private DialogResult AskDisplayFormLicenseExpired(int expiredDays, string state = "", bool activeOSync = false, string message = "")
        {
            return DialogResult.Ignore;
        }

        private DialogResult AskDisplayFormLicenseDialog()
        {
            return DialogResult.Ignore;
        }
    }
}
