/*
 * Sends the account discovery request and turns its XML answer into a Details object and an
 * optional License. BeginSmartDiscover runs PerfomSmartDiscover on a background thread and posts
 * the result back through an AsyncOperation. PerfomSmartDiscover clears the previous result, sends
 * the request under a 15-second abort timer, and maps failures onto SmartDiscoverError.
 * Certificate errors go to CertificateManager with this instance's validator, and the timer is
 * paused while the user decides. Two static helpers report whether the current Windows user
 * authenticated with Kerberos and pick an unused profile name.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Xml;
using Zaltavex.OutlookConnectorDefs.Interfaces.Certificates;
using ZaltaVex.OutlookConnectorCommunication.Certificates;

namespace Setup.Core
{
    /// <summary>
    /// Finds the server settings of an account from its e-mail address and password: one GET of
    /// "&lt;base&gt;/smartdiscover/?email=..." with basic authentication, where the base is the
    /// -smartdiscoverurl argument or https://&lt;domain of the address&gt;. The answer is
    /// &lt;smartdiscover&gt;&lt;details&gt; with one element per Details property (its name in
    /// lower case, booleans "true"/"false"), and optionally &lt;license&gt;&lt;licensekey&gt;.
    /// </summary>
    public class SmartDiscover
    {
        /// <summary>
        /// The outcome of the last run. TrustCertificate is a refused TLS check and
        /// InvalidCredentials is an HTTP 401. CannotConnect covers any other WebException, and
        /// InvalidResponse covers any other exception, such as bad XML or a missing incoming
        /// server.
        /// </summary>
        public enum SmartDiscoverError
        {
            None = 0,
            CannotConnect,
            InvalidCredentials,
            TrustCertificate,
            InvalidResponse
        }

        /// <summary>
        /// Properties that the answer leaves out or leaves empty keep their defaults: null strings,
        /// 0 ports, false flags and a null HttpsPort.
        /// </summary>
        public class Details
        {
            public string IncomingServer { get; set; }
            public string IncomingLogin { get; set; }
            public int IncomingPort { get; set; }
            public bool IncomingUseSsl { get; set; }
            public bool IncomingUseTls { get; set; }
            public string OutgoingServer { get; set; }
            public string OutgoingLogin { get; set; }
            public int OutgoingPort { get; set; }
            public bool OutgoingUseSsl { get; set; }
            public bool OutgoingUseTls { get; set; }
            public string PopServer { get; set; }
            public string PopLogin { get; set; }
            public int PopPort { get; set; }
            public bool PopUseSsl { get; set; }
            public string EmailAddress { get; set; }
            public string DisplayName { get; set; }
            /// <summary>
            /// This is nullable so that a missing element stays null instead of reading as 0;
            /// ParseResponse converts the text to the underlying int.
            /// </summary>
            public int? HttpsPort { get; set; }
        }

        public class License
        {
            public string LicenseKey { get; set; }
        }

        public class SmartDiscoverDataPack
        {
            public Details SmartDiscoverDetails { get; set; }
            public License SmartDiscoverLicense { get; set; }
        }

        public class SmartDiscoverAsyncCompletedEventArgs : AsyncCompletedEventArgs
        {
            public SmartDiscoverDataPack DataPack { get; private set; }
            public SmartDiscoverError ErrorType { get; private set; }

            /// <summary>
            /// The base gets no exception and no cancellation, so the outcome is only in ErrorType;
            /// handlers must check it instead of the inherited Error.
            /// </summary>
            public SmartDiscoverAsyncCompletedEventArgs(SmartDiscoverDataPack dataPack, SmartDiscoverError error)
                : base(null, false, null)
            {
                DataPack = dataPack;
                ErrorType = error;
            }
        }

        public delegate void SmartDiscoverAsyncCompletedEventHandler(object sender, SmartDiscoverAsyncCompletedEventArgs e);

        /// <summary>
        /// The lock guards only the handler field; the result properties are set without it.
        /// </summary>
        private readonly object m_locker = new object();
        private readonly ICertificateValidation m_validator;
        private SmartDiscoverAsyncCompletedEventHandler m_smartDiscoverCompleted;
        private string m_emailAddress;
        private string m_password;
        /// <summary>
        /// A new timer is created for each request and disposed in the finally block;
        /// ValidateCertificate pauses and restarts it.
        /// </summary>
        private Timer m_timeout;

        public SmartDiscover(ICertificateValidation validator)
        {
            m_validator = validator;
        }

        public event SmartDiscoverAsyncCompletedEventHandler SmartDiscoverCompleted
        {
            add
            {
                // Subscribing and unsubscribing under the lock lets OnSmartDiscoverCompleted copy
                // a consistent delegate.
                lock (m_locker)
                {
                    m_smartDiscoverCompleted += value;
                }
            }
            remove
            {
                lock (m_locker)
                {
                    m_smartDiscoverCompleted -= value;
                }
            }
        }

        public Details SmartDiscoverDetails { get; private set; }

        public License SmartDiscoverLicense { get; private set; }

        public SmartDiscoverError Error { get; private set; }

        /// <summary>
        /// Only stores the address and password that the next request sends.
        /// </summary>
        public void Configure(string emailAddress, string password, bool groupwareOnly)
        {
            m_emailAddress = emailAddress;
            m_password = password;
        }

        /// <summary>
        /// Runs the discovery on a worker thread; SmartDiscoverCompleted is raised on the thread
        /// that called this (the UI thread of the page).
        /// </summary>
        public void BeginSmartDiscover()
        {
            // The operation is created on the calling thread and captures its synchronization
            // context, so PostOperationCompleted later runs the handler there and also ends the
            // operation.
            AsyncOperation operation = AsyncOperationManager.CreateOperation(null);
            var worker = new Thread(() =>
            {
                // The event arguments are built from the properties this call sets; the bool it
                // returns is not used here.
                PerfomSmartDiscover();
                var args = new SmartDiscoverAsyncCompletedEventArgs(new SmartDiscoverDataPack
                {
                    SmartDiscoverDetails = SmartDiscoverDetails,
                    SmartDiscoverLicense = SmartDiscoverLicense
                }, Error);
                operation.PostOperationCompleted(e => OnSmartDiscoverCompleted((SmartDiscoverAsyncCompletedEventArgs)e), args);
            }) { Name = "Smart discover", IsBackground = true };
            worker.Start();
        }

        public bool PerfomSmartDiscover()
        {
            // The results are cleared first, so a failed run never leaves the previous result in
            // place.
            SmartDiscoverDetails = null;
            SmartDiscoverLicense = null;
            Error = SmartDiscoverError.None;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(GetRequestUrl());
                // The 15 s are counted by a timer that stands still while the certificate question
                // is open: the request's own timeout would run out while the user answers.
                request.Timeout = Timeout.Infinite;
                // When the timer fires, it aborts the request, GetResponse throws a WebException,
                // and the catch below records CannotConnect.
                m_timeout = new Timer(state => request.Abort(), null, 15000, Timeout.Infinite);
                // With no address, the process's Windows credentials are sent instead of a Basic
                // header.
                if (string.IsNullOrEmpty(m_emailAddress))
                {
                    request.UseDefaultCredentials = true;
                }
                else
                {
                    // The header value is "Basic " followed by the base64 of the UTF-8 bytes of
                    // address, colon and password.
                    string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(m_emailAddress + ":" + m_password));
                    request.Headers[HttpRequestHeader.Authorization] = "Basic " + credentials;
                }
                // The callback is set on this request only, so other connections keep their own
                // validation.
                request.ServerCertificateValidationCallback = ValidateCertificate;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    // ParseResponse throws on bad XML or a missing incoming server, and the
                    // general catch records that as InvalidResponse.
                    ParseResponse(reader.ReadToEnd());
                }
            }
            catch (WebException ex)
            {
                var httpResponse = ex.Response as HttpWebResponse;
                // TrustFailure means the certificate callback refused. A response with status 401
                // means wrong credentials. Aborts, timeouts, name lookups and other HTTP errors
                // fall to CannotConnect.
                Error = ex.Status == WebExceptionStatus.TrustFailure ? SmartDiscoverError.TrustCertificate :
                    (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.Unauthorized ? SmartDiscoverError.InvalidCredentials :
                    SmartDiscoverError.CannotConnect);
                Log.Instance.WriteException("Smart discover failed", ex);
            }
            catch (Exception ex)
            {
                Error = SmartDiscoverError.InvalidResponse;
                Log.Instance.WriteException("Smart discover failed", ex);
            }
            finally
            {
                // The timer is disposed on every path. The null-conditional covers a first run
                // where WebRequest.Create throws before any timer exists.
                m_timeout?.Dispose();
            }
            Log.Instance.Write(string.Format("Smart discover of {0}: {1}", m_emailAddress, Error));
            // Returns true only when no error was recorded.
            return Error == SmartDiscoverError.None;
        }

        private string GetRequestUrl()
        {
            string baseUrl = Installer.Instance.Arguments.ArgSmartDiscoverUrl;
            if (string.IsNullOrEmpty(baseUrl))
            {
                string address = m_emailAddress ?? string.Empty;
                // The domain is the text after the first '@'. With no '@', IndexOf gives -1, so
                // the whole string is used as the host.
                baseUrl = "https://" + address.Substring(address.IndexOf('@') + 1);
            }
            // Trailing slashes are trimmed so the path joins with a single '/', and the address is
            // percent-escaped in the query, so '@' becomes %40.
            return string.Format("{0}/smartdiscover/?email={1}", baseUrl.TrimEnd('/'), Uri.EscapeDataString(m_emailAddress ?? string.Empty));
        }

        /// <summary>
        /// Decided as the login test decides (a remembered choice answers for itself), with the
        /// timeout held while the question is open.
        /// </summary>
        private bool ValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // The timer is stopped before asking, so the time the user takes does not count toward
            // the 15 seconds.
            m_timeout.Change(Timeout.Infinite, Timeout.Infinite);
            // This sets the static Validator that every CertificateManager caller shares, so later
            // validations elsewhere also ask this validator.
            CertificateManager.Validator = m_validator;
            bool trusted = CertificateManager.CustomCertificateValidation(sender, certificate, chain, errors);
            // The timer restarts with a full 15 seconds, not with what remained.
            m_timeout.Change(15000, Timeout.Infinite);
            return trusted;
        }

        /// <summary>
        /// Each Details property is read from the element of its name in lower case.
        /// </summary>
        private void ParseResponse(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            // A missing details element leaves this null, and the indexer below then throws
            // NullReferenceException, which is recorded as InvalidResponse.
            XmlElement details = doc.DocumentElement["details"];
            var result = new Details();
            foreach (PropertyInfo property in typeof(Details).GetProperties())
            {
                // A missing or empty element is skipped, and the property keeps its default.
                string value = details[property.Name.ToLowerInvariant()]?.InnerText;
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }
                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                // Converted with the invariant culture, so "995" becomes the int 995 and "true"
                // becomes a bool; text that cannot be converted throws FormatException, which is
                // recorded as InvalidResponse.
                property.SetValue(result, Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
            }
            // An answer without an incoming server is rejected even when every other field parsed.
            if (string.IsNullOrEmpty(result.IncomingServer))
            {
                throw new InvalidDataException("Smart discover answered no incoming server");
            }
            SmartDiscoverDetails = result;
            // The license is optional; a missing license or licensekey element leaves
            // SmartDiscoverLicense null.
            string licenseKey = doc.DocumentElement["license"]?["licensekey"]?.InnerText;
            if (!string.IsNullOrEmpty(licenseKey))
            {
                SmartDiscoverLicense = new License { LicenseKey = licenseKey };
            }
        }

        private void OnSmartDiscoverCompleted(SmartDiscoverAsyncCompletedEventArgs e)
        {
            SmartDiscoverAsyncCompletedEventHandler handler;
            lock (m_locker)
            {
                // The handler is copied under the lock and invoked outside it, so a handler can
                // unsubscribe without blocking on m_locker.
                handler = m_smartDiscoverCompleted;
            }
            handler?.Invoke(this, e);
        }

        public static bool IsCurrentUserAuthTypeKerberos()
        {
            try
            {
                // Any failure to read the identity is logged and reported as not Kerberos.
                return WindowsIdentity.GetCurrent().AuthenticationType == "Kerberos";
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException("Failed to read the authentication type of the current user", ex);
                return false;
            }
        }

        /// <summary>
        /// "Outlook Sync (user@example.com)", numbered when a profile of that name exists.
        /// </summary>
        public static string GetNewProfileName(string emailAddress)
        {
            string baseName = string.Format("{0} ({1})", Constants.ShortSyncName, emailAddress);
            string name = baseName;
            // The base name is tried first, then the base name followed by 2, 3 and so on, until
            // Profile.ProfileExists returns false.
            for (int i = 2; Profile.ProfileExists(name); i++)
            {
                name = string.Format("{0} {1}", baseName, i);
            }
            return name;
        }
    }
}
