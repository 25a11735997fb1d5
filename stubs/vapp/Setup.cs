// The simulated measurement setup behind the vapp stand-in: one lamp on a goniophotometer with a
// spectrometer, a laser rangefinder, a power meter and a flicker meter. It keeps what the caller
// sets and gives it back; its readings come from the one lamp, which is Lambertian while lit:
// I(g) = Imax * cos g up to 90 degrees, 0 beyond, with Imax = lumen / pi. Each reply holds exactly
// as many values as DLLInterface reads for its command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using Command = Interfacing.DLLInterface.TIntefaceCommands;

namespace vapp
{
    class Setup
    {
        const int StartNm = 380, TopNm = 780, MaxIntegration = 5000;
        const double DefaultLumen = 1000, LumenPerWatt = 100, PowerFactor = 0.93, MainsVoltage = 230, MainsFrequency = 50;
        const double FullScale = 65535, CountsPerCandelaMs = 2, WattPerSrNmPerCandela = 1.6e-5, BenchDistance = 5.375;
        const double Ripple = 0.2, RippleFrequency = 100, FlickerSampleRate = 10000;
        static readonly double[] RawAngles = Enumerable.Range(0, 37).Select(i => i * 5.0).ToArray();
        // The lamp's nominal colour: x, y, CCT, CRI, Duv, and R1-R16.
        static readonly double[] Colour = { 0.3805, 0.3768, 3985, 82.4, 0.0021 };
        static readonly double[] RValues = { 81.2, 88.5, 93.1, 80.4, 79.8, 83.6, 85.9, 66.7, 9.3, 70.2, 78.4, 61.5, 82.8, 96.1, 75.9, 72.3 };
        static readonly double[] NominalJA8 = { 0.91, 0.35, 1.2, 0.07, 3.4 };

        long callback;
        bool lampLit, laser, scanning, yokeAutoDetect;
        double lumen = DefaultLumen, waveLumen, gonio, cplane, sensorDistance = 3;
        int integrationOverride, autoIntegration = 100;
        long spectraBefore;
        DateTime scanStart = DateTime.UtcNow;

        bool running, finished, turnOnOpen, turnOffOpen;
        int planesToMeasure, warmupOption;
        DateTime measureStart;
        double[] planeAngles = new double[0];
        double[][] planeCandela = new double[0][];

        bool warmupExists;
        double warmupTime;
        double[] warmupIntensity = new double[0], warmupPower = new double[0], warmupVoltage = new double[0];

        Command powerControl = Command.SET_POWERCONTROL_AUTO;
        double[] power = new double[6], voltageCurve = new double[0], currentCurve = new double[0];

        HashSet<string> saved = new HashSet<string>();
        string[] infoFields = new string[0];

        bool flickerOpen, flickerRunning;
        Command flickerKind;
        DateTime flickerStart;
        double percent, flickerIndex, frequency, intensityValue, svm, pstlm;
        double[] ja8 = new double[5], rawSvm = new double[0], rawPstlm = new double[0];

        public long[] Answer(Command command, long[] a)
        {
            Tick();
            switch (command)
            {
                case Command.OPEN:
                    callback = a[0];
                    return new long[] { StartNm, TopNm };
                case Command.DEVICE_IS_CONNECTED:
                    return Bool(true);
                case Command.DEVICE_REMOTE_IS_CONNECTED:
                    return Bool(false);
                case Command.SET_YOKE_AUTO_DETECT_MODE:
                    yokeAutoDetect = a[0] != 0;
                    break;

                case Command.GET_INTEGRATION:
                    return new long[] { Integration };
                case Command.SET_INTEGRATION:
                    Rescan();
                    integrationOverride = a[0] == -1 ? 0 : (int)a[0];
                    break;
                case Command.MAKE_AUTO_INTEGRATION_AND_AMBIENT:
                    Rescan();
                    autoIntegration = Rate > 0 ? (int)Math.Max(1, Math.Min(MaxIntegration, 0.8 * FullScale / Rate)) : MaxIntegration;
                    break;
                case Command.START_SPECTRUM_SCAN:
                case Command.STOP_SPECTRUM_SCAN:
                    Rescan();
                    scanning = command == Command.START_SPECTRUM_SCAN;
                    break;
                case Command.GET_SPECTRUM_COUNT:
                    return new long[] { SpectrumCount };
                case Command.GET_SPECTRUM_SCALE1:
                    return D(Spectrum(Rate * Integration));
                case Command.SPECTROMETER_IS_SATURATED:
                    return Bool(Rate * Integration > FullScale);
                case Command.GET_SPECTRUM_AND_PHOTOMETRIC:
                    double[] reply = new double[TopNm - StartNm + 1 + 500];
                    double candela = Candela(gonio);
                    if (candela > 0)
                    {
                        reply[0] = candela;
                        Colour.CopyTo(reply, 1);
                        RValues.CopyTo(reply, 500 - RValues.Length);
                        Spectrum(candela * WattPerSrNmPerCandela).CopyTo(reply, 500);
                    }
                    return D(reply);

                case Command.SET_GONIO_POSITION:
                    gonio = F(a[0]);
                    cplane = F(a[1]);
                    break;
                case Command.GET_GONIO_POSITION:
                    return D(gonio, cplane);
                case Command.SET_SENSOR_DISTANCE:
                    sensorDistance = F(a[0]);
                    break;
                case Command.GET_SENSOR_DISTANCE:
                    return D(sensorDistance);
                case Command.LASER_ON:
                case Command.LASER_OFF:
                    laser = command == Command.LASER_ON;
                    break;
                case Command.LASER_MEASURE:
                    if (laser)
                    {
                        sensorDistance = BenchDistance;
                    }
                    break;
                case Command.GET_CANDELA:
                    return D(Candela(gonio));

                case Command.LAMP_ON:
                    Light(DefaultLumen);
                    break;
                case Command.LAMP_OFF:
                case Command.TLA_STOP_LED:
                    lampLit = false;
                    break;
                case Command.TLA_LOAD_WAVE:
                    // The lumen is a float in the low half of the first slot; the name follows.
                    waveLumen = BitConverter.ToSingle(BitConverter.GetBytes(a[0]), 0);
                    Console.WriteLine("waveform " + Text(a, 1) + ", " + waveLumen.ToString(CultureInfo.InvariantCulture) + " lm");
                    break;
                case Command.TLA_START_LED:
                    Light(waveLumen);
                    break;

                case Command.START_MEASUREMENT:
                case Command.START_MEASUREMENT_WITH_WARMUP:
                    planesToMeasure = (int)a[0];
                    warmupOption = command == Command.START_MEASUREMENT ? -1 : (int)a[1];
                    running = true;
                    finished = false;
                    turnOffOpen = false;
                    planeAngles = new double[0];
                    planeCandela = new double[0][];
                    if (lampLit)
                    {
                        BeginMeasurement();
                    }
                    else
                    {
                        turnOnOpen = true;
                    }
                    break;
                case Command.STOP_MEASUREMENT:
                    if (running)
                    {
                        EndMeasurement();
                    }
                    break;
                case Command.MEASUREMENT_RUNNING:
                    return Bool(running);
                case Command.MEASUREMENT_FINISHED:
                    return Bool(finished);
                case Command.IS_TURNONLIGHT_OPEN:
                    return Bool(turnOnOpen);
                case Command.IS_TURNOFFLIGHT_OPEN:
                    return Bool(turnOffOpen);
                case Command.CONFIRM_LIGHT_ON:
                    if (turnOnOpen)
                    {
                        turnOnOpen = false;
                        lampLit = true;
                        BeginMeasurement();
                    }
                    break;
                case Command.CONFIRM_LIGHT_OFF:
                    if (turnOffOpen)
                    {
                        turnOffOpen = false;
                        lampLit = false;
                    }
                    break;
                case Command.GET_MEASUREMENT_CPLANE_COUNT:
                    return new long[] { planeAngles.Length };
                case Command.GET_MEASUREMENT_CPLANE_ANGELS:
                    return D(planeAngles);
                case Command.GET_MEASUREMENT_CPLANE_MESCOUNT:
                    return new long[] { a[0] >= 0 && a[0] < planeAngles.Length ? RawAngles.Length : 0 };
                case Command.GET_MEASUREMENT_CPLANE_RAW:
                    return D(RawAngles.Concat(planeCandela[a[0]]).ToArray());
                case Command.GET_MEASUREMENT_CPLANE_1DEGREE_STEP:
                    return D(OneDegreeStep(planeCandela[a[0]]));
                case Command.GET_LUMEN:
                    return D(Lumen());

                case Command.UPDATE_POWER_MEASUREMENT:
                    ReadPower();
                    break;
                case Command.GET_POWER_MEASUREMENT:
                    double[] record = new double[100];
                    power.CopyTo(record, 0);
                    record[7] = voltageCurve.Length;
                    record[8] = currentCurve.Length;
                    return D(record);
                case Command.GET_POWER_CURVES:
                    return D(voltageCurve.Concat(currentCurve).ToArray());
                case Command.SET_POWERCONTROL_AUTO:
                case Command.SET_POWERCONTROL_MANUAL:
                case Command.SET_POWERCONTROL_DISABLED:
                    powerControl = command;
                    break;

                case Command.GET_WARMUP_INFO:
                    return D(warmupExists ? 1 : 0, warmupIntensity.Length, warmupPower.Length, warmupVoltage.Length);
                case Command.GET_WARMUP_CURVES:
                    return D(warmupIntensity.Concat(warmupPower).Concat(warmupVoltage).ToArray());
                case Command.GET_WARMUP_TIME:
                    return D(warmupTime);

                case Command.SAVE_MEASUREMENT:
                    saved.Add(Text(a, 0));
                    break;
                case Command.MEASUREMENT_EXIST:
                    return Bool(saved.Contains(Text(a, 0)));
                case Command.SET_INFO_FIELDS:
                case Command.SET_INFO_FIELDS_MULTI:
                    infoFields = Text(a, 0).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                    break;
                case Command.EXPORT_DATA_TO_CSV:
                    File.WriteAllLines(Text(a, 1), ExportRows((int)a[0]).Select(row => string.Join(";", row)));
                    break;
                case Command.EXPORT_DATA_TO_XLSX:
                    WriteWorkbook(Text(a, 1), ExportRows((int)a[0]));
                    break;

                case Command.OPEN_FLICKER_WINDOW:
                case Command.CLOSE_FLICKER_WINDOW:
                    flickerOpen = command == Command.OPEN_FLICKER_WINDOW;
                    break;
                case Command.FLICKER_IS_CONNECTED:
                    return Bool(flickerOpen);
                case Command.FLICKER_PRESS_BUTTON:
                case Command.FLICKER_START_SVM_MEASUREMENT:
                case Command.FLICKER_START_PSTLM_MEASUREMENT:
                    flickerKind = command;
                    flickerStart = DateTime.UtcNow;
                    flickerRunning = true;
                    break;
                case Command.FLICKER_IS_MEASURING_RUNNING:
                    return Bool(flickerRunning);
                case Command.GET_FLICKER_IS_INTENSITY_OK:
                    return Bool(lampLit);
                case Command.GET_FLICKER_PERCENT:
                    return D(percent);
                case Command.GET_FLICKER_INDEX:
                    return D(flickerIndex);
                case Command.GET_FLICKER_FREQ:
                    return D(frequency);
                case Command.GET_FLICKER_SVM:
                    return D(svm);
                case Command.GET_FLICKER_PSTLM:
                    return D(pstlm);
                case Command.GET_FLICKER_JA8:
                    return D(ja8);
                case Command.GET_FLICKER_INTENSITY_VALUE:
                    return D(intensityValue);
                case Command.GET_FLICKER_RAW_SVM_COUNT:
                    return new long[] { rawSvm.Length };
                case Command.GET_FLICKER_RAW_SVM:
                    return D(rawSvm);
                case Command.GET_FLICKER_RAW_PSTLM_COUNT:
                    return new long[] { rawPstlm.Length };
                case Command.GET_FLICKER_RAW_PSTLM:
                    return D(rawPstlm);
            }
            return new long[0];
        }

        /// <summary>
        /// Ends what has run its second: the measurement and the flicker measurement.
        /// </summary>
        void Tick()
        {
            DateTime now = DateTime.UtcNow;
            if (running && !turnOnOpen && (now - measureStart).TotalSeconds >= 1)
            {
                planeAngles = Enumerable.Range(0, planesToMeasure).Select(i => i * 360.0 / planesToMeasure).ToArray();
                planeCandela = planeAngles.Select(c => RawAngles.Select(Candela).ToArray()).ToArray();
                finished = true;
                EndMeasurement();
            }
            if (flickerRunning && (now - flickerStart).TotalSeconds >= 1)
            {
                FinishFlicker();
            }
        }

        void Light(double lampLumen)
        {
            lumen = lampLumen;
            lampLit = true;
        }

        double Candela(double g)
        {
            return lampLit && Math.Abs(g) <= 90 ? lumen / Math.PI * Math.Cos(g * Math.PI / 180) : 0;
        }

        double Watt
        {
            get { return lampLit ? lumen / LumenPerWatt : 0; }
        }

        int Integration
        {
            get { return integrationOverride > 0 ? integrationOverride : autoIntegration; }
        }

        // The spectrometer's counts per millisecond at the peak of the spectrum.
        double Rate
        {
            get { return Candela(gonio) * CountsPerCandelaMs; }
        }

        long SpectrumCount
        {
            get { return spectraBefore + (scanning ? (long)((DateTime.UtcNow - scanStart).TotalMilliseconds / Integration) : 0); }
        }

        // Keeps the spectra counted so far before the scan or its integration time changes.
        void Rescan()
        {
            spectraBefore = SpectrumCount;
            scanStart = DateTime.UtcNow;
        }

        // The lamp's spectrum, a blue peak and a broad phosphor band, 1 at its top (570 nm).
        static double[] Spectrum(double top)
        {
            return Enumerable.Range(StartNm, TopNm - StartNm + 1).Select(nm =>
                top * (0.6 * Math.Exp(-0.5 * Math.Pow((nm - 450) / 10.0, 2)) + Math.Exp(-0.5 * Math.Pow((nm - 570) / 50.0, 2)))).ToArray();
        }

        void BeginMeasurement()
        {
            measureStart = DateTime.UtcNow;
            if (warmupOption < 0)
            {
                return;
            }
            // The warm-up lasts one minute per option step, with a sample every ten seconds.
            warmupExists = true;
            warmupTime = warmupOption * 60;
            double[] minutes = Enumerable.Range(1, warmupOption * 6).Select(k => k / 6.0).ToArray();
            double candela = Candela(gonio), watt = Watt;
            warmupIntensity = minutes.Select(m => candela * (1 - 0.1 * Math.Exp(-m / 2))).ToArray();
            warmupPower = minutes.Select(m => watt * (1 + 0.05 * Math.Exp(-m / 2))).ToArray();
            warmupVoltage = minutes.Select(m => MainsVoltage).ToArray();
        }

        // A measurement that ends, finished or stopped, opens the turn-off prompt once the light was on.
        void EndMeasurement()
        {
            running = false;
            turnOffOpen = !turnOnOpen;
            turnOnOpen = false;
        }

        // 360 one-degree points; beyond 180 degrees the other half of the plane mirrors the raw points.
        static double[] OneDegreeStep(double[] candela)
        {
            double step = RawAngles[1];
            double[] values = Enumerable.Range(0, 360).Select(angle =>
            {
                double g = angle <= 180 ? angle : 360 - angle;
                int i = Math.Min((int)(g / step), RawAngles.Length - 2);
                return candela[i] + (candela[i + 1] - candela[i]) * (g - RawAngles[i]) / step;
            }).ToArray();
            return Enumerable.Range(0, 360).Select(angle => (double)angle).Concat(values).ToArray();
        }

        // The flux over the measured planes: the integral of I(g) sin g over each plane, times 2 pi
        // over their number.
        double Lumen()
        {
            double flux = 0, step = RawAngles[1] * Math.PI / 180;
            foreach (double[] candela in planeCandela)
            {
                for (int i = 1; i < RawAngles.Length; i++)
                {
                    flux += (candela[i - 1] * Math.Sin(RawAngles[i - 1] * Math.PI / 180) + candela[i] * Math.Sin(RawAngles[i] * Math.PI / 180)) / 2 * step;
                }
            }
            return planeCandela.Length == 0 ? 0 : flux * 2 * Math.PI / planeCandela.Length;
        }

        void ReadPower()
        {
            power = new double[6];
            voltageCurve = new double[0];
            currentCurve = new double[0];
            if (powerControl == Command.SET_POWERCONTROL_DISABLED)
            {
                return;
            }
            double watt = Watt, factor = watt > 0 ? PowerFactor : 0, va = watt > 0 ? watt / factor : 0;
            power = new[] { MainsVoltage, va / MainsVoltage, va, watt, factor, MainsFrequency };
            // One mains period: voltage in 128 samples, current in 64.
            voltageCurve = Enumerable.Range(0, 128).Select(k => MainsVoltage * Math.Sqrt(2) * Math.Sin(2 * Math.PI * k / 128)).ToArray();
            currentCurve = Enumerable.Range(0, 64).Select(k => power[1] * Math.Sqrt(2) * Math.Sin(2 * Math.PI * k / 64 - Math.Acos(factor))).ToArray();
        }

        // The lamp's light with a 100 Hz ripple, sampled at 10 kHz: 50 ms for SVM, 80 ms for PstLM,
        // 100 ms otherwise.
        void FinishFlicker()
        {
            flickerRunning = false;
            int count = flickerKind == Command.FLICKER_START_SVM_MEASUREMENT ? 500 : flickerKind == Command.FLICKER_START_PSTLM_MEASUREMENT ? 800 : 1000;
            double level = Candela(gonio);
            double[] samples = Enumerable.Range(0, count).Select(k =>
                level * (1 + Ripple * Math.Sin(2 * Math.PI * RippleFrequency * (k + 0.5) / FlickerSampleRate))).ToArray();
            double max = samples.Max(), min = samples.Min(), mean = samples.Average(), area = samples.Sum();
            percent = max + min > 0 ? 100 * (max - min) / (max + min) : 0;
            flickerIndex = area > 0 ? samples.Sum(s => Math.Max(s - mean, 0)) / area : 0;
            List<int> rising = Enumerable.Range(1, count - 1).Where(k => samples[k - 1] < mean && samples[k] >= mean).ToList();
            frequency = rising.Count > 1 ? (rising.Count - 1) * FlickerSampleRate / (rising.Last() - rising.First()) : 0;
            intensityValue = mean;
            // SVM and PstLM are fixed numbers here whenever the lamp gives any light, whatever the
            // samples hold, whereas the stroboscopic visibility measure and the short-term flicker
            // indicator of a real flicker measurement are computed from the recorded light
            // waveform.
            svm = level > 0 ? 0.42 : 0;
            pstlm = level > 0 ? 0.083 : 0;
            ja8 = NominalJA8.Select(v => level > 0 ? v : 0).ToArray();
            if (flickerKind == Command.FLICKER_START_SVM_MEASUREMENT)
            {
                rawSvm = samples;
            }
            if (flickerKind == Command.FLICKER_START_PSTLM_MEASUREMENT)
            {
                rawPstlm = samples;
            }
        }

        // The info fields, the item number and the measured C-planes, one row each.
        List<string[]> ExportRows(int itemNumber)
        {
            List<string[]> rows = infoFields.Select(field => new[] { "Info", field }).ToList();
            rows.Add(new[] { "Item", itemNumber.ToString() });
            rows.Add(new[] { "C-plane", "Gamma", "Candela" });
            for (int i = 0; i < planeAngles.Length; i++)
            {
                for (int j = 0; j < RawAngles.Length; j++)
                {
                    rows.Add(new[] { planeAngles[i], RawAngles[j], planeCandela[i][j] }.Select(v => v.ToString(CultureInfo.InvariantCulture)).ToArray());
                }
            }
            return rows;
        }

        // A minimal workbook: one sheet of inline strings.
        static void WriteWorkbook(string file, List<string[]> rows)
        {
            const string Relationships = "http://schemas.openxmlformats.org/package/2006/relationships";
            const string Office = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string Types = "application/vnd.openxmlformats-officedocument.spreadsheetml.";
            using (ZipArchive zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create))
            {
                Part(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                    "<Override PartName=\"/xl/workbook.xml\" ContentType=\"" + Types + "sheet.main+xml\"/>" +
                    "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"" + Types + "worksheet+xml\"/></Types>");
                Part(zip, "_rels/.rels", "<Relationships xmlns=\"" + Relationships + "\">" +
                    "<Relationship Id=\"rId1\" Type=\"" + Office + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Part(zip, "xl/workbook.xml", "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + Office + "\">" +
                    "<sheets><sheet name=\"Measurement\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Part(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"" + Relationships + "\">" +
                    "<Relationship Id=\"rId1\" Type=\"" + Office + "/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                Part(zip, "xl/worksheets/sheet1.xml", "<worksheet xmlns=\"" + Main + "\"><sheetData>" +
                    string.Concat(rows.Select(row => "<row>" + string.Concat(row.Select(cell =>
                        "<c t=\"inlineStr\"><is><t>" + SecurityElement.Escape(cell) + "</t></is></c>")) + "</row>")) +
                    "</sheetData></worksheet>");
            }
        }

        static void Part(ZipArchive zip, string name, string xml)
        {
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
            {
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
            }
        }

        // Text sent one char per slot, from slot first on.
        static string Text(long[] a, int first)
        {
            return new string(a.Skip(first).Select(c => (char)c).ToArray());
        }

        static double F(long bits)
        {
            return BitConverter.Int64BitsToDouble(bits);
        }

        static long[] D(params double[] values)
        {
            return values.Select(BitConverter.DoubleToInt64Bits).ToArray();
        }

        static long[] Bool(bool value)
        {
            return new long[] { value ? 1 : 0 };
        }
    }
}
