/*
 * Wraps Win32 window messaging so one process can push commands and data to another window with
 * WM_COPYDATA and read answers back. Each send method packs its payload into unmanaged memory. It
 * fills a COPYDATA or COPYDATASTRUCT whose dwData tags the payload kind, calls SendMessage, and
 * frees the memory after the call returns. The interface-command path also passes the sender's
 * process id and the address of a zeroed reply buffer, then reads the results from that buffer
 * once SendMessage returns. The registered message ids are shared statics, computed once when the
 * class is first used.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using Interfacing;
using System.Windows.Forms;
namespace PririRo
{
    public class MessageHelper
    {

        //Shared constants and variables
        public static readonly int VISO_WM_MY_MSG = RegisterWindowMessage("VISO_WM_MY_MSG");
        public static readonly int VISO_WM_MY_MSG_VREP = RegisterWindowMessage("VISO_WM_MY_MSG_VREP");
        public static readonly int VISO_WM_INTERFACE_MSG = RegisterWindowMessage("VISO_WM_INTERFACE_MSG");
        public const int WM_USER = 0x400;
        public const int WM_COPYDATA = 0x004A;
        const int HWND_BROADCAST = 0xffff;

        //Functions
        [DllImport("User32.dll")]
        static extern int RegisterWindowMessage(string lpString);
        [DllImport("User32.dll")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);
        [DllImport("User32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);
        [DllImport("User32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATA lParam);
        [DllImport("User32.dll")]
        public static extern int PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);
        [DllImport("User32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("User32.dll")]
        public static extern int PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("User32.dll")]
        public static extern bool SetForegroundWindow(int hWnd);
        public bool bringAppToFront(int hWnd)
        {
            return SetForegroundWindow(hWnd);
        }

        /// <summary>
        /// FindWindow returns 0 when no window matches the class and title given.
        /// </summary>
        public int getWindowId(string className, string windowName)
        {
            return MessageHelper.FindWindow(className, windowName);
        }

        //Structures
        public struct COPYDATA
        {
            /// <summary>
            /// The field order and the pointer-sized dwData match the Win32 COPYDATASTRUCT layout;
            /// lpData is a raw pointer that the caller allocates and frees.
            /// </summary>
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        };
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            /// <summary>
            /// Marshals lpData as a null-terminated ANSI copy of the string for the duration of the
            /// call, so cbData must count the terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        };

        public double[] sendWindowsInterfaceMessageReturnDouble(IntPtr hWnd, int ProcessId, DLLInterface.TIntefaceCommands interfaceCommand, int returnDataLength, long[] commandData)
        {
            // The returned longs are reinterpreted bit for bit as doubles through an unmanaged
            // scratch buffer rather than converted by value, e.g. the long 0x3FF0000000000000
            // comes back as 1.0.
            long[] data =  sendWindowsInterfaceMessage(hWnd,ProcessId,interfaceCommand,returnDataLength,commandData);
            double[] result = new double[data.Length];
            IntPtr Processed_Data_Ptr = Marshal.AllocHGlobal(data.Length * sizeof(double));
            Marshal.Copy(data, 0, Processed_Data_Ptr, data.Length);
            Marshal.Copy(Processed_Data_Ptr, result, 0, result.Length);
            Marshal.FreeHGlobal(Processed_Data_Ptr);
            return result;
        }
        public long[] sendWindowsInterfaceMessage(IntPtr hWnd, int ProcessId, DLLInterface.TIntefaceCommands interfaceCommand,int returnDataLength, long[] commandData)
        {
            // Slots 0 and 1 are always overwritten below, so a null array gets exactly two slots,
            // and any values a caller put there are replaced in the caller's own array.
            if (commandData == null)
            {
                commandData = new long[2];
            }
            // The receiver sees the registered interface message id in wParam and the command code
            // in dwData.
            IntPtr wParam = (IntPtr)VISO_WM_INTERFACE_MSG;
            // The reply buffer is unmanaged so its address stays fixed while the receiver writes
            // into it; it holds returnDataLength longs, e.g. 4 results take 32 bytes.
            // It starts zeroed, so a send that nobody handles returns zeros.
            IntPtr replyBuffer = Marshal.AllocHGlobal(returnDataLength * sizeof(long));
            Marshal.Copy(new long[returnDataLength], 0, replyBuffer, returnDataLength);
            commandData[0] = ProcessId;
            commandData[1] = replyBuffer.ToInt64();
            // The whole array is sent, e.g. 5 longs make a 40-byte payload.
            int cbData = commandData.Length * sizeof(long);
            IntPtr lpData = Marshal.AllocHGlobal(cbData);
            Marshal.Copy(commandData, 0, lpData, commandData.Length);
            COPYDATA cds;
            cds.dwData = (IntPtr)(int)interfaceCommand;
            cds.lpData = lpData;
            cds.cbData = cbData;
            // SendMessage blocks until the target window has handled the message, which is why the
            // reply buffer can be read and both buffers freed right after it.
            MessageHelper.SendMessage(hWnd, MessageHelper.WM_COPYDATA, wParam, ref cds);
            long[] result = new long[returnDataLength];

            Marshal.Copy(replyBuffer, result, 0, result.Length);

            Marshal.FreeHGlobal(replyBuffer);
            Marshal.FreeHGlobal(lpData);
            return result;
        }



        public int sendWindowsDataMessage(IntPtr hWnd, IntPtr wParam, DLLInterface.TIntefaceCommands interfaceCommand)
        {
            byte[] result = new byte[100];
            IntPtr Processed_Data_Ptr = Marshal.AllocHGlobal(result.Length);
            Marshal.Copy(result, 0, Processed_Data_Ptr, result.Length);

            // Ten slots are sent although only the first three are filled; the rest stay zero.
            long[] commandData = new long[10];
            // Uses the same layout as the interface path (process id, then reply buffer address,
            // then the command code), while dwData 102 tags this kind of request.
            commandData[0] = Process.GetCurrentProcess().Id;
            commandData[1] = Processed_Data_Ptr.ToInt64();
            commandData[2] = (long)interfaceCommand;
            int cbData = commandData.Length * sizeof(long);
            IntPtr lpData = Marshal.AllocHGlobal(cbData);
            Marshal.Copy(commandData, 0, lpData, commandData.Length);

            COPYDATA cds;
            cds.dwData = (IntPtr)102;
            cds.lpData = lpData;
            cds.cbData = cbData;
            int testSend = MessageHelper.SendMessage(hWnd, MessageHelper.WM_COPYDATA, wParam, ref cds);

            Marshal.Copy(Processed_Data_Ptr, result, 0, result.Length);
            Marshal.FreeHGlobal(Processed_Data_Ptr);
            Marshal.FreeHGlobal(lpData);
            
            // Shows only the first byte of the 100-byte reply; the method returns the SendMessage
            // result, not the reply.
            MessageBox.Show(Convert.ToString( result[0]));

            return testSend;
        }
        public int sendWindowsDataMessage(IntPtr hWnd, IntPtr wParam, byte[] data)
        {
            // The bytes are copied into unmanaged memory tagged with dwData 101 and freed once the
            // synchronous send returns; the receiver gets exactly data.Length bytes with no
            // terminator.
            IntPtr Processed_Data_Ptr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, Processed_Data_Ptr, data.Length);
           

            COPYDATA cds;
            cds.dwData = (IntPtr)101;
            cds.lpData = Processed_Data_Ptr;
            cds.cbData = data.Length;
            int testSend = MessageHelper.SendMessage(hWnd, MessageHelper.WM_COPYDATA, wParam, ref cds);
            Marshal.FreeHGlobal(Processed_Data_Ptr);

            return testSend;
        }
        public int sendWindowsStringMessage(IntPtr hWnd, IntPtr wParam, string msg)
        {
            // cbData counts the bytes in the default ANSI encoding plus one for the terminating
            // zero, e.g. "abc" gives 4.
            Int32 numBytes =  System.Text.Encoding.Default.GetBytes(msg).Length;

            COPYDATASTRUCT cds;
            cds.dwData = (IntPtr)100;
            cds.lpData = msg;
            cds.cbData = numBytes+1;
            return MessageHelper.SendMessage(hWnd, MessageHelper.WM_COPYDATA, wParam, ref cds);
        }

        /// <summary>
        /// Passes wParam and lParam through unchanged, for plain messages that carry no buffer.
        /// </summary>
        public int sendWindowsMessage( IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam)
        {
            return MessageHelper.SendMessage(hWnd, Msg, wParam, lParam);
        }
    }
}
