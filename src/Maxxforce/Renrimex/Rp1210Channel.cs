/*
 * Owns one RP1210 J1939 client connection for a single thread and converts frames to and from
 * RP1210 J1939 buffers. The constructor connects, sends setup commands and an address claim. Every
 * later call checks that the channel is open and that it runs on the creating thread. Each driver
 * call is written to the journal, with 8 bytes of certain frames blanked first. Nonzero driver
 * codes become IOExceptions, except for tolerated read errors and undecodable frames: Poll counts
 * those and returns null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
namespace MelviRo.Maxxforce.Renrimex {
    internal sealed class Rp1210Channel : IDisposable {
        /// <summary>
        /// Eight-byte NAME copied into the address-claim command right after source address 249.
        /// </summary>
        internal static readonly byte[] ClaimName = { 0, 0, 0x40, 0x9F, 0, 0x81, 0, 0 };
        private readonly IRp1210Api api;
        private readonly VehicleJournal log;
        private readonly byte[] buffer = new byte[4096];
        /// <summary>
        /// Captured at construction. CheckOwner rejects calls from any other thread.
        /// </summary>
        private readonly int owner = Thread.CurrentThread.ManagedThreadId;
        private readonly Func<long> testClock;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private short client = -1, device;
        private bool disposed;
        private int quietFrames;
        /// <summary>
        /// Milliseconds come from the injected test clock when one is given, otherwise from the
        /// stopwatch started at construction.
        /// </summary>
        internal long Now { get { return testClock != null ? testClock() : clock.ElapsedMilliseconds; } }
        internal Rp1210Channel(IRp1210Api api, short device, string protocol, VehicleJournal journal, Func<long> testClock = null) {
            this.api = api; this.log = journal; this.testClock = testClock;
            try {
                // Only explicit 250k, explicit 500k or plain J1939 are accepted here; 1000k is
                // reached only through SwitchProtocol. Any failure disposes the api before
                // rethrowing.
                if (protocol != "J1939:Baud=250" && protocol != "J1939:Baud=500" && protocol != "J1939") throw new ArgumentException("Chọn rõ tốc độ J1939.");
                this.device = device; Open(protocol);
            } catch { Dispose(); throw; }
        }
        private void Open(string protocol) {
            short connected = api.Connect(device, protocol); log.Record("ClientConnect", new { device, protocol, code = connected }, true);
            // Connect returns a client id in 0..127 on success; any other value is an error code
            // and is explained in the exception.
            if (connected < 0 || connected > 127) throw new Rp1210ConnectException(connected, "Không kết nối được adapter: " + Rp1210Codes.Explain(api, connected));
            client = connected; Command(3, new byte[0]); Command(16, new byte[1]);
            short time = api.Command(27, client, new byte[4]); log.Record("SendCommand", new { number = 27, data = "00000000", code = time }, true);
            // Command 27 is accepted with result 0 or 143, unlike Command, which accepts only 0.
            if (time != 0 && time != 143) throw new IOException("Đặt thời gian J1939: " + api.Explain(time));
            // Claim buffer: byte 0 is address 249, the only source Encode allows. Bytes 1-8 hold
            // the NAME and byte 9 stays zero.
            byte[] claim = new byte[10]; claim[0] = 249; Buffer.BlockCopy(ClaimName, 0, claim, 1, 8); Command(19, claim);
        }
        internal void SwitchProtocol(string protocol, int before, int after) {
            CheckOwner();
            if (protocol != "J1939:Baud=1000") throw new ArgumentException("Chỉ đổi sang J1939:Baud=1000.");
            // Sets client to -1 right after disconnecting, so a failed reopen leaves CheckOwner
            // treating the channel as closed. The two sleeps are the caller's settle times before
            // and after reconnecting.
            short disconnected = api.Disconnect(client); client = -1; log.Record("ClientDisconnect", new { code = disconnected, reason = "speed switch 1M (TProg 0x401820)" }, true);
            Thread.Sleep(before); Open(protocol); Thread.Sleep(after);
        }
        private void CheckOwner() { if (disposed || client < 0) throw new ObjectDisposedException("RP1210"); if (owner != Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("RP1210 chỉ có một luồng sở hữu."); }
        /// <summary>
        /// The command is journaled durably before its result is checked, so failed commands still
        /// appear in the log.
        /// </summary>
        internal void Command(short number, byte[] data) { CheckOwner(); short result = api.Command(number, client, data); log.Record("SendCommand", new { number, data = Hex(data), code = result }, true); if (result != 0) throw new IOException("Lệnh driver " + number + ": " + Rp1210Codes.Explain(api, result)); }
        private static string SafeHex(byte[] b, int offset) {
            // Masks a copy, never the caller's buffer. When the byte at offset is one of the
            // listed values, 8 bytes are zeroed: starting 9 bytes in for 0x77, starting 8 bytes in
            // for the others. Example: Send uses offset 6, so a 0x77 frame needs 23 bytes and has
            // indices 15-22 cleared.
            if (b.Length >= offset + 17 && (b[offset] == 0x79 || b[offset] == 0x7A || b[offset] == 0x7B || b[offset] == 0x6E || b[offset] == 0x77)) { byte[] c = (byte[])b.Clone(); Array.Clear(c, offset + (b[offset] == 0x77 ? 9 : 8), 8); return Hex(c); }
            if (b.Length >= offset + 16 && (b[offset] == 0x79 || b[offset] == 0x7A || b[offset] == 0x7B || b[offset] == 0x6E)) { byte[] c = (byte[])b.Clone(); Array.Clear(c, offset + 8, 8); return Hex(c); }
            return Hex(b);
        }
        internal static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", ""); }
        /// <summary>
        /// Rejects PGNs above 18 bits, any source other than 249, destinations outside 0..255 and
        /// payloads outside 1..1785. For PGNs whose PF byte is below 240, the low byte is cleared
        /// because the destination travels separately; e.g. 0xEF12 is sent as 0xEF00. The header is
        /// 3 little-endian PGN bytes, then a byte of 6 plus 0x80 when the destination is 255, then
        /// source and destination.
        /// </summary>
        internal static byte[] Encode(TpPacket p) { if (p.Pgn < 0 || p.Pgn > 0x3FFFF || p.Source != 249 || p.Destination < 0 || p.Destination > 255 || p.Length < 1 || p.Length > 1785) throw new InvalidDataException("Khung J1939 ngoài giới hạn."); int wire = (p.Pgn >> 8 & 255) < 240 ? p.Pgn & 0x3FF00 : p.Pgn; return new byte[] { (byte)wire, (byte)(wire >> 8), (byte)(wire >> 16), (byte)(6 | (p.Destination == 255 ? 128 : 0)), (byte)p.Source, (byte)p.Destination }.Concat(p.Data).ToArray(); }
        /// <summary>
        /// The PGN is read from bytes 4-6, source from byte 8, destination from byte 9 and data
        /// from byte 10. n must cover that 10-byte header plus 1 to 1785 data bytes. PGNs whose PF
        /// byte is below 240 have their low byte cleared, as in Encode.
        /// </summary>
        internal static TpPacket Decode(byte[] b, int n) { if (n < 11 || n > 1795 || n > b.Length) throw new InvalidDataException("Khung RP1210 J1939 thiếu header hoặc quá dài."); int pgn = b[4] | b[5] << 8 | b[6] << 16; if (pgn > 0x3FFFF) throw new InvalidDataException("PGN không hợp lệ."); if ((pgn >> 8 & 255) < 240) pgn &= 0x3FF00; return new TpPacket(pgn, b[8], b[9], b.Skip(10).Take(n - 10).ToArray()); }
        /// <summary>
        /// Frames on the session PGN whose first data byte has high nibble 2 are continuation
        /// frames and are not logged one by one. Each successful one only increments quietFrames,
        /// which is written as a single TX_CF_BURST before the next ordinary frame. A failed
        /// continuation send is still logged with its frame.
        /// </summary>
        internal void Send(TpPacket p) { CheckOwner(); byte[] packet = Encode(p); bool continuation = p.Pgn == AcmSession.Pgn && p.Length > 0 && p[0] >> 4 == 0x2; if (!continuation && quietFrames > 0) { log.Record("TX_CF_BURST", new { frames = quietFrames }); quietFrames = 0; } if (!continuation) log.Record("TX_ATTEMPT", new { frame = SafeHex(packet, 6), pgn = p.Pgn, source = p.Source, destination = p.Destination }); short result = api.Send(client, packet); if (!continuation) log.Record("TX_RESULT", new { code = result }); else if (result != 0) log.Record("TX_RESULT", new { code = result, frame = SafeHex(packet, 6) }); else quietFrames++; if (result != 0) throw new IOException("Gửi RP1210: " + api.Explain(result)); }
        internal int OddFrames { get; private set; }
        internal int ToleratedReadErrors { get; private set; }
        /// <summary>
        /// Codes 139, 140 and 141 are tolerated with either sign.
        /// </summary>
        internal static bool TolerableRead(short code) { int error = Math.Abs((int)code); return error == 139 || error == 140 || error == 141; }
        /// <summary>
        /// Returns null for no data, a tolerated read error or a frame that Decode rejects. The
        /// last two increment ToleratedReadErrors or OddFrames, so callers can tell them apart from
        /// silence. Any other negative code throws.
        /// </summary>
        internal TpPacket Poll() { CheckOwner(); short n = api.Read(client, buffer); if (n == 0) return null; if (n < 0) { bool tolerable = TolerableRead(n); log.Record("RX_ERROR", new { code = n, tolerable, detail = api.Explain(n) }, true); if (tolerable) { ToleratedReadErrors++; return null; } throw new IOException("Đọc RP1210: " + api.Explain(n)); } log.Record("RX", new { code = n, frame = SafeHex(buffer.Take(Math.Min(n, buffer.Length)).ToArray(), 10) }); try { return Decode(buffer, n); } catch (InvalidDataException ex) { OddFrames++; log.Record("RX_ODD", new { code = n, detail = ex.Message }, true); return null; } }
        /// <summary>
        /// Sets disposed first, so a second call does nothing. api.Dispose runs in finally even
        /// when the disconnect code is nonzero and its IOException propagates.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; try { if (client >= 0) { short code = api.Disconnect(client); client = -1; log.Record("ClientDisconnect", new { code }, true); if (code != 0) throw new IOException("Driver chưa xác nhận đóng kết nối: " + api.Explain(code)); } } finally { api.Dispose(); } }
    }
}
