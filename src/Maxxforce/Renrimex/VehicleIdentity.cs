using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MelviRo.Maxxforce.Renrimex
{
    /// <summary>CRC32 của các descriptor checksum trong file. Seed nằm trong chính descriptor.</summary>
    internal static class SidChecksum
    {
        // CRC-32 đa thức 0x04C11DB7 = 79764919, bảng 256 mục.
        internal const uint Polynomial = 79764919u;
        /// <summary>
        /// The table is built once per process, when the class is first used.
        /// </summary>
        private static readonly uint[] Table = Build();

        private static uint[] Build()
        {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                // This is the MSB-first form: each table index is placed in the top byte before
                // the eight shift steps.
                uint r = i << 24;
                for (int k = 0; k < 8; k++) r = (r & 0x80000000u) != 0 ? (r << 1) ^ Polynomial : r << 1;
                t[i] = r;
            }
            return t;
        }

        /// <summary>
        /// Big-endian read of four bytes starting at o. The caller keeps o + 3 inside the array.
        /// </summary>
        private static uint U32(byte[] b, int o)
        {
            return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];
        }

        /// <summary>
        /// No initial value or final XOR is applied here; the caller passes the seed. Both ends of
        /// the range are inclusive, so ranges can be chained by passing the previous result.
        /// </summary>
        internal static uint Crc(byte[] b, int start, int endInclusive, uint crc)
        {
            for (int i = start; i <= endInclusive; i++) crc = (crc << 8) ^ Table[((int)(crc >> 24) ^ b[i]) & 0xFF];
            return crc;
        }

        /// <summary>Quét mọi descriptor có seed 0 hoặc FFFFFFFF; không chọn vùng bằng tên phần cứng.</summary>
        internal static ChecksumReport Verify(byte[] b)
        {
            List<ChecksumDescriptor> descriptors = new List<ChecksumDescriptor>();
            int n = b.Length;
            // Descriptors are sought only at 4-byte steps. Layout: seed at p, stored CRC at p+4,
            // count at p+8, then start/end pairs from p+12, then 0xFFFFFFFF. With count 2 the
            // pairs fill p+12..p+27 and the sentinel sits at p+28.
            for (int p = 0; p + 16 <= n; p += 4)
            {
                uint seed = U32(b, p);
                if (seed != 0 && seed != 0xFFFFFFFFu) continue;
                uint count = U32(b, p + 8);
                if (count < 1 || count > 64) continue;
                int sentinel = p + 12 + (int)count * 8;
                if (sentinel + 4 > n || U32(b, sentinel) != 0xFFFFFFFFu) continue;
                List<KeyValuePair<int, int>> ranges = new List<KeyValuePair<int, int>>();
                bool valid = true;
                long previousEnd = -1, total = 0;
                for (int k = 0; k < count; k++)
                {
                    uint start = U32(b, p + 12 + k * 8), end = U32(b, p + 16 + k * 8);
                    // Ranges must ascend without overlap and lie inside the file. Adjacent ranges
                    // are allowed: start = previousEnd + 1 passes. Comparing as long keeps end
                    // values above int.MaxValue out.
                    if (start <= previousEnd || end < start || end >= n) { valid = false; break; }
                    ranges.Add(new KeyValuePair<int, int>((int)start, (int)end));
                    previousEnd = end;
                    total += (long)end - start + 1;
                }
                // A descriptor covering fewer than 256 bytes is skipped.
                if (!valid || total < 256) continue;
                int stored = p + 4;
                // Stored CRC không được nằm trong vùng được tính.
                if (ranges.Any(r => r.Key <= stored && stored <= r.Value)) continue;
                // The CRC starts from the descriptor's own seed (0 or FFFFFFFF) and runs through
                // the ranges in file order.
                uint crc = seed;
                foreach (var r in ranges) crc = Crc(b, r.Key, r.Value, crc);
                uint storedCrc = U32(b, stored);
                descriptors.Add(new ChecksumDescriptor { Offset = "0x" + p.ToString("X6"), Seed = seed.ToString("X8"), Stored = storedCrc.ToString("X8"), Computed = crc.ToString("X8"), Ranges = ranges.Count, Bytes = (int)total, Ok = crc == storedCrc });
            }
            return new ChecksumReport { Descriptors = descriptors.ToArray(), Count = descriptors.Count, AllOk = descriptors.Count > 0 && descriptors.All(d => d.Ok), Summary = descriptors.Count == 0 ? "không dò được descriptor checksum nào trong file" : descriptors.Count(d => d.Ok) + "/" + descriptors.Count + " descriptor đúng" + (descriptors.All(d => d.Ok) ? "" : " — SAI ở " + string.Join(", ", descriptors.Where(d => !d.Ok).Select(d => d.Offset + " (file ghi " + d.Stored + ", tính ra " + d.Computed + ")"))) };
        }
    }

    /// <summary>Một địa chỉ đã trả lời trên bus, kể cả khi thiếu định danh.</summary>
    internal sealed class EcuSeen
    {
        public int Address { get; set; }
        public string NameHex { get; set; }
        public string SoftwareId { get; set; }
        public string Calibration { get; set; }
        public string Module { get; set; }
        public string ComponentId { get; set; }
        public string Vin { get; set; }
    }

    /// <summary>Danh tính hộp thực đọc trên J1939.</summary>
    internal sealed class BusIdentity
    {
        public int Frames { get; set; }
        public int OddFrames { get; set; }
        public int[] Sources { get; set; }
        public bool Eec1Seen { get; set; }
        public double? Rpm { get; set; }
        public bool AddressConflict { get; set; }
        public bool Cancelled { get; set; }
        public long ListenedMs { get; set; }
        /// <summary>Mọi ECU trả lời, theo thứ tự địa chỉ.</summary>
        public EcuSeen[] Ecus { get; set; }

        /// <summary>ECM: ưu tiên 0x12 có mã calibration, rồi 0x00, rồi 0x12.</summary>
        internal EcuSeen Ecm
        {
            get
            {
                return Ecus.FirstOrDefault(e => e.Address == 0x12 && e.Calibration != null)
                       ?? Ecus.FirstOrDefault(e => e.Address == 0x00)
                       ?? Ecus.FirstOrDefault(e => e.Address == 0x12);
            }
        }
        public J1708Identity J1708 { get; set; }
        /// <summary>Ắc quy — PGN 65271 trên J1939.</summary>
        public double? BatteryVolts { get; set; }
        /// <summary>Địa chỉ nguồn J1939 của số đo ắc quy; null = không có.</summary>
        public int? BatterySource { get; set; }
    }

    internal static class VehicleConnect
    {
        private static byte[] Request(int pgn)
        {
            // The requested PGN is encoded little-endian in three bytes: 0xFEEC gives EC FE 00.
            return new byte[] { (byte)pgn, (byte)(pgn >> 8), (byte)(pgn >> 16) };
        }

        /// <summary>
        /// Nghe bus, hỏi address claim, rồi hỏi riêng ECM 0x00 và ECU 0x12:
        /// Software ID, Component ID và VIN; hỏi EEC1 trực tiếp từ 0x00.
        /// </summary>
        internal static BusIdentity Identify(Rp1210Channel channel, CancellationToken ct, int listenMs = 4500)
        {
            BusIdentity r = new BusIdentity();
            SortedSet<int> sources = new SortedSet<int>();
            // Mỗi ECU một bản ghi riêng; không dồn vào một biến chung.
            Dictionary<int, EcuSeen> ecus = new Dictionary<int, EcuSeen>();
            // Xả gói cũ còn trong driver trước khi bắt đầu đếm giờ.
            for (int drained = 0; drained < 5000; drained++)
            {
                TpPacket old = channel.Poll();
                if (old == null) break;
                Note(old, r, sources, ecus);
            }
            // The listen window is at least 500 ms, whatever listenMs is.
            long start = channel.Now, end = start + Math.Max(500, listenMs);
            long nextAsk = start;
            int asks = 0;
            while (channel.Now < end)
            {
                if (ct.IsCancellationRequested) { r.Cancelled = true; break; }
                // Hỏi tối đa 3 lần, cách nhau 1,5 giây, đến khi đủ định danh.
                if (channel.Now >= nextAsk && asks < 3 && !Complete(r, ecus))
                {
                    // Address claim (0xEE00) is requested from every node. Software ID (0xFEDA),
                    // component ID (0xFEEB) and VIN (0xFEEC) are requested from each target.
                    channel.Send(new TpPacket(0xEA00, 0xF9, 0xFF, Request(0xEE00)));
                    foreach (int target in Targets) foreach (int pgn in new[] { 0xFEDA, 0xFEEB, 0xFEEC })
                            channel.Send(new TpPacket(0xEA00, 0xF9, target, Request(pgn)));
                    // Hỏi EEC1 trực tiếp từ ECM 0x00.
                    channel.Send(new TpPacket(0xEA00, 0xF9, 0x00, Request(0xF004)));
                    asks++; nextAsk = channel.Now + 1500;
                }
                TpPacket p = channel.Poll();
                if (p == null)
                {
                    // Stopping early needs complete identity and at least 1200 ms of listening, so
                    // late responders still get a chance.
                    if (Complete(r, ecus) && channel.Now - start >= 1200) break;
                    Thread.Sleep(2);
                    continue;
                }
                Note(p, r, sources, ecus);
            }
            r.ListenedMs = channel.Now - start;
            r.Sources = sources.ToArray();
            r.OddFrames = channel.OddFrames;
            // Module: EDC7 khi 0x12 trả mã EDC7, còn lại theo luật tên trong catalog.
            foreach (EcuSeen e in ecus.Values)
                e.Module = e.Calibration == null ? null :
                    (((e.Address == 0x12 && Edc7Images.IsCode(e.Calibration)) ? "EDC7" :
                    NavCatalog.Current.NameRules.FirstOrDefault(rule => Regex.IsMatch(e.Calibration, rule.Pattern, RegexOptions.CultureInvariant))?.Module));
            r.Ecus = ecus.Values.OrderBy(e => e.Address).ToArray();
            return r;
        }

        private static bool Complete(BusIdentity r, Dictionary<int, EcuSeen> ecus)
        {
            // Component ID is not needed for completeness; NAME, Software ID and VIN from 0x00 or
            // 0x12 are, plus EEC1.
            return r.Eec1Seen && ecus.Values.Any(e => (e.Address == 0x00 || e.Address == 0x12) && e.NameHex != null && e.SoftwareId != null && e.Vin != null);
        }
        private static void Note(TpPacket p, BusIdentity r, SortedSet<int> sources, Dictionary<int, EcuSeen> ecus)
        {
            // The tool's own frames are never counted as traffic.
            if (p.Source == 0xF9)
            {
                // Gói từ chính địa chỉ 0xF9 mà NAME khác -> thiết bị khác chiếm cùng địa chỉ.
                if (p.Pgn == 0xEE00 && !Rp1210Channel.ClaimName.SequenceEqual(p.Data)) r.AddressConflict = true;
                return;
            }
            r.Frames++;
            sources.Add(p.Source);
            if (p.Source == 0x00 && p.Pgn == 0xF004 && p.Length >= 5)
            {
                // Speed is bytes 3–4 little-endian at 0.125 rpm per bit: raw 6400 gives 800 rpm.
                // Raw 64000 and above is stored as no reading.
                int rpm = p[3] | (p[4] << 8);
                r.Eec1Seen = true;
                r.Rpm = rpm >= 64000 ? (double?)null : rpm / 8.0;
            }
            double? bat = Battery(p);
            // Giữ nguồn đầu tiên; chỉ cùng nguồn hoặc ECM 0x00 mới được ghi đè.
            if (bat != null && (r.BatterySource == null || r.BatterySource == p.Source || p.Source == 0x00))
            {
                r.BatteryVolts = bat; r.BatterySource = p.Source;
            }
            // Identity PGNs count only when sent to the tool (0xF9) or broadcast (0xFF).
            if (p.Destination != 0xF9 && p.Destination != 0xFF) return;
            if (p.Pgn != 0xEE00 && p.Pgn != 0xFEDA && p.Pgn != 0xFEEB && p.Pgn != 0xFEEC) return;
            EcuSeen e;
            if (!ecus.TryGetValue(p.Source, out e)) ecus[p.Source] = e = new EcuSeen { Address = p.Source };
            switch (p.Pgn)
            {
                // The NAME is taken only when the claim carries exactly 8 bytes.
                case 0xEE00: if (p.Length == 8) e.NameHex = Rp1210Channel.Hex(p.Data); break;
                case 0xFEDA: e.SoftwareId = Text(p.Data, true); e.Calibration = VehicleTarget.ReadCalibration(p.Data); break;
                case 0xFEEB: e.ComponentId = Text(p.Data, false); break;
                case 0xFEEC: e.Vin = Text(p.Data, false); break;
            }
        }

        internal static string Text(byte[] b, bool fieldCount)
        {
            // For Software ID, a leading byte of 1–32 is taken as a field count and skipped, but
            // only if more bytes follow.
            int skip = fieldCount && b.Length > 1 && b[0] >= 1 && b[0] <= 32 ? 1 : 0;
            // Reading stops at the first 0x00 or 0xFF. Non-printable bytes become '?', and spaces
            // and '*' are trimmed from both ends.
            return new string(b.Skip(skip).TakeWhile(x => x != 0x00 && x != 0xFF).Select(x => x >= 0x20 && x < 0x7F ? (char)x : '?').ToArray()).Trim(' ', '*');
        }

        /// <summary>
        /// This reads PGN 65271 only. Bytes 6–7 are preferred and bytes 4–5 are the fallback, both
        /// at 0.05 V per bit: raw 560 gives 28.0 V. Raw 0xFB00 and above means no value.
        /// </summary>
        internal static double? Battery(TpPacket p)
        {
            if (p.Pgn != 0xFEF7 || p.Length < 8) return null;
            int v = p[6] | (p[7] << 8);
            if (v < 0xFB00) return v * 0.05;
            int a = p[4] | (p[5] << 8);
            return a < 0xFB00 ? a * 0.05 : (double?)null;
        }


        /// <summary>Địa chỉ được hỏi riêng: ECM 0x00 và ECU 0x12.</summary>
        private static readonly int[] Targets = new[] { 0x00, 0x12 };
    }

    /// <summary>Định danh ECM (MID 128) đọc qua J1708: PID 240/234/237/243.</summary>
    internal sealed class J1708Identity
    {
        public bool Attempted { get; set; }
        public string Error { get; set; }
        public int Messages { get; set; }
        public long ListenedMs { get; set; }
        public int[] Mids { get; set; }
        public string Calibration { get; set; }
        public string SoftwareId { get; set; }
        public string Vin { get; set; }
        public string ComponentId { get; set; }
        internal bool AnyData { get { return Calibration != null || SoftwareId != null || Vin != null || ComponentId != null; } }
    }

    internal static class J1708Reader
    {
        private const byte ToolMid = 172, EngineMid = 128;
        private static readonly int[] AskPids = new[] { 240, 234, 237, 243 };

        internal static J1708Identity Identify(IRp1210Api api, short device, string protocol, VehicleJournal journal, CancellationToken ct, int listenMs = 4000)
        {
            J1708Identity r = new J1708Identity { Attempted = true };
            SortedSet<int> mids = new SortedSet<int>();
            Stopwatch clock = Stopwatch.StartNew();
            short client;
            // One read buffer is shared by every Read call. Messages are decoded only up to the
            // returned length.
            byte[] msg = new byte[512];
            try { client = api.Connect(device, protocol); }
            catch (Exception ex) { r.Error = ex.Message; journal.Note("j1708-exception", ex.ToString()); api.Dispose(); return r; }
            journal.Record("J1708_ClientConnect", new { device, protocol, client }, true);
            // Connect returns an error code instead of a client id when the value is outside
            // 0–127.
            if (client < 0 || client > 127) { r.Error = Rp1210Codes.Explain(api, client); api.Dispose(); return r; }
            try
            {
                // The command status is logged but does not stop the read loop.
                short status = api.Command(3, client, new byte[0]);
                journal.Record("J1708_SendCommand", new { command = 3, status }, true);
                // The deadline is counted from the stopwatch start, so time spent in Connect
                // shortens listening.
                long deadline = listenMs, nextAsk = 0; int asks = 0;
                while (clock.ElapsedMilliseconds < deadline)
                {
                    if (ct.IsCancellationRequested) break;
                    if (clock.ElapsedMilliseconds >= nextAsk && asks < 3 && (r.Calibration == null || r.Vin == null))
                    { foreach (int pid in AskPids) Ask(api, client, pid, journal); asks++; nextAsk = clock.ElapsedMilliseconds + 1200; }
                    short n = api.Read(client, msg);
                    if (n < 0) { journal.Record("J1708_RX_ERROR", new { status = n }, false); Thread.Sleep(5); continue; }
                    // Byte 4 holds the MID and parameters start at byte 5, so a read of five bytes
                    // or fewer carries no data.
                    if (n <= 5) { Thread.Sleep(3); continue; }
                    r.Messages++; int mid = msg[4]; mids.Add(mid);
                    journal.Record("J1708_RX", new { mid, status = n, hex = Rp1210Channel.Hex(msg.Take(n).ToArray()) }, false);
                    Decode(msg, 5, n - 5, mid, r);
                }
            }
            catch (Exception ex) { r.Error = ex.Message; journal.Note("j1708-exception", ex.ToString()); }
            finally { r.ListenedMs = clock.ElapsedMilliseconds; r.Mids = mids.ToArray(); try { api.Disconnect(client); } catch { } api.Dispose(); }
            return r;
        }

        private static void Ask(IRp1210Api api, short client, int pid, VehicleJournal journal)
        {
            short st = api.Send(client, new byte[] { 0x08, ToolMid, 0x00, (byte)pid });
            journal.Record("J1708_Request", new { pid, status = st }, false);
        }

        private static void Decode(byte[] b, int off, int len, int mid, J1708Identity r)
        {
            int end = off + len, i = off, expand = 0;
            while (i < end)
            {
                // PID 255 adds 256 to the next id. Ids 0–127 carry one data byte, 128–191 carry
                // two, and higher ids carry a length byte first.
                int id = b[i++] + expand; expand = 0;
                if (id == 254) break; // PID 254: phần còn lại là dữ liệu riêng của hãng.
                if (id == 255) { expand = 256; continue; }
                int l; if (id <= 127) l = 1; else if (id <= 191) l = 2; else { if (i >= end) break; l = b[i++]; }
                // A parameter that would run past the message ends decoding. Fields decoded before
                // it are kept.
                if (l < 0 || i + l > end) break;
                if (mid == EngineMid)
                {
                    // Only the engine MID is used, and the first value for each PID wins over
                    // later repeats.
                    if (id == 240 && r.Calibration == null) r.Calibration = Clean(b, i, l);
                    else if (id == 234 && r.SoftwareId == null) r.SoftwareId = Clean(b, i, l);
                    else if (id == 237 && r.Vin == null) r.Vin = Clean(b, i, l);
                    else if (id == 243 && r.ComponentId == null) r.ComponentId = Clean(b, i, l);
                }
                i += l;
            }
        }
        private static string Clean(byte[] b, int off, int len)
        {
            var sb = new StringBuilder();
            for (int j = 0; j < len; j++) { byte x = b[off + j]; if (x == 0 || x == 255) break; sb.Append(x >= 32 && x < 127 ? (char)x : '?'); }
            // Returns null for empty text, so an all-padding field counts as not read.
            string s = sb.ToString().Trim(' ', '*', '?'); return s.Length == 0 ? null : s;
        }
    }
    internal sealed class VehicleTarget
    {
        public string SoftwareId { get; set; }
        public string Calibration { get; set; }
        public string Module { get; set; }
        public string AddressNameHex { get; set; }
        public string ComponentId { get; set; }
        public string Vin { get; set; }
        public double? Rpm { get; set; }
        public long RpmAgeMs { get; set; }
        public string ObservedUtc { get; set; }
        public string FileSHA256 { get; set; }
        public string WriteBlockReason { get; set; }
        public int SourceAddress { get; set; }
        public string EngineAddressNameHex { get; set; }
        public bool Heard { get; set; }
        /// <summary>Ghi chú về mức ràng buộc hộp.</summary>
        public string BindingNote { get; set; }
        /// <summary>Hộp dở dang: cho phép ghi lại dù ECM chưa trả Software ID.</summary>
        public bool Recovery { get; set; }
        /// <summary>Serial dùng để ghi lại hộp dở dang.</summary>
        public string RecoverySerialHex { get; set; }
        /// <summary>Hai Software ID khác nhau đọc được trong một lần đọc.</summary>
        public string CodeConflict { get; set; }
        /// <summary>Điện áp ắc quy.</summary>
        public double? BatteryVolts { get; set; }
        public int? BatterySource { get; set; }

        /// <summary>
        /// Tương thích phần cứng chưa được xác nhận; luôn false.
        /// </summary>
        public bool HardwareCompatibilityValidated { get { return false; } }

        /// <summary>
        /// Lấy mã calibration từ payload Software ID (sau byte số trường); chỉ nhận
        /// dạng P + 7 hoặc OA + 6 ký tự.
        /// </summary>
        internal static string ReadCalibration(byte[] bytes)
        {
            // At least 9 bytes are needed: the field-count byte plus the shortest 8-character
            // code.
            if (bytes == null || bytes.Length < 9 || bytes[0] < 1 || bytes[0] > 32) return null;
            // Only the text before the first '*' or 0x01 is used.
            string id = System.Text.Encoding.ASCII.GetString(bytes, 1, bytes.Length - 1).Split(new[] { '*', '\u0001' })[0].Trim('\0', ' ', 'ÿ');
            // Only the whole string may match: P plus 7 characters, or OA plus 6, uppercase
            // letters and digits only.
            return Regex.IsMatch(id, @"\A(?:P[A-Z0-9]{7}|OA[A-Z0-9]{6})\z", RegexOptions.CultureInvariant) ? id : null;
        }

        /// <summary>
        /// Kiểm tra cho ECM dùng Tprog: hộp phải được nghe thấy trên bus, không có
        /// xung đột mã, động cơ dừng và phiên đọc thuộc file đang chọn.
        /// </summary>
        private static string CheckTprog(VehicleTarget target, FlashImage image)
        {
            if (target == null) return "Chưa đọc ECM.";
            string route = image.TprogAta ? "MID 0x" + target.SourceAddress.ToString("X2") + " (ATA)" : "ECM 0x" + target.SourceAddress.ToString("X2") + " (CAN)";
            if (!string.IsNullOrEmpty(target.CodeConflict)) return route + " trả hai Software ID khác nhau trong một lần đọc (" + target.CodeConflict + "); không ràng buộc được hộp.";
            if (!target.Heard) return "Không thấy " + route + " trên bus — bật khoá ON, kiểm cáp, đúng Connection (CAN / ATA) và đúng loại ECM.";
            // Unlike Check, a missing or older-than-3000 ms RPM does not block here; only a fresh
            // nonzero reading does.
            if (target.Rpm != null && target.RpmAgeMs <= 3000 && target.Rpm.Value != 0) return "Động cơ chưa dừng (RPM khác 0).";
            if (target.FileSHA256 != image.SHA256) return "Phiên đọc không thuộc file đang chọn.";
            return null;
        }

        internal static string Check(VehicleTarget target, FlashImage image)
        {
            // Modules with Tprog get only the Tprog checks. Everything below applies to the
            // others.
            if (image != null && image.Module.Tprog != null) return CheckTprog(target, image);
            if (target == null) return "Chưa đọc ECM.";
            if (!string.IsNullOrEmpty(target.CodeConflict))
                return "ECM 0x" + target.SourceAddress.ToString("X2") + " trả hai Software ID khác nhau trong một lần đọc (" + target.CodeConflict + "); không ràng buộc được hộp. Kiểm tra bus / tool khác rồi Đọc ECM lại.";

            // Hộp dở dang chỉ được ghi khi file không phải EDC7 và ECM ở địa chỉ 0x00.
            bool dirtyOnly = target.Recovery && image.Module.Name != "EDC7" && target.SourceAddress == 0;
            if (string.IsNullOrEmpty(target.Calibration) && !dirtyOnly)
                return "ECM 0x" + target.SourceAddress.ToString("X2") + " chưa trả Software ID hợp lệ qua J1939. Không đoán mã từ file." + (image.Module.Name != "EDC7" ? " Hộp vừa hỏng phiên trước thì tick 'Hộp dở dang' để ghi lại theo serial." : "");
            if (image.Module.Name == "EDC7")
            {
                // EDC7 needs the ECM at 0x12 and a real NAME from the engine controller at 0x00.
                // All-zero or all-FF NAMEs are refused.
                if (target.SourceAddress != 0x12 || string.IsNullOrEmpty(target.EngineAddressNameHex) ||
                    target.EngineAddressNameHex == "0000000000000000" || target.EngineAddressNameHex == "FFFFFFFFFFFFFFFF")
                    return "EDC7 cần NAME của ECM 0x12 và bộ điều khiển động cơ 0x00 để ràng buộc vòng tua.";
            }
            // The calibration is compared only when one was read. In recovery it may be empty, and
            // this check is then skipped.
            if (!string.IsNullOrEmpty(target.Calibration) && target.Calibration != image.Recognition.CalibrationCode)
                return "Mã trên ECM " + target.Calibration + " khác file " + image.Recognition.CalibrationCode + ". Bản test chỉ ghi lại cùng mã.";
            if (!string.IsNullOrEmpty(target.Calibration) && target.Module != image.Module.Name)
                return "Nhóm ECM đọc từ xe không khớp vùng nhớ trong file.";
            if (target.AddressNameHex == "0000000000000000" || target.AddressNameHex == "FFFFFFFFFFFFFFFF")
                return "ECM phát J1939 NAME rác (" + target.AddressNameHex + "); không ràng buộc được hộp.";
            if (image.Module.Name == "EDC7" && string.IsNullOrEmpty(target.AddressNameHex))
                return "Chưa đọc được J1939 NAME của ECM để ràng buộc đúng hộp.";
            // A reading older than 3000 ms counts as missing.
            if (target.Rpm == null || target.RpmAgeMs > 3000)
            {
                // Thiếu vòng tua mới chỉ được bỏ qua với hộp dở dang.
                if (!dirtyOnly) return "Thiếu vòng tua mới từ ECM (PGN 61444). Chưa cho ghi.";
            }
            else if (target.Rpm.Value != 0) return "Động cơ chưa dừng (RPM khác 0).";
            if (target.FileSHA256 != image.SHA256) return "Phiên đọc không thuộc file đang chọn.";
            return null;
        }

        /// <summary>
        /// Throws unless the fresh read passes Check and matches the previous read on file hash,
        /// calibration, NAMEs, source address, VIN and component ID. A null previous always throws
        /// once Check has passed.
        /// </summary>
        internal static void RequireSame(VehicleTarget previous, VehicleTarget fresh, FlashImage image)
        {
            if (previous != null)
            {
                // Giữ cờ hộp dở dang và serial của phiên đọc đã xem cho lần đọc lại.
                fresh.Recovery = previous.Recovery;
                fresh.RecoverySerialHex = previous.RecoverySerialHex;
            }
            string reason = Check(fresh, image);
            if (reason != null) throw new InvalidOperationException(reason);
            if (previous == null || previous.FileSHA256 != image.SHA256 ||
                previous.Calibration != fresh.Calibration ||
                previous.AddressNameHex != fresh.AddressNameHex ||
                previous.SourceAddress != fresh.SourceAddress ||
                previous.EngineAddressNameHex != fresh.EngineAddressNameHex ||
                !string.Equals(previous.Vin, fresh.Vin, StringComparison.Ordinal) ||
                !string.Equals(previous.ComponentId, fresh.ComponentId, StringComparison.Ordinal))
                throw new InvalidOperationException("ECM/file đã khác phiên đọc đã xem. Dừng trước khi xóa; đọc lại ECM.");
        }
    }
}
