using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelviRo.Maxxforce.Renrimex
{
    /// <summary>Fault the in-memory ECM plays during the data transfer.</summary>
    internal enum EcmScenario
    {
        /// <summary>Every request answered once, in order.</summary>
        Normal,
        /// <summary>Before one block's acknowledgement the ECM repeats the previous one.</summary>
        StaleAck,
        /// <summary>One block is answered with the acknowledgement of a block not yet sent.</summary>
        OutOfOrder,
        /// <summary>From one block on the ECM stores the data but its replies are lost.</summary>
        LostReply
    }

    /// <summary>
    /// The ECM held in memory, speaking the TP protocol of RenrimexSession on the plan's wire, on a
    /// virtual clock: a send takes its frame time, a reply is due after the ECM's latency (an erase
    /// after its erase time), and a wait with nothing due moves the clock by the whole timeout.
    /// Nothing touches an adapter or a vehicle.
    /// </summary>
    internal sealed class OfflineEcmBus
    {
        const int Latency = 2, EraseTime = 1200, ParameterBytes = 16;
        readonly FlashImage image;
        readonly TpWire wire;
        readonly byte[] memory;
        readonly bool[] written;
        readonly int mask, faultBlock;
        readonly Queue<KeyValuePair<long, TpPacket>> replies = new Queue<KeyValuePair<long, TpPacket>>();
        readonly Dictionary<int, byte[][]> info = new Dictionary<int, byte[][]>();
        readonly Dictionary<byte, int> counters = new Dictionary<byte, int> { { 43, 0 }, { 44, 0 }, { 45, 0 } };
        readonly HashSet<byte> erased = new HashSet<byte>();
        readonly byte[] serial = { 0x4D, 0x52, 0x0A, 0x51 };
        readonly byte[][] parameters;
        readonly Random random = new Random();
        byte[] seed;
        bool controlled, mode, unlocked, lost;
        int rangeStart = -1, rangeLength, received, nextSeq, blocks;

        internal OfflineEcmBus(FlashImage image, EcmScenario scenario = EcmScenario.Normal)
        {
            this.image = image; Scenario = scenario;
            wire = RenrimexSession.PlanWire(image);
            mask = (1 << (8 * (wire.TransferPrefix - 3))) - 1;
            int size = image.Module.Areas.SelectMany(a => a.Ranges ?? new MemoryRange[0]).Select(r => r.End + 1)
                .Concat(image.Areas.SelectMany(a => a.Segments).Select(s => s.Start + s.Length)).DefaultIfEmpty(0).Max();
            memory = new byte[size]; written = new bool[size];
            // The fault falls on the second data block (the first when the plan has only one).
            int total = image.Areas.SelectMany(a => a.Segments).Sum(s => (s.Length + wire.TransferBytes - 1) / wire.TransferBytes);
            faultBlock = Math.Min(1, Math.Max(0, total - 1));
            // Contents of the simulated ECM: block 2 the engine serial, 66–70 calibration data,
            // 85 the VIN; EDC7 keeps four parameter records that erasing CALIBRATION wipes.
            info[2] = new[] { Encoding.ASCII.GetBytes("470HM2U0000001") };
            for (int b = 66; b <= 70; b++) info[b] = Enumerable.Range(0, b % 3 + 1).Select(l => new byte[] { (byte)b, (byte)l, 0x00, (byte)(b * l) }).ToArray();
            info[85] = new[] { Encoding.ASCII.GetBytes("1HTSIMULATED00001") };
            parameters = Enumerable.Range(0, image.Module.Name == "EDC7" ? 4 : 0).Select(i => Enumerable.Range(0, ParameterBytes).Select(k => (byte)(i * 31 + k * 7 + 1)).ToArray()).ToArray();
        }

        internal long Now { get; private set; }
        internal DateTime SessionLocalTime { get; } = DateTime.Now;
        internal string Module { get { return image.Module.Name; } }
        internal EcmScenario Scenario { get; private set; }
        internal string SerialHex { get { return RenrimexSession.Hex(serial); } }

        /// <summary>
        /// Simulator's own key rule, shared only by this in-memory ECM and RenrimexSession on a
        /// simulated bus: each seed byte mixed with the wire seed and its position. It is no
        /// ECM's algorithm; a live bus asks the host's online service (RemoteAuthentication).
        /// </summary>
        internal static byte[] SimulatorKey(byte[] seed, long wireSeed)
        {
            var key = new byte[8];
            for (int i = 0; i < 8; i++) key[i] = (byte)((seed[i] ^ (byte)(wireSeed >> (8 * (i & 1)))) + 0x5A * (i + 1));
            return key;
        }

        internal void BeginTrafficControl() { controlled = true; }
        internal void EndTrafficControl() { controlled = false; }

        /// <summary>The ECM broadcasts whenever it is not held in TP mode.</summary>
        internal bool WaitForEcmTraffic(int timeout)
        {
            if (!mode) { Now += Latency; return true; }
            Now += Math.Max(0, timeout); return false;
        }

        internal TpPacket Receive(int timeout)
        {
            long until = Now + Math.Max(0, timeout);
            if (replies.Count > 0 && replies.Peek().Key <= until) { var r = replies.Dequeue(); Now = Math.Max(Now, r.Key); return r.Value; }
            Now = until; return null;
        }

        /// <summary>Bytes of the plan the memory holds, written this session and equal to the plan.</summary>
        internal int VerifyMemory(FlashImage plan)
        {
            int same = 0;
            foreach (var seg in plan.Areas.SelectMany(a => a.Segments))
            {
                byte[] want = seg.Copy(0, seg.Length);
                for (int i = 0; i < want.Length; i++) { int at = seg.Start + i; if (at < memory.Length && written[at] && memory[at] == want[i]) same++; }
            }
            return same;
        }

        void Reply(int pgn, params byte[] data) { Reply(Now + Latency, pgn, data); }
        void Reply(long due, int pgn, byte[] data)
        {
            if (lost) return;
            replies.Enqueue(new KeyValuePair<long, TpPacket>(due, new TpPacket(pgn, wire.Destination, 0xF9, data)));
        }

        byte[] Ack(int seq, byte status)
        {
            var a = new List<byte> { RenrimexSession.Data, status };
            for (int i = wire.TransferPrefix - 4; i >= 0; i--) a.Add((byte)(seq >> (8 * i)));
            return a.ToArray();
        }

        bool InArea(int start, int length)
        {
            return image.Module.Areas.SelectMany(a => a.Ranges ?? new MemoryRange[0]).Any(r => start >= r.Start && start + length - 1 <= r.End);
        }

        internal void Send(TpPacket p)
        {
            Now += 1 + p.Length / 32;
            if (p.Source != wire.Source || p.Destination != wire.Destination || p.Length < 1) return;
            byte[] d = p.Data; byte cmd = d[0], sub = d.Length > 1 ? d[1] : (byte)0;
            if (p.Pgn == RenrimexSession.PpPgn)
            {
                // Read-only parameter request: block, level → level count and data (count 0: no block).
                if (cmd != RenrimexSession.PpRead || d.Length < 3) return;
                byte[][] levels; info.TryGetValue(d[1], out levels);
                int count = levels == null ? 0 : levels.Length;
                Reply(p.Pgn, new byte[] { cmd, d[1], d[2], (byte)count }.Concat(d[2] < count ? levels[d[2]] : new byte[0]).ToArray());
                return;
            }
            if (p.Pgn != wire.Pgn) return;
            switch (cmd)
            {
                case RenrimexSession.Mode:
                    if (sub == RenrimexSession.ExitMode) { mode = unlocked = false; Reply(p.Pgn, cmd, 0); }
                    // TP mode only under traffic control and only with the wire's enter subtype.
                    else if (sub == wire.EnterSub && controlled) { mode = true; Reply(p.Pgn, cmd, (byte)wire.ModeStatus); }
                    else Reply(p.Pgn, cmd, 0);
                    break;
                case RenrimexSession.Identity:
                    // Outside TP mode only the serial; in TP mode also Product ID and the STR/CAL/PA counters.
                    var id = new List<byte> { cmd, 0 }; id.AddRange(serial);
                    if (mode) { id.AddRange(Encoding.ASCII.GetBytes("SIM-" + Module.PadRight(4).Substring(0, 4))); foreach (byte a in new byte[] { 43, 44, 45 }) { id.Add((byte)(counters[a] >> 8)); id.Add((byte)counters[a]); } }
                    Reply(p.Pgn, id.ToArray());
                    break;
                case RenrimexSession.Seed:
                    if (!mode) { Reply(p.Pgn, cmd, 0x22); break; }
                    seed = new byte[8]; random.NextBytes(seed);
                    Reply(p.Pgn, new byte[] { cmd, 0, wire.H1, wire.H2, 0, 0, 0, 0 }.Concat(seed).ToArray());
                    break;
                case RenrimexSession.Key:
                    unlocked = mode && seed != null && d.Length >= 16 && d.Skip(8).Take(8).SequenceEqual(SimulatorKey(seed, wire.Seed));
                    Reply(p.Pgn, cmd, (byte)(unlocked ? 0 : 0x35));
                    break;
                case RenrimexSession.ParamRead:
                    if (!mode) { Reply(p.Pgn, cmd, sub, 0x22); break; }
                    Reply(p.Pgn, new byte[] { cmd, sub, 0, (byte)parameters.Length }.Concat(sub < parameters.Length ? parameters[sub] : new byte[0]).ToArray());
                    break;
                case RenrimexSession.ParamWrite:
                    bool fits = unlocked && sub < parameters.Length && d.Length == 2 + ParameterBytes;
                    if (fits) parameters[sub] = d.Skip(2).ToArray();
                    Reply(p.Pgn, cmd, sub, (byte)(fits ? 0 : 0x31));
                    break;
                case RenrimexSession.Erase:
                    var area = image.Module.Areas.FirstOrDefault(a => a.Id == sub);
                    if (!unlocked || area == null) { Reply(p.Pgn, cmd, sub, (byte)(unlocked ? 0x31 : 0x33)); break; }
                    foreach (var r in area.Ranges ?? new MemoryRange[0]) for (int i = r.Start; i <= r.End && i < memory.Length; i++) { memory[i] = 0xFF; written[i] = false; }
                    if (area.Name == "CALIBRATION") foreach (var prm in parameters) for (int i = 0; i < prm.Length; i++) prm[i] = 0xFF;
                    erased.Add(sub);
                    Reply(Now + EraseTime, p.Pgn, new byte[] { cmd, sub, 0 });
                    break;
                case RenrimexSession.Range:
                    int start = d.Length >= 10 ? d[2] << 24 | d[3] << 16 | d[4] << 8 | d[5] : -1, length = d.Length >= 10 ? d[6] << 24 | d[7] << 16 | d[8] << 8 | d[9] : 0;
                    bool ok = unlocked && erased.Contains(sub) && length > 0 && start >= 0 && InArea(start, length);
                    if (ok) { rangeStart = start; rangeLength = length; received = 0; nextSeq = 0; } else rangeStart = -1;
                    Reply(p.Pgn, cmd, sub, (byte)(ok ? 0 : 0x31));
                    break;
                case RenrimexSession.Data:
                    Block(p.Pgn, d);
                    break;
                case RenrimexSession.Logistics:
                    bool known = unlocked && counters.ContainsKey(sub) && d.Length >= 8;
                    if (known) counters[sub]++;
                    Reply(p.Pgn, cmd, sub, (byte)(known ? 0 : 0x31));
                    break;
            }
        }

        /// <summary>
        /// A data block is the next in the open range, or the last one again (a resend after a
        /// lost reply), written at the range position its number gives.
        /// </summary>
        void Block(int pgn, byte[] d)
        {
            int prefix = wire.TransferPrefix;
            if (d.Length <= prefix || d[1] != wire.H1 || d[2] != wire.H2 || rangeStart < 0) { Reply(pgn, Ack(0, 0x31)); return; }
            int seq = 0; for (int i = 3; i < prefix; i++) seq = seq << 8 | d[i];
            bool again = seq == ((nextSeq - 1) & mask) && received > 0;
            if (seq != nextSeq && !again) { Reply(pgn, Ack(seq, 0x24)); return; }
            int n = d.Length - prefix, at = again ? received - n : received;
            if (at < 0 || at + n > rangeLength) { Reply(pgn, Ack(seq, 0x31)); return; }
            for (int i = 0; i < n; i++) { memory[rangeStart + at + i] = d[prefix + i]; written[rangeStart + at + i] = true; }
            if (again) { Reply(pgn, Ack(seq, 0)); return; }
            received += n; nextSeq = (nextSeq + 1) & mask;
            if (blocks++ == faultBlock)
                switch (Scenario)
                {
                    case EcmScenario.StaleAck: Reply(pgn, Ack((seq - 1) & mask, 0)); break;
                    case EcmScenario.OutOfOrder: Reply(pgn, Ack((seq + 1) & mask, 0)); return;
                    case EcmScenario.LostReply: lost = true; return;
                }
            Reply(pgn, Ack(seq, 0));
        }
    }
}
