using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Setup.Core;
using Setup.Helpers;
using Xunit;
using ZaltaVex.OutlookConnectorTools.Version;

namespace Connector.Tests
{
    /// <summary>
    /// The setup program as its users run it (Setup.exe respawning itself) and the rules its jobs
    /// rest on. Outlook is registered the way an installed Outlook is found, if it is not yet.
    /// </summary>
    public class SetupTests : IDisposable
    {
        private static readonly string OutDir = Path.GetDirectoryName(typeof(SetupTests).Assembly.Location);
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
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
            }
            Registry.CurrentUser.DeleteSubKeyTree(RegistryOperations.UninstallKey, false);
            if (Directory.Exists(m_folder))
            {
                Directory.Delete(m_folder, true);
            }
        }

        private static int RunSetup(string arguments, string setup = null)
        {
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", setup ?? Path.Combine(OutDir, "Setup.exe"), arguments)) { UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(120000));
                return process.ExitCode;
            }
        }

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
            arguments.ParseArguments(new[] { "/passive", "-CloseOutlook", "-destdir", "/tmp/a b", "-fail", "COPY_FILES", "-parentid", "42" });
            Assert.True(arguments.ArgPassive && arguments.ArgCloseOutlook);
            Assert.False(arguments.ArgSilent);
            Assert.Equal("/tmp/a b", arguments.ArgDestDir);
            Assert.Equal(42, arguments.ArgParentId);
            Assert.Throws<ArgumentException>(() => new Arguments().ParseArguments(new[] { "-destdir" }));

            arguments.ArgPropertiesFileName = "/tmp/props.xml";
            var child = new Arguments(arguments) { ArgInstallSequence = true, ArgLogFile = "/tmp/child.log" };
            Assert.True(child.ArgInitProperties);
            Assert.Equal("-passive -closeoutlook -installsequence -initproperties -destdir \"/tmp/a b\" -fail \"COPY_FILES\" " +
                "-logfile \"/tmp/child.log\" -propertiesfilename \"/tmp/props.xml\" -parentid \"42\"", child.ToString());

            var parsed = new Arguments();
            parsed.ParseArguments(SplitCommandLine(child.ToString()).ToArray());
            Assert.Equal(child.ToString(), parsed.ToString());
        }

        [Fact]
        public void SilentInstallRepairAndUninstall()
        {
            Assert.Equal(0, RunSetup(string.Format("-silent -destdir \"{0}\"", m_folder)));
            Assert.True(File.Exists(Path.Combine(m_folder, "Connector.dll")));
            RegistryOperations.RegistryInfo installed = RegistryOperations.ReadInstallerValues();
            Assert.Equal(ServerVersion.VersionStr, installed.DisplayVersion);
            Assert.Equal(RegistryOperations.Location.LocalMachine, installed.RegistryLocation);

            File.Delete(Path.Combine(m_folder, "Connector.dll"));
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
            Assert.Equal(0, RunSetup(string.Format("-a -silent -destdir \"{0}\"", share)));
            Assert.True(File.Exists(Path.Combine(share, "x86", "Connector.dll")));
            Assert.True(File.Exists(Path.Combine(share, "x64", "Connector.dll")));

            Assert.Equal(0, RunSetup(string.Format("-silent -noprofile -destdir \"{0}\"", target), Path.Combine(share, "OutlookSync.exe")));
            Assert.True(File.Exists(Path.Combine(target, "Connector.dll")));
            Assert.Equal(0, RunSetup("-silent -uninstall", Path.Combine(share, "OutlookSync.exe")));
            Assert.False(File.Exists(Path.Combine(target, "Connector.dll")));
        }

        [Fact]
        public void FailingStepRollsBackTheStepsBeforeIt()
        {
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
            string server = Path.GetFullPath(Path.Combine(OutDir, "../../../../../stubs/GroupwareServer/bin/Debug/net48/GroupwareServer.exe"));
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" --no-tls --user anna@localhost:secret", server))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                var ports = new Dictionary<string, int>();
                for (string line; (line = process.StandardOutput.ReadLine()) != "ready";)
                {
                    string[] parts = line.Split(' ');
                    ports[parts[0]] = int.Parse(parts[1]);
                }
                Installer installer = Installer.Instance;
                installer.Arguments = new Arguments { ArgSmartDiscoverUrl = "http://127.0.0.1:" + ports["http-port"] };
                installer.Config.InPassword = "secret";
                var discover = new SmartDiscover(null);

                discover.Configure("anna@localhost", "wrong", false);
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
                Assert.Equal(InstallerConfig.LineSecurity.Plain, config.InLineSecurityLevel);
                Assert.Equal("secret", config.OutPassword);
                process.StandardInput.Close();
                process.WaitForExit(10000);
            }
        }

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
                    key.SetValue("DisplayVersion", installedVersion == "same" ? ServerVersion.VersionStr : installedVersion);
                    key.SetValue("InstallLocation", m_folder);
                }
            }
            Installer installer = Installer.Instance;
            installer.Arguments = new Arguments();
            installer.Config.DetectedOutlookType = InstallerConfig.OutlookType.Outlook2016_64;
            installer.InitializeInstallation();
            Assert.Equal(expected, installer.Config.InitializeAs);
            if (installedVersion != null)
            {
                Assert.Equal(m_folder, installer.Config.SelectedFolder);
                Assert.Equal(Setup.Enums.InstallationType.CurrentUser, installer.Config.SelectedInstallationType);
            }
        }
    }
}
