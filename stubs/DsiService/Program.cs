// Stand-in for the DSI web service, which can't be had here: answers the library's GET requests on
// http://127.0.0.1:<port>/ from symbols.csv and dsi.csv beside it. Its login always refuses.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DsiService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = (args.Length > 0) ? Convert.ToInt32(args[0]) : 8686;
            start(port);
            Console.WriteLine("DSI service stand-in on http://127.0.0.1:{0}/", port);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener start(int port)
        {
            string prefix = String.Format("http://127.0.0.1:{0}/", port);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    answer(listener.GetContext(), prefix + "jb/dsi/");
                }
            });
            return listener;
        }

        private static void answer(HttpListenerContext context, string api)
        {
            string dataFolder = AppDomain.CurrentDomain.BaseDirectory;
            string[] dsiLines = File.ReadAllLines(Path.Combine(dataFolder, "dsi.csv"));
            string body = null;

            // The token query value is taken and not checked.
            switch (context.Request.Url.AbsolutePath)
            {
                case "/jb/dsi/login":
                    body = "0";
                    break;
                case "/jb/dsi/config.json":
                    body = String.Format("{{\"auth\":[\"{0}login\"],\"config\":[\"{0}config.json\"],\"symbols\":[\"{0}symbols\"],\"sync\":[\"{0}sync\"],\"updated\":[\"{0}updated\"]}}", api);
                    break;
                case "/jb/dsi/symbols":
                    body = File.ReadAllText(Path.Combine(dataFolder, "symbols.csv"));
                    break;
                case "/jb/dsi/sync":
                    int last = Convert.ToInt32(context.Request.QueryString["last"] ?? "0");
                    body = String.Join("\n", dsiLines.Where(line => getDate(line) > last));
                    break;
                case "/jb/dsi/updated":
                    body = dsiLines.Max(getDate).ToString();
                    break;
            }

            byte[] data = Encoding.UTF8.GetBytes(body ?? "Not found");
            context.Response.StatusCode = (body == null) ? 404 : 200;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        // A line is SYMBOLyyyyMMdd,value.
        private static int getDate(string line)
        {
            string key = line.Split(',')[0];
            return Convert.ToInt32(key.Substring(key.Length - 8));
        }
    }
}
