using System;
using System.IO;
using MelviRo.Maxxforce.Renrimex;

namespace MelviRo.Maxxforce
{
    /// <summary>
    /// Identifies a BIN / NAV / HEX file or a ZIP entry from its content. The recognizers are tried
    /// from the most specific to the least: RenriMex content rules, EDC17 block structure and the
    /// SHA-256 sample catalog, the EDC7 layout, then the code library (00-fill full image, known-code
    /// scan). A readable file none of them recognises gives an identification-only result.
    /// </summary>
    internal static class FileRecognizer
    {
        // Same read limit as BinRecord.Inspect (128 MiB).
        internal const long MaxBytes = 134217728L;

        /// <summary>
        /// Reads the whole file once; a missing file throws FileNotFoundException (an IOException),
        /// an empty or over-limit file InvalidDataException. Any extension is read, since the
        /// pickers offer .bin, .nav, .hex and all files.
        /// </summary>
        internal static RecognitionResult Inspect(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Chọn file BIN / NAV đang có trên máy.");
            FileInfo info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("Không tìm thấy file " + info.Name + ".", info.FullName);
            if (info.Length == 0 || info.Length > MaxBytes) throw new InvalidDataException("File rỗng hoặc lớn hơn giới hạn đọc 128 MB của bộ chuẩn bị.");
            byte[] bytes;
            using (FileStream input = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The file can change between FileInfo and opening, so the size is checked again.
                if (input.Length == 0 || input.Length > MaxBytes) throw new InvalidDataException("File đã đổi hoặc vượt giới hạn đọc.");
                bytes = new byte[input.Length];
                int read = 0, n;
                while (read < bytes.Length && (n = input.Read(bytes, read, bytes.Length - read)) > 0) read += n;
                if (read != bytes.Length) throw new InvalidDataException("File đã đổi trong lúc đọc.");
            }
            return InspectBytes(info.FullName, bytes, null, false);
        }

        /// <summary>
        /// Recognises bytes already in memory (a ZIP entry, or a file Inspect has read). File holds
        /// the container path, the entry name (or the file name) and the size and SHA-256 of these
        /// bytes. With requireRecognition a file nothing recognises throws instead of giving the
        /// identification-only result.
        /// </summary>
        internal static RecognitionResult InspectBytes(string path, byte[] bytes, string entryName, bool requireRecognition)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Chọn file BIN / NAV đang có trên máy.");
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaxBytes) throw new InvalidDataException("File rỗng hoặc lớn hơn giới hạn đọc 128 MB của bộ chuẩn bị.");
            string full = Path.GetFullPath(path), name = string.IsNullOrEmpty(entryName) ? Path.GetFileName(full) : entryName;
            var file = new BinRecord { Path = full, Name = name, Bytes = bytes.Length, SHA256 = EnginePackage.Hash(bytes) };
            RecognitionResult result = Recognize(bytes);
            if (result == null)
            {
                if (requireRecognition) throw new InvalidDataException("Nội dung file " + name + " không khớp bảng nhận dạng nào.");
                result = Unrecognized();
                result.FileKind = Kind(name) + " — bố cục chưa xác định";
            }
            if (result.FileKind == null) result.FileKind = Kind(name);
            result.File = file;
            return result;
        }

        /// <summary>
        /// The content recognizers in order; null when none of them recognises the bytes. Content
        /// recognizers that name a calibration code are cross-checked with the code library; the
        /// library's own results already carry its source.
        /// </summary>
        internal static RecognitionResult Recognize(byte[] bytes)
        {
            RecognitionResult result = NavCatalog.Recognize(bytes) ?? ReferenceRecognizer.Recognize(bytes) ?? Edc7Images.Recognize(bytes);
            if (result != null) CodeLibrary.Annotate(result);
            else result = CodeLibrary.Recognize(bytes);
            return result;
        }

        static RecognitionResult Unrecognized()
        {
            var r = new RecognitionResult
            {
                RuleVersion = NavCatalog.Current.Version, Code = "identification-only",
                Message = "Chưa xác định loại file từ nội dung. Chỉ nhận dạng; chưa gán ECM.",
                FileOrigin = "Chưa xác nhận nguồn file.",
                ParameterInfo = "Chưa xác định nội dung parameters."
            };
            r.Evidence.Add("Không khớp luật nội dung RenriMex, cấu trúc EDC17, bố cục EDC7, mẫu SHA-256 hay mã trong thư viện calibration.");
            r.Warnings.Add("Không suy loại ECM từ tên hay dung lượng file.");
            return r;
        }

        static string Kind(string name)
        {
            string ext = Path.GetExtension(name ?? "");
            return ext.Length > 1 ? ext.Substring(1).ToUpperInvariant() : "File";
        }
    }
}
