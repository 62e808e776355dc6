/*
 * Checks IMAP server settings by connecting, optionally securing the line, and reading the
 * greeting and CAPABILITY. It then logs in with CRAM-MD5 when the server offers it, or plain LOGIN
 * otherwise, and reports an ImapTestError. BeginImapTest runs DoImapTest on a thread-pool worker,
 * which records its outcome in m_error and closes the socket. ImapTestCallback then posts
 * ImapTestCompleted through the AsyncOperation captured at start, so handlers run on the starting
 * thread's synchronization context. Commands carry the IWTEST tag, and replies are read one line
 * at a time.
 */
using Zaltavex.OutlookConnectorCommunication.Core;
using Zaltavex.OutlookConnectorDefs.Interfaces.Certificates;
using Zaltavex.OutlookConnectorDefs.Objects;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Setup.Core
{
    public class ImapTest
    {
        private ImapTestAsyncCompletedEventHandler m_imapTestCompleted;
        private Timer m_timeoutTimer;
        private TcpClient m_client;
        /// <summary>
        /// Outcome of the current run. It is reset to None at the start of DoImapTest and read by
        /// ImapTestCallback after the worker ends.
        /// </summary>
        private ImapTestError m_error;
        private InstallerConfig.LineSecurity m_lineSecurity;
        /// <summary>
        /// Shared by SendCommand, the ResponseBuffer and the CRAM and LOGOUT writes. STARTTLS hands
        /// it the TLS stream through AttachStream.
        /// </summary>
        private StreamOperator m_streamOperator;
        private ICertificateValidation m_validator;

        private bool m_isRunning;
        private string m_hostname;
        private string m_username;
        private string m_password;
        private int m_port;

        private const string m_prefix = "IWTEST";

        public bool IsRunning
        {
            get
            {
                return m_isRunning;
            }
        }

        protected object Locker
        {
            get
            {
                return m_locker;
            }
        }

        public event ImapTestAsyncCompletedEventHandler ImapTestCompleted
        {
            add
            {
                lock (Locker)
                {
                    m_imapTestCompleted += value;
                }
            }
            remove
            {
                lock (Locker)
                {
                    m_imapTestCompleted -= value;
                }
            }
        }

        private delegate void ImapTestDelegate();

        public enum ImapTestError
        {
            None = 0,
            CannotConnect,
            InvalidCredentials,
            InvalidCertificate,
            UnsupportedServer
        }

        public class ImapTestAsyncCompletedEventArgs : AsyncCompletedEventArgs
        {
            /// <summary>
            /// DataPack is always an empty ImapTestResult here. ErrorText carries the ImapTestError
            /// code, not text.
            /// </summary>
            public ImapTest.ImapTestResult DataPack { get; private set; }

            public ImapTestError ErrorText { get; private set; }

            public ImapTestAsyncCompletedEventArgs(ImapTestResult smartDiscoverDetails, bool cancelled)
                : this(smartDiscoverDetails, cancelled, ImapTestError.None)
            {
            }

            public ImapTestAsyncCompletedEventArgs(ImapTestResult smartDiscoverDetails, bool cancelled, ImapTestError error)
                : base(null, cancelled, null)
            {
                DataPack = smartDiscoverDetails;
                ErrorText = error;
            }
        }

        public delegate void ImapTestAsyncCompletedEventHandler(object sender, ImapTestAsyncCompletedEventArgs e);

        private readonly object m_locker = new object();

        public ImapTest(string hostname, string username, string password, InstallerConfig.LineSecurity lineSecurity, int port, ICertificateValidation validator)
        {
            m_hostname = hostname;
            m_username = username;
            m_password = password;
            m_validator = validator;
            m_lineSecurity = lineSecurity;
            m_port = port;
        }

        /// <summary>
        /// BeginInvoke runs DoImapTest on a thread-pool thread, and the AsyncOperation captures the
        /// caller's synchronization context for the completion. m_isRunning is set inside the same
        /// lock the callback takes, so even a test that finishes at once cannot clear the flag
        /// before it is set.
        /// </summary>
        public IAsyncResult BeginImapTest()
        {
            IAsyncResult result = null;
            lock (Locker)
            {
                ImapTestDelegate worker = new ImapTestDelegate(DoImapTest);
                result = worker.BeginInvoke(ImapTestCallback, AsyncOperationManager.CreateOperation(null));
                m_isRunning = true;
            }
            return result;
        }

        private Stream SslNegotiation(Stream stream)
        {
            // The page asks about a certificate not trusted yet; the host name tells it which server.
            ZaltaVex.OutlookConnectorCommunication.Certificates.CertificateManager.Validator = m_validator;
            // The callback passes the framework's policy errors, together with the host name, to
            // the certificate manager, which decides. A rejected certificate makes
            // AuthenticateAsClient throw AuthenticationException, which DoImapTest reports as
            // InvalidCertificate.
            SslStream sslStream = new SslStream(stream, true, new RemoteCertificateValidationCallback((sender, certificate, chain, errors) =>
                ZaltaVex.OutlookConnectorCommunication.Certificates.CertificateManager.CustomCertificateValidation(m_hostname, certificate, chain, errors)));
            // Offers TLS 1.0, 1.1 and 1.2 and skips revocation checking. A host-name mismatch
            // arrives in the callback's errors for the manager to judge.
            sslStream.AuthenticateAsClient(m_hostname, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
            return sslStream;
        }

        private void DoImapTest()
        {
            m_error = ImapTestError.None;
            m_timeoutTimer = new Timer(AbortClient);
            try
            {
                // Connects synchronously. Reads and writes each give up after 10000 ms (10
                // seconds), and such a timeout ends in the general catch as CannotConnect.
                m_client = new TcpClient(m_hostname, m_port)
                {
                    ReceiveTimeout = 10000,
                    SendTimeout = 10000
                };
                NetworkStream stream = m_client.GetStream();
                // Tls mode wraps the socket in TLS before the greeting. StartTls mode starts plain
                // and upgrades only after the STARTTLS command below.
                Stream desiredStream = m_lineSecurity == InstallerConfig.LineSecurity.Tls ? SslNegotiation(stream) : stream;
                m_streamOperator = new StreamOperator(desiredStream);
                ResponseBuffer responseBuffer = new ResponseBuffer(m_streamOperator);
                string response = responseBuffer.GetLine();
                // Each check needs the exact line prefix. Any other reply, or no reply, ends the
                // test as UnsupportedServer.
                if (ResponseIsValid(response, "* OK"))
                {
                    // These default to true. If CAPABILITY fails, the server is reported as
                    // unsupported.
                    bool isCramSupported = true;
                    bool isStarttlsSupported = true;
                    bool isStarttlsEstablished = true;
                    SendCommand("CAPABILITY");
                    response = responseBuffer.GetLine();
                    // Exactly one untagged CAPABILITY line is expected before the tagged IWTEST
                    // OK. A server that sends further untagged lines first fails the next check.
                    if (ResponseIsValid(response, "* CAPABILITY"))
                    {
                        // Detection is a substring test on the upper-cased line, so
                        // "auth=cram-md5" anywhere in it also counts.
                        string upper = response.ToUpper();
                        isCramSupported = upper.Contains("AUTH=CRAM-MD5");
                        isStarttlsSupported = upper.Contains("STARTTLS");
                        response = responseBuffer.GetLine();
                        if (ResponseIsValid(response, "IWTEST OK"))
                        {
                            // Only StartTls mode requires STARTTLS. If the server lacks it or
                            // refuses it, the test stops as UnsupportedServer before any
                            // credentials are sent.
                            if (m_lineSecurity == InstallerConfig.LineSecurity.StartTls)
                            {
                                if (isStarttlsSupported)
                                {
                                    SendCommand("STARTTLS");
                                    response = responseBuffer.GetLine();
                                    if (response.StartsWith("IWTEST OK"))
                                    {
                                        // TLS is negotiated over the same plain stream and passed
                                        // to m_streamOperator.AttachStream. The ResponseBuffer
                                        // created earlier was built on that same operator.
                                        m_streamOperator.AttachStream(SslNegotiation(desiredStream));
                                    }
                                    else
                                    {
                                        isStarttlsEstablished = false;
                                    }
                                }
                                else
                                {
                                    isStarttlsEstablished = false;
                                }
                            }
                            if (!isStarttlsEstablished)
                            {
                                m_error = ImapTestError.UnsupportedServer;
                            }
                            else if (isCramSupported)
                            {
                                // CRAM-MD5 is preferred whenever it is advertised, so the password
                                // itself is not sent. The server must answer with a "+ " challenge
                                // line.
                                SendCommand("AUTHENTICATE CRAM-MD5");
                                response = responseBuffer.GetLine();
                                if (ResponseIsValid(response, "+ "))
                                {
                                    string digest;
                                    if ((digest = GetDigest(response)) != null)
                                    {
                                        // The answer is sent untagged, as a bare continuation
                                        // line, and the next line decides between success and
                                        // InvalidCredentials.
                                        m_streamOperator.WriteStream(string.Format("{0}\r\n", CalculateResponse(digest)));
                                        EvaluateResponseAndLogout(responseBuffer.GetLine(), m_streamOperator);
                                    }
                                }
                                else
                                {
                                    m_error = ImapTestError.UnsupportedServer;
                                }
                            }
                            else
                            {
                                SendCommand(string.Format("LOGIN {0} {1}", QuoteImapString(m_username), QuoteImapString(m_password)));
                                EvaluateResponseAndLogout(responseBuffer.GetLine(), m_streamOperator);
                            }
                        }
                        else
                        {
                            m_error = ImapTestError.UnsupportedServer;
                        }
                    }
                    else
                    {
                        m_error = ImapTestError.UnsupportedServer;
                    }
                }
                else
                {
                    m_error = ImapTestError.UnsupportedServer;
                }
            }
            catch (WebException ex)
            {
                m_error = ((ex.Status == WebExceptionStatus.TrustFailure) ? ImapTestError.InvalidCertificate : ImapTestError.CannotConnect);
                Zaltavex.GarviTra.Log.Logger.WriteEx("IMAP test failed", ex);
            }
            catch (AuthenticationException ex2)
            {
                m_error = ImapTestError.InvalidCertificate;
                Zaltavex.GarviTra.Log.Logger.WriteEx("IMAP test failed", ex2);
            }
            catch (Exception ex3)
            {
                // Anything else, including socket errors and read or write timeouts, counts as
                // CannotConnect.
                m_error = ImapTestError.CannotConnect;
                Zaltavex.GarviTra.Log.Logger.WriteEx("IMAP test failed", ex3);
            }
            finally
            {
                // The socket is closed on every path before the worker returns, so the callback
                // always sees a closed client.
                CloseClient();
            }
            // The completion, carrying the error, is posted by the callback.
        }

        /// <summary>
        /// Null becomes an empty string and CR and LF are dropped. Backslashes are doubled before
        /// quotes are escaped, so the added escapes aren't doubled. Example: a\b"c becomes
        /// "a\\b\"c".
        /// </summary>
        private static string QuoteImapString(string value)
        {
            if (value == null)
            {
                value = string.Empty;
            }
            string escaped = value.Replace("\r", "").Replace("\n", "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            return string.Format("\"{0}\"", escaped);
        }

        /// <summary>
        /// Any reply other than the tagged OK is taken as wrong credentials. On success, LOGOUT is
        /// sent without waiting for the reply, because the socket is closed right after.
        /// </summary>
        private void EvaluateResponseAndLogout(string response, StreamOperator streamOperator)
        {
            if (!ResponseIsValid(response, "IWTEST OK"))
            {
                m_error = ImapTestError.InvalidCredentials;
                return;
            }
            streamOperator.WriteStream("IWTEST LOGOUT\r\n");
        }

        /// <summary>
        /// Locked because AbortClient, the timer callback, calls this as well as the worker's
        /// finally block.
        /// </summary>
        private void CloseClient()
        {
            lock (Locker)
            {
                if (m_client != null)
                {
                    m_client.Close();
                }
            }
        }

        /// <summary>
        /// with prefix IWTEST
        /// </summary>
        private void SendCommand(string command)
        {
            SendCommand(m_prefix, command);
        }

        private void SendCommand(string prefix, string command)
        {
            if (m_streamOperator != null)
            {
                m_streamOperator.WriteStream(string.Format("{0} {1}\r\n", prefix, command));
            }
        }

        private void AbortClient(object state)
        {
            CloseClient();
        }

        private bool ResponseIsValid(string response, string start)
        {
            return !string.IsNullOrEmpty(response) && response.StartsWith(start);
        }

        private string GetDigest(string response)
        {
            string digest = null;
            Regex expression = new Regex("\\+ (?<DIGEST>.*)");
            Match expressionMatch = expression.Match(response);
            if (expressionMatch.Success)
            {
                digest = expressionMatch.Groups["DIGEST"].Value;
            }
            return digest;
        }

        /// <summary>
        /// HMAC-MD5 keyed with the ASCII password bytes over the decoded challenge gives 16 bytes.
        /// BitConverter writes them as "AB-CD-...", which becomes 32 lowercase hex digits. The
        /// string "username hexdigest" is then Base64-encoded as the client reply.
        /// </summary>
        private string CalculateResponse(string digest)
        {
            HMACMD5 hmacmd = new HMACMD5(Encoding.ASCII.GetBytes(m_password));
            string hash = BitConverter.ToString(hmacmd.ComputeHash(Convert.FromBase64String(digest))).ToLowerInvariant().Replace("-", "");
            string toEncode = string.Format("{0} {1}", m_username, hash);
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(toEncode));
        }

        /// <summary>
        /// EndInvoke completes the delegate call. The completion always carries an empty
        /// ImapTestResult plus m_error and is posted to the context captured in BeginImapTest.
        /// </summary>
        private void ImapTestCallback(IAsyncResult asyncResult)
        {
            lock (Locker)
            {
                ((ImapTestDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate).EndInvoke(asyncResult);
                m_isRunning = false;
                ImapTestAsyncCompletedEventArgs args = new ImapTestAsyncCompletedEventArgs(new ImapTestResult(), false, m_error);
                ((AsyncOperation)asyncResult.AsyncState).PostOperationCompleted(delegate (object e)
                {
                    OnImapTestCompleted((ImapTestAsyncCompletedEventArgs)e);
                }, args);
            }
        }

        /// <summary>
        /// Copies the handler list under the lock and invokes the copy outside it, so a handler may
        /// subscribe or unsubscribe without deadlock.
        /// </summary>
        private void OnImapTestCompleted(ImapTestAsyncCompletedEventArgs e)
        {
            ImapTestAsyncCompletedEventHandler imapTestCompleted;
            lock (m_locker)
            {
                imapTestCompleted = m_imapTestCompleted;
            }
            if (imapTestCompleted != null)
            {
                imapTestCompleted(this, e);
            }
        }

        public class ImapTestResult
        {
            public ImapTestResult()
            {
            }
        }
    }
}
