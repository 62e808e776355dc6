// Stand-in for Outlook: send and receive for the profile's accounts: the Outbox goes out over SMTP (then to Sent
// Items), new mail comes in over POP3 into the Inbox (raising NewMailEx).
namespace OutlookStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Text;
    using Microsoft.Office.Interop.Outlook;
    using Microsoft.Office.Interop.Outlook.StandIn;
    using OutlookAccountManager;

    public static class SendReceive
    {
        /// <summary>A line-based connection to a mail server, with TLS from the start or after STARTTLS/STLS.</summary>
        private class Connection : IDisposable
        {
            private readonly TcpClient m_client;
            private Stream m_stream;
            private StreamReader m_reader;
            private readonly string m_host;

            public Connection(string host, int port, bool ssl)
            {
                m_host = host;
                m_client = new TcpClient(host, port);
                m_client.ReceiveTimeout = 60000;
                m_stream = m_client.GetStream();
                if (ssl)
                {
                    StartTls();
                }
                m_reader = new StreamReader(m_stream, Encoding.ASCII);
            }

            public void StartTls()
            {
                // The stand-in talks to the local test servers, whose certificates are self-signed.
                var ssl = new SslStream(m_stream, false, (s, c, ch, e) => true);
                ssl.AuthenticateAsClient(m_host);
                m_stream = ssl;
                m_reader = new StreamReader(m_stream, Encoding.ASCII);
            }

            public void Send(string line)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
                m_stream.Write(bytes, 0, bytes.Length);
                m_stream.Flush();
            }

            public string ReadLine()
            {
                string line = m_reader.ReadLine();
                if (line == null)
                {
                    throw new IOException("The server closed the connection.");
                }
                return line;
            }

            /// <summary>An SMTP reply (all its lines); throws unless its code starts with expected.</summary>
            public string Smtp(string command, char expected)
            {
                if (command != null)
                {
                    Send(command);
                }
                string line, all = "";
                do
                {
                    line = ReadLine();
                    all += line + "\n";
                }
                while (line.Length > 3 && line[3] == '-');
                if (line[0] != expected)
                {
                    throw new IOException("SMTP: " + line);
                }
                return all;
            }

            /// <summary>A POP3 reply line; throws on -ERR.</summary>
            public string Pop(string command)
            {
                if (command != null)
                {
                    Send(command);
                }
                string line = ReadLine();
                if (!line.StartsWith("+OK"))
                {
                    throw new IOException("POP3: " + line);
                }
                return line;
            }

            /// <summary>A POP3 multi-line answer, unstuffed.</summary>
            public List<string> PopLines()
            {
                var lines = new List<string>();
                string line;
                while ((line = ReadLine()) != ".")
                {
                    lines.Add(line.StartsWith("..") ? line.Substring(1) : line);
                }
                return lines;
            }

            public void Dispose()
            {
                m_client.Close();
            }
        }

        public static void Run(ApplicationClass app)
        {
            if (app.Session.Offline)
            {
                Console.WriteLine("Offline: send and receive skipped.");
                return;
            }
            // Each account sends the whole Outbox in turn. The first account with an SMTP server
            // therefore sends every pending item, whichever account it was written for. Outlook
            // sends each item through its own sending account.
            foreach (var account in AccountStore.GetAccounts(app.Session.CurrentProfileName))
            {
                try
                {
                    SendOutbox(app, account);
                }
                catch (System.Exception e)
                {
                    Console.WriteLine("Sending via {0}:{1} failed: {2}", account.SMTPServer, account.SMTPPort, e.Message);
                }
                if (account.AccountType == "POP3")
                {
                    try
                    {
                        Receive(app, account);
                    }
                    catch (System.Exception e)
                    {
                        Console.WriteLine("Receiving from {0}:{1} failed: {2}", account.POP3Server, account.POP3Port, e.Message);
                    }
                }
            }
        }

        private static void SendOutbox(ApplicationClass app, MailAccount account)
        {
            var outbox = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderOutbox);
            var sentItems = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
            var pending = outbox.Items.Cast<ItemBase>().ToList();
            if (pending.Count == 0 || string.IsNullOrEmpty(account.SMTPServer))
            {
                return;
            }
            bool implicitTls = account.SMTPSecureConnection == 1 || (account.SMTPSSL && account.SMTPPort == 465);
            using (var smtp = new Connection(account.SMTPServer, (int)account.SMTPPort, implicitTls))
            {
                smtp.Smtp(null, '2');
                smtp.Smtp("EHLO " + Environment.MachineName, '2');
                if (!implicitTls && (account.SMTPSecureConnection == 2 || account.SMTPSSL))
                {
                    smtp.Smtp("STARTTLS", '2');
                    smtp.StartTls();
                    smtp.Smtp("EHLO " + Environment.MachineName, '2');
                }
                if (account.SMTPUseAuthentication)
                {
                    bool same = account.SMTPServerAuthenticationType == 0;
                    string user = same ? account.POP3Name : account.SMTPName;
                    string password = (same ? account.POP3Password : account.SMTPPassword) ?? "";
                    // Authentication always uses AUTH LOGIN, whatever mechanisms the EHLO reply
                    // lists. Outlook chooses among the mechanisms the server offers and can also
                    // use secure password authentication.
                    smtp.Smtp("AUTH LOGIN", '3');
                    smtp.Smtp(Convert.ToBase64String(Encoding.UTF8.GetBytes(user ?? "")), '3');
                    smtp.Smtp(Convert.ToBase64String(Encoding.UTF8.GetBytes(password)), '2');
                }
                foreach (var item in pending)
                {
                    item.Data.Props.Set(PropertyBag.Key("SentOn"), DateTime.Now);
                    string mime = MimeConverter.ToMime(item);
                    smtp.Smtp("MAIL FROM:<" + account.EmailAddress + ">", '2');
                    foreach (var r in item.Data.Recipients)
                    {
                        smtp.Smtp("RCPT TO:<" + (r.Get<string>(PropertyBag.Key("Address")) ?? r.Get<string>(PropertyBag.Key("Name"))) + ">", '2');
                    }
                    smtp.Smtp("DATA", '3');
                    foreach (var line in mime.Replace("\r\n", "\n").Split('\n'))
                    {
                        smtp.Send(line.StartsWith(".") ? "." + line : line);
                    }
                    smtp.Smtp(".", '2');
                    if (item.DeleteAfterSubmit)
                    {
                        ((ItemBase)item.Move(app.Session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems))).Delete();
                    }
                    else
                    {
                        item.Move(sentItems);
                    }
                    Console.WriteLine("Sent: {0}", item.Subject);
                }
                smtp.Smtp("QUIT", '2');
            }
        }

        private static void Receive(ApplicationClass app, MailAccount account)
        {
            var inbox = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
            var added = new List<string>();
            using (var pop = new Connection(account.POP3Server, (int)account.POP3Port, account.POP3UseSSL))
            {
                pop.Pop(null);
                pop.Pop("USER " + account.POP3Name);
                pop.Pop("PASS " + (account.POP3Password ?? ""));
                // As Outlook: STAT first, and UIDL only when it counts messages ("+OK n size").
                string[] stat = pop.Pop("STAT").Split(' ');
                int count;
                var uidls = new List<string[]>();
                if (stat.Length > 1 && int.TryParse(stat[1], out count) && count > 0)
                {
                    pop.Pop("UIDL");
                    uidls = pop.PopLines().Select(l => l.Split(' ')).Where(p => p.Length > 1).ToList();
                }
                // Messages left on the server are recognised only by their UIDL and are never
                // removed later. Outlook can also delete them after a set number of days, or when
                // they are deleted from Deleted Items.
                var seen = account.LeftOnServer;
                foreach (var entry in uidls)
                {
                    if (seen.Contains(entry[1]))
                    {
                        continue;
                    }
                    pop.Pop("RETR " + entry[0]);
                    string mime = string.Join("\r\n", pop.PopLines()) + "\r\n";
                    var item = (ItemBase)inbox.Items.Add(OlItemType.olMailItem);
                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(mime)))
                    {
                        MimeConverter.FromMime(item, stream);
                    }
                    item.Data.Props.Set(PropertyBag.Key("ReceivedTime"), DateTime.Now);
                    item.UnRead = true;
                    item.Save();
                    added.Add(item.EntryID);
                    Console.WriteLine("Received: {0}", item.Subject);
                    if (account.LeaveOnServer)
                    {
                        seen.Add(entry[1]);
                    }
                    else
                    {
                        pop.Pop("DELE " + entry[0]);
                    }
                }
                pop.Pop("QUIT");
            }
            AccountStore.Save(account);
            if (added.Count > 0)
            {
                app.RaiseNewMailEx(added);
            }
        }
    }
}
