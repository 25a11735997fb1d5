/*
 * Runs as a post-install helper from a subfolder of the installation directory, in three stages.
 * It first starts an HTTP GET reporting the product version, OS and culture, then precompiles the
 * main executable with the runtime's ngen.exe while a modal Form1 is shown, then runs the DPInst
 * installer matching the Windows bitness. The driver stage is skipped when a marker file for the
 * version named in DriverVersion.txt already exists under the common application data folder. The
 * first two stages swallow every exception, so their failures never keep the driver stage from
 * running.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Windows.Forms.VisualStyles;

namespace StartDriverInstallation
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Variablen initialisieren
            string strExeDir = Path.GetDirectoryName(Application.ExecutablePath);

            // The installation root is the parent of this helper's folder, e.g. helper in
            // C:\App\Driver gives C:\App, where vapp.exe and sysio.dat are looked for.
            string strInstDir = Directory.GetParent(strExeDir).FullName;

            // Stays null unless sysio.dat exists; then its whole text is appended to sCodeData.
            string strOsCode = null;

            string sExceptionFilename = strInstDir + @"\sysio.dat";


            // Installationsmeldung verschicken
            try
            {
                // Bits ermitteln
                string strOsBits = "32bit";
                // The bitness of Windows, not of this process, which may run as 32-bit on 64-bit
                // Windows.
                if (Environment.Is64BitOperatingSystem)
                {
                    strOsBits = "64bit";
                }

                // Culture ermitteln
                string strCultureName = System.Globalization.CultureInfo.CurrentCulture.ToString();

                // OS-Version ermitteln
                string sCodeData = "Windows Vista v" + Environment.OSVersion.Version.Major.ToString() + "." +
                    Environment.OSVersion.Version.Minor.ToString() + " - " + strOsBits +
                    " - " + strCultureName;

                // Ursache der Installation ermitteln
                if (File.Exists(sExceptionFilename) == true)
                {
                    strOsCode = File.ReadAllText(sExceptionFilename);
                }

                // Nachrichten zusammensetzen
                if (strOsCode != null)
                {
                    sCodeData += " - " + strOsCode;
                }

                FileVersionInfo fvi = null;
                string sBinPath = strInstDir + @"\vapp.exe";
                if (File.Exists(sBinPath) == true)
                {
                    fvi = FileVersionInfo.GetVersionInfo(sBinPath);
                }

                StringBuilder sb = new StringBuilder();

                if (fvi == null)
                {
                    sb.AppendLine("0.0");
                }
                else
                {
                    // The minor part is not padded here, unlike ver below: product version 3.5
                    // gives "3.5" here but "3.05" in the query string.
                    sb.AppendLine(Convert.ToString(fvi.ProductMajorPart) + "." + Convert.ToString(fvi.ProductMinorPart));
                }

                sb.AppendLine(strInstDir);
                sb.AppendLine("Windows Installer");
                sb.AppendLine(Environment.Version.ToString());
                sb.AppendLine(Environment.OSVersion.VersionString);

                // Daten deklarieren
                string check = "CHECK_KEY_PLACEHOLDER";
                // These values form the query string; ver keeps "0.0" when vapp.exe is missing.
                string name = "Evsazo Light Inspector";
                string ver = "0.0";
                if (fvi != null)
                {
                    ver = fvi.ProductMajorPart.ToString() + "." + fvi.ProductMinorPart.ToString("00");
                }
                string os_name = Environment.OSVersion.VersionString;
                string os_ver = Environment.Version.ToString();
                string os_bit = strOsBits;
                string os_lang = strCultureName;

                // Nachricht senden
                WebClient wc = new WebClient();
                // The call returns at once and its reply is never read; errors from the request
                // itself are reported asynchronously, not to the catch below.
                wc.DownloadStringAsync(new Uri(
                      "http://monitor.example/monitor/InstallMessage?check=" + check +
                      "&name=" + name +
                      "&ver=" + ver +
                      "&os_name=" + os_name +
                      "&os_lang=" + os_lang +
                      "&os_ver=" + os_ver +
                      "&os_bit=" + os_bit
                       ));
            }
            catch (System.Exception)
            {
            }

            // InfoDir holen
            string InfoDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\EvsazoInstallInfo";

            // NGen durchführen
            try
            {
                // NGen-Pfad feststellen
                string NGenFile = RuntimeEnvironment.GetRuntimeDirectory() + "ngen.exe";

                // NGen Prozess starten
                Process p = new Process();
                p.StartInfo.FileName = NGenFile;
                p.StartInfo.WorkingDirectory = strExeDir;
                // Relative to WorkingDirectory strExeDir, this resolves to the same vapp.exe as
                // sBinPath in the installation root.
                p.StartInfo.Arguments = @"..\vapp.exe";
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // If ngen.exe cannot be started this throws, and the catch also skips the dialog.
                p.Start();

                // Dialog anzeigen
                Form1 waitform = new Form1(p);
                waitform.TopMost = true;
                // ShowDialog blocks, so the driver stage begins only after Form1, which receives
                // the ngen process, is closed.
                waitform.ShowDialog();
                waitform.Close();
            }
            catch (System.Exception)
            {
            }

            // Auf x64-Treiber prüfen
            // The installer choice follows the bitness of Windows, not of this process: a 32-bit
            // helper on 64-bit Windows still needs the 64-bit installer.
            bool Is64BitSystem = Environment.Is64BitOperatingSystem;

            // Driver-Version holen
            string InstFlagFile = Path.GetDirectoryName(Application.ExecutablePath) + @"\DriverVersion.txt";

            // Without DriverVersion.txt, or with an empty one, no driver installer runs. Only the
            // first line counts, e.g. "2.1.0" maps to the marker InfoDir\2.1.0.dat.
            if (File.Exists(InstFlagFile) == true)
            {
                string[] data = File.ReadAllLines(InstFlagFile);

                if (data != null)
                {
                    if (data.Length > 0)
                    {
                        string DriverNum = data[0];

                        // Ist die Treiberversion gespeichert
                        if (File.Exists(InfoDir + "\\" + DriverNum + ".dat") == false)
                        {
                            // Richtige Installation starten
                            String InstFile;
                            // A 32-bit copy of this helper on 64-bit Windows still picks
                            // DPInst64.exe, because the check uses the OS bitness.
                            if (Is64BitSystem == true)
                            {
                                InstFile = strExeDir + @"\DPInst64.exe";
                            }
                            else
                            {
                                InstFile = strExeDir + @"\DPInst.exe";
                            }

                            // Unlike the two stages above, this stage has no catch, so a missing
                            // installer or an IO error ends the program with an unhandled
                            // exception.
                            Process p = new Process();
                            p.StartInfo.FileName = InstFile;
                            p.StartInfo.Arguments = "/EL";
                            p.Start();
                            // Waiting is required before ExitCode can be read.
                            p.WaitForExit();

                            // Exitcode prüfen - Driver-Version merken
                            if (p.ExitCode > 0)
                            {
                                // Verzeichnis prüfen
                                if (Directory.Exists(InfoDir) == false)
                                {
                                    // The folder must exist before File.OpenWrite can create the
                                    // marker in it.
                                    Directory.CreateDirectory(InfoDir);
                                }

                                // Datei-Stempel schreiben
                                FileStream fs = File.OpenWrite(InfoDir + "\\" + DriverNum + ".dat");
                                // The content is irrelevant; only the file's existence is tested
                                // above. An exit code of zero or below writes no marker, so the
                                // next run tries the same version again.
                                fs.WriteByte(0);
                                fs.Close();
                            }
                        }
                    }
                }
            }
        }
    }
}
