// Stand-in for Outlook: the program doing Outlook's part. It imports a PRF profile (/importprf), opens the
// profile's store, loads the registered add-ins, then takes typed commands for what a user does in Outlook.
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
    using Microsoft.Win32;

    public static class Program
    {
        private const string Usage = @"Outlook stand-in. Usage: mono Outlook.exe [/importprf FILE] [/profile NAME] [/noaddins]
Commands (one a line; quote values with spaces; FOLDER is a path below the store, e.g. Inbox or Inbox/Sub;
ITEM is FOLDER#N (N-th item of 'items FOLDER') or an EntryID):
  folders                          list the folder tree
  items FOLDER                     list the items of a folder
  open ITEM                        open an item in an inspector (NewInspector is raised) and show it
  new FOLDER [KIND] [Name=Value...] create and save an item; KIND mail|post|appointment|contact|distlist|task|journal|note|document or a message class
  set ITEM Name=Value...           change an item and save it (object model names, or MAPI schema names)
  move ITEM FOLDER | copy ITEM FOLDER | delete ITEM
  flag ITEM [clear|complete]       flag an item for follow-up, clear or complete the flag
  read ITEM | unread ITEM          mark an item read or unread
  mkdir FOLDER NAME [KIND]         create a subfolder (KIND mail|calendar|contacts|tasks|notes|journal)
  rename FOLDER NAME | movefolder FOLDER DEST | copyfolder FOLDER DEST | rmdir FOLDER
  switch FOLDER                    show a folder in the explorer
  select ITEM...                   select items in the explorer (as a click on them does)
  send TO SUBJECT [BODY]           write and send a mail (it waits in the Outbox until send and receive)
  sendreceive                      send the Outbox over SMTP and fetch new mail over POP3
  rule NAME TEXT FOLDER            a receive rule: messages whose subject contains TEXT go to FOLDER
  offline | online                 work offline or online
  ribbon                           list the add-ins' ribbon buttons (id, label, enabled)
  click ID [ITEM|FOLDER]           click a ribbon button, with the item selected or the folder shown first
  quit                             shut the add-ins down and exit";

        public static int Main(string[] args)
        {
            string profileName = null;
            bool addins = true;
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i].ToLowerInvariant().TrimStart('/', '-');
                if (arg == "importprf" && i + 1 < args.Length)
                {
                    profileName = Prf.Import(args[++i]);
                    Console.WriteLine("Profile '{0}' created from {1}.", profileName, args[i]);
                }
                else if (arg == "profile" && i + 1 < args.Length)
                {
                    profileName = args[++i];
                }
                else if (arg == "noaddins")
                {
                    addins = false;
                }
                else
                {
                    Console.WriteLine(Usage);
                    return 1;
                }
            }
            // These keys are written at every start so that code looking for an installed Outlook
            // finds one. Outlook.exe itself does not write them when it runs; its setup does.
            RegisterAsOutlook();
            var app = profileName == null ? new ApplicationClass() : new ApplicationClass(profileName);
            Console.WriteLine("Outlook stand-in: profile '{0}', store {1}", app.Session.CurrentProfileName, app.Session.DefaultStore.FilePath);
            var loader = new AddIns();
            if (addins)
            {
                loader.Connect(app);
            }
            app.RaiseStartup();
            var commands = new Commands(app, loader.Ribbon);
            // Lines are read apart, so that Application.Quit (an add-in's too) ends the program while it waits for one.
            var lines = new System.Collections.Concurrent.BlockingCollection<string>();
            new System.Threading.Thread(() =>
            {
                for (string read; (read = Console.ReadLine()) != null;)
                {
                    lines.Add(read);
                }
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            string line;
            while (!app.QuitRequested && !lines.IsCompleted)
            {
                if (!lines.TryTake(out line, 200))
                {
                    continue;
                }
                try
                {
                    if (!commands.Run(line))
                    {
                        break;
                    }
                }
                catch (System.Exception e)
                {
                    Console.WriteLine("Error: " + (e is TargetInvocationException ? e.InnerException.Message : e.Message));
                }
            }
            app.RaiseQuit();
            loader.Disconnect();
            app.Profile.Save();
            return 0;
        }

        /// <summary>Registers the stand-in where an installed Outlook 2016 is found (version, bitness, and its folder in App Paths).</summary>
        public static void RegisterAsOutlook()
        {
            try
            {
                using (var key = Registry.ClassesRoot.CreateSubKey(@"Outlook.Application\CurVer"))
                {
                    key.SetValue("", "Outlook.Application.16");
                }
                using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Office\" + Profile.Version + @"\Outlook"))
                {
                    key.SetValue("Bitness", Environment.Is64BitProcess ? "x64" : "x86");
                }
                using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE"))
                {
                    key.SetValue("Path", System.IO.Path.GetDirectoryName(typeof(Program).Assembly.Location));
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine("Could not register the Outlook version: " + e.Message);
            }
        }
    }
}
