using System;

namespace MelviRo.Maxxforce.Renrimex
{
    // Tham số đường truyền TProg 4.11 theo loại ECM: J1939 (CAN) hoặc J1708 / ATAHS.
    internal sealed class TpWire
    {
        internal const int J1708Pgn = 0x1708;
        internal string Name;
        internal bool Ata;
        internal int Pgn;
        internal int Destination;
        internal int Source;
        internal long Seed;
        internal byte H1;                          // '0' J1939, '9' ATA
        internal byte H2;                          // '5' J1939, '7' ATA
        internal byte EnterSub;                    // 0x30 mặc định, 0x05 sửa 500k, 0x0A 1M
        internal int ModeStatus;                   // khung enter trả: 2 (ATA) / 3 (CAN)
        internal int TransferBytes;                // 0x81 range-phase blockSize
        internal int TransferPrefix;               // bỏ đầu khung trong khối dữ liệu
        internal bool Short;                       // enter/simple 2 byte không lọc địa chỉ
        internal string SpeedSwitch;               // lệnh tốc độ trong phiên ("1M" / "305")
        internal string ConnectProtocol;
        internal bool HighSpeed;

        // CAN: nguồn 0xF9, PGN / địa chỉ / seed theo loại; khối 0x81 theo CanBlock (mặc định 1000).
        internal static TpWire J1939(ModuleDefinition m, string protocol)
        {
            // Without a profile, EDC7 and other module names fall back to fixed values. The only
            // EDC7 difference is PGN 0xFFE7, address 0x12 and seed 0xBEE5.
            var h = m.Tprog;
            if (h == null)
                return new TpWire { Name = "J1939", Pgn = m.Name == "EDC7" ? 0xFFE7 : 0xFFDE,
                    Destination = m.Name == "EDC7" ? 0x12 : 0x00, Source = 0xF9,
                    Seed = m.Name == "EDC7" ? 0xBEE5 : 0xCFA7, H1 = 0x30, H2 = 0x35,
                    EnterSub = 0x30, ModeStatus = 3, TransferBytes = 1000, TransferPrefix = 5 };
            // CAN 1M chỉ với loại có Can1M: lệnh enter 0x0A, kênh mở tại 250k. Sửa 500k
            // (Mode05At500) dùng lệnh enter 0x05.
            bool c1m = protocol == TprogSpeed.Can1M && h.Can1M;
            // ConnectProtocol is derived with a null api. For CAN this is enough because only the
            // 1M selector is remapped.
            return new TpWire { Name = c1m ? "J1939 1M" : "J1939", Pgn = h.Pgn,
                Destination = h.Address, Source = 0xF9, Seed = h.Seed,
                H1 = 0x30, H2 = 0x35,
                EnterSub = (byte)(c1m ? 0x0A
                    : h.Mode05At500 && protocol == "J1939:Baud=500" ? 0x05 : 0x30),
                ModeStatus = 3, TransferBytes = h.CanBlock > 0 ? h.CanBlock : 1000,
                TransferPrefix = 5, SpeedSwitch = c1m ? "1M" : null,
                ConnectProtocol = TprogSpeed.ChannelProtocol(protocol, null) };
        }

        // ATA: PGN 0x1708, nguồn B6, seed CFA7, '9' '7', khung 2 byte, trả 0x02, khối 100 byte.
        // ATAHS: enter 0x7D (IC* dùng 0x09); adapter không có ATAHS sẵn đổi qua lệnh 305.
        internal static TpWire J1708(ModuleDefinition m, string protocol = null, string api = null)
        {
            // Destination = MID của loại (mặc định 0x80).
            byte mid = m.Tprog != null ? m.Tprog.Mid : (byte)0x80;
            bool hs = protocol == TprogSpeed.AtaHs;
            if (hs)
            {
                // The J1708 wire is built only after Block allows ATAHS. If Block refuses, it
                // throws instead of silently falling back.
                var block = TprogSpeed.Block(protocol, api, m.Tprog);
                if (block != null) throw new InvalidOperationException(block);
            }
            bool native = hs && TprogSpeed.NativeAtahs(api);
            return new TpWire { Name = hs ? "ATAHS" : "J1708", Ata = true, HighSpeed = hs,
                Pgn = J1708Pgn, Destination = mid, Source = Rp1210J1708Channel.ToolMid, Seed = 0xCFA7,
                H1 = 0x39, H2 = 0x37, EnterSub = hs && !TprogSpeed.IsIc(api) ? (byte)0x7D : (byte)0x09,
                ModeStatus = 2, Short = true, TransferBytes = 100, TransferPrefix = 4,
                ConnectProtocol = TprogSpeed.ChannelProtocol(protocol ?? TprogSpeed.Ata, api),
                SpeedSwitch = hs && !native ? "305" : null };
        }

        internal byte[] Mode(bool enter)
        {
            // Short ATA frames are two bytes, 6C then sub. Exit always sends 0x31 no matter what
            // EnterSub is.
            if (Short)
                return new[] { RenrimexSession.Mode, enter ? EnterSub : RenrimexSession.ExitMode };
            var p = TpPackets.Mode(enter);
            // Overwrites the sub byte of the shared CAN packet so 1M and 500k use their own enter
            // code.
            if (enter) p[1] = EnterSub;
            return p;
        }

        internal byte[] Simple(byte command, byte subtype)
        {
            return Short ? new[] { command, subtype } : TpPackets.Simple(command, subtype);
        }

        public override string ToString()
        {
            // ATA prints MID then destination, while CAN prints PGN → destination. The seed is
            // printed in decimal.
            return Name + (Ata ? " MID 0x" : " PGN 0x" + Pgn.ToString("X4") + " → 0x") + Destination.ToString("X2")
                + " · seed " + Seed + " · '" + (char)H1 + (char)H2 + "' · 0x81 " + TransferBytes
                + " byte" + (SpeedSwitch == "1M" ? " · 6C 0A → 1M" : SpeedSwitch == "305" ? " · 6C 7D → lệnh 305" : HighSpeed ? " · client ATAHS" : "");
        }
    }

    internal sealed class J1708Frame { internal int Mid; internal byte[] Data; }
}
