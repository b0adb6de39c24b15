/*
 * Runs a live ECM programming session over J1939 through an RP1210 adapter channel. Every packet
 * read goes through Observe, which tracks engine speed and battery voltage and throws IOException
 * if another device claims 0xF9 or the engine turns once erase is allowed. ServiceTraffic repeats
 * a broadcast while traffic control is on. ReadTarget gathers identity replies into a
 * VehicleTarget, and Prepare must accept that read before BeginTrafficControl works. BeforeErase
 * needs both prepared and controlled, and after it Receive no longer honours cancellation.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;

namespace MelviRo.Maxxforce.Renrimex {
    internal sealed class VehicleProgrammingBus : IProgrammingBus, IWireBus, ISpeedBus {
        private readonly Rp1210Channel channel;
        private readonly VehicleJournal log;
        private readonly FlashImage image;
        private readonly DateTime localStart = DateTime.Now;
        private readonly VehicleTarget expected;
        private readonly Action<string, string, int> progress;
        private readonly CancellationToken cancel;
        /// <summary>
        /// Set by BeginTrafficControl and cleared by EndTrafficControl; while true, ServiceTraffic
        /// sends the periodic packet and ReadTarget refuses to run.
        /// </summary>
        private bool controlled;
        private bool prepared;
        /// <summary>
        /// Set once by BeforeErase and never cleared here; from then on nonzero RPM aborts and
        /// cancellation is ignored in Receive.
        /// </summary>
        private bool erasePossible;
        /// <summary>
        /// Channel time at which ServiceTraffic next sends the periodic packet.
        /// </summary>
        private long keepAlive;
        private double? rpm;
        private double? battery;
        private int? batterySource;
        /// <summary>
        /// Far in the past so RpmAgeMs is large until a real engine-speed packet arrives.
        /// </summary>
        private long rpmAt = -100000L;
        internal bool CleanupWithoutCancellation { get; set; }
        /// <summary>
        /// True only for a reading of exactly 0 rpm received within the last 3000 ms.
        /// </summary>
        internal bool EngineStopped { get { return rpm.HasValue && rpm.Value == 0d && Now - rpmAt <= 3000L; } }
        private int TargetAddress {
            get {
                // EDC7 uses a fixed 18; other modules use their Tprog address, or 0 when none is
                // set.
                if (image.Module.Name == "EDC7") return 18;
                return image.Module.Tprog == null ? 0 : image.Module.Tprog.Address;
            }
        }
        internal VehicleProgrammingBus(Rp1210Channel channel, VehicleJournal journal, FlashImage image, VehicleTarget expected,
            Action<string, string, int> progress, CancellationToken cancel, string protocol = null) {
            this.channel = channel; log = journal; this.image = image; this.expected = expected; this.progress = progress; this.cancel = cancel; Wire = TpWire.J1939(image.Module, protocol);
        }

        public TpWire Wire { get; private set; }

        /// <summary>Adapter protocol switch mid-session.</summary>
        public void SwitchSpeed() {
            if (Wire.SpeedSwitch != "1M") throw new InvalidOperationException("Đường CAN này không có bước đổi tốc độ.");
            Report("speed", "CAN 1M: ECM đã nhận 6C 0A — đóng client, chờ 5000 ms, mở lại J1939:Baud=1000, chờ 2000 ms (TProg).", 0);
            // The 5000 and 2000 are the close and reopen waits named in the report above.
            channel.SwitchProtocol("J1939:Baud=1000", 5000, 2000);
            // Makes the next ServiceTraffic call send at once if traffic control is on, since the
            // reopened link has sent nothing yet.
            keepAlive = Now;
            Report("speed", "Adapter đã ở J1939:Baud=1000.", 0);
        }
        public long Now { get { return channel.Now; } }
        public DateTime SessionLocalTime { get { return localStart; } }
        public string Module { get { return image.Module.Name; } }
        public string ScenarioName { get { return "LIVE_RP1210_EXPERIMENTAL"; } }
        public bool IsLive { get { return true; } }
        internal byte[] RecoverySerial {
            get {
                if (expected == null || !expected.Recovery || string.IsNullOrEmpty(expected.RecoverySerialHex)) return null;
                string hex = expected.RecoverySerialHex.Replace("-", "").Trim();
                // Dashes are removed and each pair is parsed as hex, so "0A-1B" gives {0x0A,
                // 0x1B}; an odd last character is dropped, and any non-hex pair throws
                // FormatException.
                byte[] b = new byte[hex.Length / 2]; for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16); return b;
            }
        }
        /// <summary>
        /// The journal flag is false for tx, rx, ignore and progress kinds and true for all others;
        /// the progress callback gets every kind.
        /// </summary>
        public void Report(string kind, string detail, int bytes) { log.Record("flow", new { kind, detail, bytes }, kind != "tx" && kind != "rx" && kind != "ignore" && kind != "progress"); progress?.Invoke(kind, detail, bytes); }
        private void Observe(TpPacket p) {
            if (p == null) return;
            // An address claim sent from 249 whose NAME is not our own means a second device is
            // using the flasher's address.
            if (p.Source == 249 && p.Pgn == 60928 && !p.Data.SequenceEqual(Rp1210Channel.ClaimName)) throw new IOException("Địa chỉ máy flash 0xF9 bị thiết bị khác sử dụng.");
            // Bytes 3–4 are read little-endian at 0.125 rpm per bit, so raw 8000 gives 1000 rpm;
            // raw values of 64000 or more become null. rpmAt is updated even then.
            if (p.Source == 0 && p.Pgn == 61444 && p.Length >= 5) { int raw = p[3] | (p[4] << 8); rpm = raw < 64000 ? raw / 8.0 : (double?)null; rpmAt = Now; if (erasePossible && rpm.HasValue && rpm.Value != 0d) throw new IOException("ECM báo động cơ quay trong phiên ghi; dừng truyền."); }
            double? v = VehicleConnect.Battery(p);
            // The first source seen is kept; later readings are taken only from that source or
            // from address 0, which then becomes the source.
            if (v.HasValue && (batterySource == null || batterySource == p.Source || p.Source == 0)) { battery = v; batterySource = p.Source; }
        }
        private void ServiceTraffic() {
            // Runs only when the bus sends or receives, so a caller that does neither for more
            // than 5000 ms gets no refresh.
            if (controlled && Now >= keepAlive) { channel.Send(new TpPacket(0xDF00, 249, 255, new byte[] { 0xFF, 0xFF, 0xFF, 0x0F, 0xFF, 0xFF, 0xFF, 0xFF })); keepAlive = Now + 5000; }
        }
        public TpPacket Receive(int timeout) {
            // A negative timeout becomes 0, which means a single poll.
            long deadline = Now + Math.Max(0, timeout);
            while (true) {
                // Past the erase boundary, or during cleanup, cancellation is ignored so the
                // exchange is not cut off midway.
                if (!erasePossible && !CleanupWithoutCancellation) cancel.ThrowIfCancellationRequested();
                ServiceTraffic(); TpPacket p = channel.Poll(); if (p != null) { Observe(p); return p; } if (Now >= deadline) return null; Thread.Sleep(2);
            }
        }
        /// <summary>
        /// Waits in slices of at most 20 ms so packets are still observed and the periodic packet
        /// still goes out; received packets are discarded.
        /// </summary>
        public void Delay(int ms) { long until = Now + ms; while (Now < until) Receive((int)Math.Min(20, until - Now)); }
        /// <summary>
        /// Empties the queue before a new command so an old reply is not taken as the answer.
        /// Drained packets are still observed, and after 20000 packets it throws.
        /// </summary>
        public void BeginExchange() { for (int drained = 0; drained < 20000; drained++) { TpPacket p = channel.Poll(); if (p == null) return; Observe(p); ServiceTraffic(); } throw new IOException("Hàng đợi RP1210 không thoát hết; không gửi lệnh kế tiếp."); }
        public void Send(TpPacket p) { ServiceTraffic(); channel.Send(p); }
        /// <summary>
        /// For EDC7 the identity is read again before controlled is set, because ReadTarget throws
        /// once controlled is true. The first periodic packet follows about 50 ms later.
        /// </summary>
        public void BeginTrafficControl() { if (!prepared) throw new InvalidOperationException("Cần nhận dạng ECM trước TP mode."); if (image.Module.Name == "EDC7") VehicleTarget.RequireSame(expected, ReadTarget(), image); controlled = true; channel.Send(new TpPacket(0xDF00, 249, 255, new byte[] { 0x3C, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF })); keepAlive = Now + 50; }
        /// <summary>
        /// Does nothing if control was never started, so calling it twice is harmless.
        /// </summary>
        public void EndTrafficControl() { if (!controlled) return; controlled = false; channel.Send(new TpPacket(0xDF00, 249, 255, new byte[] { 0x7D, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF })); }
        public void BeforeErase() { if (!prepared || !controlled) throw new InvalidOperationException("Thiếu phiên đã kiểm tra."); erasePossible = true; log.Note("ERASE_BOUNDARY", "Từ đây ECM có thể bị xóa. Không tự khởi động lại hoặc tự chạy lại phiên khi lỗi."); }
        /// <summary>
        /// Returns true on the first packet from the target address, or false when the timeout
        /// passes without one.
        /// </summary>
        public bool WaitForEcmTraffic(int timeout) { BeginExchange(); long until = Now + timeout; while (Now < until) { TpPacket p = Receive((int)(until - Now)); if (p == null) break; if (p.Source == TargetAddress) return true; } return false; }
        public int VerifyMemory(FlashImage file) => 0;
        /// <summary>
        /// The fresh read gets the recovery fields from the expected target and a recomputed block
        /// reason. It is saved before RequireSame, so the journal keeps it even when the check
        /// throws.
        /// </summary>
        public void Prepare(FlashImage file) { if (file.SHA256 != image.SHA256) throw new InvalidOperationException("File phiên khác file đã chọn."); Report("preflight", "Đọc lại ECM và vòng tua trước khi vào chế độ lập trình…", 0); VehicleTarget after = ReadTarget(); if (expected != null) { after.Recovery = expected.Recovery; after.RecoverySerialHex = expected.RecoverySerialHex; after.WriteBlockReason = VehicleTarget.Check(after, image); } log.Save("target-before-write.json", after); VehicleTarget.RequireSame(expected, after, file); prepared = true; Report("preflight-ok", "Mã ECM và file cùng " + after.Calibration + " / " + after.Module + "; RPM = 0.", 0); }

        internal VehicleTarget ReadTarget() {
            if (controlled) throw new InvalidOperationException("Không dò định danh giữa phiên ghi.");
            BeginExchange();
            // Clears earlier readings so only values seen during this read count.
            rpm = null; rpmAt = -100000L; battery = null; batterySource = null;
            VehicleTarget target = new VehicleTarget { FileSHA256 = image.SHA256, SourceAddress = TargetAddress };
            long start = Now, deadline = Now + 12000;
            long nextBurst = Now;
            while (Now < deadline) {
                cancel.ThrowIfCancellationRequested();
                if (Now >= nextBurst) {
                    // Each request carries its PGN as three little-endian bytes. The address claim
                    // goes to 255, engine speed to 0, and the rest to the target. Bursts repeat
                    // every 4000 ms, so the 12 s window allows up to three.
                    foreach (int pgn in new[] { 60928, 65242, 65259, 65260, 61444 }) Send(new TpPacket(59904, 249, pgn == 61444 ? 0 : (pgn == 60928 ? 255 : TargetAddress), new[] { (byte)pgn, (byte)(pgn >> 8), (byte)(pgn >> 16) }));
                    nextBurst = Now + 4000;
                }
                TpPacket p = Receive(50);
                if (p != null && p.Source == TargetAddress) target.Heard = true;
                // The engine's NAME is kept separately only when the target is not address 0
                // itself.
                if (p != null && TargetAddress != 0 && p.Source == 0 && p.Pgn == 60928 && p.Length == 8 && (p.Destination == 249 || p.Destination == 255)) target.EngineAddressNameHex = Rp1210Channel.Hex(p.Data);
                if (p != null && p.Source == TargetAddress && (p.Destination == 249 || p.Destination == 255)) switch (p.Pgn) {
                    case 60928: if (p.Length == 8) target.AddressNameHex = Rp1210Channel.Hex(p.Data); break;
                    case 65242: {
                        // Bytes equal to 1 after the first byte become 0x2A before decoding, so
                        // Text trims them like asterisks.
                        string version = VehicleConnect.Text(p.Data.Select((b, i) => i > 0 && b == 1 ? (byte)0x2A : b).ToArray(), true);
                        string calibration = VehicleTarget.ReadCalibration(p.Data);
                        if (target.SoftwareId == null) {
                            target.SoftwareId = version;
                            target.Calibration = calibration;
                        } else if (!string.Equals(target.Calibration, calibration, StringComparison.Ordinal) && target.CodeConflict == null) {
                            target.CodeConflict = (target.Calibration ?? version) + " / " + (calibration ?? version);
                        }
                        break;
                    }
                    case 65259: target.ComponentId = Text(p.Data); break;
                    case 65260: target.Vin = Text(p.Data); break;
                }
                // The read ends early once all identity fields are present and the RPM is under 1
                // s old, if battery voltage was seen or 1.5 s have passed.
                if (target.AddressNameHex != null && target.Calibration != null && target.ComponentId != null && target.Vin != null && (TargetAddress == 0 || target.EngineAddressNameHex != null) && rpm.HasValue && Now - rpmAt < 1000 &&
                    (battery.HasValue || Now - start >= 1500)) break;
            }
            // Takes the first catalogue rule whose pattern matches the calibration; with no
            // calibration, no rule is looked up.
            NameRule rule = target.Calibration == null ? null : NavCatalog.Current.NameRules.FirstOrDefault(r => System.Text.RegularExpressions.Regex.IsMatch(target.Calibration, r.Pattern, System.Text.RegularExpressions.RegexOptions.CultureInvariant));
            // A target at address 18 whose calibration passes Edc7Images.IsCode is EDC7; otherwise
            // the module comes from the matched rule, or null.
            target.Module = TargetAddress == 18 && Edc7Images.IsCode(target.Calibration) ? "EDC7" : rule == null ? null : rule.Module;
            target.Rpm = rpm; target.RpmAgeMs = Now - rpmAt; target.ObservedUtc = DateTime.UtcNow.ToString("o");
            target.BatteryVolts = battery; target.BatterySource = batterySource;
            // Address 0 can answer Software ID without ever sending a NAME, and this note records
            // how such a target is bound instead.
            if (target.AddressNameHex == null && target.Calibration != null && TargetAddress == 0) {
                target.BindingNote = "ECM không phát J1939 NAME (đời không cài Address Claim); ràng buộc bằng Software ID 65242 trả riêng từ 0x00 và serial ECM trong TP Identity lúc ghi.";
            }
            target.WriteBlockReason = VehicleTarget.Check(target, image);
            return target;
        }
        /// <summary>
        /// Stops at the first 0xFF or 0 byte and trims spaces and asterisks from both ends.
        /// </summary>
        static string Text(byte[] b) => Encoding.ASCII.GetString(b.TakeWhile(x => x != 0xFF && x != 0).ToArray()).Trim(' ', '*');
    }
}
