/*
 * Drives every job of DLLInterface against the one vapp process that all tests in the "vapp"
 * collection share, one test at a time. The lamp's intensity is Imax·cos(gamma) and drops to 0
 * past 90°, so most expected values are Imax times a cosine. xUnit builds a new instance per test,
 * which gives each test its own DLLInterface, but the lamp, position and integration override
 * belong to vapp. Most tests therefore switch the lamp and set the goniometer before they read
 * anything. A measurement has to be started, polled until it finishes and then closed with
 * ConfirmLightOff.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Interfacing.Tests
{
    /// <summary>
    /// The jobs of DLLInterface, end to end against the measurement application's stand-in, whose
    /// lamp gives 1000 lm when switched on: Imax = 1000 / pi cd.
    /// </summary>
    [Collection("vapp")]
    public class DLLInterfaceTests
    {
        /// <summary>
        /// A cosine distribution over one hemisphere emits π·Imax lumen, so 1000 lm gives Imax ≈
        /// 318.31 cd; the CSV check later expects 318.3.
        /// </summary>
        static readonly double Imax = 1000 / Math.PI;
        readonly VappFixture vapp;
        readonly DLLInterface device = new DLLInterface();

        public DLLInterfaceTests(VappFixture vapp)
        {
            this.vapp = vapp;
        }

        /// <summary>
        /// Takes degrees; e.g. Cos(60) = 0.5, which is why gamma 60 is expected to give Imax / 2.
        /// </summary>
        static double Cos(double degrees)
        {
            return Math.Cos(degrees * Math.PI / 180);
        }

        /// <summary>
        /// The order matters: poll MeasurementFinished for up to WaitFor's default of 10 s, then
        /// ConfirmLightOff answers the turn-off prompt that LightPrompts shows is open after a
        /// finished measurement.
        /// </summary>
        void MeasureLitLamp(int cplanes)
        {
            device.StartMeasurement(cplanes);
            Assert.True(VappFixture.WaitFor(device.MeasurementFinished), "the measurement did not finish");
            device.ConfirmLightOff();
        }

        [Fact]
        public void DeviceStatusAndYoke()
        {
            Assert.True(device.GetDeviceIsConnected());
            Assert.False(device.GetSensorIsConnected());
            device.SetYokeAutoDetect(true);
            // The yoke setting is seen only through the line vapp prints, with 1 for true.
            Assert.True(vapp.Prints("SET_YOKE_AUTO_DETECT_MODE 1"));
        }

        [Fact]
        public void IntegrationTime()
        {
            device.LampOn();
            device.SetGonioPosition(0, 0);
            // Any override left by an earlier test is cleared first, so
            // MakeAutoIntegrationAndAmbient yields the automatic time that is kept for comparison.
            device.ClearOverrideIntegrationTime();
            device.MakeAutoIntegrationAndAmbient();
            int automatic = device.GetIntegrationTime();
            // At gamma 0 the automatic time stays below 500 ms and unsaturated. Forcing 500 ms
            // saturates the spectrometer, and clearing the override brings back the automatic
            // value, not 500.
            Assert.InRange(automatic, 1, 499);
            Assert.False(device.SpectrometerIsSaturated());

            device.OverrideIntegrationTime(500);
            Assert.Equal(500, device.GetIntegrationTime());
            Assert.True(device.SpectrometerIsSaturated());
            device.ClearOverrideIntegrationTime();
            Assert.Equal(automatic, device.GetIntegrationTime());
        }

        [Fact]
        public void SpectrumScanAndSpectra()
        {
            device.LampOn();
            device.SetGonioPosition(0, 0);
            device.OverrideIntegrationTime(20);
            device.StartSpectrumScan();
            // This first call drops any pending flag, so the assertion after the 100 ms pause only
            // sees a spectrum produced by this scan.
            device.NewSpectrumAvaileble();
            Thread.Sleep(100);
            Assert.True(device.NewSpectrumAvaileble());
            device.StopSpectrumScan();

            double[] counts = device.GetSpectra_Scaled();
            // The 401 points cover 380 to 780 nm in 1 nm steps, so index = wavelength − 380; the
            // 570 nm peak is index 190.
            Assert.Equal(401, counts.Length);
            Assert.Equal(570 - 380, Array.IndexOf(counts, counts.Max()));
            device.OverrideIntegrationTime(40);
            // Doubling the integration time from 20 to 40 ms doubles the scaled counts at index
            // 190, compared to 6 decimals.
            Assert.Equal(2 * counts[190], device.GetSpectra_Scaled()[190], 6);
            device.ClearOverrideIntegrationTime();

            double[] watt, r, wattAt60;
            double candela, x, y, cct, cri, duv;
            device.GetSpectraAndPhotometric(out watt, out candela, out x, out y, out cct, out cri, out r, out duv);
            Assert.Equal(Imax, candela, 6);
            // x, y, CCT, CRI and Duv are compared as one array with exact equality.
            Assert.Equal(new[] { 0.3805, 0.3768, 3985, 82.4, 0.0021 }, new[] { x, y, cct, cri, duv });
            Assert.Equal(16, r.Length);
            Assert.Equal(81.2, r[0]);
            Assert.Equal(72.3, r[15]);
            Assert.Equal(401, watt.Length);
            // The radiometric spectrum peaks at the same index 190 (570 nm) as the raw counts.
            Assert.Equal(190, Array.IndexOf(watt, watt.Max()));

            device.SetGonioPosition(60, 0);
            device.GetSpectraAndPhotometric(out wattAt60, out candela, out x, out y, out cct, out cri, out r, out duv);
            // At gamma 60 the candela and the spectral value at 570 nm both halve, since cos 60° =
            // 0.5.
            Assert.Equal(Imax / 2, candela, 6);
            Assert.Equal(watt[190] / 2, wattAt60[190], 12);
        }

        [Fact]
        public void MeasurementAndCPlaneData()
        {
            device.LampOn();
            device.StartMeasurement(4);
            // Right after the start the measurement is running and not finished; once it finishes,
            // running turns false.
            Assert.True(device.MeasurementRunning());
            Assert.False(device.MeasurementFinished());
            Assert.True(VappFixture.WaitFor(device.MeasurementFinished));
            Assert.False(device.MeasurementRunning());
            device.ConfirmLightOff();

            Assert.Equal(4, device.GetMeasurementCPlaneCount());
            // Four C-planes split 360° evenly.
            Assert.Equal(new double[] { 0, 90, 180, 270 }, device.GetMeasurementCPlaneAngels());
            double[] angles, candela;
            // Plane index 2 is the 180° plane. Its raw curve runs from gamma 0 to 180, with
            // Imax·cos 45 ≈ 225.1 cd at 45 and 0 at 180, past the lamp's 90° edge.
            int points = device.GetMeasurementCPlaneRAW(2, out angles, out candela);
            Assert.Equal(points, angles.Length);
            Assert.Equal(0, angles[0]);
            Assert.Equal(180, angles[points - 1]);
            int at45 = Array.IndexOf(angles, 45.0);
            Assert.Equal(Imax * Cos(45), candela[at45], 6);
            Assert.Equal(0, candela[points - 1]);

            // The 1-degree resampling returns 360 points with angles[i] = i and a symmetric curve,
            // so candela[42] equals candela[318]. The value at 42 may sit up to 0.5% below
            // Imax·cos 42 ≈ 236.5 cd.
            Assert.Equal(360, device.GetMeasurementCPlane1DegreeStep(2, out angles, out candela));
            Assert.Equal(42, angles[42]);
            Assert.InRange(candela[42], 0.995 * Imax * Cos(42), Imax * Cos(42));
            Assert.Equal(candela[42], candela[360 - 42]);
            // Integrating the planes should give back the lamp's 1000 lm within ±1%.
            Assert.InRange(device.GetLumenValue(), 990, 1010);
        }

        [Fact]
        public void PositioningAndLaser()
        {
            device.SetGonioPosition(30, 90);
            double position, cplane;
            // Gamma comes back first and the C-plane second, in the same order that
            // SetGonioPosition takes them.
            device.GetGonioPosition(out position, out cplane);
            Assert.Equal(30, position);
            Assert.Equal(90, cplane);
            device.LampOn();
            // At gamma 30 the live reading is Imax·cos 30 ≈ 275.7 cd; at 120, past 90°, it is 0.
            Assert.Equal(Imax * Cos(30), device.GetCandelaValue(), 6);
            device.SetGonioPosition(120, 0);
            Assert.Equal(0, device.GetCandelaValue());

            device.SetSensorDistance(4.2);
            Assert.Equal(4.2, device.GetSensorDistance());
            // With the laser off, LaserMeasure keeps the distance set by SetSensorDistance. With
            // the laser on, it replaces that distance with a positive measured value.
            device.LaserOff();
            device.LaserMeasure();
            Assert.Equal(4.2, device.GetSensorDistance());
            device.LaserOn();
            device.LaserMeasure();
            Assert.NotEqual(4.2, device.GetSensorDistance());
            Assert.True(device.GetSensorDistance() > 0);
            device.LaserOff();
        }

        /// <summary>
        /// Root mean square of the samples, e.g. 1 and −1 give 1; the sampled curves are compared
        /// with the RMS readings that GetPower returns.
        /// </summary>
        static double Rms(double[] curve)
        {
            return Math.Sqrt(curve.Average(v => v * v));
        }

        [Fact]
        public void LampAndPower()
        {
            device.SetPowerContorlAuto();
            device.SetGonioPosition(0, 0);
            device.LampOn();
            Assert.Equal(Imax, device.GetCandelaValue(), 6);
            device.UpdatePower();
            double voltage, current, va, power, factor, frequency;
            device.GetPower(out voltage, out current, out va, out power, out factor, out frequency);
            Assert.Equal(230, voltage);
            Assert.Equal(10, power, 6);
            Assert.InRange(factor, 0.5, 0.99);
            // The readings must agree: VA = power / factor and current = VA / voltage. E.g. 10 W
            // at factor 0.8 would give 12.5 VA and about 0.054 A at 230 V.
            Assert.Equal(power / factor, va, 6);
            Assert.Equal(va / voltage, current, 6);
            Assert.Equal(50, frequency);

            double[] voltageCurve, currentCurve;
            device.GetPowerCurves(out voltageCurve, out currentCurve);
            Assert.Equal(voltage, Rms(voltageCurve), 6);
            Assert.Equal(current, Rms(currentCurve), 6);

            device.LampOff();
            Assert.Equal(0, device.GetCandelaValue());
            // Power readings change only on UpdatePower, so right after LampOff the old value is
            // still returned, and the next update reads 0.
            Assert.Equal(power, device.GetPower());
            device.UpdatePower();
            Assert.Equal(0, device.GetPower());
        }

        [Fact]
        public void Warmup()
        {
            device.LampOn();
            device.SetGonioPosition(0, 0);
            // A warm-up started and stopped at once still records its time. Option 3 gives 180 s,
            // 60 s per step, which matches option 10 giving 600 s below.
            device.StartMeasurementWithWarmup(2, 3);
            device.StopMeasurement();
            device.ConfirmLightOff();
            Assert.Equal(180, device.GetWarmupTime());

            double[] intensity, power, voltage;
            device.GetWarmupCurves(out intensity, out power, out voltage);
            Assert.NotEmpty(intensity);
            // The intensity ends within 5% below Imax, the power ends between 10 and 10.5 W, and
            // every voltage sample is 230 V.
            Assert.InRange(intensity.Last(), 0.95 * Imax, Imax);
            Assert.InRange(power.Last(), 10, 10.5);
            Assert.All(voltage, v => Assert.Equal(230, v));
        }

        [Fact]
        public void TlaWaveformLumenComesBackThroughAMeasurement()
        {
            // Selecting a 2500 lm waveform changes what the lamp emits, so the next measurement
            // integrates to 2500 lm ±1% instead of 1000.
            device.TLASelectWaveform("Ramp 2500", 2500f);
            Assert.True(vapp.Prints("waveform Ramp 2500, 2500 lm"));
            device.TLAStartLED();
            Assert.True(device.GetCandelaValue() > 0);
            MeasureLitLamp(2);
            Assert.InRange(device.GetLumenValue(), 2475, 2525);
            device.TLAStartLED();
            // TLAStopLED after a TLAStartLED leaves the live reading at 0.
            device.TLAStopLED();
            Assert.Equal(0, device.GetCandelaValue());
        }

        [Fact]
        public void SavingAndExport()
        {
            // A saved name is found by MeasurementExist; an unsaved name is reported absent.
            device.SaveMeasurement("Lamp A");
            Assert.True(device.MeasurementExist("Lamp A"));
            Assert.False(device.MeasurementExist("Lamp B"));

            device.LampOn();
            MeasureLitLamp(2);
            // The five info fields become five "Info;" lines and the item number becomes an
            // "Item;" line, followed by the header line.
            device.SetInfoFields("Lamp A", "4711", "9.99", "100", "warm white");
            string csv = Path.GetTempFileName();
            device.SaveToCSV(csv, 42);
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal(new[] { "Info;Lamp A", "Info;4711", "Info;9.99", "Info;100", "Info;warm white", "Item;42", "C-plane;Gamma;Candela" }, lines.Take(7));
            double[] angles, candela;
            int points = device.GetMeasurementCPlaneRAW(1, out angles, out candela);
            Assert.Equal(7 + 2 * points, lines.Length);
            Assert.StartsWith("180;0;318.3", lines[7 + points]);
            File.Delete(csv);

            // The last field given as two strings adds a row, so the sheet has 8 heading rows:
            // "dimmable" is row 5, just before the item row.
            device.SetInfoFields("Lamp A", "4711", "9.99", "100", new[] { "warm white", "dimmable" });
            string xlsx = Path.GetTempFileName();
            device.SaveToXSLX(xlsx, 43);
            using (ZipArchive workbook = new ZipArchive(File.OpenRead(xlsx)))
            {
                Assert.NotNull(workbook.GetEntry("xl/workbook.xml"));
                XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                XDocument sheet = XDocument.Load(workbook.GetEntry("xl/worksheets/sheet1.xml").Open());
                // Each row becomes the array of its <t> text values in the SpreadsheetML main
                // namespace; the item number shows there as the text "43".
                string[][] rows = sheet.Descendants(main + "row").Select(row => row.Descendants(main + "t").Select(t => t.Value).ToArray()).ToArray();
                Assert.Equal(new[] { "Info", "dimmable" }, rows[5]);
                Assert.Equal(new[] { "Item", "43" }, rows[6]);
                Assert.Equal(8 + 2 * points, rows.Length);
            }
            File.Delete(xlsx);
        }

        void WaitForFlickerMeasurement()
        {
            // The measurement must still be in progress on entry, so this has to follow its start
            // call directly; it then waits up to 10 s for the end.
            Assert.True(device.GetIsFlickerMeasuringInProgress());
            Assert.True(VappFixture.WaitFor(() => !device.GetIsFlickerMeasuringInProgress()), "the flicker measurement did not end");
        }

        [Fact]
        public void Flicker()
        {
            device.OpenFlickerWindow();
            // The flicker device reports connected once the window is open, and the intensity is
            // OK only while the lamp is lit.
            Assert.True(device.GetIsFlickerConnected());
            device.SetGonioPosition(0, 0);
            device.LampOn();
            Assert.True(device.GetFlickerIsIntensityOK());

            device.FlickerPressButton();
            WaitForFlickerMeasurement();
            double percent = device.GetFlickerPercent();
            Assert.Equal(20, percent, 1);
            Assert.InRange(device.GetFlickerIndex(), 0.06, 0.067);
            Assert.Equal(100, device.GetFlickerFrequency(), 6);
            Assert.Equal(Imax, device.GetFlickerIntensityValue(), 3);
            Assert.True(device.GetFlickerSVM() > 0);
            Assert.True(device.GetFlickerPstLM() > 0);
            // SVM and PstLM are separate results and must differ.
            Assert.NotEqual(device.GetFlickerSVM(), device.GetFlickerPstLM());
            Assert.Equal(5, device.GetFlickerJA8().Length);

            device.FlickerStartSVMMeasurement();
            WaitForFlickerMeasurement();
            double[] svm = device.GetFlickerRAWSVM();
            // The percent is 100·(max − min)/(max + min) over the raw SVM curve; e.g. 240 and 160
            // give 100·80/400 = 20.
            Assert.Equal(percent, 100 * (svm.Max() - svm.Min()) / (svm.Max() + svm.Min()), 3);
            device.FlickerStartPstLMMeasurement();
            WaitForFlickerMeasurement();
            double[] pstlm = device.GetFlickerRAWPstLM();
            Assert.NotEmpty(pstlm);
            // The PstLM capture has another length than the SVM capture, and running it leaves the
            // stored SVM data unchanged.
            Assert.NotEqual(svm.Length, pstlm.Length);
            Assert.Equal(svm, device.GetFlickerRAWSVM());

            device.LampOff();
            Assert.False(device.GetFlickerIsIntensityOK());
            device.CloseFlickerWindow();
            Assert.False(device.GetIsFlickerConnected());
        }

        [Fact]
        public void LightPrompts()
        {
            device.LampOff();
            device.SetGonioPosition(0, 0);
            device.StartMeasurement(2);
            // With the lamp off, a started measurement opens the turn-on prompt. ConfirmLightOn
            // closes it and lights the lamp; ConfirmLightOff later closes the turn-off prompt and
            // darkens the lamp.
            Assert.True(device.IsTurnOnLightOpen());
            Assert.Equal(0, device.GetCandelaValue());
            device.ConfirmLightOn();
            Assert.False(device.IsTurnOnLightOpen());
            Assert.Equal(Imax, device.GetCandelaValue(), 6);

            Assert.True(VappFixture.WaitFor(device.MeasurementFinished));
            Assert.True(device.IsTurnOffLightOpen());
            device.ConfirmLightOff();
            Assert.False(device.IsTurnOffLightOpen());
            Assert.Equal(0, device.GetCandelaValue());
        }

        /// <summary>
        /// Returns the warm-up time of a stopped measurement with the given option, then relights
        /// the lamp because ConfirmLightOff switches it off.
        /// </summary>
        double WarmupTimeAfter(int warmupOption)
        {
            device.StartMeasurementWithWarmup(2, warmupOption);
            device.StopMeasurement();
            device.ConfirmLightOff();
            device.LampOn();
            return device.GetWarmupTime();
        }

        [Fact]
        public void WarmupOptionIsKeptWithinZeroToTen()
        {
            device.LampOn();
            // Option 10 gives 600 s, while both 11 and −1 give 540 s.
            Assert.Equal(600, WarmupTimeAfter(10));
            Assert.Equal(540, WarmupTimeAfter(11));
            Assert.Equal(540, WarmupTimeAfter(-1));
        }

        [Fact]
        public void NewSpectrumAvailebleConsumesAChange()
        {
            device.LampOn();
            device.OverrideIntegrationTime(20);
            device.StopSpectrumScan();
            // Stopping the scan leaves a new spectrum flagged; the first call returns true and
            // clears the flag, so the next call returns false.
            Assert.True(device.NewSpectrumAvaileble());
            Assert.False(device.NewSpectrumAvaileble());

            device.StartSpectrumScan();
            Thread.Sleep(100);
            device.StopSpectrumScan();
            Assert.True(device.NewSpectrumAvaileble());
            Assert.False(device.NewSpectrumAvaileble());
            device.ClearOverrideIntegrationTime();
        }

        [Fact]
        public void ZeroCountsGiveEmptyResults()
        {
            double[] first, second, third;
            // With power control disabled, UpdatePower leaves both curves empty; auto is restored
            // so later tests still read power.
            device.SetPowerContorlDisabled();
            device.UpdatePower();
            device.GetPowerCurves(out first, out second);
            Assert.Empty(first);
            Assert.Empty(second);
            device.SetPowerContorlAuto();

            // Option 0 records a warm-up without samples; the stopped measurement has no C-planes.
            device.LampOn();
            device.StartMeasurementWithWarmup(2, 0);
            device.StopMeasurement();
            device.ConfirmLightOff();
            // The warm-up time reads −1 and all three curves are empty, and with no C-planes the
            // resampling returns a count of 0 and an empty angle array.
            Assert.Equal(-1, device.GetWarmupTime());
            device.GetWarmupCurves(out first, out second, out third);
            Assert.Empty(first);
            Assert.Empty(second);
            Assert.Empty(third);
            Assert.Empty(device.GetMeasurementCPlaneAngels());
            Assert.Equal(0, device.GetMeasurementCPlane1DegreeStep(0, out first, out second));
            Assert.Empty(first);
        }
    }

    /// <summary>
    /// The two marshal helpers reinterpret the 64 bits of a value, as BitConverter does: 1.0 is
    /// sign 0, exponent 0x3FF, mantissa 0.
    /// </summary>
    public class ConversionTests
    {
        [Fact]
        public void Int64AndDoubleConvertBitForBit()
        {
            Assert.Equal(0x3FF0000000000000, DLLInterface.Marshal_DoubleToInt64(1.0));
            Assert.Equal(1.0, DLLInterface.Marshal_Int64ToDouble(0x3FF0000000000000));
            // NaN ≠ NaN and −0.0 == 0.0 would hide changed bits in a value comparison, so the
            // round trip is checked on the raw bits.
            foreach (double value in new[] { double.NaN, -0.0 })
            {
                long bits = BitConverter.DoubleToInt64Bits(value);
                Assert.Equal(bits, DLLInterface.Marshal_DoubleToInt64(DLLInterface.Marshal_Int64ToDouble(bits)));
            }
        }
    }
}
