/*
 * Keeps the setup's command-line options as properties. ParseArguments fills them from an argument
 * array. ToString turns them back into a command line, and the copy constructor clones them, so a
 * respawned child can be started with the same options. Which option names take a value is decided
 * by ValueOptions alone, so that list, the switch in ParseArguments and the AddValue calls in
 * ToString must name the same options. ToString writes only the long names with a "-" prefix, so
 * an alias such as "/q" comes back as "-silent".
 */
using System;
using System.Collections.Generic;
using System.Text;
using Setup.Core;

namespace Setup.Helpers
{
    /// <summary>
    /// Command line options of the setup. ParseArguments reads them ("-name" or "/name", a value
    /// option takes the next argument), ToString writes the set ones back as the command line of a
    /// respawned child.
    /// </summary>
    public class Arguments
    {
        public bool ArgSilent { get; set; }
        public bool ArgPassive { get; set; }
        public bool ArgSso { get; set; }
        public bool ArgCloseOutlook { get; set; }
        public bool ArgAdministrativeInstall { get; set; }
        public bool ArgNewProfile { get; set; }
        public bool ArgNoProfile { get; set; }
        public bool ArgNoProfileManager { get; set; }
        public bool ArgRepair { get; set; }
        public bool ArgUninstall { get; set; }
        public bool ArgFreeBusy { get; set; }
        public bool ArgUiSequence { get; set; }
        public bool ArgInstallSequence { get; set; }
        public bool ArgInitProperties { get; set; }
        public bool ArgFinishInstallation { get; set; }
        public string ArgDestDir { get; set; }
        /// <summary>
        /// The default is empty, and ToString leaves empty values out, so -fail is passed on only
        /// when it was given.
        /// </summary>
        public string ArgFail { get; set; } = string.Empty;
        /// <summary>
        /// ToString writes every non-empty value, so with this default a respawned child is always
        /// given -logfile, even when the user gave none.
        /// </summary>
        public string ArgLogFile { get; set; } = Log.FileName;
        public string ArgPropertiesFileName { get; set; }
        public string ArgInstallPrerequisities { get; set; }
        /// <summary>
        /// Base URL of the smart discover service; empty means the e-mail address's domain.
        /// </summary>
        public string ArgSmartDiscoverUrl { get; set; }
        /// <summary>
        /// Zero means unset: ToString writes no -parentid for it.
        /// </summary>
        public int ArgParentId { get; set; }

        public Arguments()
        {
        }

        /// <summary>
        /// Copy for a respawned child: it reads the parent's properties file when there is one.
        /// </summary>
        public Arguments(Arguments other)
        {
            // Copies every public property through reflection, so a property added later is copied
            // without changes here.
            foreach (var property in typeof(Arguments).GetProperties())
            {
                property.SetValue(this, property.GetValue(other));
            }
            // Overrides whatever was copied: the child reads the properties file exactly when a
            // file name is set, whether or not the parent had -initproperties.
            ArgInitProperties = !string.IsNullOrEmpty(ArgPropertiesFileName);
        }

        /// <summary>
        /// Only these names take the next argument as their value; each must also have a lower-case
        /// case label in ParseArguments to be stored.
        /// </summary>
        private static readonly string[] ValueOptions =
        {
            "destdir", "fail", "logfile", "propertiesfilename", "installprerequisities", "smartdiscoverurl", "parentid"
        };

        public void ParseArguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // TrimStart strips every leading '-' or '/', and the name is lower-cased, so
                // "--DestDir", "/destdir" and "-DESTDIR" all give "destdir".
                string name = args[i].TrimStart('-', '/').ToLowerInvariant();
                string value = null;
                if (Array.IndexOf(ValueOptions, name) >= 0)
                {
                    // An option that takes a value but comes last, such as a trailing "-logfile",
                    // stops parsing with an ArgumentException.
                    if (i + 1 >= args.Length)
                    {
                        throw new ArgumentException(string.Format("Missing value of option {0}", args[i]));
                    }
                    // The pre-increment consumes the value, so the loop does not read it as an
                    // option. It is taken as it stands, even if it begins with '-'.
                    value = args[++i];
                }
                switch (name)
                {
                    case "silent": case "s": case "q": ArgSilent = true; break;
                    case "passive": ArgPassive = true; break;
                    case "sso": ArgSso = true; break;
                    case "closeoutlook": ArgCloseOutlook = true; break;
                    case "a": case "administrativeinstall": ArgAdministrativeInstall = true; break;
                    case "newprofile": ArgNewProfile = true; break;
                    case "noprofile": ArgNoProfile = true; break;
                    case "noprofilemanager": ArgNoProfileManager = true; break;
                    case "repair": ArgRepair = true; break;
                    case "uninstall": case "x": ArgUninstall = true; break;
                    case "freebusy": ArgFreeBusy = true; break;
                    case "uisequence": ArgUiSequence = true; break;
                    case "installsequence": ArgInstallSequence = true; break;
                    case "initproperties": ArgInitProperties = true; break;
                    case "finishinstallation": ArgFinishInstallation = true; break;
                    case "destdir": ArgDestDir = value; break;
                    case "fail": ArgFail = value; break;
                    case "logfile": ArgLogFile = value; break;
                    case "propertiesfilename": ArgPropertiesFileName = value; break;
                    case "installprerequisities": ArgInstallPrerequisities = value; break;
                    case "smartdiscoverurl": ArgSmartDiscoverUrl = value; break;
                    // int.Parse throws FormatException or OverflowException when the value is not
                    // a number that fits in an int.
                    case "parentid": ArgParentId = int.Parse(value); break;
                    default:
                        // Unknown names are logged and skipped, and parsing goes on. A stray value
                        // without its option ends up here too.
                        Log.Instance.Write(string.Format("Unknown argument ignored: {0}", args[i]));
                        break;
                }
            }
        }

        /// <summary>
        /// Flags come first, then values, in a fixed order. Unset flags, empty values and a zero
        /// parent id are left out, so an instance with nothing set gives an empty string.
        /// </summary>
        public override string ToString()
        {
            var parts = new List<string>();
            AddFlag(parts, "silent", ArgSilent);
            AddFlag(parts, "passive", ArgPassive);
            AddFlag(parts, "sso", ArgSso);
            AddFlag(parts, "closeoutlook", ArgCloseOutlook);
            AddFlag(parts, "administrativeinstall", ArgAdministrativeInstall);
            AddFlag(parts, "newprofile", ArgNewProfile);
            AddFlag(parts, "noprofile", ArgNoProfile);
            AddFlag(parts, "noprofilemanager", ArgNoProfileManager);
            AddFlag(parts, "repair", ArgRepair);
            AddFlag(parts, "uninstall", ArgUninstall);
            AddFlag(parts, "freebusy", ArgFreeBusy);
            AddFlag(parts, "uisequence", ArgUiSequence);
            AddFlag(parts, "installsequence", ArgInstallSequence);
            AddFlag(parts, "initproperties", ArgInitProperties);
            AddFlag(parts, "finishinstallation", ArgFinishInstallation);
            AddValue(parts, "destdir", ArgDestDir);
            AddValue(parts, "fail", ArgFail);
            AddValue(parts, "logfile", ArgLogFile);
            AddValue(parts, "propertiesfilename", ArgPropertiesFileName);
            AddValue(parts, "installprerequisities", ArgInstallPrerequisities);
            AddValue(parts, "smartdiscoverurl", ArgSmartDiscoverUrl);
            AddValue(parts, "parentid", ArgParentId == 0 ? null : ArgParentId.ToString());
            return string.Join(" ", parts);
        }

        private static void AddFlag(List<string> parts, string name, bool set)
        {
            if (set)
            {
                parts.Add("-" + name);
            }
        }

        private static void AddValue(List<string> parts, string name, string value)
        {
            // Embedded quotes are written as \" inside the quoted value: a"b under fail gives
            // -fail "a\"b".
            if (!string.IsNullOrEmpty(value))
            {
                // A trailing backslash is doubled so that it does not escape the closing quote.
                parts.Add(string.Format("-{0} \"{1}{2}\"", name, value.Replace("\"", "\\\""), value.EndsWith("\\") ? "\\" : ""));
            }
        }
    }
}
