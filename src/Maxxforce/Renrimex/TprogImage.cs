using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MelviRo.Maxxforce.Renrimex
{
    // Ngữ pháp file TProg 4.11 theo loại phân loại.
    internal static class TprogImage
    {
        internal const string AtaProtocol = "J1708";

        static InvalidDataException Incompatible(string why)
        {
            return new InvalidDataException("Bin file and module type incompatible (TProg): "
                + why + ". Chọn đúng loại ECM theo nhãn hộp hoặc đúng file.");
        }

        /// <summary>
        /// Reads four little-endian bytes, for example 40 01 02 00 gives 0x20140. The caller must
        /// check p + 4 &lt;= length first.
        /// </summary>
        static long Le32(byte[] b, long p)
        {
            return b[p] | (long)b[p + 1] << 8 | (long)b[p + 2] << 16 | (long)b[p + 3] << 24;
        }

        // TProg: lấy tên file đến dấu chấm đầu, bỏ thư mục, viết hoa (Verifier.getBinName).
        internal static string BinName(string name)
        {
            // A null name becomes the empty string, so the result is "" rather than an exception.
            string n = Path.GetFileName(name ?? "");
            int dot = n.IndexOf('.');
            // Cuts at the first dot, not the last, so "A1B.V2.bin" gives "A1B".
            if (dot >= 0) n = n.Substring(0, dot);
            var sb = new StringBuilder();
            // Only ASCII a-z is upper-cased, by subtracting 32. Other letters pass through
            // unchanged, independent of culture.
            foreach (char c in n) sb.Append(c >= 'a' && c <= 'z' ? (char)(c - 32) : c);
            return sb.ToString();
        }

        // Tìm tên file (mã 1252) trong nội dung BIN.
        internal static bool ContainsName(byte[] b, string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var needle = Encoding.GetEncoding(1252).GetBytes(name);
            // The <= includes the start position where the name ends exactly at the last byte.
            for (int i = 0; i <= b.Length - needle.Length; i++)
            {
                int j = 0; while (j < needle.Length && b[i + j] == needle[j]) j++;
                if (j == needle.Length) return true;
            }
            return false;
        }

        // CRC-16 của TProg: đọc bảng dải và giá trị khởi đầu theo con trỏ của loại, tính lại
        // CRC-16 (đa thức ngược A001) rồi ghi vào bảng TRONG BẢN SAO TẠM để đóng gói; file gốc
        // giữ nguyên.
        internal static string FixCrc(byte[] b, TprogProfile p)
        {
            // A profile with both pointers zero has no CRC table, and the caller treats null as
            // "no CRC step".
            if (p.CrcT == 0 && p.CrcS == 0) return null;
            long size = b.Length;
            // Each check runs before its read: pointer slots, then the table header, then the seed
            // word. Without them an out-of-range index would surface as IndexOutOfRange instead of
            // a clear message.
            if (p.CrcT + 4 > size || p.CrcS + 4 > size)
                throw Incompatible("con trỏ bảng CRC nằm ngoài file");
            long crcTable = Le32(b, p.CrcT), crcSeed = Le32(b, p.CrcS);
            if (crcTable + 4 > size)
                throw Incompatible("bảng CRC (0x" + crcTable.ToString("X") + ") nằm ngoài file");
            if (crcSeed + 2 > size)
                throw Incompatible("giá trị CRC khởi đầu (0x" + crcSeed.ToString("X") + ") nằm ngoài file");
            // The table layout is: stored CRC (2 bytes LE), range count (2 bytes LE), then count ×
            // (start, end) 32-bit inclusive pairs.
            int ranges = b[crcTable + 2] | b[crcTable + 3] << 8;
            int crc = b[crcSeed] | b[crcSeed + 1] << 8;
            int stored = b[crcTable] | b[crcTable + 1] << 8;
            long covered = 0;
            for (int r = 0; r < ranges; r++)
            {
                // Entry r starts at table + 4 + 8r. For r = 2 that is table + 20, so table + 28
                // must fit in the file.
                long e = crcTable + 4 + 8L * r;
                if (e + 8 > size)
                    throw Incompatible("dải CRC " + r + " nằm ngoài file");
                long s = Le32(b, e), t = Le32(b, e + 4);
                if (s >= size || t >= size)
                    throw Incompatible("dải CRC " + r + " (0x" + s.ToString("X") + "–0x"
                        + t.ToString("X") + ") ngoài file");
                // A pair with start > end is skipped and counts nothing, but it still uses one
                // entry slot.
                if (s <= t)
                {
                    for (long a = s; a <= t; a++)
                    {
                        int v = b[a];
                        for (int i = 0; i < 8; i++)
                        { crc = ((crc ^ v) & 1) != 0 ? (crc >> 1 ^ 0xA001) : crc >> 1; v >>= 1; }
                    }
                    covered += t - s + 1;
                }
            }
            // Writing into b changes the stored CRC bytes. If a range covers the table itself, the
            // result depends on this write coming after the sum.
            b[crcTable] = (byte)crc; b[crcTable + 1] = (byte)(crc >> 8);
            return "CRC-16 @0x" + crcTable.ToString("X") + ": 0x" + stored.ToString("X4")
                + " → 0x" + crc.ToString("X4") + " (" + ranges + " dải, "
                + covered.ToString("N0") + " byte)"
                + (stored == crc ? " — file đã đúng" : " — ĐÃ SỬA trong bản sao để ghi, file gốc không đổi");
        }

        // TProg.cutSpace / cutSpaceBack: bỏ đoạn/dải đầu cuối toàn byte trống "sau 16 byte"
        // (i > 16 — đoạn khớp giáp ranh bị BỎ, không giữ lại mép). Kết quả (blockStart, blockLength)
        // cân chẵn 2 byte: blockStart &= ~1, blockLength làm tròn lên số chẵn (67 byte → 68; 0x0F → 0x10).
        // fill là byte trống của loại; trim=false → cả dải (HICM, TProg filterArchive DONT_TRIM).
        internal static List<int[]> Runs(byte[] b, int start, int end, bool trim, byte fill)
        {
            var bs = new List<int[]>();
            // Untrimmed ranges are returned whole, with inclusive end, so 0x70000–0x83FFF gives
            // length 0x14000.
            if (!trim) { bs.Add(new[] { start, end - start + 1 }); return bs; }
            Action<int, int> add = (runStart, len) =>
            {
                if (len == 0) return;
                // An odd start is pulled down one byte and the length grows by one. For start
                // 0x101 and length 5, the result is start 0x100 and length 6.
                int s = runStart & ~1;
                if (s != runStart) len++;
                // Rounds up to an even length: 67 becomes 68, 68 stays 68.
                bs.Add(new[] { s, (len + 1) & ~1 });
            };
            int k = start, p = 0, bst = 0;
            // A range whose start is not below its end yields no runs at all.
            if (k >= end) return bs;                       // TProg: while (adr < sp)
            while (true)
            {
                // The window is 16 bytes, except the last one, which is shortened to end the range
                // at `end` inclusive.
                int wl = k + 16 > end ? end - k + 1 : 16;
                int n = 0; while (n < wl && b[k + n] == fill) n++;
                // A fully blank window closes any open run. Blank data inside a run therefore
                // splits it only at 16-byte steps.
                if (n == wl)
                {
                    if (p != 0) add(bst, p);
                    else if (wl != 16) return bs;          // dải lẻ cuối toàn trống: bỏ
                    p = 0; k += 16;
                    if (k < end) continue;
                    return bs;                             // TProg fall-through ngoài
                }
                // A new run starts at the first non-blank byte of the window. After that, k moves
                // by one byte per step while a run is open.
                if (p == 0) { k += n; bst = k; p = 1; }
                else
                {
                    p++;
                    if (k + 16 >= end)                     // TProg: adr + 0x10 + 1 >= sp
                    {
                        // Near the end, p is extended to reach the range end. The result is later
                        // capped by the file length in Segments and ParseLists.
                        p += end - n - k;                  // adr + 0x10 + 1
                        add(bst, p);                       // kết thúc giữa đường: thoát
                        return bs;                         // TProg fall-through ngoài
                    }
                }
                k++;
                if (k >= end) break;
            }
            add(bst, p);
            return bs;
        }

        // Mọi byte không trống trong vùng (đã fix CRC) phải nằm trong dải sẽ ghi; app này không
        // nhận file trái ngữ pháp loại phân loại. Chỉ áp vùng trim — HICM ghi cả dải.
        static void Covers(byte[] b, int start, int end, byte fill, List<int[]> runs, string area)
        {
            // Runs may come from unsorted lists, so they are sorted by start to allow a single
            // forward pass.
            var r = runs.OrderBy(x => x[0]).ToList();
            int i = 0;
            for (int a = start; a <= end; a++)
            {
                if (b[a] == fill) continue;
                while (i < r.Count && a >= r[i][0] + r[i][1]) i++;
                if (i == r.Count || a < r[i][0])
                    throw new InvalidDataException("Kế hoạch kiểu TProg bỏ sót dữ liệu " + area
                        + " tại 0x" + a.ToString("X6") + " (byte 0x" + b[a].ToString("X2")
                        + "). Không lập phiên — ghi thiếu là hộp sai dữ liệu.");
            }
        }

        static IEnumerable<int[]> Pairs(int[] v)
        {
            for (int i = 0; i + 1 < v.Length; i += 2) yield return new[] { v[i], v[i + 1] };
        }

        static ImageSegment[] Segments(byte[] b, int[] ranges, bool trim, byte fill,
            bool idmSplit, string area)
        {
            var list = new List<ImageSegment>();
            foreach (var rg in Pairs(ranges))
            {
                var runs = Runs(b, rg[0], rg[1], trim, fill);
                if (trim) Covers(b, rg[0], rg[1], fill, runs, area);
                foreach (var run in runs)
                {
                    // The run length is capped at the file end, because an even round-up or an
                    // untrimmed range can pass the last byte.
                    int s = run[0], l = Math.Min(run[1], b.Length - run[0]);
                    if (!idmSplit) list.Add(new ImageSegment(s, b, s, l));
                    else for (int i = 0; i < l; i += 0x5000)          // madeMemoryConfigIdmParams
                        list.Add(new ImageSegment(s + i, b, s + i, Math.Min(0x5000, l - i)));
                }
            }
            return list.ToArray();
        }

        // Vùng theo kiểu TProg, lấy dải trực tiếp từ file — không dùng giá trị cũ của dự án.
        internal static int[][][] ParseLists(byte[] b, TprogProfile p, bool ata)
        {
            Func<int[], bool, List<int[]>> load = (v, trim) =>
            {
                var l = new List<int[]>();
                foreach (var rg in Pairs(v))
                    foreach (var run in Runs(b, rg[0], rg[1], trim, p.Fill))
                        l.Add(new[] { run[0], Math.Min(run[1], b.Length - run[0]) });
                return l;
            };
            var pa = p.Pa == null ? new List<int[]>() : load(p.Pa, true);
            var str = load(p.Str, true);
            // On ATA, PA runs go at the end of the STR list, in the same order as Create uses.
            if (ata && p.PaInStrOnAta) str.AddRange(pa);
            var cal = load(p.Cal, !p.CalWhole);
            return new[] { pa.ToArray(), str.ToArray(), cal.ToArray() };
        }

        // Mô tả vùng theo phân loại (PA nếu có, STR, CAL).
        internal static ModuleDefinition Module(TprogProfile p)
        {
            Func<int[], MemoryRange[]> rs = v => Pairs(v)
                .Select(x => new MemoryRange { Start = x[0], End = x[1] }).ToArray();
            var areas = new List<AreaDefinition>();
            // The area ids are 45 for PA, 43 for STR and 44 for CAL. PROTECTIVE is added only when
            // the profile defines Pa.
            if (p.Pa != null) areas.Add(new AreaDefinition { Name = "PROTECTIVE", Id = 45, Ranges = rs(p.Pa) });
            areas.Add(new AreaDefinition { Name = "STRATEGY", Id = 43, Ranges = rs(p.Str) });
            areas.Add(new AreaDefinition { Name = "CALIBRATION", Id = 44, Ranges = rs(p.Cal) });
            return new ModuleDefinition
            {
                Name = p.Name, TpTimeout = 0, EraseTimeout = p.EraseTimeout,
                Areas = areas.ToArray(), Tprog = p,
            };
        }

        // Tạo kế hoạch theo hồ sơ phân loại. Loại UDS chuyển sang AcmImage; giao thức ATA / CAN
        // được kiểm theo loại trước khi lập kế hoạch.
        internal static FlashImage Create(string path, string entryName, byte[] fileBytes,
            TprogProfile p, bool ata, RecognitionResult basis)
        {
            if (p == null || !p.Writable)
                throw new InvalidDataException("Loại ECM này chưa có đường ghi kiểu TProg trong Classic.");
            if (p.Uds)
            {
                // UDS profiles are checked here before the ATA/CAN flags, because ACM has no Ata
                // flag yet gets its own error.
                if (ata) throw new InvalidDataException(p.Name
                    + " ghi qua CAN (J1939), TProg không cho ATA với loại này.");
                return AcmImage.Create(path, entryName, fileBytes, p, basis);
            }
            if (ata && !p.Ata) throw new InvalidDataException(p.Name
                + " ghi qua CAN (J1939), TProg không cho ATA với loại này.");
            if (!ata && !p.Can) throw new InvalidDataException(p.Name
                + " chỉ ghi qua ATA (J1708) như TProg — chọn Connection = J1708.");
            string name = entryName ?? path;                  // TProg kiểm đuôi tên gốc
            if (!string.Equals(Path.GetExtension(name), ".bin", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("TProg chỉ nhận file .bin cho " + p.Name
                    + " (\"Not support file type for module selected!\").");
            // The file bytes are cloned so the CRC fix changes only the write copy. The hash below
            // uses the unaltered fileBytes.
            var b = (byte[])fileBytes.Clone();
            // Every start and end boundary must lie inside the file. This check runs before FixCrc
            // and Segments index into b.
            foreach (int off in p.Cal.Concat(p.Str).Concat(p.Pa ?? new int[0]))
                if (off >= b.Length)
                    throw Incompatible("dải 0x" + off.ToString("X") + " vượt cỡ file "
                        + b.Length.ToString("N0") + " byte");
            // The CRC is fixed before segmentation so the trimmed runs and Covers see the
            // corrected table bytes.
            string fix = FixCrc(b, p);
            var module = Module(p);
            var plan = new List<PlannedArea>();
            var pa = module.Areas.FirstOrDefault(a => a.Name == "PROTECTIVE");
            var paSegments = p.Pa == null ? new ImageSegment[0] : Segments(b, p.Pa, true, p.Fill, false, "PA");
            // PA gets its own plan area only when it is selectable. Otherwise it is either merged
            // into STR on ATA or dropped.
            if (pa != null && p.PaSelectable && paSegments.Length != 0) plan.Add(new PlannedArea(pa, paSegments));
            var str = Segments(b, p.Str, true, p.Fill, p.IdmSplit, "STR");
            if (ata && p.PaInStrOnAta && paSegments.Length != 0) str = str.Concat(paSegments).ToArray();
            if (str.Length != 0) plan.Add(new PlannedArea(
                module.Areas.First(a => a.Name == "STRATEGY"), str));
            var cal = Segments(b, p.Cal, !p.CalWhole, p.Fill, p.IdmSplit, "CAL");
            if (cal.Length != 0) plan.Add(new PlannedArea(
                module.Areas.First(a => a.Name == "CALIBRATION"), cal));
            // If every area is blank, the session is refused rather than left with an empty plan.
            if (plan.Count == 0)
                throw new InvalidDataException("File không có dữ liệu trong vùng nhớ của "
                    + p.Name + " (toàn byte trống 0x" + p.Fill.ToString("X2") + ").");
            string bn = BinName(name);
            // With NameCheck off, nameOk is always true, and no name evidence or warning is
            // recorded.
            bool nameOk = !p.NameCheck || ContainsName(b, bn);
            var rec = new RecognitionResult {
                File = basis != null ? basis.File : null,
                RuleVersion = "TProg 4.11", Code = "tprog-profile", SuggestedModule = p.Name,
                ReferenceModule = p.Name, FileKind = basis != null && basis.FileKind != null ? basis.FileKind : "BIN",
                FileOrigin = basis != null ? basis.FileOrigin : null,
                ParameterInfo = "TProg 4.11 không lưu / khôi phục parameter.",
                Message = "Kế hoạch ghi theo hồ sơ TProg " + p.Name
                    + " — loại ECM do thợ chọn theo nhãn hộp; file không có nhận dạng nội dung.",
            };
            rec.Evidence.Add("Hồ sơ TProg id " + p.Id + ": " + (p.Pa != null ? "PA "
                + string.Join(", ", Pairs(p.Pa).Select(x => x[0].ToString("X") + "-" + x[1].ToString("X"))) + " · " : "")
                + "STR " + string.Join(", ", Pairs(p.Str).Select(x => x[0].ToString("X") + "-" + x[1].ToString("X")))
                + " · CAL " + string.Join(", ", Pairs(p.Cal).Select(x => x[0].ToString("X") + "-" + x[1].ToString("X")))
                + " · fill 0x" + p.Fill.ToString("X2") + ".");
            if (fix != null) rec.Evidence.Add(fix);
            if (p.NameCheck)   // chỉ loại có kiểm tên file
                (nameOk ? rec.Evidence : rec.Warnings).Add(nameOk
                    ? "Tên file " + bn + " có trong nội dung BIN (TProg PID240)."
                    : "Tên file " + bn + " KHÔNG có trong nội dung BIN — TProg hỏi "
                        + "\"PID240 does not match BIN file name. Continue?\". Kiểm lại đúng file.");
            if (p.Pa != null && !p.PaSelectable)
                rec.Warnings.Add(ata && p.PaInStrOnAta
                    ? "PA ghi chung với STR trên ATA (như TProg)."
                    : "TProg không ghi PA cho " + p.Name + " qua CAN — PA trong file được bỏ qua.");
            rec.Warnings.Add("Đường ghi " + p.Name + " theo TProg 4.11 — CHƯA thử trên hộp thật bằng app này.");
            var image = new FlashImage(path, b, rec, module, plan.ToArray(), null)
                { FileSHA256 = EnginePackage.Hash(fileBytes), TprogAta = ata, TprogCrc = fix,
                  TprogNameOk = nameOk, TprogBinName = bn };
            if (entryName != null) image.InputName = Path.GetFileName(entryName);
            return image;
        }
    }
}
