/*
 * Tests the setup program in two ways: in-process, through the Installer and Log singletons and
 * the Arguments parser, and as child processes started under mono, checking the files and registry
 * values those runs leave. When no Outlook is registered, the constructor creates its CurVer and
 * Bitness keys; Dispose removes them only in that case, and always removes the uninstall key and
 * the test folder. RunSetup and StartGroupware start processes and wait on them with time limits.
 * LoginTest turns the asynchronous IMAP test into a blocking call that returns the first reported
 * error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Moq;
using Setup.Core;
using Setup.Enums;
using Setup.Helpers;
using Xunit;
using Zaltavex.OutlookConnectorDefs.Interfaces.Certificates;
using Zaltavex.OutlookConnectorDefs.Objects;
using ZaltaVex.OutlookConnectorCommunication.Certificates;
using ZaltaVex.OutlookConnectorTools.Version;
using Match = System.Text.RegularExpressions.Match;
using OutlookProfile = Microsoft.Office.Interop.Outlook.StandIn.Profile;

namespace Connector.Tests
{
    /// <summary>
    /// The setup program as its users run it (Setup.exe respawning itself) and the rules its jobs
    /// rest on. Outlook is registered the way an installed Outlook is found, if it is not yet.
    /// </summary>
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// Setup.exe is expected next to the test assembly. The stub builds are found by relative
        /// paths from this folder.
        /// </summary>
        private static readonly string OutDir = Path.GetDirectoryName(typeof(SetupTests).Assembly.Location);
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// True only when this instance created the Outlook keys, so Dispose deletes only what it
        /// added.
        /// </summary>
        private readonly bool m_registeredOutlook;

        public SetupTests()
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"Outlook.Application\CurVer"))
            {
                m_registeredOutlook = key == null;
            }
            if (m_registeredOutlook)
            {
                // Closing the keys writes them out for the setup processes to read.
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"Outlook.Application\CurVer"))
                {
                    // Sets the key's default value, the name under "".
                    key.SetValue("", "Outlook.Application.16");
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Office\16.0\Outlook"))
                {
                    key.SetValue("Bitness", "x64");
                }
            }
        }

        public void Dispose()
        {
            if (m_registeredOutlook)
            {
                Registry.ClassesRoot.DeleteSubKeyTree("Outlook.Application", false);
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Office\16.0", false);
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE", false);
            }
            // The uninstall key is removed after every test, whatever the test wrote there.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryOperations.UninstallKey, false);
            if (Directory.Exists(m_folder))
            {
                Directory.Delete(m_folder, true);
            }
        }

        private static int RunSetup(string arguments, string setup = null)
        {
            // When setup is null, Setup.exe in OutDir is run. The path is quoted so folders with
            // spaces survive.
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", setup ?? Path.Combine(OutDir, "Setup.exe"), arguments)) { UseShellExecute = false };
            // MONO_IOMAP is set to "all" so Mono maps path case and separators for the child.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                // Waits up to 120000 ms, two minutes. The assert fails if the child is still
                // running.
                Assert.True(process.WaitForExit(120000));
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Starts the groupware stand-in with these options; it prints its ports, then "ready".
        /// </summary>
        private static Process StartGroupware(string options, Dictionary<string, int> ports)
        {
            string server = Path.GetFullPath(Path.Combine(OutDir, "../../../../../stubs/GroupwareServer/bin/Debug/net48/GroupwareServer.exe"));
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", server, options))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            Process process = Process.Start(start);
            // Every line before "ready" is read as a name and a port. For example, "imap-port
            // 1430" sets ports["imap-port"] to 1430.
            for (string line; (line = process.StandardOutput.ReadLine()) != "ready";)
            {
                string[] parts = line.Split(' ');
                ports[parts[0]] = int.Parse(parts[1]);
            }
            return process;
        }

        /// <summary>
        /// The wizard's login test of these settings; the first report carries the result.
        /// </summary>
        internal static ImapTest.ImapTestError LoginTest(string user, string password, int port, InstallerConfig.LineSecurity security, ICertificateValidation page)
        {
            var test = new ImapTest("127.0.0.1", user, password, security, port, page);
            var done = new System.Threading.ManualResetEvent(false);
            ImapTest.ImapTestError? error = null;
            test.ImapTestCompleted += (sender, e) =>
            {
                // Only the first report is kept. Later ones are ignored, so the event is set once.
                if (error == null)
                {
                    error = e.ErrorText;
                    done.Set();
                }
            };
            test.BeginImapTest();
            // Waits up to 20 seconds. error.Value below is reached only after the handler has
            // stored a value.
            Assert.True(done.WaitOne(20000));
            return error.Value;
        }

        /// <summary>
        /// Splits a command line the way the child would receive it. A token is either a quoted
        /// run, in which backslash escapes are undone, or a run of non-space characters. For
        /// example, -destdir "/tmp/a b" gives "-destdir" and "/tmp/a b".
        /// </summary>
        private static List<string> SplitCommandLine(string line)
        {
            var parts = new List<string>();
            foreach (Match match in Regex.Matches(line, "\"((?:\\\\.|[^\"])*)\"|(\\S+)"))
            {
                parts.Add(match.Groups[1].Success ? Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1") : match.Groups[2].Value);
            }
            return parts;
        }

        [Fact]
        public void ArgumentsParseAndTheRespawnedChildGetsTheSameOptions()
        {
            var arguments = new Arguments();
            // Options may start with "/" or "-" and use any letter case.
            arguments.ParseArguments(new[] { "/passive", "-CloseOutlook", "-destdir", "/tmp/a b", "-fail", "COPY_FILES", "-parentid", "42" });
            Assert.True(arguments.ArgPassive && arguments.ArgCloseOutlook);
            Assert.False(arguments.ArgSilent);
            Assert.Equal("/tmp/a b", arguments.ArgDestDir);
            Assert.Equal(42, arguments.ArgParentId);
            // An option that expects a value but ends the list throws ArgumentException.
            Assert.Throws<ArgumentException>(() => new Arguments().ParseArguments(new[] { "-destdir" }));

            arguments.ArgPropertiesFileName = "/tmp/props.xml";
            // The copy constructor takes the parent's options, and the initializer adds the
            // child's own.
            var child = new Arguments(arguments) { ArgInstallSequence = true, ArgLogFile = "/tmp/child.log" };
            // The child reports ArgInitProperties even though only ArgPropertiesFileName was set
            // on the parent.
            Assert.True(child.ArgInitProperties);
            // ToString writes flags lowercase in a fixed order and quotes every value, including
            // the number 42.
            Assert.Equal("-passive -closeoutlook -installsequence -initproperties -destdir \"/tmp/a b\" -fail \"COPY_FILES\" " +
                "-logfile \"/tmp/child.log\" -propertiesfilename \"/tmp/props.xml\" -parentid \"42\"", child.ToString());

            var parsed = new Arguments();
            parsed.ParseArguments(SplitCommandLine(child.ToString()).ToArray());
            // Parsing the child's command line and printing it again gives the same string.
            Assert.Equal(child.ToString(), parsed.ToString());
        }

        [Fact]
        public void TheLogKeepsItsLinesWhenItLeavesItsFileForMemory()
        {
            Directory.CreateDirectory(m_folder);
            // The log file name is given through Installer's Arguments before the file target is
            // initialized.
            Installer.Instance.Arguments = new Arguments { ArgLogFile = Path.Combine(m_folder, "setup.log") };
            Log.Instance.Initialize(Log.Target.File);
            Log.Instance.Write("written to the file");
            Log.Instance.Initialize(Log.Target.Memory);
            Log.Instance.Write("written to memory");
            // Lines written while the log used its file are still in the text after the switch to
            // memory.
            Assert.Contains("written to the file", Log.Instance.LogToString());
            Assert.Contains("written to memory", Log.Instance.LogToString());
        }

        [Fact]
        public void SilentInstallRepairAndUninstall()
        {
            // Exit code 0 is success. The install copies Connector.dll into the chosen folder and
            // records its version.
            Assert.Equal(0, RunSetup(string.Format("-silent -destdir \"{0}\"", m_folder)));
            Assert.True(File.Exists(Path.Combine(m_folder, "Connector.dll")));
            RegistryOperations.RegistryInfo installed = RegistryOperations.ReadInstallerValues();
            Assert.Equal(ServerVersion.VersionStr, installed.DisplayVersion);
            Assert.Equal(RegistryOperations.Location.LocalMachine, installed.RegistryLocation);

            File.Delete(Path.Combine(m_folder, "Connector.dll"));
            // Repair is given no folder, yet the deleted file returns to the folder of the first
            // install.
            Assert.Equal(0, RunSetup("-silent -repair"));
            Assert.True(File.Exists(Path.Combine(m_folder, "Connector.dll")));

            // Uninstalled by the copy the install left for that.
            Assert.Equal(0, RunSetup("-silent -uninstall", Path.Combine(m_folder, "Uninstall", "OutlookSync.exe")));
            Assert.False(Directory.Exists(m_folder));
            Assert.Null(RegistryOperations.ReadInstallerValues());
        }

        [Fact]
        public void AdministrativeInstallLeavesAnInstallerThatInstallsFromTheUnpackedFiles()
        {
            string share = Path.Combine(m_folder, "share"), target = Path.Combine(m_folder, "target");
            Directory.CreateDirectory(share);
            // The -a run unpacks both the x86 and x64 builds into the share.
            Assert.Equal(0, RunSetup(string.Format("-a -silent -destdir \"{0}\"", share)));
            Assert.True(File.Exists(Path.Combine(share, "x86", "Connector.dll")));
            Assert.True(File.Exists(Path.Combine(share, "x64", "Connector.dll")));

            // The installer left in the share installs into a new folder without -noprofile being
            // an error, and later uninstalls it.
            Assert.Equal(0, RunSetup(string.Format("-silent -noprofile -destdir \"{0}\"", target), Path.Combine(share, "OutlookSync.exe")));
            Assert.True(File.Exists(Path.Combine(target, "Connector.dll")));
            Assert.Equal(0, RunSetup("-silent -uninstall", Path.Combine(share, "OutlookSync.exe")));
            Assert.False(File.Exists(Path.Combine(target, "Connector.dll")));
        }

        [Fact]
        public void FailingStepRollsBackTheStepsBeforeIt()
        {
            // -fail makes the named step fail. The earlier steps are undone: the folder, the
            // installer values and the add-in key are all gone.
            Assert.Equal(InstallationResult.Failure, RunSetup(string.Format("-silent -destdir \"{0}\" -fail UPDATE_REGISTRY", m_folder)));
            Assert.False(Directory.Exists(m_folder));
            Assert.Null(RegistryOperations.ReadInstallerValues());
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryOperations.AddInKey))
            {
                Assert.Null(key);
            }
        }

        [Fact]
        public void SmartDiscoverFillsTheServerSettingsAndRefusesAWrongPassword()
        {
            var ports = new Dictionary<string, int>();
            // The server runs without TLS and knows one user with one password.
            using (Process process = StartGroupware("--no-tls --user anna@localhost:secret", ports))
            {
                Installer installer = Installer.Instance;
                // The discovery URL uses the HTTP port the server printed.
                installer.Arguments = new Arguments { ArgSmartDiscoverUrl = "http://127.0.0.1:" + ports["http-port"] };
                // The OutPassword checked below reads the same value set here as InPassword.
                installer.Config.InPassword = "secret";
                var discover = new SmartDiscover(null);

                discover.Configure("anna@localhost", "wrong", false);
                // A wrong password makes discovery fail with InvalidCredentials rather than some
                // other error.
                Assert.False(discover.PerfomSmartDiscover());
                Assert.Equal(SmartDiscover.SmartDiscoverError.InvalidCredentials, discover.Error);

                discover.Configure("anna@localhost", "secret", false);
                Assert.True(discover.PerfomSmartDiscover());
                Assert.True(installer.ConfigureFromSmartDiscoverDataPack(discover.SmartDiscoverDetails, discover.SmartDiscoverLicense, false, null));
                InstallerConfig config = installer.Config;
                Assert.Equal("anna@localhost", config.EmailAddress);
                Assert.Equal("anna@localhost", config.InUsername);
                Assert.Equal(ports["imap-port"], config.InPort);
                Assert.Equal(ports["smtp-port"], config.OutPort);
                // With TLS off on the server, the configured incoming line security is Plain.
                Assert.Equal(InstallerConfig.LineSecurity.Plain, config.InLineSecurityLevel);
                Assert.Equal("secret", config.OutPassword);
                // Closing standard input, then waiting up to 10 seconds, ends the server run.
                process.StandardInput.Close();
                process.WaitForExit(10000);
            }
        }

        [Fact]
        public void LoginTestAsksAboutTheServersSelfSignedCertificateAndPassesOnceTrusted()
        {
            var ports = new Dictionary<string, int>();
            // Port 0 lets the server choose a port, which it then prints as imaps-port.
            using (Process process = StartGroupware("--imaps-port 0 --user anna@localhost:secret", ports))
            {
                var page = new Mock<ICertificateValidation>();
                // The first prompt refuses the certificate and the second trusts it, so the two
                // logins give InvalidCertificate and then None.
                page.SetupSequence(p => p.TrustCertificate(It.IsAny<CertificateInfo>()))
                    .Returns(new CertificateValidationResult { IsTrusted = false })
                    .Returns(new CertificateValidationResult { IsTrusted = true });
                try
                {
                    Assert.Equal(ImapTest.ImapTestError.InvalidCertificate, LoginTest("anna@localhost", "secret", ports["imaps-port"], InstallerConfig.LineSecurity.Tls, page.Object));
                    Assert.Equal(ImapTest.ImapTestError.None, LoginTest("anna@localhost", "secret", ports["imaps-port"], InstallerConfig.LineSecurity.Tls, page.Object));
                    // The page was asked exactly twice, once per login, each time with both the
                    // host name that was dialled and the host name in the certificate.
                    page.Verify(p => p.TrustCertificate(It.Is<CertificateInfo>(c => c.TargetSiteHostname == "127.0.0.1" && c.CertificateHostname == "localhost")), Times.Exactly(2));
                }
                finally
                {
                    // Cleared in finally so no later test sees a validator left by this one.
                    CertificateManager.Validator = null;
                    process.StandardInput.Close();
                    process.WaitForExit(10000);
                }
            }
        }

        [Fact]
        public void RunningOutlookIsFoundAndClosed()
        {
            // The Outlook stand-in as a process named Outlook, on a profile of its own.
            string profile = "SetupTests" + Guid.NewGuid().ToString("N").Substring(0, 8);
            OutlookProfile.Create(profile, profile, false);
            string folder = Path.GetFullPath(Path.Combine(OutDir, "../../../../../stubs/Outlook/Program/bin/Debug/net48"));
            var start = new ProcessStartInfo(Path.Combine(folder, "Outlook"), string.Format("Outlook.exe /profile {0} /noaddins", profile))
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Beside it, 20 processes named Outlook that the setup did not start, each ending at its signal:
            // under Mono, the setup may see such a process end only when it signals it.
            Directory.CreateDirectory(m_folder);
            // A copy of /bin/sleep named Outlook gives processes with that name. Each one sleeps
            // 60 seconds unless signalled.
            File.Copy("/bin/sleep", Path.Combine(m_folder, "Outlook"));
            // The shell waits for all 20 processes, so the shell exiting means every one of them
            // has ended.
            var others = new ProcessStartInfo("sh", "-c \"for i in $(seq 20); do ./Outlook 60 & done; wait\"") { WorkingDirectory = m_folder, UseShellExecute = false };
            using (Process outlook = Process.Start(start))
            using (Process shell = Process.Start(others))
            {
                try
                {
                    Assert.StartsWith("Outlook stand-in", outlook.StandardOutput.ReadLine());
                    for (int i = 0; i < 100 && Process.GetProcessesByName("Outlook").Length < 21; i++)
                    {
                        Thread.Sleep(100);
                    }
                    Installer installer = Installer.Instance;
                    installer.Arguments = new Arguments { ArgSilent = true, ArgCloseOutlook = true };
                    installer.Config.SelectedInstallationType = InstallationType.LocalMachine;
                    Assert.True(installer.CloseRunningOutlookProcesses());
                    Assert.True(outlook.WaitForExit(10000));
                    Assert.True(shell.WaitForExit(10000));
                }
                finally
                {
                    if (!outlook.HasExited)
                    {
                        outlook.Kill();
                    }
                    OutlookLayerFixture.RemoveProfile(profile);
                }
            }
        }

        /// <summary>
        /// The mode is decided by the version recorded in the uninstall key. No record means a new
        /// install, an older version means update, the same version means repair, and a higher
        /// version means uninstall.
        /// </summary>
        [Theory]
        [InlineData(null, InstallerConfig.Initialization.NewInstall)]
        [InlineData("0.0.0.1", InstallerConfig.Initialization.Update)]
        [InlineData("same", InstallerConfig.Initialization.Repair)]
        [InlineData("999.0.0.0", InstallerConfig.Initialization.Uninstall)]
        public void ModeFollowsTheInstalledVersion(string installedVersion, InstallerConfig.Initialization expected)
        {
            if (installedVersion != null)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryOperations.UninstallKey))
                {
                    // "same" is replaced by the running version, so the recorded and current
                    // versions match exactly.
                    key.SetValue("DisplayVersion", installedVersion == "same" ? ServerVersion.VersionStr : installedVersion);
                    key.SetValue("InstallLocation", m_folder);
                }
            }
            Installer installer = Installer.Instance;
            installer.Arguments = new Arguments();
            // The Outlook type is set directly before InitializeInstallation.
            installer.Config.DetectedOutlookType = InstallerConfig.OutlookType.Outlook2016_64;
            installer.InitializeInstallation();
            Assert.Equal(expected, installer.Config.InitializeAs);
            if (installedVersion != null)
            {
                // An existing record also supplies the install folder. The type is CurrentUser
                // because the record was written under the current user's key.
                Assert.Equal(m_folder, installer.Config.SelectedFolder);
                Assert.Equal(Setup.Enums.InstallationType.CurrentUser, installer.Config.SelectedInstallationType);
            }
        }
    }
}
