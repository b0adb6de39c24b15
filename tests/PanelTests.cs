using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MelviRo.Lic;
using Xunit;

namespace MelviRo.Maxxforce.Tests
{
    public class PanelTests
    {
        // ---- licence client against a loopback server ----

        /// <summary>Answers every request on a free 127.0.0.1 port with one status and body until disposed.</summary>
        private sealed class LoopbackServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            internal readonly string Url;
            internal string LastAuthorization;
            internal LoopbackServer(int status, string body)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                Url = "http://127.0.0.1:" + port;
                listener.Prefixes.Add(Url + "/"); listener.Start();
                new Thread(delegate() {
                    try {
                        while (listener.IsListening) {
                            HttpListenerContext c = listener.GetContext();
                            LastAuthorization = c.Request.Headers["Authorization"];
                            byte[] b = Encoding.UTF8.GetBytes(body);
                            c.Response.StatusCode = status; c.Response.ContentLength64 = b.Length;
                            c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
                        }
                    } catch (Exception) { }
                }) { IsBackground = true }.Start();
            }
            public void Dispose() { listener.Close(); }
        }

        [Fact]
        public void RefusedTokenIsRevokedByTheBackgroundCheck()
        {
            const string message = "Mã máy đã bị thu hồi.";
            using (var server = new LoopbackServer(401, "{\"ok\":false,\"loi\":\"" + message + "\"}"))
            {
                string xuong, loi;
                Assert.Equal(MiroviaKq.TuChoi, MiroviaLic.Kiem(server.Url, "TESTTOKEN", out xuong, out loi));
                Assert.Equal(message, loi);
                Assert.Equal("Bearer TESTTOKEN", server.LastAuthorization);
                try
                {
                    MiroviaLic.Server = server.Url; MiroviaLic.Token = "TESTTOKEN"; MiroviaLic.BiThuHoi = false;
                    var done = new ManualResetEvent(false); MiroviaKq seen = MiroviaKq.Ok;
                    MiroviaLic.KiemNgam(delegate(MiroviaKq kq, string l) { seen = kq; done.Set(); });
                    Assert.True(done.WaitOne(15000));
                    Assert.Equal(MiroviaKq.TuChoi, seen);
                    Assert.True(MiroviaLic.BiThuHoi);
                    Assert.False(MiroviaLic.DuocChay);
                    Assert.Equal(message, MiroviaLic.LoiCuoi);
                }
                finally { MiroviaLic.Token = ""; MiroviaLic.Server = ""; MiroviaLic.BiThuHoi = false; }
            }
        }

        [Fact]
        public void PageWithoutOkIsANetworkFailureNotALicence()
        {
            using (var server = new LoopbackServer(200, "<html>wifi login</html>"))
            {
                string xuong, loi;
                Assert.Equal(MiroviaKq.Mang, MiroviaLic.Kiem(server.Url, "TESTTOKEN", out xuong, out loi));
                Assert.Contains("proxy", loi);
            }
        }
    }
}
