// Stand-in for the groupware server, which can't be had here: IMAP, SMTP and HTTP(S) on loopback
// ports over one store of users, folders and messages. Not part of the product.
//
//   mono GroupwareServer.exe [DATAFILE] [--data-dir DIR] [--imap-port N] [--imaps-port N]
//        [--smtp-port N] [--http-port N] [--https-port N] [--user EMAIL:PASSWORD]...
//        [--quit-after SECONDS] [--no-tls] [--no-stdin]
//
// Port 0 (the default) takes a free port; the ports in use are printed at start as
// "imap-port N" lines, then "ready". The server stops on end of standard input (unless
// --no-stdin), Ctrl+C, or after --quit-after seconds. With --data-dir the store is kept in
// DIR/store.xml (read back at start) and the certificate written to DIR/server.cer (and .pem).
// DATAFILE is applied at every start; one setting a line, '#' starts a comment:
//   imap-port N | imaps-port N | smtp-port N | http-port N | https-port N
//   version VERSION PROTOCOLVERSION          update VERSION URL
//   user EMAIL PASSWORD [DISPLAY NAME]       (the default folders come with a new user)
//   quota EMAIL KB                           expired EMAIL          (password expired)
//   folder EMAIL TYPE NAME                   (TYPE: mail events contacts tasks notes journal files)
//   acl EMAIL IDENTIFIER RIGHTS FOLDER       subscribe EMAIL OWNER FOLDER
//   property EMAIL NAME VALUE                provision EMAIL NAME MODE VALUE
//   signature EMAIL NAME HTML                file URLPATH LOCALFILE (relative to DATAFILE; served over
//                                            HTTP at URLPATH as the file is at each request, e.g. the
//                                            setup an update's URL names)
// The user "public" (no login) owns the public folders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace GroupwareServer
{
    public static class Program
    {
        private static readonly ManualResetEvent Stop = new ManualResetEvent(false);

        public static int Main(string[] args)
        {
            var store = new Store();
            string dataFile = null, dataDir = null;
            var ports = new Dictionary<string, int>();
            var users = new List<string>();
            int quitAfter = 0;
            bool tls = true, watchStdin = true;
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                Func<string> value = () =>
                {
                    if (i + 1 >= args.Length) throw new ArgumentException("Missing value after " + arg);
                    return args[++i];
                };
                if (arg.EndsWith("-port") && arg.StartsWith("--")) ports[arg.Substring(2)] = int.Parse(value(), CultureInfo.InvariantCulture);
                else if (arg == "--data-dir") dataDir = value();
                else if (arg == "--user") users.Add(value());
                else if (arg == "--quit-after") quitAfter = int.Parse(value(), CultureInfo.InvariantCulture);
                else if (arg == "--no-tls") tls = false;
                else if (arg == "--no-stdin") watchStdin = false;
                else if (!arg.StartsWith("--") && dataFile == null) dataFile = arg;
                else
                {
                    Console.Error.WriteLine("Unknown argument " + arg);
                    return 2;
                }
            }
            store.Open(dataDir);
            if (dataFile != null) Load(store, dataFile, ports);
            foreach (string user in users)
            {
                int colon = user.IndexOf(':');
                store.AddUser(colon < 0 ? user : user.Substring(0, colon), colon < 0 ? "" : user.Substring(colon + 1), null);
            }
            X509Certificate2 certificate = tls ? CreateCertificate(dataDir) : null;
            var imap = new ImapServer(store, certificate);
            var smtp = new SmtpServer(store);
            var http = new HttpServer(store, certificate);
            var listeners = new List<TcpListener>();
            Func<string, int, Action<TcpClient>, int> listen = (name, fallback, serve) =>
            {
                int port;
                if (!ports.TryGetValue(name, out port)) port = fallback;
                if (port < 0) return 0;
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listeners.Add(listener);
                new Thread(() => Accept(listener, serve)) { IsBackground = true, Name = name }.Start();
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Console.WriteLine(name + " " + port);
                return port;
            };
            lock (store.Lock)
            {
                store.Data.ImapPort = listen("imap-port", 0, c => imap.Serve(c, false));
                store.Data.ImapsPort = tls ? listen("imaps-port", -1, c => imap.Serve(c, true)) : 0;
                store.Data.SmtpPort = listen("smtp-port", 0, smtp.Serve);
                store.Data.HttpPort = listen("http-port", 0, c => http.Serve(c, false));
                store.Data.HttpsPort = tls ? listen("https-port", 0, c => http.Serve(c, true)) : 0;
                store.Save();
            }
            Console.WriteLine("ready");
            Console.Out.Flush();
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                Stop.Set();
            };
            if (watchStdin)
            {
                new Thread(() =>
                {
                    while (Console.In.ReadLine() != null) { }
                    Stop.Set();
                }) { IsBackground = true }.Start();
            }
            if (quitAfter > 0) Stop.WaitOne(quitAfter * 1000);
            else Stop.WaitOne();
            foreach (TcpListener listener in listeners) listener.Stop();
            lock (store.Lock) store.Save();
            Console.WriteLine("stopped");
            return 0;
        }

        private static void Accept(TcpListener listener, Action<TcpClient> serve)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private static void Load(Store store, string path, Dictionary<string, int> ports)
        {
            string baseDir = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                Func<int, string> rest = n => string.Join(" ", w.Skip(n));
                Func<User> user = () => store.FindUser(w[1]) ?? (w[1] == Store.Public ? store.AddUser(Store.Public, "", "Public folders")
                    : throw new InvalidDataException("Unknown user " + w[1] + " in: " + line));
                switch (w[0])
                {
                    case "imap-port":
                    case "imaps-port":
                    case "smtp-port":
                    case "http-port":
                    case "https-port":
                        if (!ports.ContainsKey(w[0])) ports[w[0]] = int.Parse(w[1], CultureInfo.InvariantCulture);
                        break;
                    case "version":
                        store.Data.Version = w[1];
                        store.Data.ProtocolVersion = w[2];
                        break;
                    case "update":
                        store.Data.UpdateVersion = w[1];
                        store.Data.UpdateUrl = w[2];
                        break;
                    case "user":
                        store.AddUser(w[1], w[2], w.Length > 3 ? rest(3) : null);
                        break;
                    case "quota":
                        user().QuotaKb = long.Parse(w[2], CultureInfo.InvariantCulture);
                        break;
                    case "expired":
                        user().PasswordExpired = true;
                        break;
                    case "folder":
                        store.AddFolder(user(), rest(3), w[2], "", false);
                        break;
                    case "acl":
                        Folder folder = user().Folder(rest(4)) ?? throw new InvalidDataException("Unknown folder in: " + line);
                        folder.Acls.RemoveAll(a => a.Identifier == w[2]);
                        folder.Acls.Add(new Acl { Identifier = w[2], Rights = w[3] });
                        break;
                    case "subscribe":
                        string error = store.Subscribe(user(), w[2], rest(3), true);
                        if (error != null) throw new InvalidDataException(error + " in: " + line);
                        break;
                    case "property":
                        user().Properties.RemoveAll(p => p.Name == w[2]);
                        user().Properties.Add(new Prop(w[2], rest(3)));
                        break;
                    case "provision":
                        user().Provisions.RemoveAll(p => p.Name == w[2]);
                        user().Provisions.Add(new Provision { Name = w[2], Mode = w[3], Value = rest(4), Timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss") });
                        break;
                    case "signature":
                        user().Signatures.RemoveAll(s => s.Name == w[2]);
                        user().Signatures.Add(new Signature { Name = w[2], Html = rest(3) });
                        break;
                    case "file":
                        store.Data.Files.RemoveAll(f => f.Path == w[1]);
                        store.Data.Files.Add(new StoredFile { Path = w[1], LocalFile = Path.Combine(baseDir, rest(2)) });
                        break;
                    default:
                        throw new InvalidDataException("Unknown setting in: " + line);
                }
            }
        }

        /// <summary>
        /// A self-signed certificate for localhost and 127.0.0.1, made at each start (the tests make
        /// one too). Mono lacks CertificateRequest, so Mono's own certificate builder and PKCS#12
        /// writer make it.
        /// </summary>
        public static X509Certificate2 CreateCertificate(string dataDir)
        {
            var rsa = new RSACryptoServiceProvider(2048);
            // Each start's certificate has a name of its own, so a trust store holds them apart.
            string name = "CN=localhost, OU=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
            var builder = new Mono.Security.X509.X509CertificateBuilder(3)
            {
                SerialNumber = BitConverter.GetBytes(DateTime.UtcNow.Ticks),
                IssuerName = name,
                SubjectName = name,
                NotBefore = DateTime.UtcNow.AddDays(-1),
                NotAfter = DateTime.UtcNow.AddYears(1),
                SubjectPublicKey = rsa,
                Hash = "SHA256",
            };
            // Named for both spellings of this machine, so a client that trusts it finds its host.
            builder.Extensions.Add(new Mono.Security.X509.Extensions.SubjectAltNameExtension(null, new[] { "localhost", "127.0.0.1" }, new[] { "127.0.0.1" }, null));
            byte[] raw = builder.Sign(rsa);
            var pkcs12 = new Mono.Security.X509.PKCS12 { Password = "stand-in" };
            pkcs12.AddCertificate(new Mono.Security.X509.X509Certificate(raw));
            pkcs12.AddPkcs8ShroudedKeyBag(rsa);
            if (dataDir != null)
            {
                File.WriteAllBytes(Path.Combine(dataDir, "server.cer"), raw);
                // The same as PEM, the form Mono's cert-sync takes into a trust store.
                File.WriteAllText(Path.Combine(dataDir, "server.pem"), "-----BEGIN CERTIFICATE-----\n"
                    + Convert.ToBase64String(raw, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
            }
            return new X509Certificate2(pkcs12.GetBytes(), "stand-in");
        }
    }
}
