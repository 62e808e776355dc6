// Stand-in for the groupware server: its store (users, folders, messages, rights, metadata,
// provisions, subscriptions, rules). Not part of the product; it lets the add-in's code run here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace GroupwareServer
{
    public class Prop
    {
        [XmlAttribute] public string Name;
        public string Value;
        public Prop() { }
        public Prop(string name, string value) { Name = name; Value = value; }
    }

    public class Provision
    {
        [XmlAttribute] public string Name;
        public string Value;
        public string Timestamp;
        public string Mode;
    }

    public class Acl
    {
        [XmlAttribute] public string Identifier;
        [XmlAttribute] public string Rights;
    }

    public class Message
    {
        [XmlAttribute] public uint Uid;
        [XmlAttribute] public ulong ModSeq;
        /// <summary>RFC 8474 EMAILID: new on APPEND and delivery, kept by COPY and MOVE.</summary>
        [XmlAttribute] public string EmailId;
        public DateTime InternalDate;
        public List<string> Flags = new List<string>();
        public byte[] Data;

        public int HeaderLength()
        {
            for (int i = 0; i + 1 < Data.Length; i++)
            {
                if (Data[i] == '\n' && Data[i + 1] == '\n') return i + 2;
                if (Data[i] == '\n' && Data[i + 1] == '\r' && i + 2 < Data.Length && Data[i + 2] == '\n') return i + 3;
            }
            return Data.Length;
        }

        public bool Has(string flag)
        {
            return Flags.Any(f => string.Equals(f, flag, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class Expunged
    {
        [XmlAttribute] public uint Uid;
        [XmlAttribute] public ulong ModSeq;
    }

    public class Folder
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public long Id;
        /// <summary>mail, events, contacts, tasks, notes, journal or files.</summary>
        [XmlAttribute] public string Type = "mail";
        /// <summary>RFC 6154 special use (\Sent, \Drafts, \Trash, \Junk) or empty.</summary>
        [XmlAttribute] public string SpecialUse = "";
        [XmlAttribute] public bool IsDefault;
        [XmlAttribute] public uint UidValidity;
        [XmlAttribute] public uint UidNext = 1;
        [XmlAttribute] public ulong HighestModSeq = 1;
        public List<Message> Messages = new List<Message>();
        public List<Expunged> Vanished = new List<Expunged>();
        public List<Acl> Acls = new List<Acl>();
        public List<Prop> Metadata = new List<Prop>();

        public Message Find(uint uid)
        {
            return Messages.FirstOrDefault(m => m.Uid == uid);
        }

        public ulong NextModSeq()
        {
            return ++HighestModSeq;
        }

        public long Size()
        {
            return Messages.Sum(m => (long)m.Data.Length);
        }
    }

    public class Signature
    {
        [XmlAttribute] public string Name;
        public string Html;
    }

    public class Call
    {
        public DateTime When;
        public string Number;
        public string Address;
    }

    /// <summary>A user's server rule: its id and the rulesettings element the client added (title, active, conditions, actions).</summary>
    public class Rule
    {
        [XmlAttribute] public string Id;
        public string Settings;
    }

    public class User
    {
        [XmlAttribute] public string Email;
        public string Password;
        public string Name;
        public bool PasswordExpired;
        public bool PrivateBusy;
        /// <summary>Storage quota in KB; 0 means none.</summary>
        public long QuotaKb;
        public List<Folder> Folders = new List<Folder>();
        public List<string> Subscriptions = new List<string>();
        public List<Prop> Properties = new List<Prop>();
        public List<Provision> Provisions = new List<Provision>();
        public List<Prop> Metadata = new List<Prop>();
        public List<Signature> Signatures = new List<Signature>();
        public List<Call> Calls = new List<Call>();
        public List<Rule> Rules = new List<Rule>();

        public Folder Folder(string name)
        {
            if (string.Equals(name, "INBOX", StringComparison.OrdinalIgnoreCase)) name = "INBOX";
            return Folders.FirstOrDefault(f => f.Name == name);
        }

        public bool Matches(string login)
        {
            return string.Equals(login, Email, StringComparison.OrdinalIgnoreCase)
                || string.Equals(login, Email.Split('@')[0], StringComparison.OrdinalIgnoreCase);
        }
    }

    public class StoredFile
    {
        [XmlAttribute] public string Path;
        public byte[] Data;
        /// <summary>The data file's file setting: served from this local file as it is at the request.</summary>
        [XmlAttribute] public string LocalFile;
    }

    public class Queued
    {
        public string From;
        public List<string> To = new List<string>();
        public byte[] Data;
    }

    public class StoreData
    {
        public string Version = "10.4.0";
        public string ProtocolVersion = "100400";
        public string UpdateVersion = "";
        public string UpdateUrl = "";
        public long NextFolderId = 1;
        public long NextEmailId = 1;
        public long NextRuleId = 1;
        public int ImapPort, ImapsPort, SmtpPort, HttpPort, HttpsPort;
        public List<User> Users = new List<User>();
        public List<StoredFile> Files = new List<StoredFile>();
        public List<Queued> Outbound = new List<Queued>();
    }

    /// <summary>
    /// The one store every protocol works on. Callers lock Store.Lock around a use and call Save
    /// after a change; with a data directory the store is written there and read back at start.
    /// </summary>
    public class Store
    {
        public const string Public = "public";
        public const string AllRights = "lrswipkxtea";
        public const string OtherUsers = "Other Users/";
        public const string PublicFolders = "Public Folders/";
        public readonly object Lock = new object();
        public StoreData Data = new StoreData();
        private string m_path;

        public static readonly string[][] DefaultFolders =
        {
            new[] { "INBOX", "mail", "" }, new[] { "Sent", "mail", "\\Sent" }, new[] { "Drafts", "mail", "\\Drafts" },
            new[] { "Trash", "mail", "\\Trash" }, new[] { "Junk", "mail", "\\Junk" }, new[] { "Calendar", "events", "" },
            new[] { "Contacts", "contacts", "" }, new[] { "Tasks", "tasks", "" }, new[] { "Notes", "notes", "" },
            new[] { "Journal", "journal", "" }, new[] { "Files", "files", "" },
        };

        public void Open(string dataDir)
        {
            if (dataDir == null) return;
            Directory.CreateDirectory(dataDir);
            m_path = Path.Combine(dataDir, "store.xml");
            if (File.Exists(m_path))
            {
                using (var stream = File.OpenRead(m_path))
                {
                    Data = (StoreData)new XmlSerializer(typeof(StoreData)).Deserialize(stream);
                }
            }
        }

        public void Save()
        {
            if (m_path == null) return;
            string temp = m_path + ".tmp";
            using (var stream = File.Create(temp))
            {
                new XmlSerializer(typeof(StoreData)).Serialize(stream, Data);
            }
            if (File.Exists(m_path)) File.Delete(m_path);
            File.Move(temp, m_path);
        }

        public User FindUser(string login)
        {
            return Data.Users.FirstOrDefault(u => u.Matches(login));
        }

        public User Login(string login, string password)
        {
            User user = FindUser(login);
            return user != null && user.Email != Public && user.Password == password ? user : null;
        }

        /// <summary>Adds a user with the default folders, or changes the password of one that exists.</summary>
        public User AddUser(string email, string password, string name)
        {
            User user = Data.Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
            if (user != null)
            {
                user.Password = password;
                return user;
            }
            user = new User { Email = email, Password = password, Name = name ?? email.Split('@')[0] };
            Data.Users.Add(user);
            if (email != Public)
            {
                foreach (string[] folder in DefaultFolders)
                {
                    // Files is not a default folder: Outlook has no default folder to pair it with.
                    AddFolder(user, folder[0], folder[1], folder[2], folder[1] != "files");
                }
            }
            return user;
        }

        public Folder AddFolder(User user, string name, string type, string specialUse, bool isDefault)
        {
            Folder folder = user.Folder(name);
            if (folder != null) return folder;
            folder = new Folder
            {
                Name = name, Id = Data.NextFolderId++, Type = type ?? "mail", SpecialUse = specialUse ?? "",
                UidValidity = (uint)(DateTime.UtcNow - new DateTime(2020, 1, 1)).TotalSeconds + (uint)Data.NextFolderId,
            };
            if (isDefault)
            {
                foreach (Folder other in user.Folders.Where(f => f.Type == folder.Type && f.SpecialUse == folder.SpecialUse))
                {
                    other.IsDefault = false;
                }
                folder.IsDefault = true;
            }
            user.Folders.Add(folder);
            if (user.Email != Public) user.Subscriptions.Add(name);
            return folder;
        }

        public Message Append(Folder folder, byte[] data, IEnumerable<string> flags, DateTime? date, string emailId = null)
        {
            var message = new Message
            {
                Uid = folder.UidNext++, ModSeq = folder.NextModSeq(), InternalDate = date ?? DateTime.Now, Data = ItemForms.ToServerForm(folder.Type, data),
                EmailId = emailId ?? "M" + Data.NextEmailId++,
            };
            message.Flags.AddRange(flags ?? new string[0]);
            folder.Messages.Add(message);
            return message;
        }

        public void Expunge(Folder folder, Message message)
        {
            folder.Messages.Remove(message);
            folder.Vanished.Add(new Expunged { Uid = message.Uid, ModSeq = folder.NextModSeq() });
        }

        public long UsedKb(User user)
        {
            return (user.Folders.Sum(f => f.Size()) + 1023) / 1024;
        }

        /// <summary>
        /// Rights of user on owner's folder: all on their own, else the ACL's entries for them and "anyone"; a folder
        /// without entries of its own inherits its parent's.
        /// </summary>
        public string Rights(User user, User owner, Folder folder)
        {
            if (user == owner) return AllRights;
            Folder parent;
            while (folder.Acls.Count == 0 && folder.Name.Contains("/") && (parent = owner.Folder(folder.Name.Substring(0, folder.Name.LastIndexOf('/')))) != null)
            {
                folder = parent;
            }
            var rights = new StringBuilder();
            foreach (Acl acl in folder.Acls.Where(a => string.Equals(a.Identifier, user.Email, StringComparison.OrdinalIgnoreCase) || a.Identifier == "anyone"))
            {
                foreach (char c in acl.Rights.Where(c => rights.ToString().IndexOf(c) < 0)) rights.Append(c);
            }
            return rights.ToString();
        }

        /// <summary>The name another user sees for owner's folder.</summary>
        public static string VisibleName(User owner, string folderName)
        {
            return owner.Email == Public ? PublicFolders + folderName : OtherUsers + owner.Email + "/" + folderName;
        }

        /// <summary>Adds or removes another user's folder in user's subscriptions; returns an error text or null.</summary>
        public string Subscribe(User user, string email, string folderName, bool subscribe)
        {
            User owner = Data.Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
            if (owner == null || owner == user) return "No such user " + email;
            string name = VisibleName(owner, folderName);
            if (!subscribe)
            {
                return user.Subscriptions.RemoveAll(s => s == name || s.StartsWith(name + "/")) == 0 ? "Not subscribed" : null;
            }
            Folder folder = owner.Folder(folderName);
            if (folder == null || Rights(user, owner, folder).IndexOf('l') < 0) return "[NOPERM] No such shared folder";
            if (!user.Subscriptions.Contains(name)) user.Subscriptions.Add(name);
            return null;
        }

        /// <summary>
        /// The invitation a grant sends: a mail from the owner in the grantee's INBOX whose X-ZVX-Share header names
        /// the owner, the folder, the rights (as the sum of the bits below) and the webmail request that subscribes it.
        /// </summary>
        public void Invite(User owner, Folder folder, User grantee, string rights, string webmail)
        {
            // 0x2 ip, 0x4 a, 0x8 et, 0x10 sw, 0x20 r, 0x40 l, 0x80 k, 0x100 x.
            string[] letters = { "ip", "a", "et", "sw", "r", "l", "k", "x" };
            int bits = 0;
            for (int i = 0; i < letters.Length; i++)
            {
                if (letters[i].All(c => rights.IndexOf(c) >= 0)) bits |= 2 << i;
            }
            string user = Uri.EscapeDataString(owner.Email), name = Uri.EscapeDataString(folder.Name);
            string mail = string.Format("From: {0} <{1}>\r\nTo: {2}\r\nSubject: {0} shares the folder {3} with you\r\nDate: {4:R}\r\n" +
                "Message-ID: <{5}@groupware.local>\r\nX-ZVX-Share: method=\"subscribe\" user=\"{1}\" folder=\"{6}\" right=\"{7}\"" +
                " url=\"{8}/webmail/request/?method=subscribe&user={9}&folder={6}\"\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n" +
                "{0} shares the folder {3} with you ({10}).\r\n",
                owner.Name, owner.Email, grantee.Email, folder.Name, DateTime.UtcNow, Guid.NewGuid().ToString("N"), name, bits, webmail, user, rights);
            Append(grantee.Folder("INBOX"), Encoding.UTF8.GetBytes(mail), null, DateTime.Now);
        }

        public StoredFile FindFile(string path)
        {
            return Data.Files.FirstOrDefault(f => f.Path == path);
        }
    }
}
