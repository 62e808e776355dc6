// Stand-in for the groupware server: its HTTP and HTTPS service (a small HTTP/1.1 server on a
// TcpListener, so the same code serves TLS with the generated certificate). Not part of the
// product. Each answer comes from the Store, in the form its caller in the project parses:
//   POST /zaltavexapi/                       the admin API (Authentication, PropertyAccess):
//       <iq><query xmlns="admin:iq:rpc"><commandname>NAME</commandname><commandparams>..</commandparams></query></iq>
//       getauthtoken (email, password)  -> <result><authtoken>T</authtoken></result>
//       authenticatetoken (token)       -> <iq sid="S" type="result">..
//       getmyproperties / getaccountproperties (accountemail, accountpropertylist/item/propname)
//                                       -> <result><item><apiproperty><propname>P</propname></apiproperty>
//                                          <propertyval><classname>tpropertystring</classname><val>V</val></propertyval></item>..
//                                          (tpropertynovalue when unset, tpropertystringlist with <val><item>.. for lines)
//       setaccountproperties            -> <result>1</result>
//       getaccountsinfolist (domainstr) -> <result><item><name/><admintype/></item>..
//       getrulesinfolist (who, offset, count) -> <result><item><ruleid>N</ruleid><title>T</title></item>..
//       getrule (who, ruleid)           -> <result><ruleid>N</ruleid> and the rule's elements as added
//                                          (title, active, conditions/item.., actions/item..)</result>
//       addrule (who, rulesettings)     -> <result>1</result> (the rule kept under a new id)
//       deleterule (who, ruleid)        -> <result>1</result>
//       (who is the account itself; another account only for an administrator)
//   GET /webmail/server/signature.php?email=E   (Basic auth)  <signatures><signature name="N">html</signature>..</signatures>
//   GET /webmail/request/?method=subscribe|unsubscribe&user=U&folder=F   (Basic auth) 200, or 403 with the reason
//   GET /smartdiscover/?email=E   (Basic auth of that account) the settings the setup wizard fills in:
//       <smartdiscover><details><emailaddress/><displayname/><incomingserver/><incominglogin/><incomingport/>
//       <incomingusessl/><incomingusetls/><outgoingserver/><outgoinglogin/><outgoingport/><outgoingusessl/>
//       <outgoingusetls/><httpsport/></details></smartdiscover>   (booleans "true"/"false"; no licence: none is served)
//   GET any other path: a stored file (documents' web links, update downloads); paths under /webdav/
//   need Basic auth. PUT stores a file there (Basic auth).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace GroupwareServer
{
    public class HttpServer
    {
        private static readonly XNamespace Rpc = "admin:iq:rpc";
        private readonly Store m_store;
        private readonly X509Certificate2 m_certificate;
        private readonly Dictionary<string, string> m_tokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> m_sessions = new Dictionary<string, string>();

        public HttpServer(Store store, X509Certificate2 certificate)
        {
            m_store = store;
            m_certificate = certificate;
        }

        private class Request
        {
            public string Method, Path, Host;
            public Dictionary<string, string> Query = new Dictionary<string, string>();
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body = new byte[0];
        }

        private class Response
        {
            public int Status = 200;
            public string ContentType = "text/xml; charset=utf-8";
            public byte[] Body = new byte[0];
            public bool Challenge;

            public static Response Text(int status, string text, string type = "text/plain; charset=utf-8")
            {
                return new Response { Status = status, Body = Encoding.UTF8.GetBytes(text), ContentType = type };
            }
        }

        public void Serve(TcpClient client, bool tls)
        {
            try
            {
                Stream stream = client.GetStream();
                if (tls)
                {
                    var ssl = new SslStream(stream, false);
                    ssl.AuthenticateAsServer(m_certificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                    stream = ssl;
                }
                var reader = new LineReader(stream);
                string first = reader.ReadLine();
                if (string.IsNullOrEmpty(first)) return;
                string[] parts = first.Split(' ');
                var request = new Request { Method = parts[0].ToUpperInvariant() };
                string target = parts.Length > 1 ? parts[1] : "/";
                if (target.StartsWith("http")) target = new Uri(target).PathAndQuery;
                int question = target.IndexOf('?');
                request.Path = Uri.UnescapeDataString(question < 0 ? target : target.Substring(0, question));
                if (question >= 0)
                {
                    foreach (string pair in target.Substring(question + 1).Split('&').Where(p => p.Length > 0))
                    {
                        int eq = pair.IndexOf('=');
                        Func<string, string> decode = s => Uri.UnescapeDataString(s.Replace('+', ' '));
                        request.Query[decode(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : decode(pair.Substring(eq + 1));
                    }
                }
                string line;
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                string host;
                request.Host = request.Headers.TryGetValue("Host", out host) ? host.Split(':')[0] : "127.0.0.1";
                string length, expect;
                if (request.Headers.TryGetValue("Content-Length", out length) && int.Parse(length, CultureInfo.InvariantCulture) > 0)
                {
                    if (request.Headers.TryGetValue("Expect", out expect) && expect.ToLowerInvariant().Contains("100-continue"))
                    {
                        Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    }
                    request.Body = reader.ReadExact(int.Parse(length, CultureInfo.InvariantCulture));
                }
                Response response;
                try
                {
                    lock (m_store.Lock) response = Handle(request);
                }
                catch (Exception e)
                {
                    response = Response.Text(500, e.Message);
                }
                var head = new StringBuilder();
                head.Append("HTTP/1.1 " + response.Status + " " + Reason(response.Status) + "\r\n");
                head.Append("Content-Type: " + response.ContentType + "\r\n");
                head.Append("Content-Length: " + response.Body.Length + "\r\n");
                if (response.Challenge) head.Append("WWW-Authenticate: Basic realm=\"groupware\"\r\n");
                head.Append("Connection: close\r\n\r\n");
                Write(stream, Encoding.ASCII.GetBytes(head.ToString()));
                if (request.Method != "HEAD") Write(stream, response.Body);
                stream.Flush();
            }
            catch (Exception)
            {
                // The client went away.
            }
            finally
            {
                client.Close();
            }
        }

        private static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 201: return "Created";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                default: return "Error";
            }
        }

        private User BasicUser(Request request)
        {
            string header;
            if (!request.Headers.TryGetValue("Authorization", out header) || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
            string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            int colon = pair.IndexOf(':');
            return colon < 0 ? null : m_store.Login(pair.Substring(0, colon), pair.Substring(colon + 1));
        }

        private Response Handle(Request request)
        {
            string path = request.Path.ToLowerInvariant();
            if (path.TrimEnd('/') == "/zaltavexapi" && request.Method == "POST") return Api(request);
            bool webdav = path.StartsWith("/webdav/");
            bool needsUser = webdav || path.StartsWith("/webmail/") || path.TrimEnd('/') == "/smartdiscover" || request.Method == "PUT";
            User user = needsUser ? BasicUser(request) : null;
            if (needsUser && user == null) return new Response { Status = 401, Challenge = true, Body = Encoding.UTF8.GetBytes("Authorization required") };
            if (path == "/webmail/server/signature.php")
            {
                string email;
                if (request.Query.TryGetValue("email", out email) && !user.Matches(email)) return Response.Text(403, "Not your account");
                var doc = new XElement("signatures", user.Signatures.Select(s => new XElement("signature", new XAttribute("name", s.Name), s.Html)));
                return Xml(doc.ToString());
            }
            if (path.TrimEnd('/') == "/webmail/request")
            {
                string method = Get(request, "method");
                if (method != "subscribe" && method != "unsubscribe") return Response.Text(400, "Unknown method");
                string error = m_store.Subscribe(user, Get(request, "user"), Get(request, "folder"), method == "subscribe");
                if (error != null) return Response.Text(403, error);
                m_store.Save();
                return Response.Text(200, "OK");
            }
            if (path.TrimEnd('/') == "/smartdiscover")
            {
                string email = Get(request, "email");
                if (email != "" && !user.Matches(email)) return Response.Text(403, "Not your account");
                return Xml(SmartDiscover(user, request.Host).ToString());
            }
            if (request.Method == "PUT")
            {
                StoredFile file = m_store.FindFile(request.Path);
                if (file == null) m_store.Data.Files.Add(file = new StoredFile { Path = request.Path });
                file.Data = request.Body;
                file.LocalFile = null;
                m_store.Save();
                return Response.Text(201, "Created");
            }
            StoredFile found = m_store.FindFile(request.Path);
            if (found == null || (request.Method != "GET" && request.Method != "HEAD")) return Response.Text(404, "Not found");
            return new Response { Body = found.LocalFile != null ? File.ReadAllBytes(found.LocalFile) : found.Data, ContentType = "application/octet-stream" };
        }

        private static string Get(Request request, string name)
        {
            string value;
            return request.Query.TryGetValue(name, out value) ? value : "";
        }

        private static Response Xml(string xml)
        {
            return Response.Text(200, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + xml, "text/xml; charset=utf-8");
        }

        private XElement SmartDiscover(User user, string host)
        {
            StoreData d = m_store.Data;
            bool tls = m_certificate != null;
            Func<bool, string> flag = b => b ? "true" : "false";
            return new XElement("smartdiscover", new XElement("details",
                new XElement("emailaddress", user.Email), new XElement("displayname", user.Name),
                new XElement("incomingserver", host), new XElement("incominglogin", user.Email),
                new XElement("incomingport", d.ImapPort),
                new XElement("incomingusessl", "false"), new XElement("incomingusetls", flag(tls)),
                new XElement("outgoingserver", host), new XElement("outgoinglogin", user.Email),
                new XElement("outgoingport", d.SmtpPort), new XElement("outgoingusessl", "false"), new XElement("outgoingusetls", "false"),
                new XElement("httpsport", d.HttpsPort)));
        }

        // ----- the admin API -----

        private static Response Iq(string sid, string type, params object[] result)
        {
            var iq = new XElement("iq", new XAttribute("type", type), new XElement(Rpc + "query", result));
            if (sid != null) iq.Add(new XAttribute("sid", sid));
            return Xml(iq.ToString(SaveOptions.DisableFormatting));
        }

        private static Response IqError(string uid, string text)
        {
            return Iq(null, "error", new XElement(Rpc + "error", new XAttribute("uid", uid), text));
        }

        private static string Param(XElement query, string name)
        {
            XElement element = query.Descendants().FirstOrDefault(e => e.Name.LocalName == name);
            return element == null ? "" : element.Value;
        }

        private Response Api(Request request)
        {
            XElement iq;
            try
            {
                iq = XElement.Parse(Encoding.UTF8.GetString(request.Body));
            }
            catch (XmlException e)
            {
                return IqError("xml_error", e.Message);
            }
            string command = Param(iq, "commandname").Trim().ToLowerInvariant();
            if (command == "getauthtoken")
            {
                User user = m_store.Login(Param(iq, "email"), Param(iq, "password"));
                if (user == null) return IqError("auth_failed", "Wrong e-mail or password");
                string token = Guid.NewGuid().ToString("N");
                m_tokens[token] = user.Email;
                return Iq(null, "result", new XElement(Rpc + "result", new XElement(Rpc + "authtoken", token)));
            }
            if (command == "authenticatetoken")
            {
                string email;
                if (!m_tokens.TryGetValue(Param(iq, "token"), out email)) return IqError("auth_failed", "Unknown token");
                string sid = Guid.NewGuid().ToString("N");
                m_sessions[sid] = email;
                return Iq(sid, "result", new XElement(Rpc + "result", "1"));
            }
            XAttribute sidAttribute = iq.Attribute("sid");
            string sessionEmail;
            if (sidAttribute == null || !m_sessions.TryGetValue(sidAttribute.Value, out sessionEmail)) return IqError("session_invalid", "Not logged in");
            User me = m_store.FindUser(sessionEmail);
            string sidValue = sidAttribute.Value;
            switch (command)
            {
                case "getmyproperties":
                case "getaccountproperties":
                    string accountEmail = Param(iq, "accountemail");
                    User account = accountEmail == "" ? me : m_store.FindUser(accountEmail);
                    if (account == null) return IqError("account_unknown", "No such account");
                    if (account != me && Property(me, "admintype") == "0") return IqError("access_denied", "Not an administrator");
                    var items = iq.Descendants().Where(e => e.Name.LocalName == "propname").Select(e => e.Value).ToList();
                    return Iq(sidValue, "result", new XElement(Rpc + "result", items.Select(name => PropertyItem(account, name))));
                case "setaccountproperties":
                    foreach (XElement item in iq.Descendants().Where(e => e.Name.LocalName == "item" && e.Elements().Any(c => c.Name.LocalName == "propertyval")))
                    {
                        string name = Param(item, "propname");
                        string value = item.Elements().First(c => c.Name.LocalName == "propertyval").Value;
                        me.Properties.RemoveAll(p => p.Name == name);
                        me.Properties.Add(new Prop(name, value));
                    }
                    m_store.Save();
                    return Iq(sidValue, "result", new XElement(Rpc + "result", "1"));
                case "getaccountsinfolist":
                    string domain = Param(iq, "domainstr"), mask = Param(iq, "namemask");
                    var users = m_store.Data.Users.Where(u => u.Email.EndsWith("@" + domain, StringComparison.OrdinalIgnoreCase)
                        && (mask == "" || u.Email.IndexOf(mask.Trim('*'), StringComparison.OrdinalIgnoreCase) >= 0));
                    return Iq(sidValue, "result", new XElement(Rpc + "result", users.Select(u => new XElement(Rpc + "item",
                        new XElement(Rpc + "name", u.Email), new XElement(Rpc + "fullname", u.Name), new XElement(Rpc + "admintype", Property(u, "admintype"))))));
                case "getrulesinfolist":
                case "getrule":
                case "addrule":
                case "deleterule":
                    User owner = RuleOwner(iq, me);
                    if (owner == null) return IqError("access_denied", "No such account or not an administrator");
                    return Rules(command, iq, owner, sidValue);
                default:
                    return IqError("command_unknown", "Unknown command " + command);
            }
        }

        /// <summary>The account a rule command names in who: one's own, another only for an administrator; else null.</summary>
        private User RuleOwner(XElement iq, User me)
        {
            string who = Param(iq, "who");
            User owner = who == "" ? me : m_store.FindUser(who);
            return owner == me || Property(me, "admintype") != "0" ? owner : null;
        }

        /// <summary>The four rule commands over the owner's rules; a rule is kept as its rulesettings element.</summary>
        private Response Rules(string command, XElement iq, User owner, string sid)
        {
            Rule rule = owner.Rules.FirstOrDefault(r => r.Id == Param(iq, "ruleid"));
            switch (command)
            {
                case "getrulesinfolist":
                    int offset, count;
                    int.TryParse(Param(iq, "offset"), out offset);
                    if (!int.TryParse(Param(iq, "count"), out count)) count = int.MaxValue;
                    return Iq(sid, "result", new XElement(Rpc + "result", owner.Rules.Skip(offset).Take(count).Select(r => new XElement(Rpc + "item",
                        new XElement(Rpc + "ruleid", r.Id), XElement.Parse(r.Settings).Elements(Rpc + "title")))));
                case "getrule":
                    if (rule == null) return IqError("rule_unknown", "No such rule");
                    return Iq(sid, "result", new XElement(Rpc + "result", new XElement(Rpc + "ruleid", rule.Id), XElement.Parse(rule.Settings).Elements()));
                case "addrule":
                    XElement settings = iq.Descendants(Rpc + "rulesettings").FirstOrDefault();
                    if (settings == null || !settings.HasElements) return IqError("rule_invalid", "No rule settings");
                    owner.Rules.Add(new Rule { Id = (m_store.Data.NextRuleId++).ToString(CultureInfo.InvariantCulture), Settings = settings.ToString(SaveOptions.DisableFormatting) });
                    break;
                default:
                    if (rule == null) return IqError("rule_unknown", "No such rule");
                    owner.Rules.Remove(rule);
                    break;
            }
            m_store.Save();
            return Iq(sid, "result", new XElement(Rpc + "result", "1"));
        }

        private static string Property(User user, string name)
        {
            Prop prop = user.Properties.FirstOrDefault(p => p.Name == name);
            return prop != null ? prop.Value : name == "admintype" ? "0" : null;
        }

        private static XElement PropertyItem(User user, string name)
        {
            string value = Property(user, name);
            XElement propertyValue;
            if (value == null)
            {
                propertyValue = new XElement(Rpc + "propertyval", new XElement(Rpc + "classname", "tpropertynovalue"));
            }
            else if (value.Contains("\n"))
            {
                propertyValue = new XElement(Rpc + "propertyval", new XElement(Rpc + "classname", "tpropertystringlist"),
                    new XElement(Rpc + "val", value.Split('\n').Where(v => v.Length > 0).Select(v => new XElement(Rpc + "item", v))));
            }
            else
            {
                propertyValue = new XElement(Rpc + "propertyval", new XElement(Rpc + "classname", "tpropertystring"), new XElement(Rpc + "val", value));
            }
            return new XElement(Rpc + "item", new XElement(Rpc + "apiproperty", new XElement(Rpc + "propname", name)), propertyValue);
        }
    }
}
