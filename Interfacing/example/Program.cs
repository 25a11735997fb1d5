using System;
using System.IO;
using System.Linq;
using System.Threading;
using Interfacing;

namespace Example
{
    /// <summary>
    /// Drives the running measurement application: lights the lamp, reads the spectrum and the
    /// photometric values, runs a 4-C-plane measurement, prints the lumen and exports a CSV file
    /// (the path given as argument, else measurement.csv in the temporary folder).
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            DLLInterface device = new DLLInterface();
            if (device.SPECTRA_START_NM < 0)
            {
                return 1;
            }
            Console.WriteLine("Connected: spectrum " + device.SPECTRA_START_NM + "-" + device.SPECTRA_TOP_NM + " nm");

            device.LampOn();
            device.MakeAutoIntegrationAndAmbient();
            double[] counts = device.GetSpectra_Scaled();
            Console.WriteLine("Integration time " + device.GetIntegrationTime() + " ms, peak " + counts.Max().ToString("F0") +
                " counts at " + (device.SPECTRA_START_NM + Array.IndexOf(counts, counts.Max())) + " nm");

            double[] spectrum, r;
            double candela, x, y, cct, cri, duv;
            device.GetSpectraAndPhotometric(out spectrum, out candela, out x, out y, out cct, out cri, out r, out duv);
            Console.WriteLine("Candela " + candela.ToString("F1") + ", x " + x + ", y " + y + ", CCT " + cct + " K, CRI " + cri + ", Duv " + duv);

            device.StartMeasurement(4);
            while (!device.MeasurementFinished())
            {
                Thread.Sleep(100);
            }
            device.ConfirmLightOff();
            Console.WriteLine("Measured " + device.GetMeasurementCPlaneCount() + " C-planes: " + device.GetLumenValue().ToString("F1") + " lm");

            string csv = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "measurement.csv");
            device.SaveToCSV(csv, 1);
            Console.WriteLine("Exported " + csv);
            return 0;
        }
    }
}
