/*
 * Starts a program through the shell, using the runas verb when elevation is requested.
 * RespawnSetup sends the child's log to a temporary file from FsManip. LaunchWaitAndReturnExitCode
 * then starts the child, blocks until it exits, copies that log into this process's log and
 * returns the child's exit code. An exception anywhere in that path returns the value of
 * Installation.Fail instead, and fsManip is rolled back either way. Launch starts a process
 * without waiting, and InitProcess holds the start settings both paths share.
 */
using System;
using Setup.Helpers;
using System.Diagnostics;
using System.Security.Principal;

namespace Setup.Core
{
    public class ProcessAsUser
    {
        /// <summary>
        /// Respawns setup and waits for the child process to finish.
        /// </summary>
        /// <param name="executable"></param>
        /// <param name="args"></param>
        /// <param name="elevated">Execute with admin privileges</param>
        /// <returns>child process exit code</returns>
        public static int RespawnSetup(string executable, Arguments args, bool elevated)
        {
            Log.Instance.Write(String.Format("Respawning setup {0}elevated. Args: {1}",
                elevated?String.Empty:"non-", args));
            
            var fsManip = new FsManip();

            try
            {
                return LaunchWaitAndReturnExitCode(executable, args, fsManip, elevated);
            }
            catch (System.Exception e)
            {
                Log.Instance.WriteException("Attempt to execute setup with elevated privileges failed", e);
                // On failure the caller receives Installation.Fail's return value in place of a
                // child exit code.
                return Installer.Instance.Installation.Fail();
            }
            finally
            {
                fsManip.Rollback();
            }
        }

        public static int LaunchWaitAndReturnExitCode(string app, Arguments args, FsManip fsManip, bool elevated)
        {
            string childLogFile = fsManip.GetTempFileName();
            // Changes the caller's Arguments object, so its later string form includes the
            // temporary log file.
            args.ArgLogFile = childLogFile;
            Process process;
            InitProcess(out process, app, args.ToString(), elevated);

            Log.Instance.Write("Launching: " + process.StartInfo.FileName + " " + process.StartInfo.Arguments);
            bool launchresult = process.Start();
            Log.Instance.Write(String.Format("launchresult={0}", launchresult));

            // The child log is read only after exit, so it is complete when copied.
            process.WaitForExit();

            Log.Instance.WriteFromFile(childLogFile);
            Log.Instance.Write(String.Format("Child process exit code: {0}", process.ExitCode));

            return process.ExitCode;
        }

        /// <summary>
        /// Launch and don't wait.
        /// </summary>
        /// <param name="app"></param>
        /// <param name="args"></param>
        /// <param name="elevated"></param>
        /// <returns></returns>
        public static bool Launch(string app, string args, bool elevated)
        {
            Process process;
            InitProcess(out process, app, args, elevated);

            Log.Instance.Write("Launching: " + process.StartInfo.FileName + " " + process.StartInfo.Arguments);
            return process.Start();
        }

        private static void InitProcess(out Process process, string app, string args, bool elevated)
        {
            process = new Process();
            process.StartInfo.FileName = app;
            process.StartInfo.Arguments = args;
            if (elevated)
            {
                process.StartInfo.Verb = "runas";
            }
            // Shell execution is needed for the runas verb to be used.
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.CreateNoWindow = true;
        }
    }
}
