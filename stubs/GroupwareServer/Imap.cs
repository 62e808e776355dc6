// Stand-in for the groupware server: its IMAP service (RFC 3501 with UIDPLUS, MOVE, CONDSTORE/QRESYNC,
// ACL, QUOTA, METADATA, SPECIAL-USE, XLIST, OBJECTID) over the Store. Not part of the product; it lets
// the add-in's IMAP client run here. Every reply comes from the store.
//
// ----- Wire forms: the reference the client's Cmd* classes follow -----
// Capabilities: IMAP4rev1 LITERAL+ UIDPLUS MOVE CONDSTORE QRESYNC ACL RIGHTS=kxte QUOTA METADATA
//   SPECIAL-USE XLIST UNSELECT OBJECTID; before login also STARTTLS (when TLS is on) and
//   AUTH=PLAIN AUTH=LOGIN AUTH=CRAM-MD5 (never LOGINDISABLED, no GSSAPI: AUTHENTICATE GSSAPI gets NO);
//   and the vendor names X-ZVX-SERVER X-ZVX-PRIVATEBUSY X-ZVX-PROVISIONS X-ZVX-DIAL X-ZVX-PASSWORD
//   X-ZVX-CONTACTS (SUGGESTED and SUBSCRIBED) X-ZVX-SUBSCRIBE (and UNSUBSCRIBE) X-ZVX-SETDEFAULT.
// OBJECTID (RFC 8474) is FETCH EMAILID only (no MAILBOXID, THREADID): every message has a stable id,
//   new on APPEND and on delivery, kept by COPY and MOVE, saved with the store:
//   * 3 FETCH (UID 7 EMAILID (M12) FLAGS (\Seen) MODSEQ (9))
// LOGIN succeeds with an expired password; X-ZVX-SERVER then says PASSEXPIRED 1.
// Mailbox names: own folders by name ("INBOX", "Calendar", "Work/Projects"), delimiter "/";
//   another user's folder "Other Users/<email>/<folder>", a public folder "Public Folders/<folder>".
// LIST / XLIST flags: \HasChildren \HasNoChildren \Noselect, special use \Sent \Drafts \Trash \Junk
//   (XLIST also \Inbox), the groupware type \X-Events \X-Contacts \X-Tasks \X-Notes \X-Journal
//   \X-Files (no type flag: mail), \X-Default on the default folder of its kind, \X-Shared on
//   another user's folder, \X-Public on a public one. XLIST ends each line with the folder id:
//   * XLIST (\HasNoChildren \X-Events \X-Default) "/" "Calendar" (X-ZVX-ID 7)
//   LIST and XLIST show own folders, subscribed folders of other users with the l right, and
//   public folders with the l right.
// CREATE "name" (USE (\X-Events)) creates a folder of that type (default: mail).
// METADATA: /shared/vendor/zaltavex/folderid on a mailbox is its folder id (read-only); every
//   other entry keeps what SETMETADATA stored, on a mailbox or on "" (per user), e.g. the tag
//   colours under /private/vendor/zaltavex/tagcolors on "".
// QUOTA: one root "" per user, STORAGE in KB: * QUOTAROOT "INBOX" "" and * QUOTA "" (STORAGE 12 1024);
//   a user without quota gets * QUOTAROOT "INBOX" with no root.
// ACL identifiers are user e-mail addresses and "anyone"; GETACL lists the entries set on the folder (not the
//   owner). A folder without entries of its own inherits its parent's rights: GETACL lists none, and
//   SETACL "folder" "@" "" (the inherit request) drops the folder's entries. A SETACL that gives a user a
//   first entry on a folder puts the invitation mail in that user's INBOX, with the header
//     X-ZVX-Share: method="subscribe" user="owner" folder="URL-encoded folder" right="N"
//                  url="http://host:http-port/webmail/request/?method=subscribe&user=..&folder=.."
//   N being the sum of 0x2 (ip), 0x4 (a), 0x8 (et), 0x10 (sw), 0x20 (r), 0x40 (l), 0x80 (k), 0x100 (x).
// Another user's folder is listed without the owner's special use and \X-Default; XLIST names its owner:
//   * XLIST (\HasNoChildren \X-Events \X-Shared) "/" "Other Users/alice@example.com/Calendar" (X-ZVX-ID 6 X-ZVX-OWNER "alice@example.com")
// Vendor commands (each is also a capability name, authenticated state unless noted):
//   X-ZVX-SERVER (any state)
//     * X-ZVX-SERVER (VERSION "10.4.0" PROTOCOL "100400" UPDATEVERSION "10.4.1"
//                     UPDATEURL "https://host/update/setup.exe" PASSEXPIRED 0 DATE "2026-12-13")
//     PASSEXPIRED is 1 when the logged-in user's password has expired; DATE is the server's date.
//   X-ZVX-PRIVATEBUSY             turns private busy on:    * X-ZVX-PRIVATEBUSY ON
//   X-ZVX-PROVISIONS              one line per provision:   * X-ZVX-PROVISION "name" "value" "timestamp" "mode"
//   X-ZVX-DIAL "number" "address" records the call; NO without a number
//   X-ZVX-PASSWORD "old" "new"    changes the password (clears expiry); NO when old is wrong or new empty
//   X-ZVX-SUGGESTED               the other users:          * X-ZVX-CONTACT "email" "name"
//   X-ZVX-SUBSCRIBED              users subscribed to one of the caller's folders: * X-ZVX-CONTACT "email" "name"
//   X-ZVX-SUBSCRIBE "email" "folder" / X-ZVX-UNSUBSCRIBE "email" "folder"
//                                 adds/removes that user's folder (email "public": a public folder)
//                                 in the caller's subscriptions; NO when missing or without the l right
//   X-ZVX-SETDEFAULT "mailbox"    makes an own folder the default of its type; NO otherwise
// Each ends with "<tag> OK ..." or "<tag> NO ..."; an unknown or malformed one with "<tag> BAD ...".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GroupwareServer
{
    /// <summary>One token of a command: an atom, a string (quoted or literal) or a list.</summary>
    public class Tok
    {
        public string S;
        public byte[] B;
        public List<Tok> L;
        public bool Atom;
        public bool IsNil { get { return Atom && S.Equals("NIL", StringComparison.OrdinalIgnoreCase); } }
        public string Up { get { return (S ?? "").ToUpperInvariant(); } }
    }

    public class ImapException : Exception
    {
        public readonly bool Bad;
        public ImapException(bool bad, string message) : base(message) { Bad = bad; }
    }

    /// <summary>Reads lines and literals from a connection; shared by the IMAP, SMTP and HTTP sessions.</summary>
    public class LineReader
    {
        private readonly byte[] m_buffer = new byte[16384];
        private int m_pos, m_len;
        public Stream Stream;

        public LineReader(Stream stream) { Stream = stream; }

        private bool Fill()
        {
            m_pos = 0;
            m_len = Stream.Read(m_buffer, 0, m_buffer.Length);
            return m_len > 0;
        }

        /// <summary>A line without its CRLF, or null at the end of the stream.</summary>
        public string ReadLine()
        {
            var bytes = new MemoryStream();
            while (true)
            {
                if (m_pos >= m_len && !Fill()) return bytes.Length > 0 ? Encoding.UTF8.GetString(bytes.ToArray()) : null;
                byte b = m_buffer[m_pos++];
                if (b == '\n') break;
                bytes.WriteByte(b);
            }
            byte[] line = bytes.ToArray();
            int length = line.Length > 0 && line[line.Length - 1] == '\r' ? line.Length - 1 : line.Length;
            return Encoding.UTF8.GetString(line, 0, length);
        }

        public byte[] ReadExact(int count)
        {
            var data = new byte[count];
            int done = 0;
            while (done < count)
            {
                if (m_pos >= m_len && !Fill()) throw new IOException("connection closed");
                int n = Math.Min(count - done, m_len - m_pos);
                Buffer.BlockCopy(m_buffer, m_pos, data, done, n);
                m_pos += n;
                done += n;
            }
            return data;
        }
    }

    public class ImapServer
    {
        public readonly Store Store;
        public readonly X509Certificate2 Certificate;

        public ImapServer(Store store, X509Certificate2 certificate)
        {
            Store = store;
            Certificate = certificate;
        }

        public void Serve(TcpClient client, bool implicitTls)
        {
            ImapSession session;
            try
            {
                session = new ImapSession(this, client, implicitTls);
            }
            catch (Exception)
            {
                client.Close();
                return;
            }
            session.Run();
        }
    }

    public class ImapSession
    {
        private const string OtherUsers = Store.OtherUsers;
        private const string PublicFolders = Store.PublicFolders;
        private const string FolderIdEntry = "/shared/vendor/zaltavex/folderid";
        private static readonly string[] Types = { "events", "contacts", "tasks", "notes", "journal", "files" };

        private readonly ImapServer m_server;
        private readonly Store m_store;
        private readonly TcpClient m_client;
        private Stream m_stream;
        private LineReader m_reader;
        private readonly MemoryStream m_out = new MemoryStream();
        private bool m_tls;
        private User m_user;
        private User m_owner;
        private Folder m_selected;
        private string m_selectedName;
        private bool m_readOnly;
        private List<uint> m_view = new List<uint>();
        private Dictionary<uint, ulong> m_reported = new Dictionary<uint, ulong>();
        private bool m_condstore, m_dirty, m_logout;

        public ImapSession(ImapServer server, TcpClient client, bool implicitTls)
        {
            m_server = server;
            m_store = server.Store;
            m_client = client;
            m_stream = client.GetStream();
            if (implicitTls)
            {
                StartTls();
            }
            m_reader = new LineReader(m_stream);
        }

        public void Run()
        {
            try
            {
                Send("* OK [CAPABILITY " + Capabilities() + "] Groupware stand-in IMAP ready");
                Flush();
                while (!m_logout)
                {
                    string line = m_reader.ReadLine();
                    if (line == null) break;
                    if (line.Trim().Length == 0) continue;
                    string tag = line.Split(' ')[0];
                    try
                    {
                        var parser = new Parser(this, line);
                        List<Tok> tokens = parser.All();
                        if (tokens.Count < 2) throw new ImapException(true, "Missing command");
                        Execute(tag, tokens[1].Up, tokens.Skip(2).ToList());
                    }
                    catch (ImapException e)
                    {
                        Send(tag + (e.Bad ? " BAD " : " NO ") + e.Message);
                    }
                    catch (IOException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        Send(tag + " BAD " + e.Message.Replace("\r", " ").Replace("\n", " "));
                    }
                    Flush();
                }
            }
            catch (Exception)
            {
                // The client went away.
            }
            finally
            {
                m_client.Close();
            }
        }

        // ----- output -----

        private void Send(string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
            m_out.Write(bytes, 0, bytes.Length);
        }

        private void SendRaw(byte[] bytes)
        {
            m_out.Write(bytes, 0, bytes.Length);
        }

        internal void Flush()
        {
            if (m_out.Length == 0) return;
            m_stream.Write(m_out.GetBuffer(), 0, (int)m_out.Length);
            m_stream.Flush();
            m_out.SetLength(0);
        }

        internal LineReader Reader { get { return m_reader; } }

        internal void Continue(string text)
        {
            Send("+ " + text);
            Flush();
        }

        public static string Quote(string s)
        {
            if (s == null) return "NIL";
            // Any non-ASCII text is sent as a UTF-8 literal, mailbox names included, and Resolve
            // takes incoming names just as they arrive; RFC 3501 (without UTF8=ACCEPT) writes
            // mailbox names in modified UTF-7 instead, so a folder "Entwürfe" travels there as
            // "Entw&APw-rfe" but here as a literal of its UTF-8 bytes.
            if (s.Any(c => c == '\r' || c == '\n' || c > 126 || c == 0))
            {
                return "{" + Encoding.UTF8.GetByteCount(s) + "}\r\n" + s;
            }
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string Date(DateTime date)
        {
            return date.ToUniversalTime().ToString("dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " +0000";
        }

        private string Capabilities()
        {
            var caps = new List<string> { "IMAP4rev1", "LITERAL+", "UIDPLUS", "MOVE", "CONDSTORE", "QRESYNC",
                "ACL", "RIGHTS=kxte", "QUOTA", "METADATA", "SPECIAL-USE", "XLIST", "UNSELECT", "OBJECTID" };
            if (!m_tls && m_server.Certificate != null && m_user == null) caps.Add("STARTTLS");
            if (m_user == null) caps.AddRange(new[] { "AUTH=PLAIN", "AUTH=LOGIN", "AUTH=CRAM-MD5" });
            caps.AddRange(new[] { "X-ZVX-SERVER", "X-ZVX-PRIVATEBUSY", "X-ZVX-PROVISIONS", "X-ZVX-DIAL", "X-ZVX-PASSWORD",
                "X-ZVX-CONTACTS", "X-ZVX-SUBSCRIBE", "X-ZVX-SETDEFAULT" });
            return string.Join(" ", caps);
        }

        // ----- command parsing -----

        /// <summary>Parses one command line, reading literals and the lines after them as it goes.</summary>
        private class Parser
        {
            private readonly ImapSession m_session;
            private string m_line;
            private int m_pos;

            public Parser(ImapSession session, string line)
            {
                m_session = session;
                m_line = line;
            }

            public List<Tok> All()
            {
                var list = new List<Tok>();
                while (true)
                {
                    SkipSpaces();
                    if (m_pos >= m_line.Length) return list;
                    list.Add(One());
                }
            }

            private void SkipSpaces()
            {
                while (m_pos < m_line.Length && m_line[m_pos] == ' ') m_pos++;
            }

            private Tok One()
            {
                char c = m_line[m_pos];
                if (c == '(')
                {
                    m_pos++;
                    var list = new Tok { L = new List<Tok>() };
                    while (true)
                    {
                        SkipSpaces();
                        if (m_pos >= m_line.Length) throw new ImapException(true, "Unclosed list");
                        if (m_line[m_pos] == ')')
                        {
                            m_pos++;
                            return list;
                        }
                        list.L.Add(One());
                    }
                }
                if (c == '"')
                {
                    var text = new StringBuilder();
                    m_pos++;
                    while (true)
                    {
                        if (m_pos >= m_line.Length) throw new ImapException(true, "Unclosed string");
                        char ch = m_line[m_pos++];
                        if (ch == '"') break;
                        if (ch == '\\' && m_pos < m_line.Length) ch = m_line[m_pos++];
                        text.Append(ch);
                    }
                    return new Tok { S = text.ToString() };
                }
                if (c == '{')
                {
                    int end = m_line.IndexOf('}', m_pos);
                    if (end < 0 || end != m_line.Length - 1) throw new ImapException(true, "Bad literal");
                    string count = m_line.Substring(m_pos + 1, end - m_pos - 1);
                    bool plus = count.EndsWith("+");
                    int size = int.Parse(count.TrimEnd('+'), CultureInfo.InvariantCulture);
                    if (!plus) m_session.Continue("Ready for literal data");
                    byte[] data = m_session.Reader.ReadExact(size);
                    m_line = m_session.Reader.ReadLine() ?? "";
                    m_pos = 0;
                    return new Tok { B = data, S = Encoding.UTF8.GetString(data) };
                }
                int start = m_pos, depth = 0;
                while (m_pos < m_line.Length)
                {
                    char ch = m_line[m_pos];
                    if (ch == '[') depth++;
                    else if (ch == ']') depth--;
                    else if (depth <= 0 && (ch == ' ' || ch == ')' || ch == '(')) break;
                    m_pos++;
                }
                if (m_pos == start) throw new ImapException(true, "Unexpected " + c);
                return new Tok { S = m_line.Substring(start, m_pos - start), Atom = true };
            }
        }

        private static Tok Arg(List<Tok> args, int index)
        {
            if (index >= args.Count) throw new ImapException(true, "Missing argument");
            return args[index];
        }

        private static List<Tok> Items(Tok tok)
        {
            return tok.L ?? new List<Tok> { tok };
        }

        // ----- dispatch -----

        private void Execute(string tag, string command, List<Tok> args)
        {
            bool uid = false;
            // The UID prefix is accepted in front of any command here, so "UID NOOP" or "UID LIST"
            // run as their plain forms; the grammar of RFC 3501 and its extensions allows UID only
            // before COPY, MOVE, FETCH, STORE, SEARCH and EXPUNGE.
            if (command == "UID")
            {
                uid = true;
                command = Arg(args, 0).Up;
                args = args.Skip(1).ToList();
            }
            switch (command)
            {
                case "CAPABILITY":
                    Send("* CAPABILITY " + Capabilities());
                    break;
                case "NOOP":
                case "CHECK":
                    break;
                case "LOGOUT":
                    Send("* BYE Logging out");
                    m_logout = true;
                    break;
                case "STARTTLS":
                    if (m_tls || m_server.Certificate == null || m_user != null) throw new ImapException(true, "TLS not available");
                    Send(tag + " OK Begin TLS negotiation now");
                    Flush();
                    try
                    {
                        StartTls();
                    }
                    catch (Exception e)
                    {
                        throw new IOException("TLS negotiation failed", e);
                    }
                    m_reader = new LineReader(m_stream);
                    return;
                case "LOGIN":
                    Login(Arg(args, 0).S, Arg(args, 1).S);
                    break;
                case "AUTHENTICATE":
                    Authenticate(args);
                    break;
                case "X-ZVX-SERVER":
                    lock (m_store.Lock)
                    {
                        StoreData d = m_store.Data;
                        Send(string.Format("* X-ZVX-SERVER (VERSION {0} PROTOCOL {1} UPDATEVERSION {2} UPDATEURL {3} PASSEXPIRED {4} DATE {5})",
                            Quote(d.Version), Quote(d.ProtocolVersion), Quote(d.UpdateVersion), Quote(d.UpdateUrl),
                            m_user != null && m_user.PasswordExpired ? 1 : 0, Quote(DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
                    }
                    break;
                default:
                    Authenticated();
                    lock (m_store.Lock)
                    {
                        m_dirty = false;
                        string text = Authenticated(command, args, uid);
                        // ENABLE reaches this line and gets BAD, although QRESYNC is in the
                        // capability list; RFC 7162 has a client send ENABLE QRESYNC before using
                        // it. Because of this, expunges keep coming as EXPUNGE lines from Pending,
                        // never as VANISHED.
                        if (text == null) throw new ImapException(true, "Unknown command " + command);
                        bool noExpunge = !uid && (command == "FETCH" || command == "STORE" || command == "SEARCH");
                        Pending(!noExpunge);
                        if (m_dirty) m_store.Save();
                        Send(tag + " OK " + text);
                    }
                    return;
            }
            if (m_selected != null)
            {
                lock (m_store.Lock) Pending(true);
            }
            Send(tag + " OK " + command + " completed");
        }

        private void Authenticated()
        {
            if (m_user == null) throw new ImapException(true, "Log in first");
        }

        private string Authenticated(string command, List<Tok> args, bool uid)
        {
            switch (command)
            {
                case "LIST":
                case "XLIST":
                    return List(command, args);
                case "LSUB":
                    return Lsub(args);
                case "SELECT":
                case "EXAMINE":
                    return Select(command == "EXAMINE", args);
                case "CREATE":
                    return Create(args);
                case "DELETE":
                    return Delete(Arg(args, 0).S);
                case "RENAME":
                    return Rename(Arg(args, 0).S, Arg(args, 1).S);
                case "SUBSCRIBE":
                    Resolve(Arg(args, 0).S);
                    if (!m_user.Subscriptions.Contains(Arg(args, 0).S)) m_user.Subscriptions.Add(Arg(args, 0).S);
                    m_dirty = true;
                    return "SUBSCRIBE completed";
                case "UNSUBSCRIBE":
                    if (!m_user.Subscriptions.Remove(Arg(args, 0).S)) throw new ImapException(false, "Not subscribed");
                    m_dirty = true;
                    return "UNSUBSCRIBE completed";
                case "APPEND":
                    return Append(args);
                case "GETACL":
                case "SETACL":
                case "DELETEACL":
                case "MYRIGHTS":
                    return Acl(command, args);
                case "GETQUOTAROOT":
                case "GETQUOTA":
                    return Quota(command, Arg(args, 0).S);
                case "GETMETADATA":
                    return GetMetadata(args);
                case "SETMETADATA":
                    return SetMetadata(args);
                case "X-ZVX-PRIVATEBUSY":
                    m_user.PrivateBusy = true;
                    m_dirty = true;
                    Send("* X-ZVX-PRIVATEBUSY ON");
                    return "X-ZVX-PRIVATEBUSY completed";
                case "X-ZVX-PROVISIONS":
                    foreach (Provision p in m_user.Provisions)
                    {
                        Send("* X-ZVX-PROVISION " + Quote(p.Name) + " " + Quote(p.Value) + " " + Quote(p.Timestamp ?? "") + " " + Quote(p.Mode ?? ""));
                    }
                    return "X-ZVX-PROVISIONS completed";
                case "X-ZVX-DIAL":
                    if (string.IsNullOrEmpty(Arg(args, 0).S)) throw new ImapException(false, "No number to dial");
                    m_user.Calls.Add(new Call { When = DateTime.Now, Number = args[0].S, Address = args.Count > 1 ? args[1].S : "" });
                    m_dirty = true;
                    return "X-ZVX-DIAL call placed";
                case "X-ZVX-PASSWORD":
                    if (Arg(args, 0).S != m_user.Password) throw new ImapException(false, "Old password is wrong");
                    if (string.IsNullOrEmpty(Arg(args, 1).S)) throw new ImapException(false, "New password is empty");
                    m_user.Password = args[1].S;
                    m_user.PasswordExpired = false;
                    m_dirty = true;
                    return "X-ZVX-PASSWORD completed";
                case "X-ZVX-SUGGESTED":
                    foreach (User other in m_store.Data.Users.Where(u => u != m_user && u.Email != Store.Public))
                    {
                        Send("* X-ZVX-CONTACT " + Quote(other.Email) + " " + Quote(other.Name));
                    }
                    return "X-ZVX-SUGGESTED completed";
                case "X-ZVX-SUBSCRIBED":
                    string prefix = OtherUsers + m_user.Email + "/";
                    foreach (User other in m_store.Data.Users.Where(u => u != m_user && u.Subscriptions.Any(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))))
                    {
                        Send("* X-ZVX-CONTACT " + Quote(other.Email) + " " + Quote(other.Name));
                    }
                    return "X-ZVX-SUBSCRIBED completed";
                case "X-ZVX-SUBSCRIBE":
                case "X-ZVX-UNSUBSCRIBE":
                    return VendorSubscribe(command == "X-ZVX-SUBSCRIBE", Arg(args, 0).S, Arg(args, 1).S);
                case "X-ZVX-SETDEFAULT":
                    Folder folder = m_user.Folder(Arg(args, 0).S);
                    if (folder == null) throw new ImapException(false, "Not an own folder");
                    foreach (Folder f in m_user.Folders.Where(f => f.Type == folder.Type && f.SpecialUse == folder.SpecialUse)) f.IsDefault = false;
                    folder.IsDefault = true;
                    m_dirty = true;
                    return "X-ZVX-SETDEFAULT completed";
            }
            if (m_selected == null)
            {
                return new[] { "CLOSE", "UNSELECT", "EXPUNGE", "SEARCH", "FETCH", "STORE", "COPY", "MOVE" }.Contains(command)
                    ? throw new ImapException(true, "No mailbox selected") : (string)null;
            }
            switch (command)
            {
                case "CLOSE":
                case "UNSELECT":
                    if (command == "CLOSE" && !m_readOnly && Has('e')) ExpungeDeleted(null);
                    m_selected = null;
                    m_view.Clear();
                    return command + " completed";
                case "EXPUNGE":
                    if (m_readOnly) throw new ImapException(false, "Mailbox is read-only");
                    Need('e');
                    ExpungeDeleted(uid ? new HashSet<uint>(Set(Arg(args, 0).S, true)) : null);
                    return "EXPUNGE completed";
                case "SEARCH":
                    return Search(args, uid);
                case "FETCH":
                    return Fetch(args, uid);
                case "STORE":
                    return StoreFlags(args, uid);
                case "COPY":
                case "MOVE":
                    return Copy(args, uid, command == "MOVE");
            }
            return null;
        }

        // ----- authentication and TLS -----

        private void StartTls()
        {
            var ssl = new SslStream(m_stream, false);
            ssl.AuthenticateAsServer(m_server.Certificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
            m_stream = ssl;
            m_tls = true;
        }

        private void Login(string login, string password)
        {
            if (m_user != null) throw new ImapException(true, "Already logged in");
            lock (m_store.Lock)
            {
                m_user = m_store.Login(login, password);
            }
            if (m_user == null) throw new ImapException(false, "[AUTHENTICATIONFAILED] Wrong user name or password");
        }

        private string Challenge(string text)
        {
            Continue(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
            string line = m_reader.ReadLine();
            if (line == null || line == "*") throw new ImapException(true, "Authentication canceled");
            return Encoding.UTF8.GetString(Convert.FromBase64String(line));
        }

        private void Authenticate(List<Tok> args)
        {
            if (m_user != null) throw new ImapException(true, "Already logged in");
            string mechanism = Arg(args, 0).Up;
            string initial = args.Count > 1 ? args[1].S : null;
            switch (mechanism)
            {
                case "PLAIN":
                    string plain = initial != null ? Encoding.UTF8.GetString(Convert.FromBase64String(initial)) : Challenge("");
                    string[] parts = plain.Split('\0');
                    // parts[0], the authorization identity, is never read, and the session always
                    // logs in as the authentication identity in parts[1]. RFC 4616 has the server
                    // act as the authorization identity when one is given, or refuse the request
                    // if that is not allowed.
                    if (parts.Length != 3) throw new ImapException(true, "Malformed PLAIN response");
                    Login(parts[1], parts[2]);
                    return;
                case "LOGIN":
                    string user = Challenge("Username:");
                    Login(user, Challenge("Password:"));
                    return;
                case "CRAM-MD5":
                    string challenge = string.Format("<{0}.{1}@groupware.local>", Thread.CurrentThread.ManagedThreadId, DateTime.UtcNow.Ticks);
                    string answer = Challenge(challenge);
                    int space = answer.LastIndexOf(' ');
                    if (space < 0) throw new ImapException(true, "Malformed CRAM-MD5 response");
                    User found;
                    lock (m_store.Lock) found = m_store.FindUser(answer.Substring(0, space));
                    if (found == null || found.Email == Store.Public || answer.Substring(space + 1).ToLowerInvariant() != CramDigest(found.Password, challenge))
                    {
                        throw new ImapException(false, "[AUTHENTICATIONFAILED] Wrong user name or password");
                    }
                    m_user = found;
                    return;
                default:
                    throw new ImapException(false, "Unsupported authentication mechanism");
            }
        }

        public static string CramDigest(string password, string challenge)
        {
            using (var hmac = new HMACMD5(Encoding.UTF8.GetBytes(password)))
            {
                return string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(challenge)).Select(b => b.ToString("x2")));
            }
        }

        // ----- mailboxes -----

        private class Box
        {
            public User Owner;
            public Folder Folder;
            public string Name;
        }

        private string VisibleName(User owner, Folder folder)
        {
            return owner == m_user ? folder.Name : Store.VisibleName(owner, folder.Name);
        }

        private Box Resolve(string name, bool mustExist = true)
        {
            User owner = m_user;
            string folderName = name;
            if (name.StartsWith(OtherUsers, StringComparison.OrdinalIgnoreCase))
            {
                string rest = name.Substring(OtherUsers.Length);
                int slash = rest.IndexOf('/');
                owner = slash < 0 ? null : m_store.Data.Users.FirstOrDefault(u => string.Equals(u.Email, rest.Substring(0, slash), StringComparison.OrdinalIgnoreCase));
                folderName = slash < 0 ? "" : rest.Substring(slash + 1);
            }
            else if (name.StartsWith(PublicFolders, StringComparison.OrdinalIgnoreCase))
            {
                owner = m_store.Data.Users.FirstOrDefault(u => u.Email == Store.Public);
                folderName = name.Substring(PublicFolders.Length);
            }
            Folder folder = owner == null ? null : owner.Folder(folderName);
            if (folder != null && owner != m_user && m_store.Rights(m_user, owner, folder).Length == 0) folder = null;
            if (folder == null && mustExist) throw new ImapException(false, "[NONEXISTENT] No such mailbox " + name);
            return new Box { Owner = owner, Folder = folder, Name = folder == null ? name : VisibleName(owner, folder) };
        }

        private string RightsOn(Box box)
        {
            return m_store.Rights(m_user, box.Owner, box.Folder);
        }

        private void Need(Box box, char right)
        {
            if (RightsOn(box).IndexOf(right) < 0) throw new ImapException(false, "[NOPERM] Missing right " + right + " on " + box.Name);
        }

        private bool Has(char right)
        {
            return m_store.Rights(m_user, m_owner, m_selected).IndexOf(right) >= 0;
        }

        private void Need(char right)
        {
            if (!Has(right)) throw new ImapException(false, "[NOPERM] Missing right " + right);
        }

        private IEnumerable<Box> Visible()
        {
            foreach (Folder folder in m_user.Folders) yield return new Box { Owner = m_user, Folder = folder, Name = folder.Name };
            foreach (User other in m_store.Data.Users.Where(u => u != m_user))
            {
                foreach (Folder folder in other.Folders)
                {
                    var box = new Box { Owner = other, Folder = folder, Name = VisibleName(other, folder) };
                    if (RightsOn(box).IndexOf('l') >= 0 && (other.Email == Store.Public || m_user.Subscriptions.Contains(box.Name))) yield return box;
                }
            }
        }

        private static Regex Pattern(string reference, string pattern)
        {
            string full = reference + pattern;
            string regex = "^" + string.Concat(full.Select(c => c == '*' ? ".*" : c == '%' ? "[^/]*" : Regex.Escape(c.ToString()))) + "$";
            return new Regex(regex, RegexOptions.IgnoreCase);
        }

        private string List(string command, List<Tok> args)
        {
            int i = 0;
            if (Arg(args, 0).L != null) i++;
            string reference = Arg(args, i).S;
            List<Tok> patterns = Items(Arg(args, i + 1));
            if (patterns.Count == 1 && patterns[0].S == "")
            {
                Send("* " + command + " (\\Noselect) \"/\" \"\"");
                return command + " completed";
            }
            List<Box> boxes = Visible().ToList();
            var names = boxes.Select(b => b.Name).ToList();
            foreach (string parent in boxes.Where(b => b.Owner != m_user).Select(b => b.Name.Substring(0, b.Name.LastIndexOf('/'))).ToList())
            {
                for (string p = parent; p.Length > 0 && !names.Contains(p); p = p.Contains("/") ? p.Substring(0, p.LastIndexOf('/')) : "")
                {
                    names.Add(p);
                    boxes.Add(new Box { Name = p });
                }
            }
            foreach (Box box in boxes.OrderBy(b => b.Name == "INBOX" ? "" : b.Name, StringComparer.Ordinal))
            {
                if (!patterns.Any(p => Pattern(reference, p.S).IsMatch(box.Name))) continue;
                var flags = new List<string>();
                flags.Add(names.Any(n => n.StartsWith(box.Name + "/")) ? "\\HasChildren" : "\\HasNoChildren");
                string extra = "";
                if (box.Folder == null)
                {
                    flags.Add("\\Noselect");
                }
                else
                {
                    if (command == "XLIST" && box.Folder.Name == "INBOX" && box.Owner == m_user) flags.Add("\\Inbox");
                    if (box.Folder.SpecialUse != "" && box.Owner == m_user) flags.Add(box.Folder.SpecialUse);
                    if (box.Folder.Type != "mail") flags.Add("\\X-" + char.ToUpperInvariant(box.Folder.Type[0]) + box.Folder.Type.Substring(1));
                    if (box.Folder.IsDefault && box.Owner == m_user) flags.Add("\\X-Default");
                    if (box.Owner != m_user) flags.Add(box.Owner.Email == Store.Public ? "\\X-Public" : "\\X-Shared");
                    if (command == "XLIST") extra = " (X-ZVX-ID " + box.Folder.Id + (box.Owner != m_user && box.Owner.Email != Store.Public ? " X-ZVX-OWNER " + Quote(box.Owner.Email) : "") + ")";
                }
                Send("* " + command + " (" + string.Join(" ", flags) + ") \"/\" " + Quote(box.Name) + extra);
            }
            return command + " completed";
        }

        private string Lsub(List<Tok> args)
        {
            Regex regex = Pattern(Arg(args, 0).S, Arg(args, 1).S);
            // Subscriptions are only matched against the pattern, so with "Work/Projects"
            // subscribed and "Work" not, LSUB "" "%" returns nothing. RFC 3501 has this case
            // return "Work" flagged \Noselect.
            foreach (string name in m_user.Subscriptions.Where(n => regex.IsMatch(n)))
            {
                Send("* LSUB () \"/\" " + Quote(name));
            }
            return "LSUB completed";
        }

        private string Select(bool examine, List<Tok> args)
        {
            m_selected = null;
            m_view.Clear();
            Box box = Resolve(Arg(args, 0).S);
            Need(box, 'r');
            // Only the CONDSTORE select parameter is read here. A QRESYNC parameter, such as
            // (QRESYNC (uidvalidity modseq)), is ignored, so the VANISHED (EARLIER) and FETCH
            // lines that RFC 7162 sends during such a SELECT never come.
            if (args.Count > 1 && Items(args[1]).Any(o => o.Up == "CONDSTORE")) m_condstore = true;
            Folder folder = box.Folder;
            m_selected = folder;
            m_owner = box.Owner;
            m_selectedName = box.Name;
            string rights = RightsOn(box);
            m_readOnly = examine || !"swite".Any(c => rights.IndexOf(c) >= 0);
            m_view = folder.Messages.Select(m => m.Uid).ToList();
            m_reported = folder.Messages.ToDictionary(m => m.Uid, m => m.ModSeq);
            var keywords = folder.Messages.SelectMany(m => m.Flags).Where(f => !f.StartsWith("\\")).Distinct().ToList();
            Send("* FLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft" + string.Concat(keywords.Select(k => " " + k)) + ")");
            Send("* OK [PERMANENTFLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft \\*)] Flags permitted");
            Send("* " + folder.Messages.Count + " EXISTS");
            // RECENT is always 0 here, and SEARCH RECENT and NEW match nothing. In RFC 3501, a
            // message that a session is the first to see carries \Recent in that session and is
            // counted in this response.
            Send("* 0 RECENT");
            int unseen = folder.Messages.FindIndex(m => !m.Has("\\Seen"));
            if (unseen >= 0) Send("* OK [UNSEEN " + (unseen + 1) + "] First unseen");
            Send("* OK [UIDVALIDITY " + folder.UidValidity + "] UIDs valid");
            Send("* OK [UIDNEXT " + folder.UidNext + "] Predicted next UID");
            Send("* OK [HIGHESTMODSEQ " + folder.HighestModSeq + "] Highest");
            return (m_readOnly ? "[READ-ONLY] " : "[READ-WRITE] ") + (examine ? "EXAMINE" : "SELECT") + " completed";
        }

        private string Create(List<Tok> args)
        {
            string name = Arg(args, 0).S.TrimEnd('/');
            Box box = Resolve(name, false);
            if (box.Folder != null) throw new ImapException(false, "[ALREADYEXISTS] Mailbox exists");
            if (box.Owner == null) throw new ImapException(false, "[NOPERM] Cannot create there");
            string folderName = box.Owner == m_user ? name : name.Substring(name.StartsWith(PublicFolders, StringComparison.OrdinalIgnoreCase)
                ? PublicFolders.Length : OtherUsers.Length + box.Owner.Email.Length + 1);
            if (box.Owner != m_user)
            {
                string parentName = folderName.Contains("/") ? folderName.Substring(0, folderName.LastIndexOf('/')) : null;
                Folder parent = parentName == null ? null : box.Owner.Folder(parentName);
                if (parent == null || m_store.Rights(m_user, box.Owner, parent).IndexOf('k') < 0) throw new ImapException(false, "[NOPERM] Missing right k");
            }
            string type = "mail", specialUse = "";
            if (args.Count > 1 && args[1].L != null && args[1].L.Count == 2 && args[1].L[0].Up == "USE")
            {
                foreach (Tok use in Items(args[1].L[1]))
                {
                    string t = use.S.ToLowerInvariant().Replace("\\x-", "");
                    if (Types.Contains(t)) type = t;
                    else if (new[] { "\\sent", "\\drafts", "\\trash", "\\junk" }.Contains(use.S.ToLowerInvariant())) specialUse = use.S;
                    else throw new ImapException(false, "[USEATTR] Unknown use " + use.S);
                }
            }
            m_store.AddFolder(box.Owner, folderName, type, specialUse, false);
            if (box.Owner != m_user && box.Owner.Email != Store.Public) m_user.Subscriptions.Add(name);
            m_dirty = true;
            return "CREATE completed";
        }

        private static bool Under(string name, string parent)
        {
            return name == parent || name.StartsWith(parent + "/");
        }

        private string Delete(string name)
        {
            Box box = Resolve(name);
            Need(box, 'x');
            if (box.Folder.Name == "INBOX") throw new ImapException(false, "Cannot delete INBOX");
            string folderName = box.Folder.Name;
            // Every folder below the deleted one is removed with it. RFC 3501 does not let DELETE
            // remove inferior hierarchical names: deleting "Work" there leaves "Work/Projects" in
            // place, while here both are gone.
            box.Owner.Folders.RemoveAll(f => Under(f.Name, folderName));
            foreach (User user in m_store.Data.Users)
            {
                user.Subscriptions.RemoveAll(s => Under(s, box.Owner == user ? folderName : Store.VisibleName(box.Owner, folderName)));
            }
            if (m_selected != null && !m_owner.Folders.Contains(m_selected))
            {
                m_selected = null;
                m_view.Clear();
            }
            m_dirty = true;
            return "DELETE completed";
        }

        private string Rename(string from, string to)
        {
            Box box = Resolve(from);
            Need(box, 'x');
            // RFC 3501 permits renaming INBOX: its messages move to the new mailbox and an empty
            // INBOX stays. This stub refuses the request with NO.
            if (box.Folder.Name == "INBOX") throw new ImapException(false, "Cannot rename INBOX");
            Box target = Resolve(to.TrimEnd('/'), false);
            if (target.Folder != null) throw new ImapException(false, "[ALREADYEXISTS] Target exists");
            if (target.Owner != box.Owner) throw new ImapException(false, "[NOPERM] Cannot move between owners");
            string oldName = box.Folder.Name;
            string newName = box.Owner == m_user ? to.TrimEnd('/') : to.TrimEnd('/').Substring(Store.VisibleName(box.Owner, "").Length);
            foreach (Folder f in box.Owner.Folders.Where(f => Under(f.Name, oldName)))
            {
                f.Name = newName + f.Name.Substring(oldName.Length);
            }
            foreach (User user in m_store.Data.Users)
            {
                string oldVisible = user == box.Owner ? oldName : Store.VisibleName(box.Owner, oldName);
                string newVisible = user == box.Owner ? newName : Store.VisibleName(box.Owner, newName);
                for (int i = 0; i < user.Subscriptions.Count; i++)
                {
                    if (Under(user.Subscriptions[i], oldVisible)) user.Subscriptions[i] = newVisible + user.Subscriptions[i].Substring(oldVisible.Length);
                }
            }
            if (m_selected != null) m_selectedName = VisibleName(m_owner, m_selected);
            m_dirty = true;
            return "RENAME completed";
        }

        private string VendorSubscribe(bool subscribe, string email, string folderName)
        {
            string error = m_store.Subscribe(m_user, email, folderName, subscribe);
            if (error != null) throw new ImapException(false, error);
            m_dirty = true;
            return (subscribe ? "X-ZVX-SUBSCRIBE" : "X-ZVX-UNSUBSCRIBE") + " completed";
        }

        // ----- messages -----

        private void CheckQuota(User owner, long bytes)
        {
            if (owner.QuotaKb > 0 && m_store.UsedKb(owner) + (bytes + 1023) / 1024 > owner.QuotaKb)
            {
                throw new ImapException(false, "[OVERQUOTA] Quota exceeded");
            }
        }

        private static DateTime ParseDate(string text)
        {
            string[] formats = { "d-MMM-yyyy HH:mm:ss zzz", "dd-MMM-yyyy HH:mm:ss zzz", "d-MMM-yyyy", "dd-MMM-yyyy" };
            string fixedText = text.Contains(":") ? Regex.Replace(text.Trim(), @"([+-]\d\d)(\d\d)$", "$1:$2") : text.Trim();
            return DateTime.ParseExact(fixedText, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
        }

        private string Append(List<Tok> args)
        {
            Box box = Resolve(Arg(args, 0).S, false);
            if (box.Folder == null) throw new ImapException(false, "[TRYCREATE] No such mailbox");
            Need(box, 'i');
            List<string> flags = new List<string>();
            DateTime? date = null;
            int i = 1;
            if (Arg(args, i).L != null) flags = args[i++].L.Select(t => t.S).ToList();
            if (Arg(args, i).B == null) date = ParseDate(args[i++].S);
            byte[] data = Arg(args, i).B ?? throw new ImapException(true, "Message literal expected");
            CheckQuota(box.Owner, data.Length);
            Message message = m_store.Append(box.Folder, data, flags, date);
            m_dirty = true;
            return "[APPENDUID " + box.Folder.UidValidity + " " + message.Uid + "] APPEND completed";
        }

        /// <summary>The numbers of a sequence set; "*" is the largest uid or message number.</summary>
        private IEnumerable<uint> Set(string set, bool uid)
        {
            uint max = uid ? (m_selected != null && m_selected.Messages.Count > 0 ? m_selected.Messages.Last().Uid : 0) : (uint)m_view.Count;
            var result = new SortedSet<uint>();
            foreach (string part in set.Split(','))
            {
                string[] range = part.Split(':');
                if (range.Length > 2 || range[0] == "") throw new ImapException(true, "Bad sequence set " + set);
                uint a = range[0] == "*" ? max : uint.Parse(range[0], CultureInfo.InvariantCulture);
                uint b = range.Length == 1 ? a : range[1] == "*" || range[1] == "" ? max : uint.Parse(range[1], CultureInfo.InvariantCulture);
                if (a > b) { uint t = a; a = b; b = t; }
                if (uid)
                {
                    if (m_selected == null)
                    {
                        for (uint n = a; n <= b && n - a < 100000; n++) result.Add(n);
                    }
                    else
                    {
                        foreach (Message m in m_selected.Messages.Where(m => m.Uid >= a && m.Uid <= b)) result.Add(m.Uid);
                        if (range.Length == 2 && (range[1] == "*" || range[0] == "*") && max > 0 && a > max) result.Add(max);
                    }
                }
                else
                {
                    for (uint n = Math.Max(a, 1); n <= Math.Min(b, max); n++) result.Add(n);
                }
            }
            return result;
        }

        private static string UidSet(IEnumerable<uint> uids)
        {
            var parts = new List<string>();
            uint start = 0, last = 0;
            foreach (uint u in uids.OrderBy(u => u))
            {
                if (start != 0 && u == last + 1)
                {
                    last = u;
                    continue;
                }
                if (start != 0) parts.Add(start == last ? start.ToString() : start + ":" + last);
                start = last = u;
            }
            if (start != 0) parts.Add(start == last ? start.ToString() : start + ":" + last);
            return string.Join(",", parts);
        }

        /// <summary>Messages of the selected folder a set names, with their message numbers; a UID set may name new ones.</summary>
        private List<KeyValuePair<int, Message>> Messages(string set, bool uid)
        {
            if (uid) Pending(false);
            var result = new List<KeyValuePair<int, Message>>();
            foreach (uint n in Set(set, uid))
            {
                uint u = uid ? n : m_view[(int)n - 1];
                int seq = m_view.IndexOf(u) + 1;
                Message m = m_selected.Find(u);
                if (m != null && seq > 0) result.Add(new KeyValuePair<int, Message>(seq, m));
            }
            return result;
        }

        /// <summary>Tells this session what other sessions changed in the selected folder.</summary>
        private void Pending(bool allowExpunge)
        {
            if (m_selected == null) return;
            var current = new HashSet<uint>(m_selected.Messages.Select(m => m.Uid));
            if (allowExpunge && m_view.Any(u => !current.Contains(u)))
            {
                for (int i = m_view.Count - 1; i >= 0; i--)
                {
                    if (current.Contains(m_view[i])) continue;
                    Send("* " + (i + 1) + " EXPUNGE");
                    m_view.RemoveAt(i);
                }
            }
            uint top = m_view.Count > 0 ? m_view.Max() : 0;
            var added = m_selected.Messages.Where(m => m.Uid > top).ToList();
            if (added.Count > 0)
            {
                m_view.AddRange(added.Select(m => m.Uid));
                foreach (Message m in added) m_reported[m.Uid] = m.ModSeq;
                Send("* " + m_view.Count + " EXISTS");
            }
            foreach (Message m in m_selected.Messages)
            {
                ulong seen;
                if (m_reported.TryGetValue(m.Uid, out seen) && seen != m.ModSeq && m_view.Contains(m.Uid))
                {
                    m_reported[m.Uid] = m.ModSeq;
                    Send("* " + (m_view.IndexOf(m.Uid) + 1) + " FETCH (UID " + m.Uid + " FLAGS (" + string.Join(" ", m.Flags) + ")"
                        + (m_condstore ? " MODSEQ (" + m.ModSeq + ")" : "") + ")");
                }
            }
        }

        private void ExpungeDeleted(ICollection<uint> only)
        {
            foreach (Message m in m_selected.Messages.Where(m => m.Has("\\Deleted") && (only == null || only.Contains(m.Uid))).ToList())
            {
                m_store.Expunge(m_selected, m);
                m_dirty = true;
            }
        }

        private string Search(List<Tok> args, bool uid)
        {
            int i = 0;
            // Only the position of the charset is skipped; its name is never checked. RFC 3501
            // answers NO [BADCHARSET] for a charset the server does not support.
            if (args.Count > 1 && args[0].Up == "CHARSET") i = 2;
            var keys = args.Skip(i).ToList();
            ulong maxModSeq = 0;
            var found = new List<uint>();
            for (int n = 0; n < m_view.Count; n++)
            {
                Message m = m_selected.Find(m_view[n]);
                if (m == null) continue;
                int pos = 0;
                bool match = true;
                while (pos < keys.Count) match &= Matches(m, n + 1, keys, ref pos);
                if (!match) continue;
                found.Add(uid ? m.Uid : (uint)(n + 1));
                maxModSeq = Math.Max(maxModSeq, m.ModSeq);
            }
            bool modseq = keys.Any(k => k.Up == "MODSEQ");
            Send("* SEARCH" + string.Concat(found.Select(f => " " + f)) + (modseq && found.Count > 0 ? " (MODSEQ " + maxModSeq + ")" : ""));
            return "SEARCH completed";
        }

        private bool Matches(Message m, int seq, List<Tok> keys, ref int pos)
        {
            Tok key = keys[pos++];
            if (key.L != null)
            {
                int inner = 0;
                bool all = true;
                while (inner < key.L.Count) all &= Matches(m, seq, key.L, ref inner);
                return all;
            }
            switch (key.Up)
            {
                case "ALL": return true;
                case "SEEN": return m.Has("\\Seen");
                case "UNSEEN": return !m.Has("\\Seen");
                case "DELETED": return m.Has("\\Deleted");
                case "UNDELETED": return !m.Has("\\Deleted");
                case "FLAGGED": return m.Has("\\Flagged");
                case "UNFLAGGED": return !m.Has("\\Flagged");
                case "ANSWERED": return m.Has("\\Answered");
                case "UNANSWERED": return !m.Has("\\Answered");
                case "DRAFT": return m.Has("\\Draft");
                case "UNDRAFT": return !m.Has("\\Draft");
                case "RECENT": return false;
                case "NEW": return false;
                case "OLD": return true;
                case "KEYWORD": return m.Has(Next(keys, ref pos));
                case "UNKEYWORD": return !m.Has(Next(keys, ref pos));
                // SENTSINCE, SENTBEFORE and SENTON compare the internal date, just as SINCE,
                // BEFORE and ON do. RFC 3501 compares them with the date in the message's Date:
                // header, so the two give different results for a message appended with an older
                // internal date.
                case "SINCE":
                case "SENTSINCE": return m.InternalDate.Date >= ParseDate(Next(keys, ref pos)).Date;
                case "BEFORE":
                case "SENTBEFORE": return m.InternalDate.Date < ParseDate(Next(keys, ref pos)).Date;
                case "ON":
                case "SENTON": return m.InternalDate.Date == ParseDate(Next(keys, ref pos)).Date;
                case "LARGER": return m.Data.Length > long.Parse(Next(keys, ref pos), CultureInfo.InvariantCulture);
                case "SMALLER": return m.Data.Length < long.Parse(Next(keys, ref pos), CultureInfo.InvariantCulture);
                case "UID": return Set(Next(keys, ref pos), true).Contains(m.Uid);
                // Only a modseq number is read after MODSEQ. RFC 7162 allows an entry name and
                // entry type to come first, as in MODSEQ "/flags/\\draft" all 620. Here the entry
                // name would be parsed as the number and the command would end in BAD.
                case "MODSEQ": return m.ModSeq >= ulong.Parse(Next(keys, ref pos), CultureInfo.InvariantCulture);
                case "NOT": return !Matches(m, seq, keys, ref pos);
                case "OR":
                    bool a = Matches(m, seq, keys, ref pos);
                    bool b = Matches(m, seq, keys, ref pos);
                    return a || b;
                default:
                    if (char.IsDigit(key.S[0]) || key.S[0] == '*') return Set(key.S, false).Contains((uint)seq);
                    // The text and header keys of RFC 3501, such as FROM, TO, SUBJECT, BODY, TEXT
                    // and HEADER, are not in the switch above. They end up here and are answered
                    // BAD as unknown keys.
                    throw new ImapException(true, "Unknown search key " + key.S);
            }
        }

        private static string Next(List<Tok> keys, ref int pos)
        {
            if (pos >= keys.Count) throw new ImapException(true, "Search key argument missing");
            return keys[pos++].S;
        }

        private string Fetch(List<Tok> args, bool uid)
        {
            List<KeyValuePair<int, Message>> messages = Messages(Arg(args, 0).S, uid);
            List<Tok> items = Items(Arg(args, 1));
            if (items.Count == 1 && items[0].L == null)
            {
                switch (items[0].Up)
                {
                    // All three macros expand to the same items here. In RFC 3501, ALL also
                    // includes ENVELOPE, and FULL includes ENVELOPE and BODY. This stub answers
                    // ENVELOPE, BODY and BODYSTRUCTURE with BAD as unsupported items, whether they
                    // are asked for directly or not.
                    case "ALL": items = Atoms("FLAGS INTERNALDATE RFC822.SIZE"); break;
                    case "FAST": items = Atoms("FLAGS INTERNALDATE RFC822.SIZE"); break;
                    case "FULL": items = Atoms("FLAGS INTERNALDATE RFC822.SIZE"); break;
                }
            }
            ulong changedSince = 0;
            bool vanished = false;
            if (args.Count > 2)
            {
                List<Tok> modifiers = Items(args[2]);
                for (int i = 0; i < modifiers.Count; i++)
                {
                    if (modifiers[i].Up == "CHANGEDSINCE") changedSince = ulong.Parse(Arg(modifiers, ++i).S, CultureInfo.InvariantCulture);
                    else if (modifiers[i].Up == "VANISHED") vanished = true;
                    else throw new ImapException(true, "Unknown fetch modifier " + modifiers[i].S);
                }
                if (vanished && (!uid || changedSince == 0)) throw new ImapException(true, "VANISHED needs UID FETCH with CHANGEDSINCE");
                m_condstore = true;
            }
            if (vanished)
            {
                var range = ParseRanges(args[0].S);
                var list = m_selected.Vanished.Where(v => v.ModSeq > changedSince && range.Any(r => v.Uid >= r.Key && v.Uid <= r.Value)).Select(v => v.Uid).ToList();
                if (list.Count > 0) Send("* VANISHED (EARLIER) " + UidSet(list));
            }
            foreach (KeyValuePair<int, Message> pair in messages)
            {
                Message m = pair.Value;
                if (changedSince > 0 && m.ModSeq <= changedSince) continue;
                var response = new MemoryStream();
                var parts = new List<object>();
                bool setSeen = false;
                bool flags = false, modseq = false, uidDone = false;
                foreach (Tok item in items)
                {
                    string name = item.Up;
                    if (name == "UID") { parts.Add("UID " + m.Uid); uidDone = true; }
                    else if (name == "FLAGS") flags = true;
                    else if (name == "RFC822.SIZE") parts.Add("RFC822.SIZE " + m.Data.Length);
                    else if (name == "INTERNALDATE") parts.Add("INTERNALDATE \"" + Date(m.InternalDate) + "\"");
                    else if (name == "MODSEQ") modseq = true;
                    else if (name == "EMAILID") parts.Add("EMAILID (" + m.EmailId + ")");
                    else if (name == "RFC822") { parts.Add(new KeyValuePair<string, byte[]>("RFC822", m.Data)); setSeen = true; }
                    else if (name == "RFC822.HEADER") parts.Add(new KeyValuePair<string, byte[]>("RFC822.HEADER", Sub(m.Data, 0, m.HeaderLength())));
                    else if (name == "RFC822.TEXT") { parts.Add(new KeyValuePair<string, byte[]>("RFC822.TEXT", Sub(m.Data, m.HeaderLength(), m.Data.Length - m.HeaderLength()))); setSeen = true; }
                    else if (name.StartsWith("BODY[") || name.StartsWith("BODY.PEEK["))
                    {
                        parts.Add(Section(m, item.S));
                        setSeen |= !name.StartsWith("BODY.PEEK[");
                    }
                    else throw new ImapException(true, "Unsupported fetch item " + item.S);
                }
                if (setSeen && !m_readOnly && !m.Has("\\Seen") && Has('s'))
                {
                    m.Flags.Add("\\Seen");
                    m.ModSeq = m_selected.NextModSeq();
                    m_reported[m.Uid] = m.ModSeq;
                    flags = true;
                    m_dirty = true;
                }
                if (uid && !uidDone) parts.Insert(0, "UID " + m.Uid);
                if (flags) parts.Add("FLAGS (" + string.Join(" ", m.Flags) + ")");
                if (modseq || changedSince > 0 || m_condstore) parts.Add("MODSEQ (" + m.ModSeq + ")");
                Write(response, "* " + pair.Key + " FETCH (");
                for (int i = 0; i < parts.Count; i++)
                {
                    if (i > 0) Write(response, " ");
                    if (parts[i] is string text)
                    {
                        Write(response, text);
                    }
                    else
                    {
                        var literal = (KeyValuePair<string, byte[]>)parts[i];
                        Write(response, literal.Key + " {" + literal.Value.Length + "}\r\n");
                        response.Write(literal.Value, 0, literal.Value.Length);
                    }
                }
                Write(response, ")\r\n");
                SendRaw(response.ToArray());
            }
            return "FETCH completed";
        }

        private static List<KeyValuePair<uint, uint>> ParseRanges(string set)
        {
            return set.Split(',').Select(p =>
            {
                string[] r = p.Split(':');
                uint a = r[0] == "*" ? uint.MaxValue : uint.Parse(r[0], CultureInfo.InvariantCulture);
                uint b = r.Length == 1 ? a : r[1] == "*" || r[1] == "" ? uint.MaxValue : uint.Parse(r[1], CultureInfo.InvariantCulture);
                return new KeyValuePair<uint, uint>(Math.Min(a, b), Math.Max(a, b));
            }).ToList();
        }

        private static List<Tok> Atoms(string text)
        {
            return text.Split(' ').Select(s => new Tok { S = s, Atom = true }).ToList();
        }

        private static void Write(MemoryStream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static byte[] Sub(byte[] data, int start, int count)
        {
            start = Math.Max(0, Math.Min(start, data.Length));
            count = Math.Max(0, Math.Min(count, data.Length - start));
            var result = new byte[count];
            Buffer.BlockCopy(data, start, result, 0, count);
            return result;
        }

        /// <summary>BODY[section]&lt;partial&gt; of a message: "", HEADER, TEXT, 1, HEADER.FIELDS (...), HEADER.FIELDS.NOT (...).</summary>
        private static KeyValuePair<string, byte[]> Section(Message m, string item)
        {
            int open = item.IndexOf('['), close = item.LastIndexOf(']');
            string section = item.Substring(open + 1, close - open - 1);
            string partial = item.Substring(close + 1);
            int header = m.HeaderLength();
            byte[] data;
            string upper = section.ToUpperInvariant();
            if (upper == "") data = m.Data;
            else if (upper == "HEADER") data = Sub(m.Data, 0, header);
            else if (upper == "TEXT" || upper == "1") data = Sub(m.Data, header, m.Data.Length - header);
            else if (upper.StartsWith("HEADER.FIELDS"))
            {
                bool not = upper.StartsWith("HEADER.FIELDS.NOT");
                var names = new HashSet<string>(Regex.Match(section, @"\((.*)\)").Groups[1].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(n => n.Trim('"').ToLowerInvariant()));
                var text = new StringBuilder();
                bool keep = false;
                foreach (string line in Encoding.UTF8.GetString(m.Data, 0, header).Replace("\r\n", "\n").Split('\n'))
                {
                    if (line.Length == 0) continue;
                    if (line[0] != ' ' && line[0] != '\t')
                    {
                        int colon = line.IndexOf(':');
                        keep = colon > 0 && names.Contains(line.Substring(0, colon).Trim().ToLowerInvariant()) != not;
                    }
                    if (keep) text.Append(line).Append("\r\n");
                }
                text.Append("\r\n");
                data = Encoding.UTF8.GetBytes(text.ToString());
            }
            else throw new ImapException(true, "Unsupported section " + section);
            string name = "BODY[" + section + "]";
            if (partial.StartsWith("<"))
            {
                string[] range = partial.Trim('<', '>').Split('.');
                int start = int.Parse(range[0], CultureInfo.InvariantCulture);
                int length = range.Length > 1 ? int.Parse(range[1], CultureInfo.InvariantCulture) : int.MaxValue;
                data = Sub(data, start, length);
                name += "<" + start + ">";
            }
            return new KeyValuePair<string, byte[]>(name, data);
        }

        private string StoreFlags(List<Tok> args, bool uid)
        {
            if (m_readOnly) throw new ImapException(false, "Mailbox is read-only");
            List<KeyValuePair<int, Message>> messages = Messages(Arg(args, 0).S, uid);
            int i = 1;
            ulong unchangedSince = ulong.MaxValue;
            if (Arg(args, i).L != null)
            {
                List<Tok> modifiers = args[i++].L;
                if (modifiers.Count != 2 || modifiers[0].Up != "UNCHANGEDSINCE") throw new ImapException(true, "Unknown store modifier");
                unchangedSince = ulong.Parse(modifiers[1].S, CultureInfo.InvariantCulture);
                m_condstore = true;
            }
            string operation = Arg(args, i++).Up;
            bool silent = operation.EndsWith(".SILENT");
            operation = operation.Replace(".SILENT", "");
            if (operation != "FLAGS" && operation != "+FLAGS" && operation != "-FLAGS") throw new ImapException(true, "Unknown store operation");
            var flags = args.Skip(i).SelectMany(Items).Select(t => t.S).Where(f => !f.Equals("\\Recent", StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (string flag in flags)
            {
                Need(flag.Equals("\\Seen", StringComparison.OrdinalIgnoreCase) ? 's' : flag.Equals("\\Deleted", StringComparison.OrdinalIgnoreCase) ? 't' : 'w');
            }
            var modified = new List<uint>();
            foreach (KeyValuePair<int, Message> pair in messages)
            {
                Message m = pair.Value;
                if (m.ModSeq > unchangedSince)
                {
                    modified.Add(uid ? m.Uid : (uint)pair.Key);
                    continue;
                }
                var before = string.Join(" ", m.Flags);
                if (operation == "FLAGS") m.Flags = flags.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                else if (operation == "+FLAGS") m.Flags.AddRange(flags.Where(f => !m.Has(f)).Distinct(StringComparer.OrdinalIgnoreCase));
                else m.Flags.RemoveAll(f => flags.Any(g => string.Equals(f, g, StringComparison.OrdinalIgnoreCase)));
                if (before != string.Join(" ", m.Flags))
                {
                    m.ModSeq = m_selected.NextModSeq();
                    m_dirty = true;
                }
                m_reported[m.Uid] = m.ModSeq;
                if (!silent || unchangedSince != ulong.MaxValue)
                {
                    Send("* " + pair.Key + " FETCH (" + (uid ? "UID " + m.Uid + " " : "") + "FLAGS (" + string.Join(" ", m.Flags) + ")"
                        + (m_condstore ? " MODSEQ (" + m.ModSeq + ")" : "") + ")");
                }
            }
            return (modified.Count > 0 ? "[MODIFIED " + UidSet(modified) + "] " : "") + "STORE completed";
        }

        private string Copy(List<Tok> args, bool uid, bool move)
        {
            List<KeyValuePair<int, Message>> messages = Messages(Arg(args, 0).S, uid);
            Box target = Resolve(Arg(args, 1).S, false);
            if (target.Folder == null) throw new ImapException(false, "[TRYCREATE] No such mailbox");
            Need(target, 'i');
            if (move)
            {
                if (m_readOnly) throw new ImapException(false, "Mailbox is read-only");
                Need('t');
                Need('e');
            }
            CheckQuota(target.Owner, messages.Sum(p => (long)p.Value.Data.Length));
            var from = new List<uint>();
            var to = new List<uint>();
            foreach (KeyValuePair<int, Message> pair in messages)
            {
                Message copy = m_store.Append(target.Folder, pair.Value.Data, pair.Value.Flags, pair.Value.InternalDate, pair.Value.EmailId);
                from.Add(pair.Value.Uid);
                to.Add(copy.Uid);
            }
            m_dirty = true;
            string code = from.Count == 0 ? "" : "[COPYUID " + target.Folder.UidValidity + " " + string.Join(",", from) + " " + string.Join(",", to) + "] ";
            if (!move) return code + "COPY completed";
            if (code != "") Send("* OK " + code + "Moved");
            foreach (KeyValuePair<int, Message> pair in messages) m_store.Expunge(m_selected, pair.Value);
            return "MOVE completed";
        }

        // ----- ACL, quota, metadata -----

        private string Acl(string command, List<Tok> args)
        {
            Box box = Resolve(Arg(args, 0).S);
            switch (command)
            {
                case "MYRIGHTS":
                    Send("* MYRIGHTS " + Quote(box.Name) + " " + RightsOn(box));
                    return "MYRIGHTS completed";
            }
            Need(box, 'a');
            List<Acl> acls = box.Folder.Acls;
            if (command == "GETACL")
            {
                Send("* ACL " + Quote(box.Name) + string.Concat(acls.Select(a => " " + Quote(a.Identifier) + " " + a.Rights)));
                return "GETACL completed";
            }
            string id = Arg(args, 1).S;
            Acl acl = acls.FirstOrDefault(a => string.Equals(a.Identifier, id, StringComparison.OrdinalIgnoreCase));
            m_dirty = true;
            if (command == "DELETEACL")
            {
                if (acl != null) acls.Remove(acl);
                return "DELETEACL completed";
            }
            string rights = Arg(args, 2).S;
            if (id == "@")
            {
                // The inherit request: the folder drops its own entries and takes its parent's rights.
                acls.Clear();
                return "SETACL completed";
            }
            string current = acl == null ? "" : acl.Rights;
            string changed = rights.Substring(rights.StartsWith("+") || rights.StartsWith("-") ? 1 : 0).Replace("c", "kx").Replace("d", "te");
            if (changed.Any(c => Store.AllRights.IndexOf(c) < 0)) throw new ImapException(true, "Unknown right in " + rights);
            if (rights.StartsWith("+")) current += changed;
            else if (rights.StartsWith("-")) current = new string(current.Where(c => changed.IndexOf(c) < 0).ToArray());
            else current = changed;
            current = new string(Store.AllRights.Where(c => current.IndexOf(c) >= 0).ToArray());
            if (acl != null) acls.Remove(acl);
            if (current.Length > 0) acls.Add(new Acl { Identifier = id, Rights = current });
            User grantee = m_store.Data.Users.FirstOrDefault(u => string.Equals(u.Email, id, StringComparison.OrdinalIgnoreCase));
            if (acl == null && current.Length > 0 && grantee != null && grantee != box.Owner)
            {
                m_store.Invite(box.Owner, box.Folder, grantee, current, "http://" + ((IPEndPoint)m_client.Client.LocalEndPoint).Address + ":" + m_store.Data.HttpPort);
            }
            return "SETACL completed";
        }

        private string Quota(string command, string name)
        {
            User owner = m_user;
            if (command == "GETQUOTAROOT")
            {
                Box box = Resolve(name);
                owner = box.Owner;
                Send("* QUOTAROOT " + Quote(box.Name) + (owner.QuotaKb > 0 ? " \"\"" : ""));
            }
            else if (name != "" || owner.QuotaKb == 0)
            {
                throw new ImapException(false, "No such quota root");
            }
            if (owner.QuotaKb > 0) Send("* QUOTA \"\" (STORAGE " + m_store.UsedKb(owner) + " " + owner.QuotaKb + ")");
            return command + " completed";
        }

        private List<Prop> MetadataOf(string name, bool write, out Box box)
        {
            box = null;
            if (name == "") return m_user.Metadata;
            box = Resolve(name);
            if (write && box.Owner != m_user) Need(box, 'w');
            return box.Folder.Metadata;
        }

        private string GetMetadata(List<Tok> args)
        {
            int i = 0;
            string depth = "0";
            if (Arg(args, 0).L != null)
            {
                List<Tok> options = args[i++].L;
                for (int o = 0; o + 1 < options.Count; o += 2)
                {
                    if (options[o].Up == "DEPTH") depth = options[o + 1].Up;
                }
            }
            string name = Arg(args, i++).S;
            Box box;
            List<Prop> store = MetadataOf(name, false, out box);
            var values = new List<Prop>(store);
            if (box != null) values.Add(new Prop(FolderIdEntry, box.Folder.Id.ToString(CultureInfo.InvariantCulture)));
            var result = new List<string>();
            foreach (Tok entry in Items(Arg(args, i)))
            {
                string key = entry.S.ToLowerInvariant();
                var matches = values.Where(p => p.Name.ToLowerInvariant() == key
                    || (depth != "0" && p.Name.ToLowerInvariant().StartsWith(key + "/") && (depth == "INFINITY" || !p.Name.Substring(key.Length + 1).Contains("/")))).ToList();
                if (matches.Count == 0 && depth == "0") result.Add(Quote(entry.S) + " NIL");
                result.AddRange(matches.Select(p => Quote(p.Name) + " " + Quote(p.Value)));
            }
            Send("* METADATA " + Quote(box == null ? "" : box.Name) + " (" + string.Join(" ", result) + ")");
            return "GETMETADATA completed";
        }

        private string SetMetadata(List<Tok> args)
        {
            Box box;
            List<Prop> store = MetadataOf(Arg(args, 0).S, true, out box);
            List<Tok> list = Arg(args, 1).L ?? throw new ImapException(true, "Entry list expected");
            for (int i = 0; i + 1 < list.Count; i += 2)
            {
                string entry = list[i].S;
                if (!entry.StartsWith("/private/", StringComparison.OrdinalIgnoreCase) && !entry.StartsWith("/shared/", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ImapException(true, "Entry must begin with /private/ or /shared/");
                }
                if (string.Equals(entry, FolderIdEntry, StringComparison.OrdinalIgnoreCase)) throw new ImapException(false, "[METADATA NOPRIVATE] Read-only entry");
                store.RemoveAll(p => string.Equals(p.Name, entry, StringComparison.OrdinalIgnoreCase));
                if (!list[i + 1].IsNil) store.Add(new Prop(entry, list[i + 1].S));
            }
            m_dirty = true;
            return "SETMETADATA completed";
        }
    }
}
