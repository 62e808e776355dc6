/*
 * Reinstalls a Windows service. Commit stops the service and waits up to ten seconds, then runs
 * InstallUtil twice: first to uninstall the updater executable, then to install it again. The
 * InstallUtil path comes from the framework install root stored in the registry. Exceptions are
 * not caught here, but FailUponRequest still runs in finally, and Rollback only logs.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using Setup.Core.InstallActions.Base;

namespace Setup.Core.InstallActions
{
    public class InstallUpdateService : InstallAction
    {
        public InstallUpdateService() : base(Localizer.Instance.GetText("CLEANUP_FILES"))
        {
        }

        public override void Commit()
        {
            try
            {
                Log.Instance.Write("Commiting cleanup files");

                string frameworkDirectory = GetFrameworkDirectory();
                string pathInstallUtil = String.Format(@"{0}\InstallUtil.exe", frameworkDirectory);

                ServiceController sc = new ServiceController("ZaltaVex Outlook Sync Update Service");

                // Any error while stopping is swallowed, such as the service not being installed
                // or the ten-second wait timing out, so the reinstall still runs.
                try
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(10000);
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                catch { }

                Process pUninstall = new Process();
                pUninstall.StartInfo.FileName = pathInstallUtil;
                // The executable is named without a folder. Because WorkingDirectory is not set,
                // the child inherits this process's current directory.
                pUninstall.StartInfo.Arguments = "/u ZaltaVexUpdater.exe";
                pUninstall.StartInfo.Verb = "runas";
                pUninstall.StartInfo.UseShellExecute = false;
                pUninstall.StartInfo.CreateNoWindow = true;
                pUninstall.StartInfo.RedirectStandardOutput = true;
                pUninstall.Start();
                // Output is read to the end before WaitForExit, since waiting first could block if
                // the child fills the redirected pipe.
                pUninstall.StandardOutput.ReadToEnd();

                pUninstall.WaitForExit();
                pUninstall.Close();

                Process pUpdateService = new Process();
                pUpdateService.StartInfo.FileName = pathInstallUtil;
                pUpdateService.StartInfo.Arguments = "ZaltaVexUpdater.exe";
                pUpdateService.StartInfo.Verb = "runas";
                pUpdateService.StartInfo.UseShellExecute = false;
                pUpdateService.StartInfo.CreateNoWindow = true;
                pUpdateService.StartInfo.RedirectStandardOutput = true;
                pUpdateService.Start();
                pUpdateService.StandardOutput.ReadToEnd();

                pUpdateService.WaitForExit();
                pUpdateService.Close();
            }
            finally
            {
                Installer.Instance.FailUponRequest("INSTALL_UPDATE_SERVICE", ref m_lastError);
            }
        }

        public override void Rollback()
        {
            Log.Instance.Write("Cleanup files cannot be rolled back");
        }

        public static String GetFrameworkDirectory()
        {
            string s = @"Software\Microsoft\.NETFramework";
            // OpenSubKey returns null for a missing key and GetValue returns null for a missing
            // value. Either case throws NullReferenceException here, which passes through Commit's
            // finally.
            string frameworkInstallRoot = Registry.LocalMachine.OpenSubKey(s, false).GetValue("InstallRoot").ToString();

            // Path.Combine adds a separator only when InstallRoot does not already end with one.
            return Path.Combine(frameworkInstallRoot, "v2.0.50727");
        }
    }
}
