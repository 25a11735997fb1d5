/*
 * Builds a throwaway installation under the temp folder for each test and runs the built helper
 * under mono from its Driver subfolder. The top of the installation holds vapp.exe and sysio.dat,
 * and Driver holds the helper, the two installer copies, an .inf and a version file. The tests
 * then read the files that the copied ngen.exe and installer write. From them they check that NGen
 * runs on ..\vapp.exe while the wait dialog is up and that the installer runs after NGen. They
 * also check that a per-version marker stops repeat installs and that a report reaches a local
 * monitor through http_proxy.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace StartDriverInstallation.Tests
{
    /// <summary>
    /// Runs the built helper from the subfolder of a temporary installation, with the stand-ins
    /// of the build in place, the way its README command starts it.
    /// </summary>
    public class HelperTests : IDisposable
    {
        readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        readonly string inst = Path.Combine(Path.GetTempPath(), "inst-" + Guid.NewGuid().ToString("N"));
        readonly string helperDir;
        /// <summary>
        /// A new version string per test gives a marker name that no earlier run created, so the
        /// helper sees this version for the first time.
        /// </summary>
        readonly string driverVersion = "test-" + Guid.NewGuid().ToString("N");

        public HelperTests()
        {
            helperDir = Path.Combine(inst, "Driver");
            Directory.CreateDirectory(helperDir);
            File.Copy(Path.Combine(bin, "vapp.exe"), Path.Combine(inst, "vapp.exe"));
            File.WriteAllText(Path.Combine(inst, "sysio.dat"), "Setup");
            File.Copy(Path.Combine(bin, "StartDriverInstallation.exe"), Path.Combine(helperDir, "StartDriverInstallation.exe"));
            File.Copy(Path.Combine(bin, "DPInst.exe"), Path.Combine(helperDir, "DPInst.exe"));
            // The same executable is copied under both names; the tests expect only DPInst64.log,
            // so the 64-bit name is the one started here.
            File.Copy(Path.Combine(bin, "DPInst.exe"), Path.Combine(helperDir, "DPInst64.exe"));
            File.WriteAllText(Path.Combine(helperDir, "sample.inf"), "[Version]");
            File.WriteAllText(Path.Combine(helperDir, "DriverVersion.txt"), driverVersion);
            // The helper starts RuntimeEnvironment.GetRuntimeDirectory() + "ngen.exe".
            File.Copy(Path.Combine(bin, "ngen.exe"), RuntimeEnvironment.GetRuntimeDirectory() + "ngen.exe", true);
        }

        public void Dispose()
        {
            // The marker sits in the machine-wide application data folder outside inst, so it is
            // removed on its own; File.Delete ignores a missing file.
            File.Delete(Marker);
            Directory.Delete(inst, true);
        }

        string Marker
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvsazoInstallInfo", driverVersion + ".dat"); }
        }

        string InstallerLog
        {
            get { return Path.Combine(helperDir, "DPInst64.log"); }
        }

        Process StartHelper(string proxy = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "StartDriverInstallation.exe");
            info.UseShellExecute = false;
            info.WorkingDirectory = helperDir;
            // MONO_IOMAP=all makes mono accept Windows path conventions such as backslashes and
            // case differences.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // http_proxy is empty unless a proxy is passed, so only the monitor test routes the
            // helper's report anywhere.
            info.EnvironmentVariables["http_proxy"] = proxy ?? "";
            return Process.Start(info);
        }

        void RunHelper()
        {
            Process helper = StartHelper();
            Assert.True(helper.WaitForExit(30000), "the helper did not end");
        }

        [Fact]
        public void InstallationIsReportedToTheMonitor()
        {
            // Binding to port 0 lets the OS choose a free port, and the listener is stopped at
            // once so the monitor can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string log = Path.Combine(inst, "monitor.log");
            ProcessStartInfo info = new ProcessStartInfo("mono", "monitor.exe " + port + " " + log);
            info.UseShellExecute = false;
            info.WorkingDirectory = bin;
            info.RedirectStandardOutput = true;
            Process monitor = Process.Start(info);
            try
            {
                // Reading the monitor's first output line waits for it to start before the helper
                // is launched.
                monitor.StandardOutput.ReadLine();
                Process helper = StartHelper("http://127.0.0.1:" + port + "/");
                Assert.True(helper.WaitForExit(30000));
                // Waits up to 50 × 100 ms = 5 s for the log to appear after the helper exits.
                for (int i = 0; i < 50 && !File.Exists(log); i++)
                {
                    Thread.Sleep(100);
                }
                string[] lines = File.ReadAllLines(log);
                Assert.Single(lines);
                // The single line holds tab-separated name=value pairs, each split at its first
                // '=', so a value may itself contain '='.
                var fields = lines[0].Split('\t').ToDictionary(f => f.Substring(0, f.IndexOf('=')), f => f.Substring(f.IndexOf('=') + 1));
                Assert.Equal("CHECK_KEY_PLACEHOLDER", fields["check"]);
                Assert.Equal("Evsazo Light Inspector", fields["name"]);
                Assert.Equal("3.05", fields["ver"]);
                Assert.Equal(Environment.OSVersion.VersionString, fields["os_name"]);
                Assert.Equal(CultureInfo.CurrentCulture.ToString(), fields["os_lang"]);
                Assert.Equal(Environment.Version.ToString(), fields["os_ver"]);
                Assert.Equal(IntPtr.Size == 8 ? "64bit" : "32bit", fields["os_bit"]);
            }
            finally
            {
                monitor.Kill();
            }
        }

        static bool WaitDialogIsOpen()
        {
            // Lists every X window and looks for the wait dialog's title in quotes.
            ProcessStartInfo info = new ProcessStartInfo("xwininfo", "-root -tree");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process xwininfo = Process.Start(info);
            string tree = xwininfo.StandardOutput.ReadToEnd();
            xwininfo.WaitForExit();
            return tree.Contains("\"Evsazo Light Inspector Setup\"");
        }

        [Fact]
        public void NgenCompilesTheApplicationWhileTheWaitDialogIsUp()
        {
            Process helper = StartHelper();
            long dialogSeen = 0;
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            // Polls every 100 ms for up to 30 s and records the tick count the first time the
            // dialog is seen.
            while (!helper.HasExited && DateTime.UtcNow < deadline)
            {
                if (dialogSeen == 0 && WaitDialogIsOpen())
                {
                    dialogSeen = DateTime.UtcNow.Ticks;
                }
                Thread.Sleep(100);
            }
            Assert.True(helper.HasExited, "the wait dialog did not close after NGen");

            string[] ngen = File.ReadAllLines(Path.Combine(helperDir, "ngen.log"));
            // Mono drops the unquoted backslash of ..\vapp.exe.
            Assert.Equal("args ..vapp.exe", ngen[1]);
            Assert.Equal("cwd " + helperDir, ngen[2]);
            // ngen.log holds a start tick line, the args line, the cwd line and an end tick line.
            // The dialog must be seen between start and end, and the installer log must be written
            // no earlier than the end.
            long started = long.Parse(ngen[0].Split(' ')[1]);
            long ended = long.Parse(ngen[3].Split(' ')[1]);
            Assert.InRange(dialogSeen, started, ended);
            Assert.True(File.GetLastWriteTimeUtc(InstallerLog).Ticks >= ended, "the driver step ran before NGen ended");
        }

        [Fact]
        public void DriverIsInstalledOncePerVersion()
        {
            RunHelper();
            // The first run starts the installer with /EL and installs the package; the second
            // run, with the marker present, does not start it.
            Assert.Equal(new[] { "run /EL", "installed sample.inf" }, File.ReadAllLines(InstallerLog));
            Assert.False(File.Exists(Path.Combine(helperDir, "DPInst.log")));
            Assert.True(File.Exists(Marker));

            File.Delete(InstallerLog);
            RunHelper();
            Assert.False(File.Exists(InstallerLog));
        }

        [Fact]
        public void NoMarkerWithoutPackageAndNoInstallerWithoutVersion()
        {
            // Without an .inf the installer still runs but no marker is written; with an empty
            // version file the installer is never started.
            File.Delete(Path.Combine(helperDir, "sample.inf"));
            RunHelper();
            Assert.Equal(new[] { "run /EL" }, File.ReadAllLines(InstallerLog));
            Assert.False(File.Exists(Marker));

            File.Delete(InstallerLog);
            File.WriteAllText(Path.Combine(helperDir, "DriverVersion.txt"), "");
            RunHelper();
            Assert.False(File.Exists(InstallerLog));
        }
    }
}
