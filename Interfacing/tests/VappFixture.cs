using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Interfacing.Tests
{
    /// <summary>
    /// The measurement application's stand-in, started from the build for the tests that share it;
    /// they run one after another.
    /// </summary>
    public class VappFixture : IDisposable
    {
        readonly Process vapp;
        readonly List<string> output = new List<string>();

        public VappFixture()
        {
            // The build of stubs/vapp, started on its copy of the runtime named vapp.
            string folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/vapp/bin/Debug/net48"));
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(folder, "vapp"), "vapp.exe");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = folder;
            vapp = Process.Start(info);
            vapp.OutputDataReceived += (sender, e) => { lock (output) output.Add(e.Data); };
            vapp.BeginOutputReadLine();
            Assert.True(WaitFor(() => Printed(line => line.StartsWith("window "))), "the stand-in did not open its window");
        }

        public void Dispose()
        {
            vapp.Kill();
            vapp.WaitForExit();
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        public bool Printed(Predicate<string> match)
        {
            lock (output)
            {
                return output.Exists(line => line != null && match(line));
            }
        }

        /// <summary>
        /// Whether the stand-in prints the line on its console within a few seconds.
        /// </summary>
        public bool Prints(string line)
        {
            return WaitFor(() => Printed(printed => printed == line), 5);
        }
    }

    [CollectionDefinition("vapp")]
    public class VappCollection : ICollectionFixture<VappFixture>
    {
    }
}
