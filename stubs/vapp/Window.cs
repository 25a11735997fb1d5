// The main window of the vapp stand-in, as the User32 stand-in (stubs/User32/User32.c) knows
// windows: a loopback port, whose number is the handle, listed with the owner's process id, the
// class and the title in the folder User32 under the temporary folder, and made the foreground
// window when it opens.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using PririRo;

namespace vapp
{
    class Window : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly string listing;

        public readonly int Handle;

        public Window(string className, string title)
        {
            listener.Start();
            Handle = ((IPEndPoint)listener.LocalEndpoint).Port;
            string folder = Path.Combine(Path.GetTempPath(), "User32");
            Directory.CreateDirectory(folder);
            listing = Path.Combine(folder, Handle.ToString());
            File.WriteAllText(listing, Process.GetCurrentProcess().Id + "\n" + className + "\n" + title + "\n");
            File.WriteAllText(Path.Combine(folder, "foreground"), Handle + "\n");
        }

        /// <summary>
        /// Hands each message to windowProc (Msg, wParam, dwData, the WM_COPYDATA bytes), one at a
        /// time, and answers the sender with its result once it has returned.
        /// </summary>
        public void Serve(Func<int, long, long, byte[], int> windowProc)
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    BinaryReader reader = new BinaryReader(stream);
                    int msg = reader.ReadInt32();
                    long wParam = reader.ReadInt64();
                    reader.ReadInt64();
                    long dwData = 0;
                    byte[] data = new byte[0];
                    if (msg == MessageHelper.WM_COPYDATA)
                    {
                        dwData = reader.ReadInt64();
                        data = reader.ReadBytes(reader.ReadInt32());
                    }
                    int result = 0;
                    try
                    {
                        result = windowProc(msg, wParam, dwData, data);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("error " + e.Message);
                    }
                    new BinaryWriter(stream).Write(result);
                }
            }
        }

        public void Dispose()
        {
            File.Delete(listing);
            listener.Stop();
        }
    }
}
