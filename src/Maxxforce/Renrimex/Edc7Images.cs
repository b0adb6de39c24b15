using System.Collections.Generic;
using System.Linq;

namespace MelviRo.Maxxforce.Renrimex
{
    // Ảnh EDC7 (ECM 0x12): bố cục PA / STR / CAL cố định; mã EDC7 là dữ liệu trong thư viện mã.
    internal static class Edc7Images
    {
        internal const string Name = "EDC7";
        /// <summary>Size of an EDC7 image: 2 MiB.</summary>
        internal const int ImageBytes = 0x200000;
        const int PaStart = 0x008000, StrStart = 0x020000, CalStart = 0x180000;

        /// <summary>
        /// True when the code library lists the calibration code as module EDC7; null or unknown
        /// codes are not EDC7.
        /// </summary>
        internal static bool IsCode(string calibration)
        {
            var c = CodeLibrary.Find(calibration);
            return c != null && c.Module == Name;
        }

        /// <summary>
        /// The EDC7 module: PROTECTIVE (PA, id 45), STRATEGY (id 43) and CALIBRATION (id 44), inclusive
        /// ends, inside the 2 MiB image. Tprog stays null: EDC7 is a RenriMex route, not a TProg profile.
        /// A new instance every call, so a caller may change it freely.
        /// </summary>
        internal static ModuleDefinition Module()
        {
            return new ModuleDefinition
            {
                Name = Name, TpTimeout = 5000, EraseTimeout = 35000,
                Areas = new[]
                {
                    new AreaDefinition { Name = "PROTECTIVE", Id = 45, Ranges = new[] { new MemoryRange { Start = PaStart, End = StrStart - 1 } } },
                    new AreaDefinition { Name = "STRATEGY", Id = 43, Ranges = new[] { new MemoryRange { Start = StrStart, End = CalStart - 1 } } },
                    new AreaDefinition { Name = "CALIBRATION", Id = 44, Ranges = new[] { new MemoryRange { Start = CalStart, End = ImageBytes - 1 } } },
                }
            };
        }

        /// <summary>
        /// An EDC7 image is exactly 2 MiB and holds exactly one known calibration code, an EDC7 code,
        /// inside the CALIBRATION area. Anything else returns null and is left to the code library
        /// scan (which reports a conflict or an EDC7 code outside this layout as identification only).
        /// </summary>
        internal static RecognitionResult Recognize(byte[] b)
        {
            if (b == null || b.Length != ImageBytes) return null;
            Dictionary<string, List<int>> found = CodeLibrary.KnownCodesInside(b);
            if (found.Count != 1) return null;
            var hit = found.First();
            if (!IsCode(hit.Key) || !hit.Value.All(at => at >= CalStart && at + 8 <= ImageBytes)) return null;
            var c = CodeLibrary.Find(hit.Key);
            var result = new RecognitionResult
            {
                RuleVersion = CodeLibrary.Data.Version, Code = "edc7-code-match",
                CalibrationCode = c.Code, RenrimexModule = Name, SuggestedModule = Name,
                ReferenceModule = c.V411 ?? Name, EngineApplication = c.Application ?? CodeLibrary.EngineName(c.Engine),
                FileKind = "Ảnh EDC7 2 MiB (PA / STR / CAL)",
                FileOrigin = "Mã đọc từ nội dung file; không dựa vào tên file.",
                ParameterInfo = "File không chứa parameters riêng của xe; parameters được đọc từ ECM trước khi xóa và ghi lại sau.",
                Message = "EDC7 — mã " + c.Code + " trong vùng CAL; nhận dạng từ nội dung, chưa xác nhận hộp thật."
            };
            result.Evidence.Add("Mã EDC7 " + c.Code + " tại " + string.Join(", ", hit.Value.Select(x => "0x" + x.ToString("X6"))) + ", trong vùng CAL 0x" + CalStart.ToString("X6") + "–0x" + (ImageBytes - 1).ToString("X6") + "; cỡ file đúng 2 MiB.");
            result.Warnings.Add("Chỉ ghi khi ECM 0x12 trả đúng mã " + c.Code + " (Read ECM).");
            return result;
        }
    }
}
