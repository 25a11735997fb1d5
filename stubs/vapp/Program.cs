// Stand-in for vapp.exe, the measurement application (version 3.5) that DLLInterface drives
// through window messages. It opens its main window "Light Inspector" and serves it one message at
// a time, as a window procedure does, until it is stopped; the window closes when it ends. The
// interface commands are answered by the simulated measurement setup in Setup.cs.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Interfacing;
using PririRo;

namespace vapp
{
    static class Program
    {
        static readonly Setup setup = new Setup();

        static void Main(string[] args)
        {
            using (Window window = new Window("TLightInspectorMain", "Light Inspector"))
            {
                Console.CancelKeyPress += (sender, e) => window.Dispose();
                Console.WriteLine("window " + window.Handle + " open");
                window.Serve(WindowProc);
            }
        }

        static int WindowProc(int msg, long wParam, long dwData, byte[] data)
        {
            long[] payload = new long[data.Length / sizeof(long)];
            Buffer.BlockCopy(data, 0, payload, 0, payload.Length * sizeof(long));
            if (msg == MessageHelper.WM_COPYDATA && wParam == MessageHelper.VISO_WM_INTERFACE_MSG)
            {
                // Slot 0 is the sender's process id, slot 1 its reply buffer, arguments follow.
                DLLInterface.TIntefaceCommands command = (DLLInterface.TIntefaceCommands)dwData;
                long[] arguments = new long[Math.Max(payload.Length - 2, 0)];
                Array.Copy(payload, 2, arguments, 0, arguments.Length);
                Console.WriteLine(command + " " + string.Join(" ", arguments.Take(4)));
                long[] reply = setup.Answer(command, arguments);
                byte[] bytes = new byte[reply.Length * sizeof(long)];
                Buffer.BlockCopy(reply, 0, bytes, 0, bytes.Length);
                WriteProcessMemory((int)payload[0], payload[1], bytes);
                return 1;
            }
            if (msg == MessageHelper.WM_COPYDATA && dwData == 100)
            {
                // The text ends with the terminating zero that cbData counts.
                Console.WriteLine("text " + Encoding.Default.GetString(data, 0, Math.Max(data.Length - 1, 0)));
                return 1;
            }
            if (msg == MessageHelper.WM_COPYDATA && dwData == 101)
            {
                Console.WriteLine("bytes " + BitConverter.ToString(data));
                return 1;
            }
            if (msg == MessageHelper.WM_COPYDATA && dwData == 102)
            {
                // Slot 2 names the requested command; its reply fills the sender's 100-byte buffer.
                long[] reply = setup.Answer((DLLInterface.TIntefaceCommands)payload[2], payload.Skip(3).ToArray());
                byte[] bytes = new byte[Math.Min(reply.Length * sizeof(long), 100)];
                Buffer.BlockCopy(reply, 0, bytes, 0, bytes.Length);
                WriteProcessMemory((int)payload[0], payload[1], bytes);
                return 1;
            }
            Console.WriteLine("message 0x" + msg.ToString("X4") + " " + wParam + " " + dwData);
            bool own = msg == MessageHelper.VISO_WM_MY_MSG || msg == MessageHelper.VISO_WM_MY_MSG_VREP || msg == MessageHelper.VISO_WM_INTERFACE_MSG;
            return own ? 1 : 0;
        }

        /// <summary>
        /// Writes into the memory of process pid at address, as WriteProcessMemory does on Windows.
        /// </summary>
        static void WriteProcessMemory(int pid, long address, byte[] bytes)
        {
            using (FileStream memory = new FileStream("/proc/" + pid + "/mem", FileMode.Open, FileAccess.Write))
            {
                memory.Seek(address, SeekOrigin.Begin);
                memory.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
