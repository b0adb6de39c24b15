using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelviRo.Standalone.Preflight;

namespace MelviRo.Maxxforce.Renrimex
{
    /// <summary>
    /// The programming plan: the image bytes, how the file was recognised, the module profile and
    /// the areas (with their segments) that a session sends. SHA256 is the hash of the image bytes
    /// and stays the same through WithAreas and Reload, because a target read earlier is bound to it.
    /// </summary>
    internal sealed class FlashImage
    {
        /// <summary>Area names in the order of the PA / STR / CAL boxes.</summary>
        internal static readonly string[] AreaOrder = { "PROTECTIVE", "STRATEGY", "CALIBRATION" };

        private readonly byte[] image;

        internal FlashImage(string path, byte[] image, RecognitionResult recognition, ModuleDefinition module,
            PlannedArea[] areas, ChecksumReport checksum)
            : this(path, image, recognition, module, areas, checksum, EnginePackage.Hash(image)) { }

        private FlashImage(string path, byte[] image, RecognitionResult recognition, ModuleDefinition module,
            PlannedArea[] areas, ChecksumReport checksum, string sha256)
        {
            SourcePath = path; this.image = image; Recognition = recognition; Module = module;
            Areas = areas; Checksum = checksum; SHA256 = sha256; FileSHA256 = sha256;
            InputName = Path.GetFileName(path); SkippedAreas = new string[0];
        }

        /// <summary>A copy of the plan with other areas; everything else, the hashes too, is kept.</summary>
        private FlashImage(FlashImage from, PlannedArea[] areas, string[] skipped)
            : this(from.SourcePath, from.image, from.Recognition, from.Module, areas, from.Checksum, from.SHA256)
        {
            SkippedAreas = skipped; FileSHA256 = from.FileSHA256; InputName = from.InputName;
            ArchiveSha256 = from.ArchiveSha256; TprogAta = from.TprogAta; TprogCrc = from.TprogCrc;
            TprogNameOk = from.TprogNameOk; TprogBinName = from.TprogBinName;
        }

        internal string SourcePath { get; private set; }
        internal string InputName { get; set; }
        internal string SHA256 { get; private set; }
        internal string FileSHA256 { get; set; }
        internal string ArchiveSha256 { get; private set; }
        internal RecognitionResult Recognition { get; private set; }
        internal ModuleDefinition Module { get; private set; }
        internal PlannedArea[] Areas { get; private set; }
        internal string[] AreaNames { get { return Areas.Select(a => a.Definition.Name).ToArray(); } }
        internal string[] SkippedAreas { get; private set; }
        internal int TotalBytes { get { return Areas.Sum(a => a.Segments.Sum(s => s.Length)); } }
        internal ChecksumReport Checksum { get; private set; }
        internal bool TprogAta { get; set; }
        internal string TprogCrc { get; set; }
        internal bool TprogNameOk { get; set; }
        internal string TprogBinName { get; set; }

        /// <summary>
        /// Reads the file and builds its plan. The SHA-256 the recognition gave is passed in; a file
        /// that no longer has it, or that has no plan, is refused.
        /// </summary>
        internal static FlashImage Load(string path, string sha256)
        {
            string full = Path.GetFullPath(path);
            byte[] bytes = File.ReadAllBytes(full);
            RecognitionResult recognition = FileRecognizer.InspectBytes(full, bytes, null, false);
            // The recognizer hashes the bytes it was given; that hash must be the one the caller knows.
            string hash = recognition.File.SHA256;
            if (!string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("File đã đổi sau khi nhận dạng (SHA-256 khác). Chọn lại file.");
            return Build(full, bytes, recognition, hash);
        }

        /// <summary>The same plan from bytes held in memory (the payload of a ZIP).</summary>
        internal static FlashImage Create(string fullPath, byte[] bytes)
        {
            RecognitionResult recognition = FileRecognizer.InspectBytes(fullPath, bytes, null, false);
            return Build(fullPath, bytes, recognition, recognition.File.SHA256);
        }

        private static FlashImage Build(string path, byte[] bytes, RecognitionResult recognition, string sha256)
        {
            if (recognition == null || recognition.SuggestedModule == null)
                throw new InvalidDataException("Không có kế hoạch ghi cho file này"
                    + (recognition == null || recognition.Message == null ? "." : ": " + recognition.Message));
            ModuleDefinition module;
            ChecksumReport checksum = null;
            if (recognition.RenrimexModule == "EDC7") module = Edc7Images.Module();
            else
            {
                module = NavCatalog.Current.Profiles.FirstOrDefault(p => p.Name == recognition.RenrimexModule);
                if (module == null)
                    throw new InvalidDataException("Bảng RenriMex không có hồ sơ vùng nhớ cho " + (recognition.RenrimexModule ?? "file này") + ".");
                checksum = SidChecksum.Verify(bytes);
            }
            var areas = module.Areas
                .OrderBy(a => Array.IndexOf(AreaOrder, a.Name))
                .Select(a => new PlannedArea(a, a.Ranges.Select(r => Segment(bytes, a, r)).ToArray()))
                .ToArray();
            if (areas.Length == 0) throw new InvalidDataException("Hồ sơ " + module.Name + " không có vùng ghi nào.");
            return new FlashImage(path, bytes, recognition, module, areas, checksum, sha256);
        }

        private static ImageSegment Segment(byte[] bytes, AreaDefinition area, MemoryRange range)
        {
            // Range ends are inclusive, as in the TProg and ACM profiles.
            if (range.Start < 0 || range.End < range.Start || range.End >= bytes.Length)
                throw new InvalidDataException("Dải " + area.Name + " 0x" + range.Start.ToString("X") + "–0x" + range.End.ToString("X")
                    + " vượt cỡ file " + bytes.Length.ToString("N0") + " byte. Không lập phiên.");
            return new ImageSegment(range.Start, bytes, range.Start, range.End - range.Start + 1);
        }

        /// <summary>
        /// Reads the source again and refuses a file that changed since it was picked. A ZIP source
        /// is checked against the archive that was read; its entry stays the one read into memory.
        /// </summary>
        internal FlashImage Reload()
        {
            byte[] bytes = File.ReadAllBytes(SourcePath);
            string hash = EnginePackage.Hash(bytes);
            if (ArchiveSha256 != null)
            {
                if (hash != ArchiveSha256) throw new InvalidDataException("File ZIP đã đổi sau khi chọn. Chọn lại file.");
                return new FlashImage(this, Areas, SkippedAreas);
            }
            if (hash != FileSHA256) throw new InvalidDataException("File đã đổi sau khi chọn. Chọn lại file.");
            FlashImage fresh = Module.Tprog == null ? Build(SourcePath, bytes, Recognition, hash)
                : Module.Tprog.Uds ? AcmImage.Create(SourcePath, null, bytes, Module.Tprog, Recognition)
                : TprogImage.Create(SourcePath, null, bytes, Module.Tprog, TprogAta, Recognition);
            fresh.Recognition = Recognition; fresh.InputName = InputName;
            return fresh.WithAreas(Areas.Length == fresh.Areas.Length ? null : AreaNames);
        }

        /// <summary>Keeps only the named areas (null keeps all); the others are listed in SkippedAreas.</summary>
        internal FlashImage WithAreas(string[] areaNames)
        {
            if (areaNames == null) return new FlashImage(this, Areas, SkippedAreas);
            PlannedArea[] kept = Areas.Where(a => areaNames.Contains(a.Definition.Name)).ToArray();
            if (kept.Length == 0) throw new InvalidDataException("Kế hoạch không có vùng " + AreaLabel(areaNames) + ".");
            return new FlashImage(this, kept, SkippedAreas.Concat(Areas.Except(kept).Select(a => a.Definition.Name)).ToArray());
        }

        /// <summary>Ties the plan to the ZIP it was read from.</summary>
        internal void BindZip(ZipImageData zip)
        {
            if (EnginePackage.Hash(zip.Bytes) != FileSHA256) throw new InvalidDataException("Dữ liệu ZIP khác file của kế hoạch.");
            ArchiveSha256 = zip.ArchiveSha256;
            InputName = Path.GetFileName(zip.EntryName);
        }

        /// <summary>A JSON-ready description for session.json and flash-result.json.</summary>
        internal object Describe()
        {
            return new
            {
                source = SourcePath, input = InputName, bytes = image.Length, sha256 = SHA256, fileSha256 = FileSHA256,
                archiveSha256 = ArchiveSha256, module = Module.Name,
                code = Recognition == null ? null : Recognition.CalibrationCode,
                recognition = Recognition == null ? null : Recognition.Code,
                areas = Areas.Select(a => new { name = a.Definition.Name, id = a.Definition.Id, segments = a.Segments.Select(s => s.Describe()).ToArray() }).ToArray(),
                skippedAreas = SkippedAreas, totalBytes = TotalBytes,
                checksum = Checksum == null ? null : Checksum.Summary,
                tprog = Module.Tprog == null ? null : new { ata = TprogAta, crc = TprogCrc, nameOk = TprogNameOk, binName = TprogBinName }
            };
        }

        internal static string ShortArea(string areaName)
        {
            switch (areaName)
            {
                case "PROTECTIVE": return "PA";
                case "STRATEGY": return "STR";
                case "CALIBRATION": return "CAL";
                default: return areaName;
            }
        }

        /// <summary>Display text for area names, e.g. "STR + CAL".</summary>
        internal static string AreaLabel(IEnumerable<string> areaNames)
        {
            return string.Join(" + ", areaNames.Select(ShortArea));
        }
    }
}
