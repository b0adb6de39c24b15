using System.Linq;

namespace MelviRo.Maxxforce.Renrimex
{
    // 18 loại phân loại (TProg 4.11). Mỗi loại: các dải PA/STR/CAL, con trỏ bảng CRC-16,
    // đường nối ATA / CAN và hướng ghi riêng (Route "renrimex" / "uds") nếu có.
    internal static class TprogProfiles
    {
        /// <summary>
        /// Each profile lists ranges as flat start/end pairs with inclusive ends. Profiles with no
        /// Cal/Str arrays rely on Route instead, and Create rejects them unless Writable holds.
        /// </summary>
        internal static readonly TprogProfile[] All = new[]
        {
            new TprogProfile { Id = 0, Name = "CEC 1.0", Ata = true,
                Cal = R(0x10000, 0x1FFFF), Str = R(0x20040, 0x7FFFF),
                CrcT = 0x20140, CrcS = 0x20144 },
            new TprogProfile { Id = 1, Name = "CEC 1.1", Ata = true,
                Cal = R(0x60040, 0x7FFEF), Str = R(0xC040, 0xDFEF, 0x10000, 0x5FFEF),
                CrcT = 0xC140, CrcS = 0xC144 },
            new TprogProfile { Id = 2, Name = "IDM2", Ata = true, Mid = 0x8F, Pgn = 0xFFDF,
                Cal = R(0x10040, 0x1FFEF), Str = R(0x8040, 0xDFEF, 0x20000, 0x2FFEF),
                CrcT = 0x8140, CrcS = 0x8144, NameCheck = false, IdmSplit = true },
            new TprogProfile { Id = 3, Name = "ECM2", Ata = true,
                Cal = R(0x60040, 0x7FFEF), Str = R(0x10040, 0x5FFEF),
                CrcT = 0x10140, CrcS = 0x10144 },
            new TprogProfile { Id = 4, Name = "ECM-VW", Ata = true, Can = true, Pgn = 0xFFDE,
                Cal = R(0xC0040, 0xDFFEF), Str = R(0x10040, 0x5FFFF), Pa = R(0x60000, 0x6FFEF),
                CrcT = 0x10140, CrcS = 0x10144, PaInStrOnAta = true },
            new TprogProfile { Id = 5, Name = "ECM-VW-1", Ata = true, Can = true, Pgn = 0xFFDE,
                Cal = R(0xC0040, 0xE7FEF), Str = R(0x10040, 0x5FFFF), Pa = R(0x60000, 0x6FFEF),
                CrcT = 0x10140, CrcS = 0x10144, PaInStrOnAta = true },
            new TprogProfile { Id = 6, Name = "ECM-32", Route = "renrimex", Ata = true, Can = true,
                Pgn = 0xFFDE, RebootMessage = true },
            new TprogProfile { Id = 7, Name = "EDC7", Route = "renrimex", Can = true,
                Pgn = 0xFFE7, Address = 0x12, Seed = 0xBEE5, RebootMessage = true },
            new TprogProfile { Id = 8, Name = "HICM", Can = true, Pgn = 0xFFE9, Address = 0x3D,
                Seed = 0xB663,
                Cal = R(0x70000, 0x83FFF), Str = R(0x10000, 0x6FFFF),
                CalWhole = true,                // TProg: filterArchive START_ADDRESS 70000
                CanBlock = 1000 },              // Global.DEFAULT_CAN_BLOCK_SIZE
            new TprogProfile { Id = 9, Name = "EIM", Ata = true, Can = true, Pgn = 0xFFDE,
                Cal = R(0x60040, 0x7FFEF), Str = R(0x10040, 0x4FFEF),
                CrcT = 0x10140, CrcS = 0x10144, PaInStrOnAta = true },
            new TprogProfile { Id = 10, Name = "EDC17", Can = true, Pgn = 0xFFDE,
                Cal = R(0x180000, 0x2BFFFF), Str = R(0x20000, 0x17FFFF), Pa = R(0x4000, 0x13FFF),
                Fill = 0x00, PaSelectable = true, Sleep15 = true, RebootMessage = true, Can1M = true },
            new TprogProfile { Id = 11, Name = "EDC17-3.5.x", Can = true, Pgn = 0xFFDE,
                Cal = R(0x200000, 0x2FFFFF), Str = R(0x20000, 0x1FFFFF), Pa = R(0x4000, 0x13FFF),
                Fill = 0x00, PaSelectable = true, Sleep15 = true, Mode05At500 = true,
                RebootMessage = true, Can1M = true },
            new TprogProfile { Id = 12, Name = "NS7 (V152)", Can = true, Pgn = 0xFFDE,
                Cal = R(0x40000, 0xFFFFF), Str = R(0x100000, 0x2DFFFF), Pa = R(0x20000, 0x3FFFF),
                PaSelectable = true, RebootMessage = true, Can1M = true },
            new TprogProfile { Id = 13, Name = "DCU", Can = true, Pgn = 0xFFE9, Address = 0x3D,
                Seed = 0xB663,
                Cal = R(0x20000, 0x3FFFF), Str = R(0x80000, 0x177FFF), Pa = R(0x0000, 0xFFFF),
                Fill = 0x00, PaSelectable = true, CalWhole = true },
            new TprogProfile { Id = 14, Name = "MX1", Can = true, Pgn = 0xFFDE,
                Cal = R(0x810000, 0x81FFFF, 0x820000, 0x93FFFF),
                Str = R(0x20000, 0x1FFFFF, 0x940000, 0x9FFFFF), Pa = R(0x0000, 0xFD03),
                Fill = 0x00, PaSelectable = true, Sleep15 = true, EraseTimeout = 6000,
                RebootMessage = true, Can1M = true },
            new TprogProfile { Id = 15, Name = "NS8 (Daewoo)", Ata = true, Can = true,
                Pgn = 0xFFDE,
                Cal = R(0x840000, 0x8BFF3F), Str = R(0x20000, 0x3FFBF,
                    0xC0000, 0x3DFFBF, 0x400000, 0x47FFFF),
                RebootMessage = true, Can1M = true },
            new TprogProfile { Id = 16, Name = "NS9 (I367)", Route = "renrimex", Ata = true,
                Can = true, Pgn = 0xFFDE, RebootMessage = true },
            new TprogProfile { Id = 17, Name = "ACM", Route = "uds", Can = true, Pgn = 0xDA00,
                Address = 0x55, Str = R(0x1080, 0x3FFF, 0x4100, 0xFFFF, 0x40000, 0x2FFFFF),
                NameCheck = false, EraseTimeout = 15000, RebootMessage = true },
        };

        /// <summary>
        /// Lets a table entry write R(a, b, c, d) for an int[] of pairs. An odd trailing value is
        /// ignored by Pairs in TprogImage.
        /// </summary>
        static int[] R(params int[] v) { return v; }

        /// <summary>
        /// Matching is exact and case-sensitive on Name. An unknown name returns null, and
        /// TprogImage.Create turns that null into an error.
        /// </summary>
        internal static TprogProfile ByName(string name)
        {
            // Names are unique in All, so the first match is the only one.
            return All.FirstOrDefault(p => p.Name == name);
        }
    }
}
