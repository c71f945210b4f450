// Stand-in for the update server that setting.ini's IP points at. It listens on 127.0.0.1 and a
// port, and answers the launcher's requests from a folder:
//   GET  interface/common/valconect.jsp        the server is reachable (resultcode 000000)
//   GET  interface/ynstore/init/serviceinfo.jsp this server's download address
//   HEAD interface/ynstore/apps/isupdate.jsp    minorver (and forceupdate) of channel ut=1
//                                              (folder release/) or ut=0 (folder test/), from the
//                                              files "minorver" and "forceupdate" in that folder
//   GET  download/<path>                       the file at <path> in the folder, else 404
// Usage: mono UpdateServer.exe <folder> <port>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace BRIRONO.UpdateServer
{
    public class UpdateServer
    {
        private readonly string mFolder;
        private readonly string mBaseUrl;
        private readonly HttpListener mListener = new HttpListener();

        public UpdateServer(string folder, int port)
        {
            mFolder = folder;
            mBaseUrl = string.Format("http://127.0.0.1:{0}/", port);
            mListener.Prefixes.Add(mBaseUrl);
        }

        public static void Main(string[] args)
        {
            new UpdateServer(args[0], int.Parse(args[1])).Start();
            Console.WriteLine("serving {0} on port {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Close();
        }

        private void Serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath.TrimStart('/');
            if (path == "interface/common/valconect.jsp")
            {
                Write(response, "<result resultcode=\"000000\"/>");
            }
            else if (path == "interface/ynstore/init/serviceinfo.jsp")
            {
                Write(response, string.Format("<service><updateinfo downloadurl=\"{0}download/\"/></service>", mBaseUrl));
            }
            else if (path == "interface/ynstore/apps/isupdate.jsp")
            {
                string channel = Path.Combine(mFolder, request.QueryString["ut"] == "0" ? "test" : "release");
                foreach (string header in new[] { "minorver", "forceupdate" })
                {
                    string file = Path.Combine(channel, header);
                    if (File.Exists(file))
                    {
                        response.AddHeader(header, File.ReadAllText(file).Trim());
                    }
                }
            }
            else if (path.StartsWith("download/") && File.Exists(Path.Combine(mFolder, path.Substring(9))))
            {
                byte[] data = File.ReadAllBytes(Path.Combine(mFolder, path.Substring(9)));
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data, 0, data.Length);
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        private static void Write(HttpListenerResponse response, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
