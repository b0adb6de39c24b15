// STAND-IN for the Mirovia licence server that MiroviaLic.Kiem asks (GET <server>/api/kich-hoat with
// "Authorization: Bearer <token>"). The real server is not rebuilt: this one listens on 127.0.0.1 only
// and refuses every token with HTTP 401 and a JSON "loi" message, so no token is ever accepted.
// Usage: mono LicenceServer.exe [port]   (default port 8765)
using System;
using System.Net;
using System.Text;

namespace MiroviaHost.Stubs
{
    internal static class LicenceServer
    {
        internal const string Message = "Máy chủ giấy phép thử (stand-in): mã không được cấp quyền.";

        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Licence server stand-in on http://127.0.0.1:" + port + "/ — refuses every token (HTTP 401). Ctrl+C stops it.");
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                Refuse(context);
            }
            return 0;
        }

        internal static void Refuse(HttpListenerContext context)
        {
            string auth = context.Request.Headers["Authorization"] ?? "";
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "  " + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath
                + (auth.StartsWith("Bearer ", StringComparison.Ordinal) ? " (token given)" : " (no token)") + " -> 401");
            byte[] body = Encoding.UTF8.GetBytes("{\"ok\":false,\"loi\":\"" + Message + "\"}");
            context.Response.StatusCode = 401;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
