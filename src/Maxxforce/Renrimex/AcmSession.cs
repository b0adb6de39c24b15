/*
 * Runs a single flash of the ACM module over a J1939 transport and records everything in a
 * SimulationResult. Run drives the fixed order of UDS steps through Exchange. Exchange sends each
 * request with SendRequest, which splits it into ISO 15765 frames, and reads the answer with
 * ReceiveResponse, which reassembles frames from address 0x55 and skips all other traffic. The
 * used and erasing flags are shared across these calls. used allows only one Run per instance;
 * erasing switches off cancellation checks once the erase has been sent. Every step passes through
 * Log, which blanks the bytes of security-key frames before they are recorded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Linq;

namespace MelviRo.Maxxforce.Renrimex
{
    /// <summary>
    /// ACM route: UDS (ISO 15765 framing) over J1939. Tool 0xF9 -> ACM 0x55 on PGN 0xDA00.
    /// Enter program mode, read the ECU variant, seed/key, erase, download each segment (34 / 36 / 37),
    /// end program mode (31 01 FF 01) and reset (11 01). Every reply must come from 0x55.
    /// The security key is never logged.
    /// </summary>
    internal sealed class AcmSession
    {
        /// <summary>
        /// The timeouts are in milliseconds. Block is the number of data bytes in each Transfer
        /// Data request, so a request is at most 2 + 1000 = 1002 bytes, the limit SendRequest
        /// accepts.
        /// </summary>
        internal const int Pgn = 0xDA00, Ecu = 0x55, Tool = 0xF9;
        internal const int Block = 1000, Default = 3000, KeyWait = 10000, EraseWait = 15000, Tries = 3;
        internal const int NrcRetries = 3, NrcRetryDelay = 100;
        internal const int AfterEnter = 2000, AfterReset = 5000;

        /// <summary>
        /// Maps negative response codes to their UDS names, for use in messages.
        /// </summary>
        static readonly Dictionary<int, string> Nrc = new Dictionary<int, string> {
            { 0x10, "generalReject" }, { 0x11, "serviceNotSupported" }, { 0x12, "subFunctionNotSupported" }, { 0x13, "incorrectMessageLengthOrInvalidFormat" },
            { 0x21, "busyRepeatRequest" }, { 0x22, "conditionsNotCorrect" }, { 0x24, "requestSequenceError" }, { 0x31, "requestOutOfRange" },
            { 0x33, "securityAccessDenied" }, { 0x35, "invalidKey" }, { 0x36, "exceedNumberOfAttempts" }, { 0x37, "requiredTimeDelayNotExpired" },
            { 0x70, "uploadDownloadNotAccepted" }, { 0x71, "transferDataSuspended" }, { 0x72, "generalProgrammingFailure" }, { 0x73, "wrongBlockSequenceCounter" } };
        /// <summary>
        /// Any code not in the table returns "NoErrorDescription" instead of throwing.
        /// </summary>
        internal static string NrcText(int code) { return Nrc.TryGetValue(code, out string n) ? n : "NoErrorDescription"; }

        readonly IProgrammingBus bus;
        readonly FlashImage image;
        readonly CancellationToken cancel;
        readonly SimulationResult result;
        /// <summary>
        /// used stops a second Run on the same instance.
        /// </summary>
        bool used, erasing; // while erasing, cancellation is no longer checked

        internal AcmSession(FlashImage image, IProgrammingBus bus, CancellationToken cancel)
        {
            this.image = image; this.bus = bus; this.cancel = cancel;
            // The result is filled in here, so even a session that stops at once returns the image
            // description, scenario and planned or skipped areas.
            result = new SimulationResult { Image = image.Describe(), Scenario = bus.ScenarioName, HardwareAccessed = bus.IsLive, PlannedAreas = image.AreaNames, SkippedAreas = image.SkippedAreas,
                                            Limitations = new[] { "TProg 4.11 ACM route (UDS / ISO 15765 on J1939, PGN 0xDA00 → 0x55); this app has NOT programmed an ACM on real hardware.",
                                                                  "Security key 27 06 follows TProg 4.11 (TEA over seed + 00 02 \"4.00\" + 6×00); RenriMex builds a different 16-byte key. Untested on a real ACM.",
                                                                  "Success means positive UDS responses (31 01 FF 01 + 11 01), not a flash readback or a verified boot. No automatic resume." } };
            if (bus.IsLive) result.Mode = "EXPERIMENTAL VEHICLE FLASH / RP1210";
        }

        void Log(string kind, string detail, byte[] frame = null)
        {
            var e = new SessionEvent { VirtualMilliseconds = bus.Now, Kind = kind, Detail = detail };
            if (frame != null)
            {
                // For a 27 06 (send key) frame, every byte after the two-byte header is set to
                // zero in the hex header, and the hash is replaced by "REDACTED". A hash of the
                // key could otherwise be checked against guesses.
                bool sec = frame.Length >= 2 && frame[0] == 0x27 && frame[1] == 0x06; // key frames are redacted
                // Only the first 24 bytes are kept as hex; the whole frame is represented by its
                // length and SHA-256.
                var h = frame.Take(24).ToArray();
                if (sec) for (int i = 2; i < h.Length; i++) h[i] = 0;
                e.Bytes = frame.Length; e.HeaderHex = BitConverter.ToString(h).Replace("-", ""); e.PayloadSHA256 = sec ? "REDACTED" : EnginePackage.Hash(frame);
            }
            result.Events.Add(e); bus.Report(kind, detail, result.AcknowledgedBytes);
        }

        void Send(byte[] can) { bus.Send(new TpPacket(Pgn, Tool, Ecu, can)); }
        /// <summary>
        /// A reply counts only if it has the expected PGN, comes from 0x55 and is addressed to
        /// 0xF9. The length check keeps p[0] readable by the callers.
        /// </summary>
        static bool FromEcu(TpPacket p) { return p != null && p.Pgn == Pgn && p.Source == Ecu && p.Destination == Tool && p.Length >= 1; }

        /// <summary>Sends a UDS request: up to 7 bytes as a single frame, longer ones as a first frame, then after the ACM's flow control the consecutive frames.</summary>
        bool SendRequest(byte[] req, int timeout)
        {
            // A single frame is a length byte followed by up to 7 bytes, so 1–7 byte requests go
            // here. For example, 10 02 becomes 02 10 02.
            if (req.Length < 8) { Send(new[] { (byte)req.Length }.Concat(req).ToArray()); return true; } // single frame
            if (req.Length > 1002) throw new InvalidOperationException("UDS request longer than TProg's 1002-byte limit.");
            // First frame: the upper nibble is 1, and the 12-bit length is split across the low
            // nibble and the next byte. For example, 1002 = 0x3EA gives 13 EA, then the first 6
            // payload bytes.
            Send(new[] { (byte)(0x10 | ((req.Length >> 8) & 0x0F)), (byte)(req.Length & 0xFF) }.Concat(req.Take(6)).ToArray());
            var deadline = bus.Now + timeout; bool fc = false;
            while (!fc && bus.Now < deadline)
            {
                // Waits at least 1 ms per call, so a deadline already near does not pass zero to
                // Receive. A null result ends the wait early.
                var p = bus.Receive((int)Math.Max(1, deadline - bus.Now));
                if (p == null) break;
                // Only a flow-control frame (upper nibble 3) from the ACM unblocks the rest. Its
                // block size and separation time are not read, and the rest of the request is sent
                // without pauses.
                if (FromEcu(p) && p[0] >> 4 == 3) fc = true;
            }
            if (!fc) return false;
            int sn = 0x21;
            // Consecutive frames carry 7 bytes each, starting at payload offset 6. The sequence
            // byte runs 0x21…0x2F and then wraps to 0x20. A 1002-byte request needs ceil(996/7) =
            // 143 consecutive frames.
            for (int off = 6; off < req.Length; off += 7) { Send(new[] { (byte)sn }.Concat(req.Skip(off).Take(7)).ToArray()); sn = sn + 1 >= 0x30 ? 0x20 : sn + 1; }
            return true;
        }

        /// <summary>Next UDS response to the given service, reassembling multi-frame replies; other traffic is ignored and responsePending keeps waiting.</summary>
        byte[] ReceiveResponse(byte sid, int timeout)
        {
            // pending holds a multi-frame reply while it is being built, total holds its announced
            // length, and sn holds the next expected consecutive-frame byte.
            var deadline = bus.Now + timeout; byte[] pending = null; int total = 0; int sn = 0x21;
            while (bus.Now < deadline)
            {
                // After the erase has been sent, cancellation is not honoured here, so a transfer
                // in progress is not abandoned between frames.
                if (!erasing) cancel.ThrowIfCancellationRequested();
                var p = bus.Receive((int)Math.Max(1, deadline - bus.Now));
                if (p == null) return null; // no reply within the wait
                if (!FromEcu(p)) { result.IgnoredReplies++; continue; }
                int kind = p[0] >> 4; byte[] r = null;
                // Single frame: the low nibble is the length. It must fit in the received packet,
                // or the frame is counted as ignored.
                if (kind == 0) { int len = p[0] & 0x0F; if (len < 1 || len > p.Length - 1) { result.IgnoredReplies++; continue; } r = p.Data.Skip(1).Take(len).ToArray(); }
                else if (kind == 1) {
                    if (p.Length < 8) { result.IgnoredReplies++; continue; }
                    // A first frame resets reassembly and answers with flow control 30 00 00. A
                    // block size of 0 asks the ACM to send all consecutive frames without further
                    // flow control.
                    total = ((p[0] & 0x0F) << 8) | p[1]; pending = p.Data.Skip(2).Take(Math.Min(6, total)).ToArray(); sn = 0x21; Send(new byte[] { 0x30, 0, 0, 0, 0, 0, 0, 0 });
                    if (pending.Length < total) continue; r = pending;
                }
                else if (kind == 2 && pending != null) {
                    // An out-of-order consecutive frame is not retried here. The exception passes
                    // through Exchange and ends Run as a stop.
                    if (p[0] != sn) { throw new InvalidOperationException("ACM gửi khung CF sai thứ tự (0x" + p[0].ToString("X2") + ", cần 0x" + sn.ToString("X2") + ")."); }
                    sn = sn + 1 >= 0x30 ? 0x20 : sn + 1;
                    // Takes only as many bytes as are still missing, so padding in the last
                    // consecutive frame is dropped.
                    pending = pending.Concat(p.Data.Skip(1).Take(total - pending.Length)).ToArray(); if (pending.Length < total) continue;
                    r = pending; pending = null;
                }
                else continue;
                Log("rx", "ACM reply", r);
                // A 7F negative reply for this service ends the wait, except for code 0x78
                // (response pending). That code is logged, and the loop keeps waiting until the
                // original deadline, which is not extended.
                if (r.Length >= 3 && r[0] == 0x7F && r[1] == sid) { if (r[2] == 0x78) Log("pending", "ACM: responsePending (0x78) — chờ tiếp trong cùng hạn như TProg."); else return r; }
                else if (r[0] == (byte)(sid + 0x40)) return r; else result.IgnoredReplies++;
            }
            return null;
        }

        /// <summary>One UDS step: sends the identical request up to <paramref name="tries"/> times; a negative response throws.</summary>
        byte[] Exchange(string step, byte[] req, int timeout = Default, int tries = Tries)
        {
            // Only timeouts lead to another attempt with the same bytes. A negative reply throws
            // at once, so a rejected step is never repeated here.
            for (int attempt = 1; attempt <= tries; attempt++)
            {
                if (!erasing) cancel.ThrowIfCancellationRequested();
                // The bus is told a new exchange is starting before each attempt, retries
                // included.
                bus.BeginExchange();
                Log("tx", step + (attempt > 1 ? " (lượt "+attempt+")" : ""), req);
                if (!SendRequest(req, timeout)) { Log("timeout", step + ": không có Flow Control trong " + timeout + " ms.", null); continue; }
                var r = ReceiveResponse(req[0], timeout);
                if (r == null) { Log("timeout", step + ": không trả lời trong " + timeout + " ms."); continue; }
                // The thrown code is the NRC byte, r[2]. ReceiveResponse returns 7F replies only
                // when they have at least 3 bytes.
                if (r[0] == 0x7F) throw new UdsNegativeException(step, r[2]);
                return r;
            }
            // Reached only after every attempt has timed out. Erase, for example, can take up to 3
            // × 15000 ms before this error.
            throw new InvalidOperationException(step + " - no response (" + tries + " × " + timeout + " ms).");
        }

        /// <summary>
        /// Big-endian, as the 4-byte address and size fields of the 34 request expect. For example,
        /// 0x00012345 gives 00 01 23 45.
        /// </summary>
        static byte[] Be4(int v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }

        /// <summary>Busy-waits the given number of microseconds.</summary>
        static void SpinMicro(int us)
        { long until = Stopwatch.GetTimestamp() + Stopwatch.Frequency * us / 1000000; while (Stopwatch.GetTimestamp() < until) Thread.SpinWait(20); }

        /// <summary>Runs the whole programming sequence once: program mode, variant, seed/key, erase, download, end program mode, reset. Cancel before the erase stops the session; no automatic resume.</summary>
        internal SimulationResult Run()
        {
            // used is set before any work, so a Run that fails still blocks a second call.
            if (used) throw new InvalidOperationException("A session can run only once.");
            used = true;
            try
            {
                cancel.ThrowIfCancellationRequested();
                if (bus.IsLive) RemoteAuthentication.CheckReady();
                // The check happens before Prepare or any traffic, so a mismatched image never
                // reaches the bus.
                if (bus.Module != image.Module.Name) throw new InvalidOperationException("Bus module differs from the file profile.");
                // The begin log lists only the segments of the first area, because only that area
                // is downloaded below.
                bus.Prepare(image); Log("begin", "ACM (UDS) theo TProg 4.11: PGN 0xDA00 · 0xF9 → 0x55 · " + string.Join(", ", image.Areas[0].Segments.Select(s => "0x" + s.Start.ToString("X") + "+" + s.Length.ToString("X"))) + ".");
                // Traffic control is started here and always ended in the finally block, even if a
                // later step throws.
                bus.BeginTrafficControl();

                Log("step", "Enter Program Mode"); Exchange("Enter Program Mode", new byte[] { 0x10, 0x02 });
                // The variant reply is not checked. The step only has to receive a positive 62
                // response.
                bus.Delay(AfterEnter); Log("step", "Read ECU Variant"); Exchange("Read ECU Variant", new byte[] { 0x22, 0x86, 0xCA });
                Log("step", "Request Seed"); var seedR = Exchange("Request Seed", new byte[] { 0x27, 0x05 });
                // A positive reply is 67 05 followed by the seed, so at least 6 bytes are needed
                // for a 4-byte seed at offsets 2–5.
                if (seedR.Length < 6) throw new InvalidOperationException("Request Seed: ACM trả seed ngắn hơn 4 byte.");
                byte[] seed = seedR.Skip(2).Take(4).ToArray();
                // A zero seed is only logged; the key is still calculated and sent.
                if (seed.All(x => x == 0)) Log("seed-zero", "ACM trả seed 00000000 (thường = đã mở khoá).");
                byte[] key = RemoteAuthentication.Calculate("maxx-acm", seed); // never logged, cleared after use
                // The finally block zeroes the key array even when the key exchange throws. The
                // key step waits up to KeyWait (10000 ms) per attempt.
                try { Log("step", "Send Calculated Key"); Exchange("Send Calulated Key", new byte[] { 0x27, 0x06 }.Concat(key).ToArray(), KeyWait); } finally { System.Array.Clear(key, 0, key.Length); }

                // EraseAttempted is set before the erase request. If anything fails from here on,
                // the live status is FLASH_STOPPED_RECOVERY_REQUIRED instead of
                // VEHICLE_STOPPED_BEFORE_ERASE.
                bus.BeforeErase(); result.EraseAttempted = true; result.FlashAllowed = bus.IsLive;
                erasing = true; // from here on cancellation is no longer checked
                Log("step", "Erase Flash Memory (tối đa " + EraseWait + " ms × " + Tries + " như TProg)"); Exchange("Erase Flash Memory", new byte[] { 0x31, 0x01, 0xFF, 0x00 }, EraseWait);
                Log("step", "Downloading in Progress");
                foreach (var seg in image.Areas[0].Segments)
                {
                    // 34 00 44: no compression or encryption, and 4-byte address plus 4-byte
                    // length fields, followed by the segment start and size.
                    Exchange("Down Load Request", new byte[] { 0x34, 0x00, 0x44 }.Concat(Be4(seg.Start)).Concat(Be4(seg.Length)).ToArray());
                    int seq = 0;
                    for (int off = 0; off < seg.Length; off += Block)
                    {
                        int take = Math.Min(Block, seg.Length - off);
                        // The block sequence counter starts at 1 and wraps with & 0xFF. A
                        // 2500-byte segment is sent as 1000, 1000 and 500 bytes with counters 01,
                        // 02 and 03; after FF comes 00.
                        byte[] transfer = new[] { (byte)0x36, (byte)((seq + 1) & 0xFF) }.Concat(seg.Copy(off, take)).ToArray();
                        int nr = 0;
                        for (;;)
                        {
                            // Only NRC 0x71 is retried, up to NrcRetries times with a 100 ms
                            // pause, re-sending the same block and counter. Any other NRC, or a
                            // fourth 0x71, ends the session.
                            try { Exchange("Transfer Data", transfer); break; }
                            catch (UdsNegativeException nx) when (nx.Code == 0x71 && nr < NrcRetries) { Log("nrc-71", "ACM transferDataSuspended (0x71): gửi lại khối sau " + NrcRetryDelay + " ms như TProg."); bus.Delay(NrcRetryDelay); }
                            nr++;
                        }
                        // Acknowledged bytes count only blocks that got a positive 76 reply.
                        result.AcknowledgedBytes += take; bus.Report("progress", "Downloading in Progress", result.AcknowledgedBytes);
                        SpinMicro(500);
                        seq++;
                    }
                    // CompletedAreas is set to 1 after each segment's 37 succeeds.
                    Exchange("Down Load End", new byte[] { 0x37 }); result.CompletedAreas = 1;
                }
                // Success here is taken from the positive replies to 31 01 FF 01 and 11 01.
                // VerifiedBytes comes from whatever check the bus performs.
                Log("step", "End Programming Mode"); Exchange("End Program Mode", new byte[] { 0x31, 0x01, 0xFF, 0x01 });
                Exchange("ECU Reset", new byte[] { 0x11, 0x01 }); Log("step", "Reset Module and Disconnect — chờ " + AfterReset + " ms như TProg.");
                bus.Delay(AfterReset);
                result.VerifiedBytes = bus.VerifyMemory(image);
                result.Status = bus.IsLive ? "FLASH_ACKNOWLEDGED_NEEDS_VEHICLE_CHECK" : "SIMULATION_VERIFIED";
                Log("complete", "-- Successful Programming -- (UDS ACK 31 01 FF 01 + 11 01). Chưa xác minh khởi động hoặc đọc lại flash.");
            }
            catch (OperationCanceledException) { result.Status = bus.IsLive ? "VEHICLE_CANCELLED" : "SIMULATION_CANCELLED"; result.Failure = "Cancelled; no automatic resume."; Log("cancel", result.Failure); }
            catch (Exception ex) { result.Status = bus.IsLive ? (result.EraseAttempted ? "FLASH_STOPPED_RECOVERY_REQUIRED" : "VEHICLE_STOPPED_BEFORE_ERASE") : "SIMULATION_STOPPED"; result.Failure = ex.Message; Log("stop", result.Failure); }
            finally
            {
                if (bus.IsLive) RemoteAuthentication.EndOperation();
                // A failure to end traffic control does not replace the earlier outcome; its
                // message is appended to Failure.
                try { bus.EndTrafficControl(); } catch (Exception ex) { result.Failure += " / Kết thúc DM13: " + ex.Message; }
            }
            return result;
        }
    }
}
