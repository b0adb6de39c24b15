using System;
using System.IO;
using System.Linq;
using Ionic.Zip;

namespace MelviRo.Standalone.Preflight
{
    /// <summary>The one image file of a ZIP, read into memory (never extracted to disk).</summary>
    internal sealed class ZipImageData
    {
        internal ZipImageData(byte[] bytes, string entryName, string archiveSha256)
        {
            Bytes = bytes; EntryName = entryName; ArchiveSha256 = archiveSha256;
        }
        public byte[] Bytes { get; private set; }
        public string EntryName { get; private set; }
        /// <summary>SHA-256 of the ZIP file as it was read.</summary>
        public string ArchiveSha256 { get; private set; }
    }

    /// <summary>A ZIP that cannot be used; Code tells the panel which case it is.</summary>
    internal sealed class PreflightException : Exception
    {
        internal PreflightException(string code, string message, Exception inner = null) : base(message, inner) { Code = code; }
        public string Code { get; private set; }
    }

    internal static class PreflightValidator
    {
        /// <summary>
        /// Reads the single BIN / NAV entry of a (possibly password-protected) ZIP into memory.
        /// DotNetZip checks the entry CRC while extracting; a bad CRC or a wrong password gives
        /// InvalidZipOrPassword. The password is used only for this call and kept nowhere.
        /// </summary>
        internal static ZipImageData ReadSingleZipImage(string zipPath, string password, long maxBytes)
        {
            byte[] archive = File.ReadAllBytes(zipPath);
            string archiveSha = MelviRo.Maxxforce.EnginePackage.Hash(archive);
            try
            {
                using (ZipFile zip = ZipFile.Read(new MemoryStream(archive)))
                {
                    ZipEntry[] files = zip.Entries.Where(e => !e.IsDirectory).ToArray();
                    if (files.Length == 0) throw new PreflightException("NoImage", "ZIP không chứa file BIN.");
                    if (files.Length > 1) throw new PreflightException("MultipleFiles", "ZIP chứa nhiều file; chỉ nhận đúng một file dữ liệu.");
                    ZipEntry entry = files[0];
                    string ext = Path.GetExtension(entry.FileName).ToLowerInvariant();
                    if (ext != ".bin" && ext != ".nav") throw new PreflightException("NotBinOrNav", "File duy nhất trong ZIP phải là BIN hoặc NAV.");
                    if (entry.UncompressedSize <= 0 || entry.UncompressedSize > maxBytes) throw TooLarge();
                    if (entry.UsesEncryption && string.IsNullOrEmpty(password))
                        throw new PreflightException("PasswordRequired", "ZIP mã hóa cần mật khẩu trước khi chuẩn bị phiên.");
                    using (MemoryStream data = new MemoryStream())
                    {
                        if (entry.UsesEncryption) entry.ExtractWithPassword(data, password); else entry.Extract(data);
                        if (data.Length == 0 || data.Length > maxBytes) throw TooLarge();
                        return new ZipImageData(data.ToArray(), entry.FileName, archiveSha);
                    }
                }
            }
            catch (PreflightException) { throw; }
            catch (Exception ex) when (ex is ZipException || ex is IOException || ex is InvalidDataException || ex is ArgumentException || ex is NotSupportedException)
            {
                throw new PreflightException("InvalidZipOrPassword", "Không đọc được ZIP: sai mật khẩu, file hỏng hoặc dạng ZIP không hỗ trợ.", ex);
            }
        }

        static PreflightException TooLarge()
        {
            return new PreflightException("EmptyOrTooLarge", "ZIP rỗng hoặc vượt giới hạn 32 MB của ảnh Maxxforce.");
        }
    }
}
