// Stand-in for the monitor server behind http://monitor.example/monitor/InstallMessage. It listens
// on the port given as its first argument, where clients reach it through http_proxy, and appends
// the fields of each InstallMessage it receives to the file given as its second argument, one line
// each, as tab-separated name=value pairs.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace monitor
{
    static class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("monitor listening on port " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                byte[] answer = Encoding.UTF8.GetBytes("OK");
                if (context.Request.Url.AbsolutePath == "/monitor/InstallMessage")
                {
                    var fields = context.Request.QueryString;
                    File.AppendAllText(args[1], string.Join("\t", fields.AllKeys.Select(k => k + "=" + fields[k])) + Environment.NewLine);
                }
                else
                {
                    context.Response.StatusCode = 404;
                    answer = new byte[0];
                }
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
