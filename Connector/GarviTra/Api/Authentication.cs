using Zaltavex.GarviTra.Log;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Zaltavex.GarviTra.Api
{
    /// <summary>
    /// Authenticate with user's credentials
    /// </summary>
    public class Authentication
    {
        /// <summary>
        /// Url of Zaltavex server. Contains hostname
        /// </summary>
        public static string Url { get; private set; }

        /// <summary>
        /// SessionId of logget client user. It is before commands that it needs to be authenticated.
        /// </summary>
        public string Sid { get; private set; }

        /// <summary>
        /// User's credentials of authenticated user
        /// </summary>
        public Credential Credential { get; set; }

        /// <summary>
        /// User is authenticated
        /// </summary>
        public bool IsAuthorized { get; private set; }

        /// <summary>
        /// Server requires to put 2FA code
        /// </summary>
        public bool NeedTwoFA { get; private set; }

        /// <summary>
        /// Putted 2FA code is invalid
        /// </summary>
        public bool IsCodeInvalid { get; private set; } = true;

        /// <summary>
        /// Token returned by getauthtoken; GetSessionId exchanges it for the sid.
        /// </summary>
        private string m_AuthenticationId;

        /// <summary>
        /// Constructor for authentication
        /// </summary>
        /// <param name="email">Account email</param>
        /// <param name="password">Accoutn password</param>
        /// <param name="hostname">Zaltavex hostname</param>
        /// <param name="port">Optional port appended to the hostname</param>
        /// <param name="func">Asks for the 2FA code; gets whether the previous code was invalid, returns null to cancel</param>
        /// <param name="authtype">Type of authentication. 0-Plain password (default), 1-MD5 with hashid</param>
        /// <param name="persistentlogin">Use persistent login. 0-False, 1-True (default)</param>
        public Authentication(string email, string password, string hostname, string port, Func<bool, string> func = null, int authtype = 0, int persistentlogin = 1)
        {
            // Stores the bare hostname; the port is appended only to Url.
            Credential = new Credential(email, password, hostname, authtype, persistentlogin);
            hostname += (String.IsNullOrEmpty(port)) ? "" : ":" + port;
            // Url is static, so a second Authentication instance retargets every instance,
            // including PropertyAccess.
            Url = $"https://{hostname}/zaltavexapi/";
           
            // The first attempt is sent without a code. The server's reply sets NeedTwoFA and
            // IsCodeInvalid.
            m_AuthenticationId = GetAuthenticationId(Credential.Authtype, Credential.PersistentLogin);
           
            bool isCodeInvalid = false;
            // Loops until the server reports neither condition. The callback receives whether the
            // previous code was rejected; on the first prompt that value is false.
            while(NeedTwoFA || IsCodeInvalid)
            {
                string code = func?.Invoke(isCodeInvalid);
                if(code == null)
                {
                    // With no callback, or when it returns null, the constructor returns before
                    // GetAuth, so Sid stays null and IsAuthorized stays false.
                    return;
                }
                // Sends authtype 1 here, but GetAuthenticationId always puts 0 in the request.
                m_AuthenticationId = GetAuthenticationId(1, Credential.PersistentLogin, code);
                isCodeInvalid = IsCodeInvalid;
            }
           
            GetAuth();
        }

        private void GetAuth()
        {
            try
            {
                // Any empty sid counts as not authorized.
                Sid = GetSessionId();
                IsAuthorized = !String.IsNullOrEmpty(Sid);
            }
            catch (Exception e)
            {
                IsAuthorized = false;
                // Rethrows with only the message; the original exception type and stack are
                // dropped.
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Returns the authtoken text, or null when the response has none. As a side effect it
        /// updates NeedTwoFA and IsCodeInvalid from the response.
        /// </summary>
        private string GetAuthenticationId(int authtype, int persistentLogin, string digest = "")
        {
            //Xml for get authentication token
            string xml = String.Format("<iq format='text/xml'><query xmlns='admin:iq:rpc'>" +
                                       "<commandname>getauthtoken</commandname>" +
                                            "<commandparams>" +
                                                "<email>{0}</email>" +
                                                "<password>{1}</password>" +
                                                "<authtype>{2}</authtype>" +
                                                "<persistentlogin>{3}</persistentlogin>"
                                                + (String.IsNullOrEmpty(digest) ? "" : "<totpcode>" + SecurityElement.Escape(digest) + "</totpcode>")
                                            + "</commandparams>" +
                                       "</query></iq>",
                    SecurityElement.Escape(Credential.Email),
                    SecurityElement.Escape(Credential.Password),
                    0,//0-plain password, 1-md5 with hashid, 2-cram md5 with hashid
                    persistentLogin); //0-password is remembered only for this session, 1-Password is remembered for future sessions.

            //Get reponse from server
            XmlDocument xmlDoc = ResponseRequestFromApi(xml);

            //Get Id of authention
            XDocument messages = XDocument.Parse(xmlDoc.SelectSingleNode("iq")?.InnerXml);
            // The reply is parsed a second time with LINQ to XML. XDocument.Parse throws when the
            // response was empty, because the iq node is then missing.
            XNamespace adm = "admin:iq:rpc";

            XmlNode nodeiq = xmlDoc.SelectSingleNode("iq") ?? throw new ZaltavexApiException("Property siq not found in XML authenticatetoken");
            try
            {
                // The two-factor states are found by substring match on the raw response XML.
                NeedTwoFA = nodeiq.InnerXml?.Contains("auth_two_factor_required") ?? false;
                IsCodeInvalid = nodeiq.InnerXml?.Contains("auth_two_factor_invalid") ?? false;

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                nsmgr.AddNamespace("zaltavex", "admin:iq:rpc");
                var nodeAuthtoken = xmlDoc.SelectSingleNode("//zaltavex:authtoken", nsmgr)?.InnerText;
                return messages.Descendants(adm + "authtoken").FirstOrDefault()?.Value;
            }
            catch (Exception e)
            {
                // Only a call with plain auth and non-persistent login turns a parse failure into
                // an exception; any other combination returns null.
                if (authtype == 0 && persistentLogin == 0)
                {
                    throw new ZaltavexApiException("Property authtoken not found in XML getauthtoken", e);
                }
                else
                    return null;
            }
        }

        private string GetSessionId()
        {
            //Xml for get session id
            string xml = String.Format("<iq><query xmlns='admin:iq:rpc'>" +
                                      "<commandname>authenticatetoken</commandname>" +
                                           "<commandparams><token>{0}</token></commandparams>" +
                                      "</query></iq>", m_AuthenticationId);

            //Get response from server
            XmlDocument xmlDoc = ResponseRequestFromApi(xml);

            // Requires a root iq element; an empty response document fails here.
            XmlNode node = xmlDoc.SelectSingleNode("iq") ?? throw new ZaltavexApiException("Property siq not found in XML authenticatetoken");
            
            // Returns null when the server omits the sid attribute.
            XmlAttribute idVal = node.Attributes["sid"];

            return idVal?.Value;
        }

        /// <summary>
        /// Returns the server's hashid challenge, or an empty string when it is absent.
        /// </summary>
        private string GetHash()
        {
            //Xml for get hash
            string xml = "<iq><query xmlns='admin:iq:rpc'>" +
                         "<commandname>getauthchallenge</commandname>" +
                              "<commandparams> " +
                                      "<authtype>1</authtype>" +
                              " </commandparams>" +
                         "</query></iq>";

            //Get reponse from server
            XmlDocument xmlDoc = ResponseRequestFromApi(xml);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("zaltavex", "admin:iq:rpc");

            return xmlDoc.SelectSingleNode("//zaltavex:hashid", nsmgr)?.InnerText ?? string.Empty;
        }

        /// <summary>
        /// Posts the XML to Url and returns the parsed reply. On a non-OK status or unparsable
        /// content it returns an empty XmlDocument, and only the parse failure is logged. Network
        /// errors and HTTP errors propagate from GetResponse.
        /// </summary>
        public XmlDocument ResponseRequestFromApi(string xml)
        {
            byte[] data;

            //The response from server will be insert to this XmlDocument
            XmlDocument response = new XmlDocument();

            //Create HttpWebRequest
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
            data = Encoding.UTF8.GetBytes(xml);
            // Also sends the account credentials as HTTP credentials on every call.
            request.Credentials = new NetworkCredential(Credential.Email, Credential.Password);
            request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.Default);
            request.ContentType = "text/xml; encoding='utf-8'";
            request.Method = "POST";
            request.ContentLength = data.Length;
            // Timeout in milliseconds, so each call is limited to 15 s.
            request.Timeout = 15000;

            //Get Request stream and write xml to the current request
            Stream stream = request.GetRequestStream();
            stream.Write(data, 0, data.Length);
            // The request stream must be closed before GetResponse sends the body.
            stream.Close();

            //Get response
            HttpWebResponse resp = (HttpWebResponse)request.GetResponse();
            if (resp.StatusCode == HttpStatusCode.OK)
            {
                //If there is response, it return to XmlDocument
                try
                {
                    Stream responseStream = resp.GetResponseStream();
                    string str = new StreamReader(responseStream).ReadToEnd();
                    response.LoadXml(str);
                }
                catch
                {
                    Logger.Instance.WriteLog("Error response of POST request from server");
                }
            }

            //Return response from server
            return response;
        }
    }
}
