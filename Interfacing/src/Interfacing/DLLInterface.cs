/*
 * Drives a separate, already running measurement application from this process. It sends numbered
 * commands through MessageHelper and unpacks the long or double arrays that come back. The
 * constructor must run first: it finds the target process, stores its main window handle,
 * registers a callback pointer with the OPEN command and reads back the spectrum's wavelength
 * bounds, which later calls use to size spectral arrays. Each public method builds a payload whose
 * arguments start at index 2, sends one command from TIntefaceCommands and reads fixed offsets of
 * the reply. Methods that return variable-length data first ask for a count and then request
 * exactly that many values, while doubles travel as raw 64-bit patterns and strings as one UTF-16
 * code unit per long.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PririRo;
using System.Runtime.InteropServices;

namespace Interfacing
{
    public class DLLInterface
    {
        /// <summary>
        /// Id of this calling process, not of the target, sent with every message; it stays -1 if
        /// no target process was found.
        /// </summary>
        int ProcessId = -1;
        /// <summary>
        /// Last spectrum count seen by NewSpectrumAvaileble; starting at -1 makes the first poll
        /// report a new spectrum unless the target itself answers -1.
        /// </summary>
        int SpectrumCount = -1;
        int Event_num;
        /// <summary>
        /// Main window of the chosen target process and the destination of every message; it stays
        /// IntPtr.Zero when the constructor finds no target.
        /// </summary>
        IntPtr MainHandle;
        /// <summary>
        /// Wavelength bounds returned by OPEN, inclusive at both ends; their difference plus one
        /// sizes every spectrum array, so start 380 and top 780 give 401 values. Both stay -1
        /// without a connection, which yields a length of -1 - (-1) + 1 = 1.
        /// </summary>
        public int SPECTRA_TOP_NM = -1;
        public int SPECTRA_START_NM = -1;

        /// <summary>
        /// One helper instance carries every command; each call passes it the handle, this
        /// process's id, the command, a reply length and an optional payload, and the count
        /// argument always matches how many reply entries are then read.
        /// </summary>
        MessageHelper msg = new MessageHelper();
        public DLLInterface() 
        {
            // Target lookup falls through three process names in turn and keeps the first
            // non-empty result.
            Process[] getProc = Process.GetProcessesByName("vapp");
            if (getProc == null || getProc.Length == 0)
            {
                getProc = Process.GetProcessesByName("ColorLab");
            }
            if (getProc == null || getProc.Length == 0)
            {
                getProc = Process.GetProcessesByName("ColorLab.vshost");
            }
            if (getProc != null && getProc.Length != 0)
            {
                Process appProcess = getProc[0];

                // When several processes share the name, only the first two are compared and the
                // one holding more handles wins; a third or later match is never chosen.
                if (getProc.Length > 1 && getProc[1].HandleCount > appProcess.HandleCount)
                {
                    appProcess = getProc[1];
                }
                
                ProcessId = Process.GetCurrentProcess().Id;

                MainHandle = appProcess.MainWindowHandle;

                // The callback is passed by its raw function pointer in payload slot 2. Its
                // signature must match the StdCall delegate declared below.
                // The delegate is kept in a field, as the collector would otherwise free it while
                // the application still holds its pointer.
                callback = new ManagedTypeSignature(MyManagedMethod);
                IntPtr pFunction = Marshal.GetFunctionPointerForDelegate(callback);

                // OPEN asks for a 4096-entry reply, but only entries 0 and 1 are read, as the
                // spectrum start and top wavelengths; the reply array replaces the payload array.
                long[] data = new long[4096];
                data[2] = (long)pFunction;
                data = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.OPEN, 4096, data);

                SPECTRA_START_NM = (int)data[0];
                SPECTRA_TOP_NM = (int)data[1];

            }
            else
            {
                // Without a target the user is only warned: the instance is still created with
                // MainHandle zero and both bounds at -1, and later calls are sent to that zero
                // handle.
                MessageBox.Show("Light Inspector software has not been started", "No connection to software", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        #region interface methods

        /// <summary>
        /// Boolean queries like this one request a single reply value and treat any nonzero value
        /// as true.
        /// </summary>
        public bool GetDeviceIsConnected()
        {
            long[] result = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.DEVICE_IS_CONNECTED, 1, null);
            return Convert.ToBoolean(result[0]);
        }

        public bool GetSensorIsConnected()
        {
            long[] result = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.DEVICE_REMOTE_IS_CONNECTED, 1, null);
            return Convert.ToBoolean(result[0]);
        }

        /// <summary>
        /// The flag goes in slot 2 as 1 or 0, with the array sized two slots larger than the
        /// argument count; a reply length of 0 means nothing is read back.
        /// </summary>
        public void SetYokeAutoDetect(bool Enabled)
        {
            long[] data = new long[1 + 1 + 1];
            data[2] = Convert.ToInt64(Enabled);
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.SET_YOKE_AUTO_DETECT_MODE, 0, data);
        }

        /// <summary>
        /// The reply is a long narrowed to int, so a value beyond the int range wraps.
        /// </summary>
        public int GetIntegrationTime()
        {
            long[] result = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.GET_INTEGRATION, 1, null);
            return (int)result[0];
        }

        /// <summary>
        /// Shares SET_INTEGRATION with ClearOverrideIntegrationTime, which sends -1, so passing -1
        /// here sends exactly the same payload as clearing the override.
        /// </summary>
        public void OverrideIntegrationTime(int IntegrationTime)
        {
            long[] data = new long[1 + 1 + 1];
            data[2] = IntegrationTime;
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.SET_INTEGRATION, 0, data);
        }

        public void ClearOverrideIntegrationTime()
        {
            long[] data = new long[1 + 1 + 1];
            data[2] = -1;
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.SET_INTEGRATION, 0, data);
        }

        /// <summary>
        /// Commands without arguments send a null payload and ask for no reply values.
        /// </summary>
        public void StartSpectrumScan()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.START_SPECTRUM_SCAN, 0, null);
        }

        public void StopSpectrumScan()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.STOP_SPECTRUM_SCAN, 0, null);
        }

        /// <summary>
        /// Detects change, not growth: any reply that differs from the stored count, a smaller one
        /// included, returns true and becomes the new reference. Replies 5, 5, 6 across three calls
        /// give true, false, true, and each call costs one round trip.
        /// </summary>
        public bool NewSpectrumAvaileble()
        {
            long[] result = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.GET_SPECTRUM_COUNT, 1, null);
            bool newSpecAv = false;
            if (result[0] != SpectrumCount)
            {
                SpectrumCount = (int)result[0];
                newSpecAv = true;
            }
            return newSpecAv;
        }

        /// <summary>
        /// Requests one value per wavelength between the bounds set by the constructor; without a
        /// successful OPEN the length works out to 1.
        /// </summary>
        public double[] GetSpectra_Scaled()
        {
            return msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_SPECTRUM_SCALE1, SPECTRA_TOP_NM - SPECTRA_START_NM + 1, null);
        }

        /// <summary>
        /// Reply layout as read here: entries 0 to 5 are the scalars, the 16 R values sit just
        /// below offset 500 at entries 484 to 499, and the spectrum starts at 500. With 401
        /// wavelengths the request is for 901 values.
        /// </summary>
        public void GetSpectraAndPhotometric(out double[] Spectra_watt_sr_nm, out double candela, out double cie1931_x, out double cie1931_y, out double colorTemperature, out double CRI, out double[] R_values, out double Delta_uv)
        {
            Spectra_watt_sr_nm = new double[SPECTRA_TOP_NM - SPECTRA_START_NM + 1];
            R_values = new double[16];

            double[] data = msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_SPECTRUM_AND_PHOTOMETRIC, Spectra_watt_sr_nm.Length + 500, null);

            for (int i = 0; i < Spectra_watt_sr_nm.Length; i++)
            {
                Spectra_watt_sr_nm[i] = data[i + 500];
            }
            // Offset 500 minus the array length makes the R values end right where the spectrum
            // begins; changing the size of R_values moves their start as well.
            for (int i = 0; i < R_values.Length; i++)
            {
                R_values[i] = data[i + (500 - R_values.Length)];
            }
            candela = data[0];
            cie1931_x = data[1];
            cie1931_y = data[2];
            colorTemperature = data[3];
            CRI = data[4];
            Delta_uv = data[5];
        }

        /// <summary>
        /// The plane count goes in slot 2 with no range check, unlike the warmup variant.
        /// </summary>
        public void StartMeasurement(int CplaneCount)
        {
            long[] data = new long[1 + 1 + 1];
            data[2] = CplaneCount;

            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.START_MEASUREMENT, 0, data);
        }
        /// <summary>
        /// A warmup option outside 0..10 is replaced by 9, so -3 and 11 both send 9 while 0 and 10
        /// pass unchanged; it occupies slot 3, after the plane count in slot 2.
        /// </summary>
        public void StartMeasurementWithWarmup(int CplaneCount, int warmupOption = 9)
        {
            long[] data = new long[1 + 1 + 1 + 1];
            data[2] = CplaneCount;

            if (warmupOption < 0)
                warmupOption = 9;
            if (warmupOption > 10)
                warmupOption = 9;

            data[3] = warmupOption;
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.START_MEASUREMENT_WITH_WARMUP, 0, data);
        }
        public void StopMeasurement()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.STOP_MEASUREMENT, 0, null);
        }

        /// <summary>
        /// Double-valued queries use the ReturnDouble variant and take element 0.
        /// </summary>
        public double GetSensorDistance()
        {
            return msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_SENSOR_DISTANCE, 1, null)[0];
        }
        public double GetCandelaValue()
        {
            return msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_CANDELA, 1, null)[0];
        }
        public double GetLumenValue()
        {
            return msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_LUMEN, 1, null)[0];
        }
        /// <summary>
        /// The distance is sent as the bit pattern of the double, not as a rounded integer, by way
        /// of Marshal_DoubleToInt64.
        /// </summary>
        public void SetSensorDistance(double distance)
        {
            long[] data = new long[3];
            data[2] = Marshal_DoubleToInt64(distance);
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.SET_SENSOR_DISTANCE, 0, data);
        }
        /// <summary>
        /// Reply entry 0 is the position and entry 1 the C-plane position.
        /// </summary>
        public void GetGonioPosition(out double position, out double position_cplane)
        {
            double[] data = msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_GONIO_POSITION, 2, null);
            position = data[0];
            position_cplane = data[1];
        }
        /// <summary>
        /// Both doubles go as raw bit patterns in slots 2 and 3, the same order in which
        /// GetGonioPosition reads them back.
        /// </summary>
        public void SetGonioPosition(double position, double position_cplane)
        {
            long[] data = new long[1 + 1 + 2];
            data[2] = Marshal_DoubleToInt64(position);
            data[3] = Marshal_DoubleToInt64(position_cplane);
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.SET_GONIO_POSITION, 0, data);
        }

        public void LampOn()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.LAMP_ON, 0, null);
        }

        public void LampOff()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.LAMP_OFF, 0, null);
        }

        public void UpdatePower()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.UPDATE_POWER_MEASUREMENT, 0, null);
        }

        public void LaserOn()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.LASER_ON, 0, null);
        }

        public void LaserOff()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.LASER_OFF, 0, null);
        }

        public void LaserMeasure()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.LASER_MEASURE, 0, null);
        }

        public void MakeAutoIntegrationAndAmbient()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.MAKE_AUTO_INTEGRATION_AND_AMBIENT, 0, null);
        }

        /// <summary>
        /// Requests 100 values but reads only entries 0 to 5; GetPowerCurves reads entries 7 and 8
        /// of the same reply as its curve lengths.
        /// </summary>
        public void GetPower(out double RMS_Voltage, out double RMS_Current, out double VA, out double Power, out double PowerFactor, out double Frequency)
        {
            double[] data = msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_POWER_MEASUREMENT, 100, null);

            RMS_Voltage = data[0];
            RMS_Current = data[1];
            VA = data[2];
            Power = data[3];
            PowerFactor = data[4];
            Frequency = data[5];
        }

        /// <summary>
        /// Two round trips: the power reply gives the voltage count at entry 7 and the current
        /// count at entry 8, then GET_POWER_CURVES returns both curves back to back. With counts 3
        /// and 2, voltage takes entries 0 to 2 and current 3 to 4. Both arrays stay empty when the
        /// counts sum to zero; if only one is zero, the other curve is still fetched.
        /// </summary>
        public void GetPowerCurves(out double[] Voltage, out double[] Current)
        {
            Voltage = new double[0];
            Current = new double[0];
            double[] data = msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_POWER_MEASUREMENT, 100, null);
            int cnt1 = (int)data[7];
            int cnt2 = (int)data[8];
            if ((cnt1 + cnt2) == 0)
                return;
            data = msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_POWER_CURVES, cnt1 + cnt2, null);
            Voltage = new double[cnt1];
            Current = new double[cnt2];
            // One running index walks the concatenated reply, so the current curve must be filled
            // after the voltage curve.
            int ind = 0;
            for (int i = 0; i < Voltage.Length; i++)
            {
                Voltage[i] = data[ind];
                ind++;
            }
            for (int i = 0; i < Current.Length; i++)
            {
                Current[i] = data[ind];
                ind++;
            }
        }

        /// <summary>
        /// Performs a full GetPower round trip and keeps only the active power, discarding the
        /// other five values.
        /// </summary>
        public double GetPower()
        {
            double RMS_Voltage, RMS_Current, VA, Power, PowerFactor, Frequency;
            GetPower(out RMS_Voltage, out RMS_Current, out VA, out Power, out PowerFactor, out Frequency);
            return Power;
        }

        /// <summary>
        /// The warmup info reply holds a presence flag at entry 0 and the three curve lengths at
        /// entries 1 to 3. All three arrays stay empty unless the flag is positive and every count
        /// is nonzero; otherwise one request returns intensity, power and voltage in that order,
        /// cnt1 + cnt2 + cnt3 values in all.
        /// </summary>
        public void GetWarmupCurves(out double[] intensity, out double[] power, out double[] voltage)
        {
            intensity = new double[0];
            power = new double[0];
            voltage = new double[0];
            double[] data = msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_WARMUP_INFO, 4, null);
            bool warmupExist = false;
            if (data[0] > 0)
                warmupExist = true;
            int cnt1 = (int)data[1];
            int cnt2 = (int)data[2];
            int cnt3 = (int)data[3];

            if (!warmupExist || cnt1 == 0 || cnt2 == 0 || cnt3 == 0)
                return;
            data = msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_WARMUP_CURVES, cnt1 + cnt2 + cnt3, null);
            intensity = new double[cnt1];
            power = new double[cnt2];
            voltage = new double[cnt3];
            int ind = 0;
            for (int i = 0; i < cnt1; i++)
            {
                intensity[i] = data[ind];
                ind++;
            }
            for (int i = 0; i < cnt2; i++)
            {
                power[i] = data[ind];
                ind++;
            }
            for (int i = 0; i < cnt3; i++)
            {
                voltage[i] = data[ind];
                ind++;
            }
        }

        /// <summary>
        /// Returns -1 when no warmup exists or its intensity curve is empty, skipping the request
        /// for the time itself; unlike GetWarmupCurves, the power and voltage counts are not
        /// checked.
        /// </summary>
        public double GetWarmupTime()
        {
            double[] data = msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_WARMUP_INFO, 4, null);
            bool warmupExist = false;
            if (data[0] > 0)
                warmupExist = true;
            int cnt1 = (int)data[1];
            
            if (!warmupExist || cnt1 == 0)
                return -1;

            return msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_WARMUP_TIME, 1, null)[0];
        }
         
        public bool MeasurementRunning()
        {
            long[] result = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.MEASUREMENT_RUNNING, 1, null);
            return Convert.ToBoolean(result[0]);
        }

        public bool MeasurementFinished()
        {
            long[] result = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.MEASUREMENT_FINISHED, 1, null);
            return Convert.ToBoolean(result[0]);
        }
        public bool SpectrometerIsSaturated()
        {
            long[] result = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.SPECTROMETER_IS_SATURATED, 1, null);
            return Convert.ToBoolean(result[0]);
        }

        public int GetMeasurementCPlaneCount()
        {
            long[] result = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.GET_MEASUREMENT_CPLANE_COUNT, 1, null);
            return (int)result[0];
        }

        /// <summary>
        /// Asks for the plane count first and requests exactly that many angles; a zero or negative
        /// count yields an empty array without a second request.
        /// </summary>
        public double[] GetMeasurementCPlaneAngels()
        {
            double[] angl = new double[0];
            int cplaneCount = (int)msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.GET_MEASUREMENT_CPLANE_COUNT, 1, null)[0];
            if (cplaneCount > 0)
            {
                angl = msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_MEASUREMENT_CPLANE_ANGELS, cplaneCount, null);
            }
            return angl;
        }

        /// <summary>
        /// The same payload, with the plane index in slot 2, goes with both requests, so count and
        /// data refer to one plane. The reply holds all angles first and then all candela values: a
        /// count of 4 brings eight values, angles at 0 to 3 and candela at 4 to 7. The raw count is
        /// returned even when zero or negative, with both arrays empty.
        /// </summary>
        public int GetMeasurementCPlaneRAW(int CplaneIndex, out double[] angl, out double[] candela)
        {
            angl = new double[0];
            candela = new double[0];
            long[] data = new long[1 + 1 + 1];
            data[2] = CplaneIndex;
            int cnt = (int)msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.GET_MEASUREMENT_CPLANE_MESCOUNT, 1, data)[0];
            if (cnt > 0)
            {
                double[] res = msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_MEASUREMENT_CPLANE_RAW, cnt * 2, data);
                angl = new double[cnt];
                candela = new double[cnt];
                for (int i = 0; i < cnt; i++)
                {
                    angl[i] = res[i];
                    candela[i] = res[i + cnt];
                }
            }

            return cnt;
        }
        /// <summary>
        /// Only planes with more than three raw points are fetched here; the count is then forced
        /// to 360, so 720 values are requested and 360 pairs returned. For three or fewer points
        /// the arrays stay empty yet the raw count is still returned, so callers must check the
        /// array length as well as the result.
        /// </summary>
        public int GetMeasurementCPlane1DegreeStep(int CplaneIndex, out double[] angl, out double[] candela)
        {
            angl = new double[0];
            candela = new double[0];
            long[] data = new long[1 + 1 + 1];
            data[2] = CplaneIndex;
            int cnt = (int)msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.GET_MEASUREMENT_CPLANE_MESCOUNT, 1, data)[0];
            if (cnt > 3)
            {
                cnt = 360;
                double[] res = msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_MEASUREMENT_CPLANE_1DEGREE_STEP, cnt * 2, data);
                angl = new double[cnt];
                candela = new double[cnt];
                for (int i = 0; i < cnt; i++)
                {
                    angl[i] = res[i];
                    candela[i] = res[i + cnt];
                }
            }

            return cnt;
        }


        /// <summary>
        /// Slot 2 carries the lumen value as the float's four bytes placed at the start of an
        /// eight-byte buffer whose upper four bytes are zero; on a little-endian machine this puts
        /// the float's bit pattern in the low 32 bits of the long. The name follows from slot 3,
        /// one character per long with no terminator, so its length is implied by the array length.
        /// </summary>
        public void TLASelectWaveform(string waveform_name, float lumen)
        {
            char[] name = waveform_name.ToCharArray();
            long[] data = new long[1 + 1 + 1 + name.Length];

            byte[] lumenBytes = BitConverter.GetBytes(lumen);
            byte[] flux = new byte[8];
            lumenBytes.CopyTo(flux, 0);


            data[2] = BitConverter.ToInt64(flux, 0);
            for (int i = 0; i < name.Length; i++)
            {
                data[i + 3] = name[i];
            }
            
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.TLA_LOAD_WAVE, 0, data);
        }

        public void TLAStartLED()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.TLA_START_LED, 0, null);
        }

        public void TLAStopLED()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.TLA_STOP_LED, 0, null);
        }

        /// <summary>
        /// The name begins at slot 2, one UTF-16 code unit per long; an empty name sends only the
        /// two leading slots, and a null name throws before anything is sent.
        /// </summary>
        public void SaveMeasurement(string MeasurementName)
        {
            char[] name = MeasurementName.ToCharArray();
            long[] data = new long[1 + 1 + name.Length];
            for (int i = 0; i < name.Length; i++)
            {
                data[i + 2] = name[i];
            }
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.SAVE_MEASUREMENT, 0, data);
        }

        /// <summary>
        /// Uses the same name layout as SaveMeasurement; any nonzero reply means the measurement
        /// exists.
        /// </summary>
        public bool MeasurementExist(string MeasurementName)
        {
            char[] name = MeasurementName.ToCharArray();
            long[] data = new long[1 + 1 + name.Length];
            for (int i = 0; i < name.Length; i++)
            {
                data[i + 2] = name[i];
            }
            long[] result = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.MEASUREMENT_EXIST, 1, data);
            return Convert.ToBoolean(result[0]);
        }

        /// <summary>
        /// The five fields are joined by Environment.NewLine with none after the last, so A, B, C,
        /// D, E become five lines. A null field adds just an empty line, since StringBuilder
        /// appends nothing for null before the line break. The joined text is then packed like the
        /// name in SaveMeasurement.
        /// </summary>
        public void SetInfoFields(string MeasurementName, string ItemNumber, string Price, string MinimumOrder, string AdditionalInfo)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(MeasurementName);
            sb.AppendLine(ItemNumber);
            sb.AppendLine(Price);
            sb.AppendLine(MinimumOrder);
            sb.Append(AdditionalInfo);
            
            char[] name = sb.ToString().ToCharArray();
            long[] data = new long[1 + 1 + name.Length];
            for (int i = 0; i < name.Length; i++)
            {
                data[i + 2] = name[i];
            }
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.SET_INFO_FIELDS, 0, data);
        }
        /// <summary>
        /// Same line layout as the single-string overload, but each additional entry becomes its
        /// own line and the command is SET_INFO_FIELDS_MULTI. With an empty array the text ends
        /// with the line break after MinimumOrder; a null array throws.
        /// </summary>
        public void SetInfoFields(string MeasurementName, string ItemNumber, string Price, string MinimumOrder, string[] AdditionalInfo)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(MeasurementName);
            sb.AppendLine(ItemNumber);
            sb.AppendLine(Price);
            sb.AppendLine(MinimumOrder);
            for (int i = 0; i < AdditionalInfo.Length; i++)
            {
                // Only the final entry omits the line break, so the text never ends in an empty
                // line when entries exist.
                if (i == AdditionalInfo.Length - 1)
                    sb.Append(AdditionalInfo[i]);
                else
                    sb.AppendLine(AdditionalInfo[i]);
            }

            char[] name = sb.ToString().ToCharArray();
            long[] data = new long[1 + 1 + name.Length];
            for (int i = 0; i < name.Length; i++)
            {
                data[i + 2] = name[i];
            }
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.SET_INFO_FIELDS_MULTI, 0, data);
        }

        public void OpenFlickerWindow()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.OPEN_FLICKER_WINDOW, 0, null);
        }

        public void CloseFlickerWindow()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.CLOSE_FLICKER_WINDOW, 0, null);
        }

        public bool GetIsFlickerConnected()
        {
            long[] result = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.FLICKER_IS_CONNECTED, 1, null);
            return Convert.ToBoolean(result[0]);
        }

        public bool GetIsFlickerMeasuringInProgress()
        {
            long[] result = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.FLICKER_IS_MEASURING_RUNNING, 1, null);
            return Convert.ToBoolean(result[0]);
        }

        public void FlickerPressButton()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.FLICKER_PRESS_BUTTON, 0, null);
        }

        public void FlickerStartSVMMeasurement()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.FLICKER_START_SVM_MEASUREMENT, 0, null);
        }

        public void FlickerStartPstLMMeasurement()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.FLICKER_START_PSTLM_MEASUREMENT, 0, null);
        }

        public double GetFlickerIndex()
        {
            return msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_FLICKER_INDEX, 1, null)[0];
        }

        public double GetFlickerPercent()
        {
            return msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_FLICKER_PERCENT, 1, null)[0];
        }

        public double GetFlickerFrequency()
        {
            return msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_FLICKER_FREQ, 1, null)[0];
        }

        public double GetFlickerSVM()
        {
            return msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_FLICKER_SVM, 1, null)[0];
        }

        public double GetFlickerPstLM()
        {
            return msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_FLICKER_PSTLM, 1, null)[0];
        }

        public bool GetFlickerIsIntensityOK()
        {
            long[] result = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.GET_FLICKER_IS_INTENSITY_OK, 1, null);
            return Convert.ToBoolean(result[0]);
        }

        public double GetFlickerIntensityValue()
        {
            return msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_FLICKER_INTENSITY_VALUE, 1, null)[0];
        }

        /// <summary>
        /// Two round trips: the count reply is narrowed to int and used as the reply length for the
        /// samples; GetFlickerRAWPstLM follows the same pattern.
        /// </summary>
        public double[] GetFlickerRAWSVM()
        {
            long[] cnt_data = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.GET_FLICKER_RAW_SVM_COUNT, 1, null);
            return msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_FLICKER_RAW_SVM, (int)cnt_data[0], null);
        }

        public double[] GetFlickerRAWPstLM()
        {
            long[] cnt_data = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.GET_FLICKER_RAW_PSTLM_COUNT, 1, null);
            return msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_FLICKER_RAW_PSTLM, (int)cnt_data[0], null);
        }
        /// <summary>
        /// Always requests five values and returns them unparsed.
        /// </summary>
        public double[] GetFlickerJA8()
        {
            return msg.sendWindowsInterfaceMessageReturnDouble(MainHandle, ProcessId, TIntefaceCommands.GET_FLICKER_JA8, 5, null);
        }

        /// <summary>
        /// The three power-control methods differ only in their command and send no payload.
        /// </summary>
        public void SetPowerContorlAuto()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.SET_POWERCONTROL_AUTO, 0, null);
        }

        public void SetPowerContorlManual()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.SET_POWERCONTROL_MANUAL, 0, null);
        }

        public void SetPowerContorlDisabled()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.SET_POWERCONTROL_DISABLED, 0, null);
        }

        public bool IsTurnOnLightOpen()
        {
            long[] result = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.IS_TURNONLIGHT_OPEN, 1, null);
            return Convert.ToBoolean(result[0]);
        }

        public bool IsTurnOffLightOpen()
        {
            long[] result = msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.IS_TURNOFFLIGHT_OPEN, 1, null);
            return Convert.ToBoolean(result[0]);
        }

        public void ConfirmLightOn()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.CONFIRM_LIGHT_ON, 0, null);
        }

        public void ConfirmLightOff()
        {
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.CONFIRM_LIGHT_OFF, 0, null);
        }

        /// <summary>
        /// Slot 2 holds the item number and the filename follows from slot 3, one character per
        /// long; SaveToCSV uses the same layout with a different command.
        /// </summary>
        public void SaveToXSLX(String filename, int itemNumber)
        {
            char[] name = filename.ToCharArray();
            long[] data = new long[1 + 1 + 1 + name.Length];
            for (int i = 0; i < name.Length; i++)
            {
                data[i + 3] = name[i];
            }
            data[2] = itemNumber;
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.EXPORT_DATA_TO_XLSX, 0, data);
        }

        public void SaveToCSV(String filename, int itemNumber)
        {
            char[] name = filename.ToCharArray();
            long[] data = new long[1 + 1 + 1 + name.Length];
            for (int i = 0; i < name.Length; i++)
            {
                data[i + 3] = name[i];
            }
            data[2] = itemNumber;
            msg.sendWindowsInterfaceMessage(MainHandle, ProcessId, TIntefaceCommands.EXPORT_DATA_TO_CSV, 0, data);
        }
        #endregion

        #region interface enums
        /// <summary>
        /// Members have no explicit values, so each is numbered by its position from NONE = 0;
        /// OPEN, for example, is 12. Inserting, removing or reordering a member changes every
        /// number after it and breaks agreement with the target application, so new commands belong
        /// at the end.
        /// </summary>
        public enum TIntefaceCommands
        {
            NONE = 0,
            GET_INTEGRATION,
            SET_INTEGRATION,
            START_SPECTRUM_SCAN,
            STOP_SPECTRUM_SCAN,
            GET_SPECTRUM_COUNT,
            GET_SPECTRUM_SCALE1,
            START_MEASUREMENT,
            START_MEASUREMENT_WITH_WARMUP,
            STOP_MEASUREMENT,
            GET_SENSOR_DISTANCE,
            EVENT_SPECTRA_UPDATED,
            OPEN,
            CLOSE,
            SET_GONIO_POSITION,
            GET_GONIO_POSITION,
            SET_SENSOR_DISTANCE,
            GET_POWER_MEASUREMENT,
            UPDATE_POWER_MEASUREMENT,
            GET_SPECTRUM_AND_PHOTOMETRIC,
            LAMP_ON,
            LAMP_OFF,
            GET_SPECTRUM_WATT_PER_SR,
            EVENT_MEASUREMENT_STARTED,
            EVENT_MEASUREMENT_FINISHED,
            EVENT_DISTANCE_CHANGED,
            LASER_ON,
            LASER_OFF,
            LASER_MEASURE,
            GET_CANDELA,
            MEASUREMENT_RUNNING,
            MEASUREMENT_FINISHED,
            GET_MEASUREMENT_CPLANE_COUNT,
            GET_MEASUREMENT_CPLANE_MESCOUNT,
            GET_MEASUREMENT_CPLANE_RAW,
            GET_MEASUREMENT_CPLANE_1DEGREE_STEP,
            GET_LUMEN,
            GET_MEASUREMENT_CPLANE_ANGELS,
            GET_POWER_CURVES,
            GET_WARMUP_CURVES,
            SAVE_MEASUREMENT,
            MEASUREMENT_EXIST,
            SET_INFO_FIELDS,
            SET_INFO_FIELDS_MULTI,
            MAKE_AUTO_INTEGRATION_AND_AMBIENT,
            SPECTROMETER_IS_SATURATED,
            DEVICE_IS_CONNECTED,
            DEVICE_REMOTE_IS_CONNECTED,
            SET_YOKE_AUTO_DETECT_MODE,


            OPEN_FLICKER_WINDOW,
            CLOSE_FLICKER_WINDOW,
            FLICKER_PRESS_BUTTON,
            GET_FLICKER_INDEX,
            GET_FLICKER_PERCENT,
            GET_FLICKER_FREQ,
            GET_FLICKER_SVM,
            GET_FLICKER_PSTLM,
            FLICKER_IS_CONNECTED,
            FLICKER_IS_MEASURING_RUNNING,
            FLICKER_START_SVM_MEASUREMENT,
            FLICKER_START_PSTLM_MEASUREMENT,
            GET_FLICKER_IS_INTENSITY_OK,
            GET_FLICKER_RAW_SVM,
            GET_FLICKER_RAW_SVM_COUNT,
            GET_FLICKER_RAW_PSTLM,
            GET_FLICKER_RAW_PSTLM_COUNT,
            GET_FLICKER_JA8,
            GET_FLICKER_INTENSITY_VALUE,
            GET_WARMUP_INFO,
            GET_WARMUP_TIME,

            SET_POWERCONTROL_AUTO,
            SET_POWERCONTROL_MANUAL,
            SET_POWERCONTROL_DISABLED,

            CONFIRM_LIGHT_ON,
            CONFIRM_LIGHT_OFF,
            IS_TURNONLIGHT_OPEN,
            IS_TURNOFFLIGHT_OPEN,

            EXPORT_DATA_TO_XLSX,
            EXPORT_DATA_TO_CSV,

            TLA_START_LED,
            TLA_STOP_LED,
            TLA_LOAD_WAVE,
        }
        #endregion

        #region managed code
        /// <summary>
        /// Reinterprets the 64 bits of a long as a double by writing them to unmanaged memory and
        /// reading them back, with no numeric conversion; under IEEE 754 the long
        /// 0x3FF0000000000000 becomes 1.0. The buffer is freed before returning.
        /// </summary>
        public static double Marshal_Int64ToDouble(Int64 val)
        {
            IntPtr pnt = Marshal.AllocHGlobal(sizeof(Int64));
            Marshal.WriteInt64(pnt, val);
            double[] res = new double[1];
            Marshal.Copy(pnt, res, 0, 1);
            Marshal.FreeHGlobal(pnt);
            return res[0];
        }
        /// <summary>
        /// Inverse of Marshal_Int64ToDouble: copies the double into unmanaged memory and reads the
        /// same eight bytes as a long, so 1.0 becomes 0x3FF0000000000000; payload methods use it to
        /// send doubles through long slots.
        /// </summary>
        public static Int64 Marshal_DoubleToInt64(double val)
        {
            double[] data = new double[] { val };
            IntPtr pnt = Marshal.AllocHGlobal(sizeof(double));
            Marshal.Copy(data, 0, pnt, 1);
            Int64 res = Marshal.ReadInt64(pnt);
            Marshal.FreeHGlobal(pnt);
            return res;
        }

        /// <summary>
        /// The callback takes two unsigned 32-bit values under the StdCall convention, and the
        /// constructor builds the registered pointer from this delegate type.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, SetLastError = true)]
        delegate void ManagedTypeSignature(uint a, uint b);
        /// <summary>
        /// Being static, the field holds only the delegate of the most recently constructed
        /// instance.
        /// </summary>
        static ManagedTypeSignature callback;


        void MyManagedMethod(uint a, uint b)
        {
      
        }
        #endregion
    }
}
