/*
 * Talks to the licensing web service over HTTP. Activation and deactivation post request XML built
 * by GetRequestXml, while verification sends its values in a query string. Every request goes
 * through MakeRequestWithRetryAsync, which, after a network failure or timeout, retries against
 * the configured proxy URLs one at a time. An activation response is checked against an RSA
 * signature from a response header before it is parsed into a ZaltavexLicense, and failures
 * surface as ZaltavexLicensingException. The synchronous methods block on their async
 * counterparts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using Zaltavex.GarviTra.Log;

namespace OutlookConnectorLicense.Core
{
    public class ZaltavexLicensingClient
    {

        public const string ZALTAVEX_BASE_URL = "https://licensing.vendor.example/license-api/client-licenses";

        private const string HASH_HEADER = "X-Content-Hash";

        private readonly HttpClient httpClient;
        private readonly RSACryptoServiceProvider rsa;

        public string BaseUrl { get; set; }

        /// <summary>
        /// Assigning null through ProxyUrls leaves this value unchanged and only clears
        /// RetryWithProxy.
        /// </summary>
        private ICollection<string> _proxyUrls;

        public ICollection<string> ProxyUrls
        {
            get => _proxyUrls;
            set
            {
                if (value == null)
                {
                    RetryWithProxy = false;
                    return;
                }
                // Every URL must be absolute; one bad entry rejects the whole collection and keeps
                // the previous one.
                foreach (string url in value)
                    if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
                        throw new ArgumentException($"Invalid Proxy URL \"${url}\" in ProxyUrls");
                _proxyUrls = value;
                // An empty collection is stored but turns retries off.
                RetryWithProxy = value.Count > 0;
            }
        }

        public bool RetryWithProxy { get; set; }

        public ZaltavexLicensingClient(HttpClient httpClient, string publicKeyXmlString, string baseUrl = null, ICollection<string> proxyUrls = null)
        {
            this.httpClient = httpClient ?? throw new ArgumentNullException(nameof (httpClient));
            // This changes the HttpClient passed in by the caller; HttpClient throws if Timeout is
            // set after it has already sent a request.
            this.httpClient.Timeout = new TimeSpan(0, 0, 0, 30);
            BaseUrl = baseUrl ?? ZALTAVEX_BASE_URL;
            ProxyUrls = proxyUrls;

            // Without a public key, rsa stays null and VerifyLicenseXmlWithSignature accepts every
            // response.
            if (string.IsNullOrEmpty(publicKeyXmlString))
                return;
            this.rsa = new RSACryptoServiceProvider();
            this.rsa.FromXmlString(publicKeyXmlString);
        }

        private async Task<HttpResponseMessage> MakeRequestWithRetryAsync(string baseUrl, string path,
            HttpMethod method, HttpContent content, Stack<string> proxyServers)
        {
            // A new request message is built for each attempt because one HttpRequestMessage can
            // be sent only once; the same content object is reused on every attempt.
            var request = new HttpRequestMessage
            {
                Method = method,
                Content = content,
                RequestUri = new Uri($"{baseUrl.TrimEnd('/')}/{path}")
            };

            try
            {
                var result = await httpClient.SendAsync(request).ConfigureAwait(false);
                return result;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // The original exception is rethrown when the stack is empty, when retries are
                // off, or when the bottom entry of the stack is null or empty; LastOrDefault on a
                // Stack reads the element that was pushed first.
                if (proxyServers.Count == 0 || !RetryWithProxy ||
                    string.IsNullOrEmpty(proxyServers.LastOrDefault()))
                    throw;

                // Each retry pops one proxy URL and recurses, so a failure there is caught by this
                // same handler, which moves on to the next URL.
                var result = await MakeRequestWithRetryAsync(proxyServers.Pop(), path, method, content, proxyServers).ConfigureAwait(false);
                return result;
            }
        }

        private async Task<HttpResponseMessage> MakeRequestWithRetryAsync(string path, HttpMethod method, HttpContent content)
        {
            Stack<string> proxyServers;

            try
            {
                // The Stack constructor pushes items in enumeration order, so ProxyUrls [A, B] are
                // tried as BaseUrl, then B, then A; a null ProxyUrls throws here and leaves an
                // empty stack.
                proxyServers = new Stack<string>(ProxyUrls);
            }
            catch
            {
                proxyServers = new Stack<string>();
            }

            var result = await MakeRequestWithRetryAsync(BaseUrl, path, method, content, proxyServers);
            return result;
        }

        private static string GetErrorMessage(string responseString)
        {
            var xml = XDocument.Parse(responseString);
            // Returns the text of the first element named error at any depth, whatever its
            // namespace, or null if there is none; a body that is not XML throws.
            return xml.Root?.Descendants().Where(c => c.Name.LocalName == "error")
                .Select(c => c.Value)
                .FirstOrDefault();
        }

        private static bool IsResponseSuccess(string responseString)
        {
            var xml = XDocument.Parse(responseString);
            // True only when the first status element anywhere in the response has the exact text
            // ok.
            return xml.Root?.Descendants().Where(c => c.Name.LocalName == "status")
                       .Select(c => c.Value)
                       .FirstOrDefault() == "ok";
        }

        private static string GetRequestXml(UidIdentifier identifier, Dictionary<string, object> values)
        {
            XNamespace ns = "zaltavex:license:client";

            // Builds a license root carrying a local createdate attribute and a header with uid,
            // uidtype and a UTC Unix-seconds timestamp, then one element per dictionary entry; all
            // of these elements are in the client namespace.
            var xml = new XDocument(
                new XElement(ns + "license",
                    new XAttribute("createdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                    new XElement(ns + "header",
                        new XElement(ns + "uid", identifier.Value),
                        new XElement(ns + "uidtype", identifier.Type),
                        new XElement(ns + "timestamp", new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds())),
                    values.Select(item => new XElement(ns + item.Key, item.Value))));

            return xml.ToString();
        }

        private static string GetActivationXml(UidIdentifier identifier, string key)
        {
            return GetRequestXml(identifier, new Dictionary<string, object>
            {
                { "data", key }
            });
        }

        private static string GetDeactivationXml(UidIdentifier identifier, string email, string secret)
        {
            return GetRequestXml(identifier, new Dictionary<string, object>
            {
                { "email", email },
                { "secret", secret }
            });
        }

        private bool VerifyLicenseXmlWithSignature(byte[] response, string base64Signature)
        {
            if (rsa == null)
                return true;

            try
            {
                byte[] signature = Convert.FromBase64String(base64Signature);
                // Verifies the raw bytes with SHA-1 and PKCS#1 v1.5 padding; a plain mismatch
                // returns false, while bad base64 or key errors are wrapped in
                // SignatureVerificationException.
                bool result = rsa.VerifyData(response, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                return result;
            }
            catch (Exception ex)
            {
                throw new SignatureVerificationException("Could not verify license signature", ex);
            }
        }

        public async Task<ZaltavexLicense> ActivateAsync(UidIdentifier identifier, string activationKey)
        {
            try
            {
                var requestXml = GetActivationXml(identifier, activationKey);
                var content = new StringContent(requestXml, Encoding.UTF8, "application/xml");
                var result = await MakeRequestWithRetryAsync("activate", HttpMethod.Post, content).ConfigureAwait(false);

                // The bytes are read before decoding so that the signature is checked against
                // exactly what the server sent.
                var buffer = await result.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                var responseString = Encoding.UTF8.GetString(buffer);

                if (!result.IsSuccessStatusCode)
                {
                    string errorMsg = GetErrorMessage(responseString);
                    throw new UnexpectedServerResponseException(errorMsg);
                }
                // GetValues throws when the header is absent; that exception, like any other in
                // this block, is wrapped in ZaltavexLicensingException.
                var headersFirstValue = result.Headers.GetValues(HASH_HEADER).FirstOrDefault();

                if (string.IsNullOrEmpty(headersFirstValue) || !VerifyLicenseXmlWithSignature(buffer, headersFirstValue))
                {
                    throw new SignatureVerificationException("Could not verify license signature");
                }

                return ZaltavexLicense.ParseFromXml(responseString);
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLog(LogLevel.Error, $"Could not activate license");
                throw new ZaltavexLicensingException("Could not activate license", ex);
            }
        }

        public ZaltavexLicense Activate(UidIdentifier identifier, string activationKey)
        {
            // Runs the async call on the thread pool and blocks on it, so the awaits inside never
            // need the caller's synchronization context.
            return Task.Run(async () => await ActivateAsync(identifier, activationKey)).GetAwaiter().GetResult();
        }

        public async Task<bool> DeactivateAsync(UidIdentifier identifier, string email, string secret)
        {
            try
            {
                var requestXml = GetDeactivationXml(identifier, email, secret);
                var content = new StringContent(requestXml, Encoding.UTF8, "application/xml");
                var result = await MakeRequestWithRetryAsync("deactivate", HttpMethod.Post, content)
                    .ConfigureAwait(false);

                var responseString = await result.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!result.IsSuccessStatusCode)
                {
                    string errorMsg = GetErrorMessage(responseString);
                    throw new UnexpectedServerResponseException(errorMsg);
                }

                // A success status code still yields false unless the status element reads ok.
                return IsResponseSuccess(responseString);
            }
            catch (Exception ex)
            {
                throw new ZaltavexLicensingException("Could not deactivate license", ex);
            }
        }

        public bool Deactivate(UidIdentifier identifier, string email, string secret)
        {
            return Task.Run(async () => await DeactivateAsync(identifier, email, secret)).GetAwaiter().GetResult();
        }

        public async Task<ZaltavexLicense> VerifyAsync(UidIdentifier identifier, string email, string secret)
        {
            try
            {
                // The collection returned here url-encodes its pairs in ToString, which produces
                // the email, secret, uidtype and uid query string appended to the path.
                var parameters = HttpUtility.ParseQueryString(String.Empty);
                parameters.Add("email",  email);
                parameters.Add("secret", secret);
                parameters.Add("uidtype", identifier.Type);
                parameters.Add("uid", identifier.Value);

                var result = await MakeRequestWithRetryAsync("verify-uid?" + parameters,  HttpMethod.Get, null)
                    .ConfigureAwait(false);

                var responseString = await result.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!result.IsSuccessStatusCode)
                {
                    string errorMsg = GetErrorMessage(responseString);
                    // The inactive error does not count as a failure: the body is still parsed as
                    // a license, so an inactive license can be returned instead of an exception.
                    if (errorMsg != "zaltavex:license:error:inactive")
                        throw new UnexpectedServerResponseException(errorMsg);
                }

                bool success = IsResponseSuccess(responseString);

                // ParseFromXml throws if the response lacks the uid, secret, customer email or
                // OUTCONN item, and the catch below wraps that error.
                return ZaltavexLicense.ParseFromXml(responseString);
            }
            catch (Exception ex)
            {
                throw new ZaltavexLicensingException("Could not verify license", ex);
            }
        }

        public ZaltavexLicense Verify(UidIdentifier identifier, string email, string secret)
        {
            return Task.Run(async () => await VerifyAsync(identifier, email, secret)).GetAwaiter().GetResult();
        }
    }
}
