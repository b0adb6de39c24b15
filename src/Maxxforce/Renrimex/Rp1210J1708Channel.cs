/*
 * Wraps an RP1210 client opened on J1708 or ATAHS, so a session can send transport frames as tool
 * MID 182, request J1587 PIDs and poll frames. The constructor connects and sends three setup
 * commands; later calls must come from the constructing thread and before Dispose.
 * J1708ProgrammingBus passes every polled frame to Observe, which tracks engine speed. It
 * identifies the ECM from requested PIDs and advances through prepared, traffic-controlled and
 * erase-possible states in that order. Once erase is possible, Receive stops honouring
 * cancellation and a nonzero speed ends the session.
 */
using System;
using System.Linq;

namespace MelviRo.Maxxforce.Renrimex {
    // Kênh J1708/RP1210 cho công cụ chẩn đoán (MID 182).
    internal sealed class Rp1210J1708Channel : IDisposable {
        /// <summary>
        /// 0xB6, the second byte of every sent frame and the value Decode expects in the second
        /// data byte.
        /// </summary>
        internal const byte ToolMid = 182;
        /// <summary>
        /// Marks transport frames as the third byte sent and the first data byte Decode accepts.
        /// </summary>
        internal const byte Pid = 254;
        readonly IRp1210Api api;
        readonly VehicleJournal log;
        readonly Func<long> testClock;
        /// <summary>
        /// A single read buffer reused by every Poll; each frame's bytes are copied out of it.
        /// </summary>
        readonly byte[] buffer = new byte[1100];
        /// <summary>
        /// CheckOwner rejects calls from any thread but this one.
        /// </summary>
        readonly int owner = System.Threading.Thread.CurrentThread.ManagedThreadId;
        readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// -1 means not connected; it is set only after Connect returns 0–127 and reset by Dispose.
        /// </summary>
        short client = -1;
        bool disposed;
        /// <summary>
        /// Connect failure or an exception from a setup command disposes the channel before
        /// rethrowing, so the driver client is never left open; a setup command's error code is only
        /// logged.
        /// </summary>
        internal Rp1210J1708Channel(IRp1210Api api, short device, VehicleJournal journal, Func<long> testClock = null, string protocol = null) {
            this.api = api;
            log = journal;
            this.testClock = testClock;
            protocol = protocol ?? "J1708";
            try {
                if (protocol != "J1708" && protocol != "ATAHS") throw new ArgumentException("Kênh J1708 chỉ mở J1708 hoặc ATAHS.");
                var id = api.Connect(device, protocol);
                log.Record("J1708_ClientConnect", new { device, protocol, id }, true);
                if (id < 0 || id > 127) throw new Rp1210ConnectException(id, "Không kết nối được adapter J1708: " + Rp1210Codes.Explain(api, id));
                client = id;
                // client must be set before these commands, because Command checks it through
                // CheckOwner.
                Tolerant(3, new byte[0]);
                Tolerant(16, new byte[1]);
                Tolerant(7, new byte[] { 0x80, 0x8F });
        } catch { Dispose(); throw; }
        }
        /// <summary>
        /// Every timeout in the bus is measured on this clock, in milliseconds.
        /// </summary>
        internal long Now => this.testClock != null ? this.testClock() : this.clock.ElapsedMilliseconds;
        void CheckOwner() {
            if (disposed || client < 0) throw new ObjectDisposedException("RP1210 J1708");
            if (owner != System.Threading.Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("RP1210 chỉ có một luồng sở hữu.");
        }
        /// <summary>
        /// Ignores the return code, which Command has already logged.
        /// </summary>
        void Tolerant(short number, byte[] data) => this.Command(number, data);
        internal short Command(short number, byte[] data) {
            CheckOwner();
            var result = api.Command(number, client, data);
            log.Record("J1708_SendCommand", new { number, data = Rp1210Channel.Hex(data), result }, true); return result; }
        /// <summary>
        /// When the array is long enough and its byte at offset is one of the listed commands, logs
        /// a copy with bytes offset+8 to offset+15 zeroed; the original is untouched. Send passes
        /// 5, the first byte after the 5-byte header.
        /// </summary>
        static string SafeHex(byte[] b, int offset) {
            // Lệnh 110/121..123: che 8 byte trước khi ghi nhật ký.
            if (b.Length >= offset + 16 && (b[offset] == 121 || b[offset] == 122 || b[offset] == 123 || b[offset] == 110)) {
                var clone = (byte[])b.Clone(); Array.Clear(clone, offset + 8, Math.Min(8, clone.Length - offset - 8)); return Rp1210Channel.Hex(clone); }
            return Rp1210Channel.Hex(b);
        }
        // Khung gửi: 00 B6 FE DA n d1..dn; n=255 khi byte đầu là 0x81.
        internal static byte[] Encode(TpPacket p) {
            // The checks keep the length within 2–254, so n fits one byte.
            if (p.Pgn != TpWire.J1708Pgn || p.Source != ToolMid
                || (p.Destination != 0x80 && p.Destination != 0x8F) || p.Length < 2 || p.Length > 254)
                throw new System.IO.InvalidDataException("Khung J1708 ngoài giới hạn.");
            byte n = p[0] == 0x81 ? (byte)255 : (byte)p.Length;
            return new byte[] { 0, ToolMid, Pid, (byte)p.Destination, n }.Concat(p.Data).ToArray(); }
        internal static TpPacket Decode(J1708Frame f) {
            if (f == null || f.Data.Length < 3) return null;
            if ((f.Mid != 0x80 && f.Mid != 0x8f) || f.Data[0] != Pid || (f.Data[1] != ToolMid && f.Data[1] != 0xac)) return null;
            int n = f.Data[2], remain = f.Data.Length - 3;
            // A length of 255, or one larger than the bytes present, takes the rest: FE B6 05
            // followed by 3 bytes gives n = 3.
            if (n == 255 || n > remain) n = remain;
            if (n < 1) return null;
            // The packet's source is the sending MID and its destination 0xF9.
            return new TpPacket(TpWire.J1708Pgn, f.Mid, 0xF9, f.Data.Skip(3).Take(n).ToArray()); }
        internal void Send(TpPacket p) {
            CheckOwner();
            var d = Encode(p);
            log.Record("J1708_TX_ATTEMPT", new { data = SafeHex(d, 5), destination = p.Destination }, false);
            var rc = api.Send(client, d);
            log.Record("J1708_TX_RESULT", new { result = rc }, false);
            if (rc != 0) throw new System.IO.IOException("Gửi RP1210 J1708: " + api.Explain(rc));
        }
        // Yêu cầu một PID J1587: {08, AC, 00, pid}.
        internal void Request(int pid) {
            CheckOwner();
            // The return code is only logged, and (byte)pid keeps the low 8 bits.
            var rc = api.Send(client, new byte[] { 0x08, 0xAC, 0x00, (byte)pid });
            log.Record("J1708_Request", new { pid, result = rc }, false); }

        /// <summary>
        /// Reads that TolerableRead accepts are counted here and return null, like an empty queue.
        /// </summary>
        internal int ToleratedReadErrors { get; private set; }
        internal J1708Frame Poll() {
            CheckOwner();
            var rc = api.Read(client, buffer);
            if (rc == 0) return null;
            if (rc < 0) {
                bool tolerable = Rp1210Channel.TolerableRead(rc);
                log.Record("J1708_RX_ERROR", new { code = rc, tolerable, text = api.Explain(rc) }, true);
                if (tolerable) {
                    ToleratedReadErrors++;
                    return null;
                }
                throw new System.IO.IOException("Đọc RP1210 J1708: " + api.Explain(rc)); }
            // Four bytes precede the MID at index 4, so a read of 4 bytes or fewer is dropped. For
            // rc = 10, Mid is buffer[4] and Data is buffer[5..9].
            if (rc <= 4) return null;
            int n = Math.Min(rc, buffer.Length);
            var frame = new J1708Frame { Mid = buffer[4], Data = buffer.Skip(5).Take(n - 5).ToArray() };
            // Offset 8 is the first payload byte, after the MID, Pid, address and length bytes.
            if (frame.Data.Length > 0 && frame.Data[0] == Pid) log.Record("J1708_RX", new { mid = frame.Mid, bytes = rc, data = SafeHex(buffer.Take(n).ToArray(), 8) }, false);
            return frame;
        }
        /// <summary>
        /// Repeated calls do nothing. client is reset before a nonzero disconnect code throws, and
        /// api.Dispose still runs.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; try {
            if (client >= 0) { var rc = api.Disconnect(client); client = -1; log.Record("J1708_ClientDisconnect", new { result = rc }, true); if (rc != 0) throw new System.IO.IOException("Driver chưa xác nhận đóng kết nối J1708: " + api.Explain(rc)); }
        } finally { api.Dispose(); } }
    }

    internal sealed class J1708ProgrammingBus : IProgrammingBus, IWireBus, ISpeedBus {
        readonly Rp1210J1708Channel channel;
        readonly VehicleJournal log;
        readonly FlashImage image;
        readonly VehicleTarget expected;
        readonly Action<string, string, int> progress;
        readonly System.Threading.CancellationToken cancel;
        readonly DateTime localStart = DateTime.Now;
        /// <summary>
        /// Prepare, BeginTrafficControl and BeforeErase set these flags in order, and each step
        /// requires the earlier flags.
        /// </summary>
        bool controlled, prepared, erasePossible;
        internal bool CleanupWithoutCancellation { get; set; }
        /// <summary>
        /// rpmAt starts over 100 s in the past, so a missing speed never passes the 1000 ms
        /// freshness test.
        /// </summary>
        double? rpm; long rpmAt = -100000;
        internal J1708ProgrammingBus(Rp1210J1708Channel channel, VehicleJournal journal, FlashImage image,
            VehicleTarget expected, Action<string, string, int> progress, System.Threading.CancellationToken cancel, string protocol = null, string api = null) {
            this.channel = channel; this.log = journal; this.image = image; this.expected = expected; this.progress = progress; this.cancel = cancel;
            Wire = TpWire.J1708(image.Module, protocol, api); }
        public TpWire Wire { get; private set; }
        // ATAHS: đổi tốc độ bằng lệnh RP1210 305 {00 06}.
        public void SwitchSpeed() {
            // The 2000 ms wait runs through Delay, so frames keep being drained and observed.
            if (Wire.SpeedSwitch != "305") throw new InvalidOperationException("Đường ATA này không có bước đổi tốc độ.");
            var rc = channel.Command(305, new byte[] { 0, 6 });
            if (rc != 0) throw new System.IO.IOException("Adapter từ chối lệnh đổi tốc độ ATAHS (RP1210 305 {00 06}): " + rc + ". ECM đã sang tốc độ cao — tắt/bật khoá rồi dùng ATA (J1708).");
            Report("speed", "ATAHS: adapter đã đổi tốc độ (lệnh 305 {00 06}); chờ 2000 ms như TProg.", 0);
            Delay(2000);
        }
        public long Now => channel.Now;
        public DateTime SessionLocalTime => localStart;
        public string Module => image.Module.Name;
        public string ScenarioName => "LIVE_RP1210_J1708_EXPERIMENTAL";
        public bool IsLive => true;
        int Mid => Wire.Destination;
        public void Report(string kind, string detail, int bytes) {
            // Passes false as the journal flag for tx, rx, ignore and progress events, and true
            // for all others.
            log.Record("flow", new { kind, detail, bytes }, kind != "tx" && kind != "rx" && kind != "ignore" && kind != "progress");
            progress?.Invoke(kind, detail, bytes); }
        void Observe(J1708Frame f) {
            if (f == null || f.Mid != 0x80) return;
            int i = 0;
            while (i < f.Data.Length) {
                int pid = f.Data[i++];
                if (pid == 0xFE || pid == 0xFF) break;
                // Below 128 a value takes one byte, 128–191 two bytes, and 192 and up has a length
                // byte after the PID. A missing or overrunning length ends parsing.
                int len = pid < 128 ? 1 : pid < 192 ? 2 : (i >= f.Data.Length ? -1 : f.Data[i++]);
                if (len < 0 || i + len > f.Data.Length) break;
                // Little-endian quarter rpm: 80 0C gives 0x0C80 = 3200, so 800 rpm; 0xFFFF clears
                // rpm. After BeforeErase, any nonzero speed throws out of whichever call polled
                // the frame.
                if (pid == 190 && len == 2) { int raw = f.Data[i] | f.Data[i + 1] << 8;
                    rpm = raw == 0xFFFF ? (double?)null : raw * 0.25; rpmAt = Now;
                    if (erasePossible && rpm.HasValue && rpm.Value != 0) throw new System.IO.IOException("ECM báo động cơ quay trong phiên ghi (J1587 PID 190); dừng truyền."); }
                i += len; }
        }
        public TpPacket Receive(int timeout) {
            // A negative timeout acts as 0, which still polls once.
            long end = Now + Math.Max(0, timeout);
            while (true) {
                // Cancellation is checked only before the erase boundary, and only when
                // CleanupWithoutCancellation is false.
                if (!erasePossible && !this.CleanupWithoutCancellation) cancel.ThrowIfCancellationRequested();
                var frame = channel.Poll();
                if (frame != null) { Observe(frame); var p = Rp1210J1708Channel.Decode(frame); if (p != null) return p; continue; }
                if (Now >= end) return null;
                System.Threading.Thread.Sleep(2);
            }
        }
        /// <summary>
        /// Receives in slices of at most 20 ms and discards any transport packets that arrive
        /// meanwhile.
        /// </summary>
        public void Delay(int ms) { long end = Now + ms; while (Now < end) Receive((int)Math.Min(20, end - Now)); }
        public void BeginExchange() {
            // Drains queued frames before a new request and fails after 20000.
            for (int n = 0; n < 20000; n++) { var frame = channel.Poll(); if (frame == null) return; Observe(frame); }
            throw new System.IO.IOException("Hàng đợi RP1210 J1708 không thoát hết; không gửi lệnh kế tiếp."); }
        public void Send(TpPacket p) => channel.Send(p);
        public void BeginTrafficControl() { if (!prepared) throw new InvalidOperationException("Cần nhận dạng ECM trước TP mode."); controlled = true; }
        public void EndTrafficControl() => controlled = false;
        public void BeforeErase() { if (!prepared || !controlled) throw new InvalidOperationException("Thiếu phiên đã kiểm tra."); erasePossible = true; log.Note("ERASE_BOUNDARY", "Từ đây ECM có thể bị xóa (ATA). Không tự khởi động lại hoặc tự chạy lại phiên khi lỗi."); }
        public bool WaitForEcmTraffic(int timeout) {
            BeginExchange(); long end = Now + timeout; while (Now < end) {
                // Any frame from the ECM MID counts as traffic.
                var frame = channel.Poll(); if (frame != null) { Observe(frame); if (frame.Mid == Mid) return true; } else System.Threading.Thread.Sleep(2); }
            return false; }
        public int VerifyMemory(FlashImage file) => 0;
        public void Prepare(FlashImage file) {
            if (file.SHA256 != image.SHA256) throw new System.InvalidOperationException("File phiên khác file đã chọn.");
            Report("preflight", "Đọc lại ECM qua J1708 (J1587) trước khi vào chế độ lập trình…", 0);
            // If RequireSame throws, prepared stays false and BeginTrafficControl remains blocked.
            var target = ReadTarget(); log.Save("target-before-write.json", target); VehicleTarget.RequireSame(expected, target, file);
            prepared = true;
            Report("preflight-ok", "ECM MID 0x" + Mid.ToString("X2") + " có trên bus; " + (target.Rpm.HasValue ? "RPM = 0" : "ECM không phát RPM (J1587 PID 190)") + ".", 0); }
        internal VehicleTarget ReadTarget() {
            if (controlled) throw new InvalidOperationException("Không dò định danh giữa phiên ghi.");
            // Clearing rpm means only speed heard during this read is reported.
            BeginExchange(); rpm = null; rpmAt = -100000;
            var target = new VehicleTarget { FileSHA256 = image.SHA256, SourceAddress = this.Mid,
                BindingNote = "ATA (J1708): ràng buộc bằng serial ECM trong TP Identity lúc ghi." };
            // Hỏi các PID 240/234/237/243 tối đa 3 lần, cách nhau 1200 ms, trong 4500 ms.
            long end = Now + 4500;
            long nextRequest = Now; int requestsLeft = 3;
            while (Now < end) {
                cancel.ThrowIfCancellationRequested();
                if (Now >= nextRequest && requestsLeft > 0) {
                    foreach (var pid in new[] { 240, 234, 237, 243 }) channel.Request(pid);
                    requestsLeft--; nextRequest = Now + 1200;
                }
                var frame = channel.Poll();
                if (frame == null) { System.Threading.Thread.Sleep(3); continue; }
                Observe(frame);
                if (frame.Mid == Mid) target.Heard = true;
                // Any frame from the ECM MID sets Heard, but only non-transport frames are parsed
                // for identity.
                if (frame.Mid != Mid || frame.Data.Length == 0 || frame.Data[0] == Rp1210J1708Channel.Pid) continue;
                int i = 0;
                while (i < frame.Data.Length) {
                    int pid = frame.Data[i++];
                    if (pid == 0xFE || pid == 0xFF) break;
                    int len = pid < 128 ? 1 : pid < 192 ? 2 : (i >= frame.Data.Length ? -1 : frame.Data[i++]);
                    if (len < 0 || i + len > frame.Data.Length) break;
                    string text = Clean(frame.Data, i, len);
                    // The first value seen for each PID is kept.
                    if (pid == 240 && target.Calibration == null) target.Calibration = text;
                    else if (pid == 234 && target.SoftwareId == null) target.SoftwareId = text;
                    else if (pid == 237 && target.Vin == null) target.Vin = text;
                    else if (pid == 243 && target.ComponentId == null) target.ComponentId = text;
                    i += len;
                }
                // Stops early once calibration, VIN and a speed under 1000 ms old are all present;
                // software and component ids are not waited for.
                if (target.Heard && target.Calibration != null && target.Vin != null && rpm.HasValue && Now - rpmAt < 1000) break;
            }
            // The age is measured when the read ends.
            target.Module = image.Module.Name; target.Rpm = rpm; target.RpmAgeMs = Now - rpmAt;
            target.ObservedUtc = DateTime.UtcNow.ToString("o");
            target.WriteBlockReason = VehicleTarget.Check(target, image); return target; }
        /// <summary>
        /// Stops at 0x00 or 0xFF, maps non-printable bytes to '?', then trims spaces, '*' and '?'
        /// from both ends: "*ABC " becomes "ABC", and an empty result becomes null.
        /// </summary>
        static string Clean(byte[] b, int off, int len) {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < len; i++) { byte v = b[off + i]; if (v == 0 || v == 255) break; sb.Append(v >= 32 && v < 127 ? (char)v : '?'); }
            var text = sb.ToString().Trim(' ', '*', '?'); return text.Length == 0 ? null : text; }
    }
}
