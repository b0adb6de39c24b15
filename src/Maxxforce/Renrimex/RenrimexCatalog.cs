/*
 * Holds an embedded JSON catalog of module profiles, content rules, name rules and known samples,
 * deserialized once into NavCatalog.Current. Recognize first selects exactly one content rule by
 * image length, header bytes and strategy text, then checks further fixed regions and extracts a
 * single calibration code. A name rule for that code must point to the same module. Any failure
 * after rule selection returns a result flagged as a conflict instead of null. ImageSegment and
 * PlannedArea hold copied byte ranges paired with area definitions for later planning.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MelviRo.Maxxforce.Renrimex
{
    // Bảng nhận dạng RenriMex.
    internal sealed class MemoryRange
    {
        public int Start { get; set; }
        public int End { get; set; }
    }

    internal sealed class AreaDefinition
    {
        public string Name { get; set; }
        public byte Id { get; set; }
        public MemoryRange[] Ranges { get; set; }
    }

    internal sealed class ModuleDefinition
    {
        public string Name { get; set; }
        public int TpTimeout { get; set; }
        public int EraseTimeout { get; set; }
        public AreaDefinition[] Areas { get; set; }

        // Hồ sơ TProg cho cùng ECM; không đọc từ bảng JSON.
        [ScriptIgnore]
        public TprogProfile Tprog { get; set; }
    }

    /// <summary>
    /// Content rule used by Recognize: Bytes must equal the image length exactly. Strategy is
    /// compared with 16-byte ASCII fields, so only a 16-character value can match. The hex strings
    /// are checked through HexAt.
    /// </summary>
    internal sealed class ContentRule
    {
        public int Bytes { get; set; }
        public string RenrimexModule { get; set; }
        public string Family { get; set; }
        public string Strategy { get; set; }
        public string HeaderHex { get; set; }
        public string Table1Hex { get; set; }
        public int Table2Offset { get; set; }
        public string Table2Hex { get; set; }
        public int[] CodeOffsets { get; set; }
    }

    internal sealed class NameRule
    {
        public string Pattern { get; set; }
        public string Engine { get; set; }
        public string Description { get; set; }
        public string Module { get; set; }
    }

    internal sealed class CatalogSample
    {
        public string SHA256 { get; set; }
        public string Name { get; set; }
        public string Module { get; set; }
        public string Code { get; set; }
    }

    internal sealed class NavCatalog
    {
        public string Version { get; set; }
        public ModuleDefinition[] Profiles { get; set; }
        public ContentRule[] Rules { get; set; }
        public NameRule[] NameRules { get; set; }
        public CatalogSample[] Samples { get; set; }

        /// <summary>
        /// Throws when the resource is absent; because Current is a static initializer, that
        /// failure surfaces as a TypeInitializationException on first use of NavCatalog.
        /// </summary>
        static NavCatalog Load()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var resource = assembly.GetManifestResourceStream("Maxxforce.RenrimexCatalog") ??
                throw new InvalidDataException("Thiếu bảng RenriMex."))
            using (var reader = new StreamReader(resource, Encoding.UTF8))
            {
                return new JavaScriptSerializer().Deserialize<NavCatalog>(reader.ReadToEnd());
            }
        }

        internal static readonly NavCatalog Current = Load();

        /// <summary>
        /// Compares consecutive bytes from p with each two-digit hex pair: HexAt(b, 4, "AB01")
        /// requires b[4] == 0xAB and b[5] == 0x01. Returns false if the span would run past the
        /// array. An empty string matches at any in-range p.
        /// </summary>
        internal static bool HexAt(byte[] b, int p, string hex)
        {
            if (p < 0 || p + hex.Length / 2 > b.Length) return false;
            for (int i = 0; i < hex.Length; i += 2)
            {
                if (b[p + i / 2] != Convert.ToByte(hex.Substring(i, 2), 16)) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null when the image is too small, lacks the fixed marker, or matches zero or
        /// several content rules. After that, every failed check returns the same result object
        /// still coded as a conflict.
        /// </summary>
        internal static RecognitionResult Recognize(byte[] b)
        {
            var db = Current;
            if (b.Length < 8651008 || !HexAt(b, 0x020000, "9ABCDEF0")) return null;
            var matches = db.Rules.Where(r =>
                r.Bytes == b.Length && HexAt(b, 8650822, r.HeaderHex) &&
                Encoding.ASCII.GetString(b, 0x020010, 16) == r.Strategy).ToArray();
            if (matches.Length != 1) return null;
            var rule = matches[0];
            var result = new RecognitionResult
            {
                RuleVersion = db.Version, StrategyId = rule.Strategy, CalibrationFamily = rule.Family,
                RenrimexModule = rule.RenrimexModule, Code = "renrimex-content-conflict",
                Message = "Nội dung không khớp đầy đủ bảng RenriMex; chưa gán ECM."
            };
            // The first 0x20000 bytes must all be 0xFF; a single other byte leaves the result as a
            // conflict.
            for (int i = 0; i < 0x20000; i++) if (b[i] != 0xFF) return result;
            if (Encoding.ASCII.GetString(b, 0x020020, 16) != rule.Strategy ||
                Encoding.ASCII.GetString(b, 0x020030, 16) != rule.Strategy ||
                !HexAt(b, 0x020048, rule.Table1Hex) ||
                !HexAt(b, rule.Table2Offset, rule.Table2Hex) ||
                !HexAt(b, 0x400000, "4840000260000000")) return result;
            // Keeps offsets with 24 bytes available where the 8 ASCII characters are "P" plus
            // seven uppercase letters or digits, and the same 8 characters repeat 16 bytes later.
            // Exactly one offset must qualify; two qualifying offsets, even with the same code,
            // count as a conflict.
            var codes = rule.CodeOffsets.Where(p => p >= 0 && p + 24 <= b.Length)
                .Select(p => new { p, code = Encoding.ASCII.GetString(b, p, 8) })
                .Where(x => Regex.IsMatch(x.code, @"\AP[A-Z0-9]{7}\z") &&
                            x.code == Encoding.ASCII.GetString(b, x.p + 16, 8)).ToArray();
            if (codes.Length != 1) return result;
            // The first name rule whose pattern matches wins, so the order of NameRules in the
            // catalog decides ties.
            var engine = db.NameRules.FirstOrDefault(r => Regex.IsMatch(codes[0].code, r.Pattern, RegexOptions.CultureInvariant));
            // The name rule for the code must point to the same RenriMex module as the content rule,
            // or the result stays a conflict.
            if (engine == null || engine.Module != rule.RenrimexModule) return result;
            result.CalibrationCode = codes[0].code; result.EngineApplication = engine.Description;
            // Only module S4I61 maps to the first suggestion; every other module maps to "ECM-32".
            result.SuggestedModule = rule.RenrimexModule == "S4I61" ? "NS9 (I367)" : "ECM-32";
            result.Code = "renrimex-content-match";
            result.Message = engine.Description + " / " + rule.RenrimexModule + " — nhận dạng từ nội dung; chưa xác nhận hộp thật.";
            string hash = EnginePackage.Hash(b);
            // Samples are matched by exact string equality with the computed hash; no match gives
            // an empty array and selects the structural-only evidence line.
            result.MatchedSampleNames = db.Samples.Where(s => s.SHA256 == hash).Select(s => s.Name).ToArray();
            result.Evidence.Add("Ba mã strategy, header calibration, bảng vùng nhớ và cặp Software ID bên trong file khớp " + rule.RenrimexModule + ".");
            result.Evidence.Add(result.MatchedSampleNames.Length > 0 ? "SHA-256 trùng mẫu đã khảo sát." : "Nhận dạng cấu trúc; dữ liệu khác các mẫu trong thư viện.");
            result.Warnings.Add("Tên profile 4.11 chỉ dùng đối chiếu. Không chứng minh 4.11 flash được file này.");
            result.Warnings.Add("Cần đối chiếu HW/SW của ECM thật trước khi có đường ghi. Mô phỏng không xác nhận tương thích xe.");
            return result;
        }
    }

    /// <summary>
    /// Keeps its own copy of the source bytes, so later changes to the source buffer do not affect
    /// the segment. Copy and the constructor rely on Buffer.BlockCopy, which throws when a range
    /// falls outside either array.
    /// </summary>
    internal sealed class ImageSegment
    {
        internal readonly int Start;
        private readonly byte[] data;
        internal int Length { get { return data.Length; } }
        internal ImageSegment(int start, byte[] source, int offset, int length)
        {
            Start = start; data = new byte[length]; Buffer.BlockCopy(source, offset, data, 0, length);
        }
        internal byte[] Copy(int offset, int count)
        {
            var result = new byte[count]; Buffer.BlockCopy(data, offset, result, 0, count); return result;
        }
        /// <summary>
        /// Start is printed as six hex digits, so 0x20000 becomes "0x020000".
        /// </summary>
        internal object Describe() { return new { start = "0x" + Start.ToString("X6"), length = Length, sha256 = EnginePackage.Hash(data) }; }
    }

    /// <summary>
    /// Pairs a catalog area with the image segments selected for it.
    /// </summary>
    internal sealed class PlannedArea
    {
        internal readonly AreaDefinition Definition;
        internal readonly ImageSegment[] Segments;
        internal PlannedArea(AreaDefinition area, ImageSegment[] segments)
        {
            Definition = area; Segments = segments;
        }
    }
}
