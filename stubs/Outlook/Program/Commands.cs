// Stand-in for Outlook: the typed commands for what a user does in Outlook; each goes through the object model,
// so the add-in sees the same events as when a user works in Outlook.
namespace OutlookStandIn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using Microsoft.Office.Interop.Outlook;
    using Microsoft.Office.Interop.Outlook.StandIn;

    public class Commands
    {
        private readonly ApplicationClass m_app;
        private readonly Ribbon m_ribbon;

        public Commands(ApplicationClass app, Ribbon ribbon)
        {
            m_app = app;
            m_ribbon = ribbon;
        }

        /// <summary>Splits a line into words; double quotes group words, \" is a quote.</summary>
        public static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\\' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    word.Append('"');
                    i++;
                    any = true;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any)
                    {
                        words.Add(word.ToString());
                    }
                    word.Clear();
                    any = false;
                }
                else
                {
                    word.Append(c);
                    any = true;
                }
            }
            if (any)
            {
                words.Add(word.ToString());
            }
            return words;
        }

        private MAPIFolder Folder(string path)
        {
            var data = m_app.Profile.FolderByPath(path);
            if (data == null)
            {
                throw new ArgumentException("No folder " + path);
            }
            return m_app.Session.GetFolderFromID(data.EntryID);
        }

        private ItemBase Item(string reference)
        {
            int hash = reference.LastIndexOf('#');
            if (hash > 0)
            {
                return (ItemBase)Folder(reference.Substring(0, hash)).Items[int.Parse(reference.Substring(hash + 1))];
            }
            return (ItemBase)m_app.Session.GetItemFromID(reference);
        }

        private static void Need(List<string> w, int count)
        {
            if (w.Count < count)
            {
                throw new ArgumentException("Too few arguments; type help.");
            }
        }

        /// <summary>Runs one command line; false for quit.</summary>
        public bool Run(string line)
        {
            var w = Split(line);
            if (w.Count == 0)
            {
                return true;
            }
            switch (w[0].ToLowerInvariant())
            {
                case "help":
                    Console.WriteLine(typeof(Program).GetField("Usage", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
                    break;
                case "folders":
                    ListFolders(m_app.Session.DefaultStore.GetRootFolder(), 0);
                    break;
                case "items":
                    Need(w, 2);
                    ListItems(Folder(w[1]));
                    break;
                case "open":
                    Need(w, 2);
                    Show(Item(w[1]));
                    break;
                case "new":
                    Need(w, 2);
                    New(w);
                    break;
                case "set":
                    Need(w, 3);
                    var changed = Item(w[1]);
                    Assign(changed, w.Skip(2));
                    changed.Save();
                    Console.WriteLine("Saved {0}", changed.EntryID);
                    break;
                case "move":
                    Need(w, 3);
                    Console.WriteLine("Moved: {0}", ((ItemBase)Item(w[1]).Move(Folder(w[2]))).EntryID);
                    break;
                case "copy":
                    Need(w, 3);
                    var copy = (ItemBase)Item(w[1]).Copy();
                    Console.WriteLine("Copied: {0}", ((ItemBase)copy.Move(Folder(w[2]))).EntryID);
                    break;
                case "delete":
                    Need(w, 2);
                    Item(w[1]).Delete();
                    Console.WriteLine("Deleted.");
                    break;
                case "flag":
                    Need(w, 2);
                    Flag(Item(w[1]), w.Count > 2 ? w[2].ToLowerInvariant() : "");
                    break;
                case "read":
                case "unread":
                    Need(w, 2);
                    var marked = Item(w[1]);
                    marked.UnRead = w[0].ToLowerInvariant() == "unread";
                    marked.Save();
                    break;
                case "mkdir":
                    Need(w, 3);
                    var kinds = new Dictionary<string, OlDefaultFolders>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "mail", OlDefaultFolders.olFolderInbox }, { "calendar", OlDefaultFolders.olFolderCalendar },
                        { "contacts", OlDefaultFolders.olFolderContacts }, { "tasks", OlDefaultFolders.olFolderTasks },
                        { "notes", OlDefaultFolders.olFolderNotes }, { "journal", OlDefaultFolders.olFolderJournal },
                    };
                    var created = w.Count > 3 ? Folder(w[1]).Folders.Add(w[2], kinds[w[3]]) : Folder(w[1]).Folders.Add(w[2]);
                    Console.WriteLine("Created {0} {1}", created.FolderPath, created.EntryID);
                    break;
                case "rename":
                    Need(w, 3);
                    Folder(w[1]).Name = w[2];
                    break;
                case "movefolder":
                    Need(w, 3);
                    Folder(w[1]).MoveTo(Folder(w[2]));
                    break;
                case "copyfolder":
                    Need(w, 3);
                    Console.WriteLine("Copied to {0}", Folder(w[1]).CopyTo(Folder(w[2])).FolderPath);
                    break;
                case "rmdir":
                    Need(w, 2);
                    Folder(w[1]).Delete();
                    break;
                case "switch":
                    Need(w, 2);
                    m_app.ActiveExplorer().CurrentFolder = Folder(w[1]);
                    Console.WriteLine("Showing {0}", m_app.ActiveExplorer().CurrentFolder.FolderPath);
                    break;
                case "select":
                    Need(w, 2);
                    ((ExplorerImpl)m_app.ActiveExplorer()).Select(w.Skip(1).Select(Item).ToList());
                    Console.WriteLine("Selected {0} item(s).", w.Count - 1);
                    break;
                case "send":
                    Need(w, 3);
                    var mail = (MailItem)m_app.CreateItem(OlItemType.olMailItem);
                    mail.To = w[1];
                    mail.Subject = w[2];
                    mail.Body = w.Count > 3 ? w[3] : "";
                    mail.Send();
                    Console.WriteLine("Queued in the Outbox.");
                    break;
                case "sendreceive":
                    SendReceive.Run(m_app);
                    break;
                case "rule":
                    Need(w, 4);
                    var rules = m_app.Session.DefaultStore.GetRules();
                    var rule = (RuleImpl)rules.Create(w[1], OlRuleType.olRuleReceive);
                    rule.Data.SubjectContains = w[2];
                    rule.Data.MoveToFolderEntryID = Folder(w[3]).EntryID;
                    rules.Save();
                    break;
                case "offline":
                case "online":
                    m_app.NameSpace.SetOffline(w[0].ToLowerInvariant() == "offline");
                    Console.WriteLine(m_app.Session.Offline ? "Working offline." : "Online.");
                    break;
                case "ribbon":
                    foreach (string id in m_ribbon.Ids)
                    {
                        Console.WriteLine("{0}  {1}  [{2}]", id, m_ribbon.Label(id, m_app.ActiveExplorer()), m_ribbon.Enabled(id, m_app.ActiveExplorer()) ? "enabled" : "disabled");
                    }
                    break;
                case "click":
                    Need(w, 2);
                    if (w.Count > 2)
                    {
                        ShowInExplorer(w[2]);
                    }
                    m_ribbon.Click(w[1], m_app.ActiveExplorer());
                    Console.WriteLine("Clicked {0}.", w[1]);
                    break;
                case "quit":
                case "exit":
                    return false;
                default:
                    Console.WriteLine("Unknown command {0}; type help.", w[0]);
                    break;
            }
            return true;
        }

        /// <summary>Shows the folder in the explorer, or the item's folder with the item selected, as a user's click does.</summary>
        private void ShowInExplorer(string reference)
        {
            var explorer = m_app.ActiveExplorer();
            if (m_app.Profile.FolderByPath(reference) != null)
            {
                explorer.CurrentFolder = Folder(reference);
                return;
            }
            var item = Item(reference);
            var folder = (MAPIFolder)item.Parent;
            if (explorer.CurrentFolder.EntryID != folder.EntryID)
            {
                explorer.CurrentFolder = folder;
            }
            ((ExplorerImpl)explorer).Select(new object[] { item });
        }

        private static void ListFolders(MAPIFolder folder, int depth)
        {
            Console.WriteLine("{0}{1}  [{2}, {3} items, {4} unread]  {5}", new string(' ', depth * 2), folder.Name, folder.DefaultItemType, folder.Items.Count, folder.UnReadItemCount, folder.EntryID);
            foreach (MAPIFolder sub in folder.Folders)
            {
                ListFolders(sub, depth + 1);
            }
        }

        private static void ListItems(MAPIFolder folder)
        {
            int n = 0;
            foreach (ItemBase item in folder.Items)
            {
                var flag = item.Data.Props.Get<int>(PropertyBag.Key("FlagStatus"));
                Console.WriteLine("#{0}  {1}  {2}  {3}{4}{5}", ++n, item.EntryID, item.MessageClass, item.Subject,
                    item.UnRead ? "  [unread]" : "", flag == 2 ? "  [flagged]" : flag == 1 ? "  [flag complete]" : "");
            }
        }

        private void Show(ItemBase item)
        {
            item.Display();
            Console.WriteLine("EntryID: {0}\nClass: {1}\nSubject: {2}", item.EntryID, item.MessageClass, item.Subject);
            foreach (var prop in item.Data.Props.All.OrderBy(p => p.Key))
            {
                Console.WriteLine("  {0} = {1}", prop.Key, prop.Value is byte[] ? BitConverter.ToString((byte[])prop.Value).Replace("-", "") : prop.Value);
            }
            foreach (Recipient r in item.Recipients)
            {
                Console.WriteLine("  Recipient ({0}): {1} <{2}>", r.Type, r.Name, r.Address);
            }
            foreach (Attachment a in item.Attachments)
            {
                Console.WriteLine("  Attachment: {0} ({1} bytes)", a.FileName, a.Size);
            }
            foreach (UserProperty p in item.UserProperties)
            {
                Console.WriteLine("  User property {0} = {1}", p.Name, p.Value);
            }
            Console.WriteLine(item.Body);
        }

        private void New(List<string> w)
        {
            var folder = Folder(w[1]);
            object kind = null;
            int first = 2;
            if (w.Count > 2 && !w[2].Contains("="))
            {
                var kinds = new Dictionary<string, OlItemType>(StringComparer.OrdinalIgnoreCase)
                {
                    { "mail", OlItemType.olMailItem }, { "post", OlItemType.olPostItem }, { "appointment", OlItemType.olAppointmentItem },
                    { "contact", OlItemType.olContactItem }, { "distlist", OlItemType.olDistributionListItem }, { "task", OlItemType.olTaskItem },
                    { "journal", OlItemType.olJournalItem }, { "note", OlItemType.olNoteItem },
                };
                OlItemType type;
                kind = kinds.TryGetValue(w[2], out type) ? (object)type : w[2].Equals("document", StringComparison.OrdinalIgnoreCase) ? "IPM.Document" : w[2];
                first = 3;
            }
            var item = (ItemBase)folder.Items.Add(kind);
            Assign(item, w.Skip(first));
            item.Save();
            Console.WriteLine("Created {0} {1}", item.MessageClass, item.EntryID);
        }

        /// <summary>
        /// Sets Name=Value pairs: object model properties by name (converted to their type), else MAPI schema names; on an
        /// appointment or task also its RecurrencePattern's (Recurrence=weekly names its RecurrenceType, olRecursWeekly).
        /// </summary>
        private static void Assign(ItemBase item, IEnumerable<string> pairs)
        {
            foreach (var pair in pairs)
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0)
                {
                    throw new ArgumentException("Expected Name=Value, got " + pair);
                }
                string name = pair.Substring(0, eq), text = pair.Substring(eq + 1);
                if (name.Contains("://"))
                {
                    item.PropertyAccessor.SetProperty(name, Parse(text));
                    continue;
                }
                object target = item;
                var property = item.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                bool recurrence = name.Equals("Recurrence", StringComparison.OrdinalIgnoreCase);
                var patternProperty = typeof(RecurrencePatternImpl).GetProperty(recurrence ? "RecurrenceType" : name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null && patternProperty != null && (item is AppointmentItem || item is TaskItem))
                {
                    target = item.GetRecurrencePattern();
                    property = patternProperty;
                    text = recurrence ? "olRecurs" + text : text;
                }
                if (property == null || !property.CanWrite)
                {
                    throw new ArgumentException("No settable property " + name);
                }
                var type = property.PropertyType;
                object value = type == typeof(string) ? text
                    : type.IsEnum ? (int.TryParse(text, out eq) ? Enum.ToObject(type, eq) : Enum.Parse(type, text, true))
                    : type == typeof(DateTime) ? DateTime.Parse(text, CultureInfo.InvariantCulture)
                    : type == typeof(object) ? Parse(text)
                    : type == typeof(Microsoft.Office.Interop.Outlook.TimeZone) ? new TimeZonesImpl()[text] ?? throw new ArgumentException("No time zone " + text)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                property.SetValue(target, value, null);
            }
        }

        private static object Parse(string text)
        {
            int number;
            bool flag;
            DateTime date;
            return int.TryParse(text, out number) ? (object)number
                : bool.TryParse(text, out flag) ? (object)flag
                : DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) && text.Contains("-") ? (object)date
                : text;
        }

        private static void Flag(ItemBase item, string how)
        {
            if (how == "clear")
            {
                item.FlagStatus = OlFlagStatus.olNoFlag;
                item.FlagIcon = OlFlagIcon.olNoFlagIcon;
                item.FlagRequest = "";
            }
            else if (how == "complete")
            {
                item.FlagStatus = OlFlagStatus.olFlagComplete;
                item.FlagIcon = OlFlagIcon.olNoFlagIcon;
            }
            else
            {
                item.FlagStatus = OlFlagStatus.olFlagMarked;
                item.FlagIcon = OlFlagIcon.olRedFlagIcon;
                item.FlagRequest = "Follow up";
            }
            item.Save();
            Console.WriteLine("Flag: {0}", item.FlagStatus);
        }
    }
}
