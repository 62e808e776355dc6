// Stand-in for Outlook: loads the add-ins registered as Outlook add-ins are (HKCU's, then HKLM's
// Software\Microsoft\Office\Outlook\Addins\<ProgId> with Manifest, FriendlyName, LoadBehavior) and calls
// their connection methods: OnConnection and OnStartupComplete at start, OnBeginShutdown and OnDisconnection at exit.
// After OnConnection it reads the add-in's ribbon for the explorer.
namespace OutlookStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using Extensibility;
    using Microsoft.Win32;

    /// <summary>
    /// The Manifest value is turned into a .dll path, and that assembly is loaded straight into
    /// this process; Outlook instead hands a .vsto or .manifest deployment to the VSTO runtime. The
    /// add-in class also need not implement IDTExtensibility2, since its connection methods are
    /// found and called by name through reflection. Outlook connects only a COM add-in object that
    /// implements that interface.
    /// </summary>
    public class AddIns
    {
        public const string AddinsKey = @"Software\Microsoft\Office\Outlook\Addins";

        private readonly List<Tuple<string, object>> m_loaded = new List<Tuple<string, object>>();

        /// <summary>The explorer's ribbon, with the buttons of the loaded add-ins.</summary>
        public readonly Ribbon Ribbon = new Ribbon();

        /// <summary>The add-in's assembly from the Manifest value: a path or file URL, "|vstolocal" and a .vsto/.manifest name allowed.</summary>
        private static string AssemblyPath(string manifest)
        {
            string path = manifest.Split('|')[0];
            if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                path = new Uri(path).LocalPath;
            }
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".vsto" || ext == ".manifest")
            {
                path = Path.ChangeExtension(path, ".dll");
            }
            return Path.GetFullPath(path);
        }

        private static Type FindClass(Assembly assembly, string progId)
        {
            var types = assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToList();
            return assembly.GetType(progId)
                ?? types.FirstOrDefault(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Any(a => a.Value == progId))
                ?? types.FirstOrDefault(t => typeof(IDTExtensibility2).IsAssignableFrom(t))
                ?? types.FirstOrDefault(t => t.GetMethod("OnConnection") != null);
        }

        /// <summary>Calls a connection method by name, whether or not the class implements IDTExtensibility2.</summary>
        private static void Call(object addin, string name, params object[] args)
        {
            var method = addin.GetType().GetMethods().FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length)
                ?? addin.GetType().GetInterfaces().SelectMany(i => addin.GetType().GetInterfaceMap(i).TargetMethods).FirstOrDefault(m => m.Name.EndsWith("." + name));
            if (method == null)
            {
                return;
            }
            var parameters = method.GetParameters();
            for (int i = 0; i < args.Length; i++)
            {
                var type = parameters[i].ParameterType.IsByRef ? parameters[i].ParameterType.GetElementType() : parameters[i].ParameterType;
                if (type.IsEnum && args[i] is Enum)
                {
                    args[i] = Enum.ToObject(type, Convert.ToInt32(args[i]));
                }
            }
            try
            {
                method.Invoke(addin, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>Connects each add-in whose LoadBehavior says load at start; one that fails is disabled (LoadBehavior 2), as Outlook does.</summary>
        public void Connect(object application)
        {
            // The user's registration of an add-in stands before the one for all users.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            using (var key = hive.OpenSubKey(AddinsKey))
            {
                if (key == null)
                {
                    continue;
                }
                foreach (var progId in key.GetSubKeyNames())
                {
                    using (var sub = key.OpenSubKey(progId, true))
                    {
                        int behavior = Convert.ToInt32(sub.GetValue("LoadBehavior", 0));
                        string name = sub.GetValue("FriendlyName", progId) as string;
                        if (!seen.Add(progId) || (behavior & 1) == 0)
                        {
                            continue;
                        }
                        try
                        {
                            var assembly = Assembly.LoadFrom(AssemblyPath((string)sub.GetValue("Manifest")));
                            var type = FindClass(assembly, progId);
                            if (type == null)
                            {
                                throw new TypeLoadException("No add-in class for " + progId + " in " + assembly.Location);
                            }
                            var addin = Activator.CreateInstance(type);
                            Array custom = new object[0];
                            Call(addin, "OnConnection", application, ext_ConnectMode.ext_cm_Startup, null, custom);
                            m_loaded.Add(Tuple.Create(name, addin));
                            Ribbon.Load(addin);
                            Console.WriteLine("Add-in loaded: {0} ({1})", name, type.FullName);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Add-in {0} failed to load and is disabled: {1}", name, e);
                            sub.SetValue("LoadBehavior", behavior & ~1, RegistryValueKind.DWord);
                        }
                    }
                }
            }
            foreach (var addin in m_loaded)
            {
                Array custom = new object[0];
                Call(addin.Item2, "OnAddInsUpdate", custom);
                Call(addin.Item2, "OnStartupComplete", custom);
            }
        }

        public void Disconnect()
        {
            foreach (var addin in m_loaded)
            {
                Array custom = new object[0];
                try
                {
                    Call(addin.Item2, "OnBeginShutdown", custom);
                    Call(addin.Item2, "OnDisconnection", ext_DisconnectMode.ext_dm_HostShutdown, custom);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Add-in {0} failed at shutdown: {1}", addin.Item1, e.Message);
                }
            }
            m_loaded.Clear();
        }
    }
}
