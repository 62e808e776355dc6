using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Zaltavex.GarviTra.Log;
using Setup.Core;
using Setup.Core.InstallActions;
using Setup.Forms;
using Setup.Forms.WizardPages;
using Setup.Helpers;

namespace Setup
{
    /// <summary>
    /// The setup's start. Started by the user it respawns itself twice (Installer.
    /// RespawnedInstallation): a child with -uisequence runs the wizard up to the progress page and
    /// writes its choices to the properties file, a child with -installsequence runs the install
    /// chain and shows its progress and result. Silent runs show no window. The exit code is the
    /// InstallationResult.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // A copy of the setup (the uninstaller in the install folder, the slim installer of an
            // administrative install) has no Connector.dll beside it: it loads the one it carries.
            AppDomain.CurrentDomain.AssemblyResolve += LoadEmbeddedAssembly;
            return Start(args);
        }

        private static Assembly LoadEmbeddedAssembly(object sender, ResolveEventArgs e)
        {
            string name = new AssemblyName(e.Name).Name;
            using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream("Setup.Resources." + name + ".dll"))
            {
                if (stream == null)
                {
                    return null;
                }
                var data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                return Assembly.Load(data);
            }
        }

        private static int Start(string[] args)
        {
            Logger.Instance.Output = Log.Instance.Write;
            RegistryOperations.ConfigSource = () => Installer.Instance.Config;
            Localizer.Instance.InitialiseLangList(Installer.GetResourceSourceName() + ".Lang", typeof(Program).Assembly);
            Installer installer = Installer.Instance;
            try
            {
                Installer.Initialize(args);
                Log.Instance.Initialize(Log.Target.File);
                // An administrative install unpacks into -destdir (or the default folder) unless the
                // folder page chooses another.
                if (installer.Config.InitializeAs == InstallerConfig.Initialization.AdministrativeInstall)
                {
                    installer.Config.SelectedFolder = installer.GetInstallationPath(installer.Config.SelectedInstallationType);
                }
                // Only a new install or a new profile has a PRF file (Initialize) and creates a profile,
                // and not with -noprofile, nor unattended without an account (the saved settings of
                // -initproperties replace this Config below; a silent -sso run finds the account in Run).
                Arguments arguments = installer.Arguments;
                if (string.IsNullOrEmpty(installer.Config.PrfFile) || arguments.ArgNoProfile ||
                    ((arguments.ArgSilent || arguments.ArgPassive) && !(arguments.ArgSilent && arguments.ArgSso) && string.IsNullOrEmpty(installer.Config.EmailAddress)))
                {
                    installer.Config.CreateOutlookProfile = false;
                }
                if (!string.IsNullOrEmpty(installer.Arguments.ArgInstallPrerequisities))
                {
                    Prerequisities.Install();
                    return installer.Installation.Result;
                }
                if (installer.Arguments.ArgInitProperties)
                {
                    Installer.DeserializeProperties();
                    Localizer.Instance.SetLanguage(installer.Config.InstallLanguage);
                }
                if (installer.Arguments.ArgFinishInstallation)
                {
                    string errorReason;
                    if (!installer.FinishInstallation(out errorReason))
                    {
                        Log.Instance.Write(string.Format("Finishing installation failed: {0}", errorReason));
                        installer.Installation.Fail();
                    }
                    return installer.Installation.Result;
                }
                installer.X64Stream = Installer.GetSetupDatStream(true);
                installer.X86Stream = Installer.GetSetupDatStream(false);
                Prerequisities.Instance.DetectPrerequisities();
                Run(installer);
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException("Setup failed", ex);
                Installer.ReportProblem(Localizer.Instance.GetText("GENERIC_ERROR"), ex.Message);
                installer.Installation.Fail();
            }
            finally
            {
                Log.Instance.Initialize(Log.Target.File);
                Log.Instance.Write(string.Format("Setup exits with {0}", installer.Installation.Result));
                Log.Instance.Close();
            }
            return installer.Installation.Result;
        }

        private static void Run(Installer installer)
        {
            Arguments arguments = installer.Arguments;
            if (!arguments.ArgUiSequence && !arguments.ArgInstallSequence)
            {
                if (arguments.ArgSilent && arguments.ArgSso && installer.Config.CreateOutlookProfile)
                {
                    installer.PerformSmartDiscover();
                    if (!installer.Installation.Succeeded())
                    {
                        return;
                    }
                }
                installer.RespawnedInstallation();
                installer.JoinInstallThread();
                return;
            }
            if (arguments.ArgSilent)
            {
                if (arguments.ArgInstallSequence && installer.CloseRunningOutlookProcesses())
                {
                    PageProgress.PrepareInstallation();
                    installer.Install();
                    installer.JoinInstallThread();
                }
                return;
            }
            Application.EnableVisualStyles();
            PageManager.Instance.Initialize();
            Application.Run(new FormMain());
            installer.JoinInstallThread();
            if (arguments.ArgUiSequence && installer.Installation.Succeeded())
            {
                installer.Config.SerializeProperties(arguments.ArgPropertiesFileName);
            }
        }
    }
}
