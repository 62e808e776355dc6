// Stand-in for the groupware server: its SMTP service (RFC 5321 with AUTH PLAIN/LOGIN). Mail to
// a user of the store goes into that user's INBOX; mail from a logged-in sender to anyone else
// waits in the store's outbound queue. Not part of the product.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace GroupwareServer
{
    public class SmtpServer
    {
        private readonly Store m_store;

        public SmtpServer(Store store)
        {
            m_store = store;
        }

        public void Serve(TcpClient client)
        {
            Stream stream = client.GetStream();
            var reader = new LineReader(stream);
            Action<string> send = line =>
            {
                byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
                stream.Write(bytes, 0, bytes.Length);
            };
            User user = null;
            string from = null;
            var to = new List<string>();
            string helo = null;
            try
            {
                send("220 groupware.local ESMTP groupware stand-in");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string verb = line.Split(' ')[0].ToUpperInvariant();
                    string rest = line.Length > verb.Length ? line.Substring(verb.Length + 1).Trim() : "";
                    switch (verb)
                    {
                        // Unlike RFC 5321, where EHLO and HELO end any open mail transaction as
                        // RSET does, a sender and recipients given before this greeting are kept
                        // here.
                        case "EHLO":
                            helo = rest;
                            send("250-groupware.local Hello " + rest);
                            send("250-AUTH PLAIN LOGIN");
                            send("250-8BITMIME");
                            send("250 SIZE 52428800");
                            break;
                        case "HELO":
                            helo = rest;
                            send("250 groupware.local");
                            break;
                        case "AUTH":
                            user = Auth(rest, reader, send);
                            send(user != null ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication failed");
                            break;
                        case "MAIL":
                            from = Address(rest);
                            to.Clear();
                            send(from != null ? "250 2.1.0 OK" : "501 5.5.4 Syntax: MAIL FROM:<address>");
                            break;
                        case "RCPT":
                            string rcpt = Address(rest);
                            if (from == null) { send("503 5.5.1 MAIL first"); break; }
                            if (rcpt == null) { send("501 5.5.4 Syntax: RCPT TO:<address>"); break; }
                            bool local;
                            lock (m_store.Lock) local = m_store.Data.Users.Any(u => string.Equals(u.Email, rcpt, StringComparison.OrdinalIgnoreCase));
                            if (!local && user == null) { send("550 5.7.1 Relaying denied"); break; }
                            to.Add(rcpt);
                            send("250 2.1.5 OK");
                            break;
                        case "DATA":
                            if (to.Count == 0) { send("503 5.5.1 RCPT first"); break; }
                            send("354 End data with <CR><LF>.<CR><LF>");
                            var data = new StringBuilder();
                            data.Append("Received: from " + (helo ?? "unknown") + " by groupware.local; " + DateTime.Now.ToString("r") + "\r\n");
                            while ((line = reader.ReadLine()) != null && line != ".")
                            {
                                data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                            }
                            Deliver(from, to, Encoding.UTF8.GetBytes(data.ToString()));
                            send("250 2.0.0 OK delivered");
                            from = null;
                            to.Clear();
                            break;
                        case "RSET":
                            from = null;
                            to.Clear();
                            send("250 2.0.0 OK");
                            break;
                        case "NOOP":
                            send("250 2.0.0 OK");
                            break;
                        case "QUIT":
                            send("221 2.0.0 Bye");
                            return;
                        default:
                            send("502 5.5.2 Command not recognized");
                            break;
                    }
                }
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

        private static string Address(string text)
        {
            int open = text.IndexOf('<'), close = text.IndexOf('>');
            return open >= 0 && close > open ? text.Substring(open + 1, close - open - 1) : null;
        }

        private User Auth(string rest, LineReader reader, Action<string> send)
        {
            string[] parts = rest.Split(' ');
            Func<string, string> ask = prompt =>
            {
                send("334 " + prompt);
                return Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadLine() ?? ""));
            };
            string login, password;
            if (parts[0].ToUpperInvariant() == "PLAIN")
            {
                string[] plain = (parts.Length > 1 ? Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])) : ask("")).Split('\0');
                if (plain.Length != 3) return null;
                login = plain[1];
                password = plain[2];
            }
            else if (parts[0].ToUpperInvariant() == "LOGIN")
            {
                login = parts.Length > 1 ? Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])) : ask("VXNlcm5hbWU6");
                password = ask("UGFzc3dvcmQ6");
            }
            else
            {
                return null;
            }
            lock (m_store.Lock) return m_store.Login(login, password);
        }

        private void Deliver(string from, List<string> to, byte[] data)
        {
            lock (m_store.Lock)
            {
                var outbound = new Queued { From = from, Data = data };
                foreach (string rcpt in to.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    User user = m_store.Data.Users.FirstOrDefault(u => string.Equals(u.Email, rcpt, StringComparison.OrdinalIgnoreCase));
                    if (user != null) m_store.Append(user.Folder("INBOX"), data, null, DateTime.Now);
                    else outbound.To.Add(rcpt);
                }
                if (outbound.To.Count > 0) m_store.Data.Outbound.Add(outbound);
                m_store.Save();
            }
        }
    }
}
