// Stand-in for DPInst.exe and DPInst64.exe, the driver package installer; the build copies it
// under both names. It installs the driver packages (*.inf) in its own folder by recording each
// one in <its name>.log beside it, and exits with their count, as DPInst's exit code counts the
// installed packages in its lowest byte.
using System;
using System.IO;
using System.Reflection;

namespace DPInst
{
    static class Program
    {
        static int Main(string[] args)
        {
            string exe = Assembly.GetEntryAssembly().Location;
            string dir = Path.GetDirectoryName(exe);
            string[] packages = Directory.GetFiles(dir, "*.inf");
            using (StreamWriter log = File.AppendText(Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + ".log")))
            {
                log.WriteLine("run " + string.Join(" ", args));
                foreach (string package in packages)
                {
                    log.WriteLine("installed " + Path.GetFileName(package));
                }
            }
            return packages.Length;
        }
    }
}
