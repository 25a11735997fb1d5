// Stand-in for ngen.exe, the native image generator of the .NET Framework, which does not exist
// under Mono. It compiles nothing: it records what it was asked to compile and the folder it runs
// in, in ngen.log in that folder, takes a moment as a real compile would, and exits.
using System;
using System.IO;
using System.Threading;

namespace ngen
{
    static class Program
    {
        static int Main(string[] args)
        {
            string log = Path.Combine(Environment.CurrentDirectory, "ngen.log");
            File.AppendAllText(log, "started " + DateTime.UtcNow.Ticks + Environment.NewLine +
                "args " + string.Join(" ", args) + Environment.NewLine +
                "cwd " + Environment.CurrentDirectory + Environment.NewLine);
            Thread.Sleep(3000);
            File.AppendAllText(log, "ended " + DateTime.UtcNow.Ticks + Environment.NewLine);
            return 0;
        }
    }
}
