using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelviRo.Maxxforce.Renrimex
{
    /// <summary>
    /// RenriMex TP route on the wire of the plan: J1939 (tool 0xF9 → ECM on the wire's PGN) or J1708
    /// (MID 182 → ECM MID). Traffic control, TP mode 6C, TP identity 70 (ECM serial), seed 79 /
    /// key 7A, EDC7 parameters 76 saved durably before erase, erase 72 per area, range 80 and data
    /// blocks 81 each paired with its own acknowledgement, logistics 75, EDC7 parameters written
    /// back 78 and read again, exit 6C 31. Every reply is paired with its request; key bytes are
    /// never logged.
    /// </summary>
    internal sealed class RenrimexSession
    {
        /// <summary>Read-only parameter requests (dlcGet "172" lines) go on this PGN; TP identity on the wire's PGN.</summary>
        internal const int PpPgn = 0xFFDD;
        internal const byte PpRead = 0x01, Mode = 0x6C, ExitMode = 0x31, Identity = 0x70, Erase = 0x72, Logistics = 0x75, ParamRead = 0x76, ParamWrite = 0x78,
                            Seed = 0x79, Key = 0x7A, Range = 0x80, Data = 0x81;
        internal const int Default = 3000, DefaultErase = 35000, Tries = 3, AfterExit = 5000, MaxParameters = 64;
        /// <summary>Parameter blocks read for the ECM information: 2 (engine serial), then 66–99 (85/0 is the VIN).</summary>
        internal static readonly int[] InfoBlocks = new[] { 2 }.Concat(Enumerable.Range(66, 34)).ToArray();

        readonly FlashImage image;
        readonly IProgrammingBus bus;
        readonly CancellationToken cancel;
        readonly Action<string, object> saveDurable;
        readonly byte[] recoverySerial;
        readonly TpWire wire;
        readonly SimulationResult result;
        readonly int mask;
        bool used, erasing; // while erasing, cancellation is no longer checked

        /// <summary>
        /// recoverySerial is the serial an interrupted ECM must report before anything is erased;
        /// without it the session takes VehicleProgrammingBus.RecoverySerial.
        /// </summary>
        internal RenrimexSession(FlashImage image, IProgrammingBus bus, CancellationToken cancel, Action<string, object> saveDurable, byte[] recoverySerial = null)
        {
            this.image = image; this.bus = bus; this.cancel = cancel; this.saveDurable = saveDurable; this.recoverySerial = recoverySerial;
            wire = bus is IWireBus w && w.Wire != null ? w.Wire : PlanWire(image);
            // The block counter after the 0x81 byte and H1 H2 fills the rest of the prefix: two
            // bytes on CAN, one on ATA.
            mask = (1 << (8 * (wire.TransferPrefix - 3))) - 1;
            result = new SimulationResult { Image = image.Describe(), Scenario = bus.ScenarioName, HardwareAccessed = bus.IsLive, PlannedAreas = image.AreaNames, SkippedAreas = image.SkippedAreas,
                                            Limitations = new[] { "RenriMex TP route (" + wire + "); this app has NOT programmed an ECM on real hardware.",
                                                                  bus.IsLive ? "Security key from the host's online service (8 bytes)." : "Simulation: the in-memory ECM and this session share the simulator's own key rule; a real ECM needs the host's online security service.",
                                                                  "Success means every block acknowledged and TP mode left cleanly, not a flash readback or a verified boot. No automatic resume." } };
            if (bus.IsLive) result.Mode = "EXPERIMENTAL VEHICLE FLASH / RP1210";
        }

        /// <summary>The wire a bus without its own uses: J1708 for a plan built for ATA, otherwise J1939.</summary>
        internal static TpWire PlanWire(FlashImage image) { return image.TprogAta ? TpWire.J1708(image.Module) : TpWire.J1939(image.Module, null); }

        /// <summary>TProg profile of the module, or the profile RenriMex content and EDC7 plans name.</summary>
        TprogProfile Profile { get { return image.Module.Tprog ?? TprogProfiles.ByName(image.Recognition == null ? null : image.Recognition.SuggestedModule) ?? TprogProfiles.ByName(image.Module.Name); } }
        int TpTimeout { get { return image.Module.TpTimeout > 0 ? image.Module.TpTimeout : Default; } }
        int EraseTimeout { get { return image.Module.EraseTimeout > 0 ? image.Module.EraseTimeout : DefaultErase; } }

        internal static string Hex(IEnumerable<byte> b) { return Rp1210Channel.Hex(b.ToArray()); }
        static byte[] Be4(int v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }

        /// <summary>
        /// Frames 79 / 7A / 7B / 6E carry eight secret bytes at +8 and 77 at +9, as the channels
        /// redact them: zeroed in the logged header, and no payload hash.
        /// </summary>
        internal static bool Redact(byte[] h, int length)
        {
            if (h.Length == 0) return false;
            int at = h[0] == 0x77 ? 9 : h[0] == 0x79 || h[0] == 0x7A || h[0] == 0x7B || h[0] == 0x6E ? 8 : -1;
            if (at < 0 || length < at + 8) return false;
            for (int i = at; i < at + 8 && i < h.Length; i++) h[i] = 0;
            return true;
        }

        void Log(string kind, string detail, byte[] frame = null)
        {
            var e = new SessionEvent { VirtualMilliseconds = bus.Now, Kind = kind, Detail = detail };
            if (frame != null)
            {
                var h = frame.Take(24).ToArray();
                bool secret = Redact(h, frame.Length);
                e.Bytes = frame.Length; e.HeaderHex = Hex(h); e.PayloadSHA256 = secret ? "REDACTED" : EnginePackage.Hash(frame);
            }
            result.Events.Add(e); bus.Report(kind, detail, result.AcknowledgedBytes);
        }

        void Send(int pgn, byte[] data) { bus.Send(new TpPacket(pgn, wire.Source, wire.Destination, data)); }

        /// <summary>
        /// Only the ECM of the wire counts: same PGN and source, addressed to the tool or global.
        /// ATA frames are not filtered on the destination (TpWire.Short).
        /// </summary>
        bool FromEcu(TpPacket p, int pgn) { return p != null && p.Pgn == pgn && p.Source == wire.Destination && (wire.Short || p.Destination == wire.Source || p.Destination == 0xFF) && p.Length >= 2; }

        /// <summary>Next reply to the command that <paramref name="paired"/> accepts; any other traffic is counted as ignored.</summary>
        byte[] Receive(int pgn, byte command, Func<byte[], bool> paired, int timeout)
        {
            long deadline = bus.Now + timeout;
            while (bus.Now < deadline)
            {
                if (!erasing) cancel.ThrowIfCancellationRequested();
                var p = bus.Receive((int)Math.Max(1, deadline - bus.Now));
                if (p == null) return null;
                if (!FromEcu(p, pgn)) { result.IgnoredReplies++; continue; }
                if (p[0] != command || !paired(p.Data)) { result.IgnoredReplies++; Log("ignore", "Bỏ qua phản hồi không thuộc lệnh đang chờ (0x" + command.ToString("X2") + ").", p.Data); continue; }
                Log("rx", "ECM trả lời", p.Data);
                return p.Data;
            }
            return null;
        }

        /// <summary>
        /// One TP step: the identical request up to Tries times while no paired reply comes. A
        /// paired reply whose status byte is not <paramref name="ok"/> stops at once.
        /// </summary>
        byte[] Exchange(string step, byte[] req, Func<byte[], bool> paired, int timeout, int statusAt, int ok)
        {
            for (int attempt = 1; attempt <= Tries; attempt++)
            {
                if (!erasing) cancel.ThrowIfCancellationRequested();
                bus.BeginExchange();
                Log("tx", step + (attempt > 1 ? " (lượt " + attempt + ")" : ""), req);
                Send(wire.Pgn, req);
                var r = Receive(wire.Pgn, req[0], paired, timeout);
                if (r == null) { Log("timeout", step + ": không trả lời trong " + timeout + " ms."); continue; }
                if (r.Length <= statusAt || r[statusAt] != ok)
                    throw new InvalidOperationException(step + ": ECM từ chối (0x" + (r.Length <= statusAt ? "--" : r[statusAt].ToString("X2")) + ").");
                return r;
            }
            throw new InvalidOperationException(step + " - no response (" + Tries + " × " + timeout + " ms).");
        }

        /// <summary>
        /// An acknowledgement counts only for the block just sent. One for an earlier block (a
        /// stale ACK) is ignored; one for a block not yet sent is refused and stops the session.
        /// </summary>
        bool Acknowledges(byte[] r, int seq)
        {
            if (r.Length < wire.TransferPrefix - 1) return false;
            int s = 0; for (int i = 2; i < wire.TransferPrefix - 1; i++) s = s << 8 | r[i];
            if (s == seq) return true;
            if (((s - seq) & mask) <= mask / 2) { result.IgnoredReplies++; throw new InvalidOperationException("ECM xác nhận khối 0x" + s.ToString("X") + " chưa gửi (đang chờ 0x" + seq.ToString("X") + "): phản hồi sai thứ tự, dừng."); }
            return false;
        }

        byte[][] ReadParameters()
        {
            var list = new List<byte[]>();
            for (int i = 0, count = 1; i < count && i < MaxParameters; i++)
            {
                byte index = (byte)i;
                var r = Exchange("Read Parameter " + i, wire.Simple(ParamRead, index), x => x.Length >= 3 && x[1] == index, TpTimeout, 2, 0);
                // Reply: 76, index, status, record count, record bytes.
                count = r.Length >= 4 ? r[3] : 0;
                if (i < count) list.Add(r.Skip(4).ToArray());
            }
            return list.ToArray();
        }

        /// <summary>Runs the whole sequence once. Cancel before the erase stops the session; no automatic resume.</summary>
        internal SimulationResult Run()
        {
            if (used) throw new InvalidOperationException("A session can run only once.");
            used = true;
            bool inMode = false;
            try
            {
                cancel.ThrowIfCancellationRequested();
                if (bus.IsLive) RemoteAuthentication.CheckReady();
                if (bus.Module != image.Module.Name) throw new InvalidOperationException("Bus module differs from the file profile.");
                bus.Prepare(image); Log("begin", "RenriMex TP: " + wire + " · " + FlashImage.AreaLabel(image.AreaNames) + " · " + image.TotalBytes.ToString("N0") + " byte.");
                bus.BeginTrafficControl();

                Log("step", "Vào TP mode (6C " + wire.EnterSub.ToString("X2") + ")");
                inMode = true;
                Exchange("Enter TP Mode", wire.Mode(true), r => true, TpTimeout, 1, wire.ModeStatus);
                if (wire.SpeedSwitch != null)
                {
                    var speed = bus as ISpeedBus;
                    if (speed == null) throw new InvalidOperationException("Bus này không đổi được tốc độ (" + wire.SpeedSwitch + ").");
                    speed.SwitchSpeed(); result.SpeedSwitched = true;
                }

                Log("step", "Đọc TP Identity");
                var id = Exchange("TP Identity", wire.Simple(Identity, 0), r => true, TpTimeout, 1, 0);
                if (id.Length < 6) throw new InvalidOperationException("TP Identity: ECM trả thiếu serial.");
                byte[] serial = id.Skip(2).Take(4).ToArray();
                result.EcmSerialHex = Hex(serial);
                Log("identity", "Serial ECM " + result.EcmSerialHex + (id.Length >= 20 ? " · Product ID " + EcmInfoReport.Ascii(id, 6, 8) + " · STR/CAL/PA TT " + (id[14] << 8 | id[15]) + "/" + (id[16] << 8 | id[17]) + "/" + (id[18] << 8 | id[19]) : ""));
                byte[] expected = recoverySerial ?? (bus is VehicleProgrammingBus v ? v.RecoverySerial : null);
                if (expected != null && !expected.SequenceEqual(serial))
                    throw new InvalidOperationException("Serial ECM " + result.EcmSerialHex + " khác serial hộp dở dang " + Hex(expected) + ". Dừng trước khi xóa.");

                Log("step", "Xác thực (seed / key)");
                var seedReply = Exchange("Request Seed", wire.Simple(Seed, 1), r => true, TpTimeout, 1, 0);
                if (seedReply.Length < 16) throw new InvalidOperationException("Request Seed: ECM trả seed ngắn hơn 8 byte.");
                byte[] seed = seedReply.Skip(8).Take(8).ToArray();
                byte[] key = bus.IsLive ? RemoteAuthentication.Calculate("maxx-tp", seed.Concat(Be4((int)wire.Seed)).ToArray()) : OfflineEcmBus.SimulatorKey(seed, wire.Seed);
                byte[] keyFrame = new byte[] { Key, 1, wire.H1, wire.H2, 0, 0, 0, 0 }.Concat(key).ToArray();
                // The key and its frame are cleared in finally, so they are wiped even when the
                // exchange throws.
                try { Exchange("Send Key", keyFrame, r => true, TpTimeout, 1, 0); }
                finally { Array.Clear(key, 0, key.Length); Array.Clear(keyFrame, 0, keyFrame.Length); Array.Clear(seed, 0, seed.Length); }

                byte[][] parameters = null;
                if (image.Module.Name == "EDC7")
                {
                    if (saveDurable == null) throw new InvalidOperationException("EDC7: chưa có nơi lưu parameter bền; dừng trước khi xóa.");
                    Log("step", "EDC7: đọc parameter trước khi xóa");
                    parameters = ReadParameters();
                    if (parameters.Length == 0) throw new InvalidOperationException("EDC7: ECM không trả parameter nào; dừng trước khi xóa.");
                    saveDurable("edc7-parameters.json", parameters.Select((p, i) => new { Index = i, DataHex = Hex(p) }).ToArray());
                    Log("durable", "EDC7: " + parameters.Length + " parameter đã lưu bền trước khi xóa.");
                }

                cancel.ThrowIfCancellationRequested();
                // EraseAttempted is set before the first erase goes out, so any later failure on a
                // live bus is reported as needing recovery.
                bus.BeforeErase(); result.EraseAttempted = true; result.FlashAllowed = bus.IsLive;
                erasing = true; // from here on cancellation is no longer checked
                foreach (var area in image.Areas)
                {
                    byte aid = area.Definition.Id; string name = area.Definition.Name;
                    Log("step", "Xóa " + name + " (vùng " + aid + ", tối đa " + EraseTimeout + " ms × " + Tries + ")");
                    Exchange("Erase " + name, wire.Simple(Erase, aid), r => r.Length >= 3 && r[1] == aid, EraseTimeout, 2, 0);
                    Log("step", "Truyền dữ liệu " + name + ": " + area.Segments.Length + " dải, khối " + wire.TransferBytes + " byte");
                    foreach (var seg in area.Segments)
                    {
                        Exchange("Range 0x" + seg.Start.ToString("X6") + "+" + seg.Length.ToString("X"), new[] { Range, aid }.Concat(Be4(seg.Start)).Concat(Be4(seg.Length)).ToArray(), r => r.Length >= 3 && r[1] == aid, TpTimeout, 2, 0);
                        int seq = 0;
                        for (int off = 0; off < seg.Length; off += wire.TransferBytes, seq = (seq + 1) & mask)
                        {
                            int take = Math.Min(wire.TransferBytes, seg.Length - off), s = seq;
                            var block = new List<byte> { Data, wire.H1, wire.H2 };
                            for (int i = wire.TransferPrefix - 4; i >= 0; i--) block.Add((byte)(seq >> (8 * i)));
                            block.AddRange(seg.Copy(off, take));
                            Exchange("Transfer Data", block.ToArray(), r => Acknowledges(r, s), TpTimeout, 1, 0);
                            result.AcknowledgedBytes += take; bus.Report("progress", "Truyền dữ liệu " + name, result.AcknowledgedBytes);
                        }
                    }
                    result.CompletedAreas++;
                }

                var t = bus.SessionLocalTime;
                Log("step", "Logistics: ngày giờ phiên " + t.ToString("yyyy-MM-dd HH:mm:ss") + " cho " + FlashImage.AreaLabel(image.AreaNames));
                foreach (var area in image.Areas)
                {
                    byte aid = area.Definition.Id;
                    Exchange("Logistics " + area.Definition.Name, new[] { Logistics, aid, (byte)(t.Year % 100), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second }, r => r.Length >= 3 && r[1] == aid, TpTimeout, 2, 0);
                }

                if (parameters != null)
                {
                    Log("step", "EDC7: ghi lại " + parameters.Length + " parameter");
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        byte index = (byte)i;
                        Exchange("Restore Parameter " + i, new[] { ParamWrite, index }.Concat(parameters[i]).ToArray(), r => r.Length >= 3 && r[1] == index, TpTimeout, 2, 0);
                    }
                    var back = ReadParameters();
                    if (back.Length != parameters.Length || back.Where((p, i) => !p.SequenceEqual(parameters[i])).Any())
                        throw new InvalidOperationException("EDC7: parameter đọc lại khác bản đã lưu.");
                    Log("parameters", "EDC7: " + back.Length + " parameter đọc lại khớp bản đã lưu.");
                }

                Log("step", "Thoát TP mode (6C 31)");
                Exchange("Exit TP Mode", wire.Mode(false), r => true, TpTimeout, 1, 0);
                inMode = false;
                var profile = Profile;
                result.KeyCycleRequired = profile != null && profile.RebootMessage;
                if (result.KeyCycleRequired) Log("key-cycle", "Tắt khoá rồi bật lại (như TProg) trước khi đọc lại ECM.");
                result.VerifiedBytes = bus.VerifyMemory(image);
                if (!bus.IsLive && result.VerifiedBytes != image.TotalBytes)
                    throw new InvalidOperationException("ECM mô phỏng giữ " + result.VerifiedBytes.ToString("N0") + " / " + image.TotalBytes.ToString("N0") + " byte đúng kế hoạch.");
                result.Status = bus.IsLive ? "FLASH_ACKNOWLEDGED_NEEDS_VEHICLE_CHECK" : "SIMULATION_VERIFIED";
                Log("complete", "Mọi khối đã được ECM xác nhận và đã thoát TP mode. Chưa xác minh khởi động hoặc đọc lại flash.");
            }
            catch (OperationCanceledException) { result.Status = bus.IsLive ? "VEHICLE_CANCELLED" : "SIMULATION_CANCELLED"; result.Failure = "Cancelled; no automatic resume."; Log("cancel", result.Failure); }
            catch (Exception ex) { result.Status = bus.IsLive ? (result.EraseAttempted ? "FLASH_STOPPED_RECOVERY_REQUIRED" : "VEHICLE_STOPPED_BEFORE_ERASE") : "SIMULATION_STOPPED"; result.Failure = ex.Message; Log("stop", result.Failure); }
            finally
            {
                // Stopped before the erase: TP mode is left without waiting, so the ECM is not held.
                if (inMode && !result.EraseAttempted) { try { Send(wire.Pgn, wire.Mode(false)); Log("tx", "Exit TP Mode", wire.Mode(false)); } catch (Exception ex) { result.Failure += " / Thoát TP: " + ex.Message; } }
                if (bus.IsLive) RemoteAuthentication.EndOperation();
                try { bus.EndTrafficControl(); } catch (Exception ex) { result.Failure += " / Kết thúc DM13: " + ex.Message; }
            }
            // Without a key cycle the ECM restarts by itself; hearing it again is noted, not required.
            if (result.Failure == null && !result.KeyCycleRequired && !result.SpeedSwitched)
            {
                try { bool back = bus.WaitForEcmTraffic(AfterExit); Log(back ? "ecm-back" : "ecm-quiet", back ? "ECM đã phát lại trên bus sau TP mode." : "ECM chưa phát lại trong " + AfterExit + " ms sau TP mode."); }
                catch (Exception ex) { Log("ecm-quiet", "Không nghe lại ECM: " + ex.Message); }
            }
            return result;
        }

        /// <summary>
        /// Read-only ECM information: the TP identity outside programming mode (serial), then the
        /// parameter blocks on the PP PGN, level by level up to the count each block reports.
        /// Nothing is written; PP and TP mode are not entered.
        /// </summary>
        internal void ReadEcmInfo(EcmInfo info)
        {
            cancel.ThrowIfCancellationRequested();
            var id = Request(wire.Pgn, wire.Simple(Identity, 0), Identity, r => r.Length >= 6 && r[1] == 0, info);
            if (id != null) { info.TpIdentityRead = true; info.Serial = Hex(id.Skip(2).Take(4)); info.IdentityData = Hex(id.Skip(2)); info.IdentityReplyHex = Hex(id); }
            else info.TpSkipped = "ECM did not answer the TP identity request; the ECM serial was not read.";
            foreach (int block in InfoBlocks)
            {
                if (info.Stopped != null) break;
                for (int level = 0; level < 32; level++)
                {
                    int b = block, l = level;
                    var r = Request(PpPgn, new byte[] { PpRead, (byte)b, (byte)l, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, PpRead, x => x.Length >= 4 && x[1] == b && x[2] == l, info);
                    if (r == null) { info.Stopped = "ECM stopped answering parameter requests at block " + b + "/" + l + "."; break; }
                    // The fourth byte is the number of levels the block has; 0 means no such block.
                    if (l >= r[3]) break;
                    info.Parameters.Add(new EcmInfoRecord { Block = b, Level = l, TotalHex = r[3].ToString("X2"), DataHex = Hex(r.Skip(4)), ReplyHex = Hex(r) });
                    if (l + 1 >= r[3]) break;
                }
            }
            info.Vin = info.Value(85, 0); info.EngineSerial = info.Value(2, 0);
            bus.Report("ecm-info", "ECM information: " + info.Parameters.Count + " parameters, " + info.Requests + " requests" + (info.Serial != null ? ", serial " + info.Serial : "") + ".", 0);
        }

        /// <summary>One read-only request and its paired reply, or null after one wait.</summary>
        byte[] Request(int pgn, byte[] req, byte command, Func<byte[], bool> paired, EcmInfo info)
        {
            bus.BeginExchange();
            Send(pgn, req); info.Requests++;
            return Receive(pgn, command, paired, TpTimeout);
        }
    }
}
