/*
 * Commit builds the InstallUtil path from GetFrameworkDirectory before touching the service, so a
 * failed registry lookup ends Commit before any service is stopped. It then stops the service and
 * runs the tool, draining its output before waiting.
 */
using Microsoft.Win32;
using Setup.Core.InstallActions.Base;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace Setup.Core.InstallActions
{
    /// <summary>
    /// Stops the update service and unregisters ZaltaVexUpdater.exe through InstallUtil. Rollback
    /// cannot undo this.
    /// </summary>
    public class UninstallUpdateService : InstallAction
    {
        public UninstallUpdateService()
            : base(Localizer.Instance.GetText("CLEANUP_FILES", false))
        { }

        public override void Commit()
        {
            Log.Instance.Write("Commiting cleanup files");

            string s_frameworkPath = GetFrameworkDirectory();
            string s_updateruninstaller = string.Format(@"{0}\InstallUtil.exe", s_frameworkPath);

            ServiceController sc = new ServiceController("ZaltaVex Outlook Sync Update Service");
            // Stop waits up to 10000 ms for the Stopped state. Any exception, such as a missing or
            // already stopped service or a timeout, is swallowed so the uninstall step still runs.
            try
            {
                TimeSpan ts = System.TimeSpan.FromMilliseconds(10000);
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, ts);
            }
            catch
            { }
            Process installProcess = new Process();
            installProcess.StartInfo.FileName = s_updateruninstaller;
            // No WorkingDirectory is set, so this relative exe name is taken relative to the
            // current directory inherited from the setup process. Failures when starting the tool
            // are not caught.
            installProcess.StartInfo.Arguments = "/u ZaltaVexUpdater.exe";
            installProcess.StartInfo.Verb = "runas";
            installProcess.StartInfo.UseShellExecute = false;
            installProcess.StartInfo.CreateNoWindow = true;
            installProcess.StartInfo.RedirectStandardOutput = true;
            installProcess.Start();
            // Standard output is redirected and read to the end before the wait, so a large
            // amount of output cannot block the child.
            installProcess.StandardOutput.ReadToEnd();
            installProcess.WaitForExit();
            installProcess.Close();
        }

        public override void Rollback()
        {
            Log.Instance.Write("Cleanup files cannot be rolled back");
        }

        public static string GetFrameworkDirectory()
        {
            string s_key = @"Software\Microsoft\.NETFramework";

            // OpenSubKey returns null for a missing key, and a missing InstallRoot value also
            // gives null, so either case throws on this line; Commit does not catch it.
            RegistryKey r_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(s_key);
            return Path.Combine(r_key.GetValue("InstallRoot").ToString(), "v2.0.50727");
        }
    }
}
