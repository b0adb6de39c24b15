/*
 * Holds license state in static fields and checks it against a server. Nap picks a config file
 * from a /cau-hinh: argument or falls back to cau-hinh.txt beside the executable. DocCauHinh fills
 * Server and Token from that file, and LuuToken rewrites the same file later. Kiem sends the token
 * as a Bearer header to the activation endpoint and maps the reply to a MiroviaKq value. KiemNgam
 * runs Kiem on a background thread and records Xuong, BiThuHoi and LoiCuoi.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace MelviRo.Lic
{
    public static class MiroviaLic
    {
        public const string MacDinhServer = "https://mirovia.com";

        /// <summary>
        /// Stays empty until DocCauHinh succeeds or LuuToken runs, and KiemNgam passes it to Kiem.
        /// </summary>
        public static string Server = "";
        public static string Token = "";

        public static string Xuong = "";

        public static string NguonFile = "";

        /// <summary>
        /// Volatile because KiemNgam sets it on a background thread while other threads read
        /// DuocChay. Only a 401 reply sets it, and only LuuToken clears it.
        /// </summary>
        public static volatile bool BiThuHoi;

        public static string LoiCuoi = "";

        public static bool CoToken
        {
            get { return Token.Length > 0; }
        }

        public static bool DuocChay
        {
            get { return CoToken && !BiThuHoi; }
        }

        // ------------------------------------------------------------------
        //  NAP CAU HINH TU ARGS
        // ------------------------------------------------------------------
        public static void Nap(string[] args)
        {
            string duong = null;
            if (args != null)
            {
                foreach (string a in args)
                {
                    // Each match overwrites duong, so the last /cau-hinh: argument wins.
                    // Substring(10) drops the ten-character prefix.
                    if (a != null && a.StartsWith("/cau-hinh:", StringComparison.OrdinalIgnoreCase))
                        duong = a.Substring(10).Trim().Trim('"');
                }
            }
            // A missing file, an unreadable file or a file with no token all fall through to the
            // default file, whose result is ignored.
            if (duong == null || !DocCauHinh(duong))
            {
                DocCauHinh(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cau-hinh.txt"));
            }
            // Gives LuuToken a target even when no file held a token, so a first save creates
            // cau-hinh.txt beside the executable.
            if (NguonFile.Length == 0)
                NguonFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cau-hinh.txt");
        }

        /// <summary>
        /// Doc cac dong `server=...` / `token=...` tu file cau hinh; tra sai neu
        /// khong co file hoac khong co token.
        /// </summary>
        public static bool DocCauHinh(string file)
        {
            try
            {
                if (!File.Exists(file)) return false;
                string server = "", token = "";
                foreach (string raw in File.ReadAllLines(file))
                {
                    string ln = raw.Trim();
                    // Only lines that start with # after trimming are skipped, and a repeated key
                    // takes the value of its last line.
                    if (ln.StartsWith("#")) continue;
                    if (ln.StartsWith("server=", StringComparison.OrdinalIgnoreCase))
                        server = ln.Substring(7).Trim();
                    else if (ln.StartsWith("token=", StringComparison.OrdinalIgnoreCase))
                        token = ln.Substring(6).Trim();
                }
                // Returning here leaves Server, Token and NguonFile as they were.
                if (token.Length == 0) return false;
                Server = server.Length > 0 ? server.TrimEnd('/') : MacDinhServer;
                token = Mirovia.Security.TokenVault.Read(token);
                Token = token;
                NguonFile = file;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Ghi de server/token vao chinh file nguon (de nho ve sau).</summary>
        public static void LuuToken(string server, string token)
        {
            string f = NguonFile;
            string[] cu = File.Exists(f) ? File.ReadAllLines(f) : new string[0];
            StringBuilder sb = new StringBuilder();
            bool cSv = false, cTk = false;
            foreach (string raw in cu)
            {
                string ln = raw.TrimStart(null);
                // Every uncommented server= line is replaced, so duplicates all receive the new
                // value instead of being removed.
                if (ln.StartsWith("server=", StringComparison.OrdinalIgnoreCase) && !ln.StartsWith("#"))
                { sb.AppendLine("server=" + server); cSv = true; }
                else if (ln.StartsWith("token=", StringComparison.OrdinalIgnoreCase) && !ln.StartsWith("#"))
                { sb.AppendLine("token=" + token); cTk = true; }
                else sb.AppendLine(raw);
            }
            // Keys missing from the file are appended at the end, and with no file at all the
            // output is just these two lines.
            if (!cSv) sb.AppendLine("server=" + server);
            if (!cTk) sb.AppendLine("token=" + token);
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(f, sb.ToString(),
                new UTF8Encoding(false));

            // Memory is updated only after the write, so a failing write throws before Server or
            // Token change. Clearing BiThuHoi lets DuocChay become true again.
            Server = server.TrimEnd('/');
            Token = token;
            BiThuHoi = false;
        }

        // ----- hinh dang ma may/ma kich hoat -----
        public static bool GiongToken(string vao)
        {
            if (vao == null) return false;
            // Dashes and spaces are stripped first, so grouped input such as blocks of four
            // characters is accepted.
            string t = vao.Replace("-", "").Replace(" ", "").Trim();
            // 48 characters are accepted only if all are hex digits, in either case.
            if (t.Length == 48)
            {
                foreach (char c in t)
                    if (!Uri.IsHexDigit(c)) return false;
                return true;
            }
            // 20 characters are checked case-insensitively against the letters A–Z and the digits
            // 2–7, and every other length is rejected.
            if (t.Length == 20)
            {
                string u = t.ToUpperInvariant();
                foreach (char c in u)
                    if ("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c) < 0) return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does the same stripping as GiongToken without validating, and null gives an empty
        /// string.
        /// </summary>
        public static string ChuanHoaToken(string vao)
        {
            return vao == null ? "" : vao.Replace("-", "").Replace(" ", "").Trim();
        }

        // ------------------------------------------------------------------
        //  KIEM MA MAY
        // ------------------------------------------------------------------
        /// <summary>
        /// Tra ve <see cref="MiroviaKq"/>. Khi <see cref="MiroviaKq.Ok"/> thi
        /// <paramref name="xuong"/> duoc gan = chuoi `xuong` that (vd "CUMMINS").
        /// </summary>
        public static MiroviaKq Kiem(string server, string token, out string xuong, out string loi)
        {
            xuong = ""; loi = "";
            try
            {
                // ORing adds TLS 1.2 to the process-wide protocol set without removing protocols
                // already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest q = (HttpWebRequest)WebRequest.Create(
                    server.TrimEnd('/') + "/api/kich-hoat");
                q.Method = "GET";
                q.Timeout = 12000;
                // Together with Timeout, this caps both waiting for the response and reading the
                // body at 12 seconds.
                q.ReadWriteTimeout = 12000;
                q.UserAgent = "MelviRoFlash/1.0";
                q.Headers["Authorization"] = "Bearer " + token;
                using (HttpWebResponse res = (HttpWebResponse)q.GetResponse())
                {
                    string than = DocThan(res);
                    // Integer division maps every status from 200 to 299 to 2.
                    if ((int)res.StatusCode / 100 == 2)
                    {
                        // 2xx: PHAI la JSON co "ok"; cong wifi/proxy co the
                        // tra mot trang khac voi ma 200.
                        if (than.IndexOf("\"ok\"", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            loi = "máy chủ trả lời không đúng dạng (cổng wifi/proxy chen ngang?)";
                            return MiroviaKq.Mang;
                        }
                        // xuong stays empty when the key is missing or its value is not a quoted
                        // string.
                        xuong = LayChuoi(than, "xuong");
                        return MiroviaKq.Ok;
                    }
                    // 1xx/3xx: HttpWebResponse tu bo redirect nen day la phan hoi la.
                    loi = "HTTP " + (int)res.StatusCode;
                    return MiroviaKq.Mang;
                }
            }
            catch (WebException we)
            {
                // GetResponse throws WebException for 4xx and 5xx codes, so error statuses are
                // handled here rather than in the block above.
                HttpWebResponse res = we.Response as HttpWebResponse;
                if (res != null)
                {
                    int ma = (int)res.StatusCode;
                    // Only 401 counts as a refusal. A loi field from the server is preferred as
                    // the message, with a fixed text as the fallback.
                    if (ma == 401)
                    {
                        string tn = "";
                        try { tn = LayChuoi(DocThan(res), "loi"); } catch { }
                        loi = tn.Length > 0 ? tn : "Mã máy sai hoặc đã bị thu hồi trên " + server + ".";
                        return MiroviaKq.TuChoi;
                    }
                    loi = "HTTP " + ma + (ma == 404 ? " — địa chỉ máy chủ không đúng?" : "");
                    return MiroviaKq.Mang;
                }
                // With no response at all, such as a timeout or a name-resolution failure, the
                // WebExceptionStatus name becomes the message.
                loi = we.Status.ToString();
                return MiroviaKq.Mang;
            }
            catch (Exception e) { loi = e.Message; return MiroviaKq.Mang; }
        }

        /// <summary>Kiem nen thread ma khong chan UI.</summary>
        public static void KiemNgam(System.Action<MiroviaKq, string> xong)
        {
            // Without a token, nothing runs and the callback is never called.
            if (!CoToken) return;
            Thread t = new Thread(delegate()
            {
                string xg, lc;
                MiroviaKq kq = Kiem(Server, Token, out xg, out lc);
                // A failed check leaves Xuong at the value from any earlier success.
                if (kq == MiroviaKq.Ok) Xuong = xg;
                if (kq == MiroviaKq.TuChoi) BiThuHoi = true;
                LoiCuoi = lc;
                // The callback runs on this background thread, so UI work in it must be marshalled
                // by the caller, and any exception it throws is swallowed.
                try { xong(kq, lc); } catch { }
            });
            t.IsBackground = true;
            t.Name = "MiroviaLicNgam";
            t.Start();
        }

        // ----- doc JSON thu cong: "key":"value" -----
        private static string LayChuoi(string than, string khoa)
        {
            // For example, with the body {"xuong": "ABC"} the search finds "xuong":, skips the
            // space, sees the opening quote and collects ABC up to the next quote.
            string tim = "\"" + khoa + "\":";
            int i = than.IndexOf(tim, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            i += tim.Length;
            while (i < than.Length && than[i] == ' ') i++;
            if (i >= than.Length || than[i] != '"') return "";
            i++;
            StringBuilder sb = new StringBuilder();
            while (i < than.Length && than[i] != '"')
            {
                // A backslash is dropped and the following character is taken literally, so \"
                // stays inside the value and \n becomes the letter n.
                if (than[i] == '\\' && i + 1 < than.Length) i++;
                sb.Append(than[i]);
                i++;
            }
            return sb.ToString();
        }

        private static string DocThan(HttpWebResponse res)
        {
            try
            {
                using (Stream s = res.GetResponseStream())
                {
                    if (s == null) return "";
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                    {
                        string all = r.ReadToEnd();
                        // Bodies are cut to 1000 characters, so LayChuoi cannot find a key placed
                        // beyond that point.
                        return all.Length > 1000 ? all.Substring(0, 1000) : all;
                    }
                }
            }
            catch { return ""; }
        }
    }

    public enum MiroviaKq
    {
        /// <summary>Cong cho dung.</summary>
        Ok,
        /// <summary>Cong tu choi -> khoa han.</summary>
        TuChoi,
        /// <summary>Rot mang/timeout/SSL.</summary>
        Mang
    }
}
