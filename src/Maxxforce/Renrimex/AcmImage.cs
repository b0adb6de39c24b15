/*
 * Builds a 0x300000-byte flash image for the profile's ACM module from an Intel HEX file and wraps
 * it in a FlashImage with one STRATEGY area. Create reads lines up to the end record and checks
 * each record's checksum. It places type 00 data at the extended linear address and keeps only
 * bytes inside the profile's Str ranges; every other image byte keeps the fill value. Module turns
 * the same Str pairs into the area's ranges, so the planned segments and the area cover identical
 * inclusive ranges. A malformed record, a missing end record or an image with no written byte
 * aborts with InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MelviRo.Maxxforce.Renrimex {
    // File Intel HEX cho ACM: mọi dòng phải đúng checksum; chỉ byte nằm trong
    // các dải của profile được đưa vào ảnh, phần còn lại giữ byte điền.
    internal static class AcmImage {
        /// <summary>
        /// Spans addresses 0 through 0x2FFFFF.
        /// </summary>
        internal const int ImageSize = 0x300000;
        static InvalidDataException Bad(string why) {
            return new InvalidDataException("File HEX ACM không dùng được: " + why + ". Không lập phiên."); }
        /// <summary>
        /// Parses the two characters at position at as one byte, 0–255. Running past the line end,
        /// or a non-hex character, throws with the 1-based line number.
        /// </summary>
        static int Hex2(string s, int at, int line) {
            int v;
            if (at + 2 > s.Length || !int.TryParse(s.Substring(at, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v))
                throw Bad("dòng " + line + " có ký tự không phải hex");
            return v; }
        /// <summary>
        /// Groups a flat start,end,start,end array into inclusive pairs and drops a trailing
        /// unpaired value, so {0x1080, 0x3FFF, 0x4100} yields one pair.
        /// </summary>
        static IEnumerable<int[]> Pairs(int[] v) {
            for (int i = 0; i + 1 < v.Length; i += 2) yield return new[] { v[i], v[i + 1] }; }
        internal static ModuleDefinition Module(TprogProfile p) {
            var ranges = Pairs(p.Str).Select(x => new MemoryRange { Start = x[0], End = x[1] }).ToArray();
            return new ModuleDefinition { Name = p.Name, TpTimeout = 0, EraseTimeout = p.EraseTimeout,
                Areas = new[] { new AreaDefinition { Name = "STRATEGY", Id = 43, Ranges = ranges } },
                Tprog = p }; }
        internal static FlashImage Create(string path, string entryName, byte[] fileBytes, TprogProfile p, RecognitionResult basis) {
            // The extension comes from entryName when it is given, otherwise from path, and is
            // compared case-insensitively.
            if (!string.Equals(System.IO.Path.GetExtension(entryName ?? path), ".hex", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("TProg chỉ nhận file .hex cho ACM (\"Not support file type for module selected!\").");
            // Every address starts as the fill byte; filled marks the addresses a covered data
            // byte actually wrote.
            var img = Enumerable.Repeat(p.Fill, ImageSize).ToArray();
            var filled = new bool[ImageSize];
            var str = Pairs(p.Str).ToArray();
            var text = System.Text.Encoding.ASCII.GetString(fileBytes);
            // A trailing CR is trimmed below, so CRLF and LF files parse alike.
            var lines = text.Split('\n');
            long upper = 0; bool eof = false;
            int junk = 0, recordCount = 0;
            int ignoredRecords = 0;
            long dataBytes = 0, outsideBytes = 0;
            // Stops right after the type 01 record, so nothing after it is read or checked.
            for (int n = 0; n < lines.Length && !eof; n++) {
                var l = lines[n].TrimEnd('\r', ' ', '\t');
                if (l.Length == 0) continue;
                int line = n + 1;
                if (l[0] != ':') {
                    junk++;
                    continue;
                }
                int len = Hex2(l, 1, line);
                // A record needs 11 + 2*len characters: the colon, 8 header digits, 2 digits per
                // data byte and 2 checksum digits.
                if (l.Length < 11 + 2 * len) throw Bad("dòng " + line + " ngắn hơn số byte khai báo");
                int off = (Hex2(l, 3, line) << 8) | Hex2(l, 5, line), rec = Hex2(l, 7, line);
                var data = new byte[len];
                // The low byte of length + address bytes + type + data + checksum must be 0; for
                // :00000001FF the sum is 1, and 1 + 0xFF = 0x100 passes.
                int sum = len + (off >> 8) + (off & 0xFF) + rec;
                for (int i = 0; i < len; i++) { data[i] = (byte)Hex2(l, 9 + 2 * i, line); sum += data[i]; }
                int checksum = Hex2(l, 9 + 2 * len, line);
                if (((sum + checksum) & 0xFF) != 0) throw Bad("checksum dòng " + line + " sai (0x" + checksum.ToString("X2") + ", cần 0x" + ((-sum) & 0xFF).ToString("X2") + ")");
                recordCount++;
                switch (rec) {
                    case 0:
                        for (int i = 0; i < len; i++) {
                            // Upper comes from the last type 04 record and is added to the 16-bit
                            // offset; dataBytes counts every byte, covered or not.
                            long f = upper + off + i; dataBytes++;
                            // A byte outside every Str pair is dropped and counted. A later record
                            // for the same address overwrites the earlier byte.
                            bool covered = str.Any(e => f >= e[0] && f <= e[1]);
                            if (!covered) { outsideBytes++; continue; }
                            img[f] = data[i]; filled[f] = true;
                        }
                        break;
                    case 1: eof = true; break;
                    case 4:
                        if (len != 2) throw Bad("bản ghi 04 dòng " + line + " không đủ 2 byte");
                        // Data 00 04 gives upper = 0x40000, so offset 0x0010 lands at 0x40010.
                        upper = ((long)((data[0] << 8) | data[1])) << 16; break;
                    case 2:
                        // Bản ghi 02 chỉ được nhận khi địa chỉ đoạn bằng 0.
                        if (len != 2 || data[0] != 0 || data[1] != 0) throw Bad("bản ghi 02 (địa chỉ đoạn) dòng " + line + " khác 0 — TProg bỏ qua loại này nên dữ liệu sẽ nằm sai địa chỉ");
                        ignoredRecords++; break;
                    case 3: case 5:
                        ignoredRecords++; break;
                    default: throw Bad("loại bản ghi 0x" + rec.ToString("X2") + " dòng " + line + " không phải Intel HEX");
                }
            }
            if (!eof) throw Bad("thiếu bản ghi kết thúc :00000001FF (file có thể bị cắt)");
            // Counts filled addresses per Str pair, so a byte written twice counts once.
            var wrote = str.Select(e => { int c = 0; for (int f = e[0]; f <= e[1]; f++) if (filled[f]) c++; return c; }).ToArray();
            if (wrote.Sum() == 0) throw Bad("không có byte nào trong ba dải ACM (0x1080–0x3FFF, 0x4100–0xFFFF, 0x40000–0x2FFFFF)");
            var module = Module(p);
            // Each segment views the shared img from the range start, with length end - start + 1;
            // 0x1080–0x3FFF gives 0x2F80 bytes.
            var segs = str.Select(e => new ImageSegment(e[0], img, e[0], e[1] - e[0] + 1)).ToArray();
            var r = new RecognitionResult {
                File = basis != null ? basis.File : null, RuleVersion = "TProg 4.11", Code = "tprog-uds",
                SuggestedModule = p.Name, ReferenceModule = p.Name, FileKind = "HEX (Intel)", FileOrigin = basis?.FileOrigin,
                ParameterInfo = "TProg 4.11 không lưu / khôi phục parameter.",
                Message = "Kế hoạch ghi ACM (UDS) theo TProg 4.11 — loại ECM do thợ chọn theo nhãn hộp; file không có nhận dạng nội dung." };
            r.Evidence.Add("Intel HEX: " + recordCount.ToString("N0") + " bản ghi, checksum từng dòng đúng, " + dataBytes.ToString("N0") + " byte dữ liệu.");
            for (int k = 0; k < str.Length; k++)
                r.Evidence.Add("Dải 0x" + str[k][0].ToString("X") + "–0x" + str[k][1].ToString("X") + ": " + wrote[k].ToString("N0") + " byte từ file, còn lại 0x" + p.Fill.ToString("X2") + " — gửi NGUYÊN dải như TProg.");
            if (outsideBytes > 0) r.Warnings.Add(outsideBytes.ToString("N0") + " byte trong file nằm NGOÀI ba dải ACM — TProg bỏ qua, app cũng không ghi. Kiểm lại đúng file ACM.");
            if (junk > 0) r.Warnings.Add(junk.ToString() + " dòng không bắt đầu bằng ':' — TProg bỏ qua.");
            if (ignoredRecords > 0) r.Evidence.Add(ignoredRecords.ToString() + " bản ghi 02/03/05 bỏ qua như TProg (không mang dữ liệu).");
            r.Warnings.Add("Đường ghi ACM (UDS) theo TProg 4.11 — CHƯA thử trên hộp thật bằng app này.");
            var result = new FlashImage(path, img, r, module,
                new[] { new PlannedArea(module.Areas[0], segs) }, null) {
                // Hashes the raw file bytes, not the built image.
                FileSHA256 = EnginePackage.Hash(fileBytes),
                TprogNameOk = true };
            if (entryName != null) result.InputName = System.IO.Path.GetFileName(entryName);
            return result; }
    }
}
