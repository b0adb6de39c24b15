/*
 * Holds the flash gate, the BIN selection state and the adapter list for the preparation workflow.
 * FlashAccess keeps launching disabled: CanLaunch returns false and RequireLaunch always throws.
 * PreparationState tracks the chosen module, BIN and recognition result, clears dependent values
 * whenever the module or file changes, and re-inspects the BIN during review to catch edits.
 * AdapterInventory turns CatalogReader output into one entry per device, deciding whether each can
 * open and giving it a status text. BinRecord fingerprints a file with SHA-256, and WorkRecord is
 * a plain property bag.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using MelviRo.Adapter411.Catalog;

namespace MelviRo.Maxxforce
{
    internal static class FlashAccess
    {
        internal const string Reason = "FLASH HỘP THẬT ĐÃ KHÓA. Bản 0.4.0 có luồng RenriMex chạy với ECM mô phỏng; chưa có kiểm chứng trên hộp thật.";
        internal static bool CanLaunch { get { return false; } }
        internal static void RequireLaunch()
        {
            throw new InvalidOperationException(Reason);
        }
    }

    internal sealed class PreparationState
    {
        internal string Module { get; private set; }
        internal BinRecord Bin { get; private set; }
        internal RecognitionResult Recognition { get; private set; }
        /// <summary>
        /// Builds a new array on every access, so callers cannot alter the accepted module names.
        /// </summary>
        internal static string[] Choices { get { return new[] { "ECM-32", "NS9 (I367)" }; } }

        /// <summary>
        /// Null clears the module, and an unknown name throws before anything changes. Only a real
        /// change clears Bin and Recognition, so choosing the same module again keeps them.
        /// </summary>
        internal void SelectModule(string module)
        {
            if (module != null && !Choices.Contains(module))
                throw new InvalidDataException("Tên ECM/module chưa được nhận diện.");
            if (Module != module)
            {
                Module = module;
                Bin = null;
                Recognition = null;
            }
        }

        /// <summary>
        /// Clears all three fields before inspecting, so if FileRecognizer.Inspect throws, the
        /// state is left empty rather than holding the previous file. The module then comes from
        /// the recognition suggestion, which may be null.
        /// </summary>
        internal void SelectBin(string path)
        {
            Bin = null;
            Module = null;
            Recognition = null;
            RecognitionResult result = FileRecognizer.Inspect(path);
            Bin = result.File;
            Recognition = result;
            Module = result.SuggestedModule;
        }

        /// <summary>
        /// Re-hashes the file on every call and compares the result with the stored SHA256, so
        /// edits made after selection are caught. Only IO, data, access and argument exceptions map
        /// to bin-unreadable; any other exception propagates. An unchanged, readable file gives
        /// recognition-only when a module is set, and recognition-blocked otherwise.
        /// </summary>
        internal string ReviewCode()
        {
            if (Bin == null) return "missing-bin";
            try { if (FileRecognizer.Inspect(Bin.Path).File.SHA256 != Bin.SHA256) return "bin-changed"; }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is ArgumentException)
            { return "bin-unreadable"; }
            if (Module != null) return "recognition-only";
            return "recognition-blocked";
        }

        internal string ReviewText()
        {
            string code = ReviewCode();
            if (code == "missing-bin") return "Thêm BIN/NAV để tự nhận dạng nhóm file. Chưa có file.";
            if (code == "bin-changed") return "BIN đã thay đổi sau khi chọn. Chọn lại file; flash vẫn khóa.";
            if (code == "bin-unreadable") return "Không đọc lại được BIN. Chọn lại file; flash vẫn khóa.";
            // For both recognition codes, the recognition message is shown when one exists, with
            // the lock notice appended.
            if (Recognition != null) return Recognition.Message + " Flash vẫn khóa.";
            return FlashAccess.Reason;
        }
    }

    internal sealed class AdapterEntry
    {
        public APIModel Api;
        public DeviceModel Device;
        public bool DriverValid;
        public bool CanOpen;
        public string Status;
        /// <summary>
        /// Name and Key read Api without a null check, so Api must be set; Key has the form API:ID,
        /// with "?" when there is no device.
        /// </summary>
        public string Name { get { return Api.VendorName + (Device == null ? "" : " / " + Device.Description); } }
        public string Key { get { return Api.Api + ":" + (Device == null ? "?" : Convert.ToString(Device.DeviceId)); } }
        public List<string> SupportedProtocols = new List<string>();
    }

    internal static class AdapterInventory
    {
        /// <summary>
        /// Scans the Windows folder, then reads each API's DLL to check its x86 exports; a failed
        /// read adds a warning and leaves the driver invalid. The returned warnings list is the
        /// catalog's own list plus these additions.
        /// </summary>
        public static List<AdapterEntry> Read(out List<string> warnings)
        {
            CatalogResult r = CatalogReader.Scan(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            warnings = r.Warnings;
            List<AdapterEntry> result = new List<AdapterEntry>();
            foreach (APIModel a in r.APIs)
            {
                bool driverValid = false;
                try { driverValid = a.IsValidApi && a.DllExists && DriverFiles.CheckX86Exports(File.ReadAllBytes(a.DllPath)); }
                catch (Exception ex) { warnings.Add(a.Api + ": " + ex.Message); }
                // An API with no devices still gets one entry with a null device, so it appears
                // with a status but can never open.
                foreach (DeviceModel d in a.Devices.Count == 0 ? new DeviceModel[] { null } : a.Devices.ToArray())
                {
                    AdapterEntry entry = new AdapterEntry { Api = a, Device = d, DriverValid = driverValid };
                    if (d != null)
                    {
                        // J1939 counts only if a protocol linked to this device names J1939 before
                        // any ':' and lists a speed of 250, 250000 or 250K; J1708 needs only a
                        // matching protocol string.
                        if (d.Protocols.Any(p => p.ProtocolString.Split(':')[0].Equals("J1939", StringComparison.OrdinalIgnoreCase) && (p.Speed ?? "").Split(',').Any(v => v.Trim().Equals("250", StringComparison.OrdinalIgnoreCase) || v.Trim().Equals("250000", StringComparison.OrdinalIgnoreCase) || v.Trim().Equals("250K", StringComparison.OrdinalIgnoreCase))))
                            entry.SupportedProtocols.Add("J1939");
                        if (d.ProtocolStrings.Any(s => s.Split(':')[0].Equals("J1708", StringComparison.OrdinalIgnoreCase))) entry.SupportedProtocols.Add("J1708");
                    }
                    // Accepts at most 23 ASCII letters, digits or underscores, so a name
                    // containing '.' or '-' passes IsSafeApiName but is not compact.
                    bool compactApi = a.Api.Length <= 23 && a.Api.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_');
                    // Chỉ kết nối đúng DeviceId đã được CatalogReader ánh xạ rõ từ INI.
                    bool supportedDevice = d != null && d.DeviceId.HasValue && d.DeviceId.Value >= 0 && d.DeviceId.Value != 137;
                    entry.CanOpen = driverValid && compactApi && supportedDevice && entry.SupportedProtocols.Count > 0 && !a.IsSimulator;
                    // The checks run in a fixed order, and only the first failing one is shown, so
                    // an entry missing both its INI and its DLL reports the INI problem.
                    entry.Status = !a.IsValidApi ? "Khai báo driver không hợp lệ" : !a.IniExists ? "Thiếu file khai báo driver" : !a.DllExists ? "Thiếu DLL x86" : !driverValid ? "DLL x86 chưa đạt kiểm tra" : a.IsSimulator ? "Trình mô phỏng — không mở bàn flash" : !supportedDevice ? "DeviceID chưa được hỗ trợ" : !compactApi ? "Tên API vượt giới hạn đã kiểm tra của 4.11" : entry.SupportedProtocols.Count == 0 ? "Không khai báo J1939 / J1708 cho thiết bị này" : "RP1210 · tốc độ thường · chưa xác nhận flash ECM";
                    result.Add(entry);
                }
            }
            // Sorts real adapters before simulators, then openable entries first, then NULN3R32
            // and NULN2R32 ahead of other APIs, then by vendor name and device ID, where entries
            // with no device or ID sort first.
            return result.OrderBy(e => e.Api.IsSimulator).ThenBy(e => !e.CanOpen).ThenBy(e => e.Api.Api.Equals("NULN3R32", StringComparison.OrdinalIgnoreCase) ? 0 : e.Api.Api.Equals("NULN2R32", StringComparison.OrdinalIgnoreCase) ? 1 : 2).ThenBy(e => e.Api.VendorName).ThenBy(e => e.Device == null ? -1 : e.Device.DeviceId.GetValueOrDefault(-1)).ToList();
        }
    }

    internal sealed class BinRecord
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public long Bytes { get; set; }
        public string SHA256 { get; set; }
        /// <summary>
        /// Requires an existing .bin file between 1 byte and FileRecognizer.MaxBytes. The size is
        /// checked again on the open stream in case the file changed in between, and the hash is
        /// stored as uppercase hex without separators.
        /// </summary>
        public static BinRecord Inspect(string file)
        {
            FileInfo info = new FileInfo(file);
            if (!info.Exists || !info.Extension.Equals(".bin", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Chọn file BIN đang có trên máy.");
            if (info.Length == 0 || info.Length > FileRecognizer.MaxBytes) throw new InvalidDataException("File rỗng hoặc lớn hơn giới hạn đọc 128 MB của bộ chuẩn bị.");
            using (FileStream input = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                if (input.Length == 0 || input.Length > FileRecognizer.MaxBytes) throw new InvalidDataException("File đã đổi hoặc vượt giới hạn đọc.");
                return new BinRecord { Path = info.FullName, Name = info.Name, Bytes = input.Length, SHA256 = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "") };
            }
        }
    }

    /// <summary>
    /// Plain data with no validation; DeviceId is nullable, like the DeviceId of an unmapped
    /// device.
    /// </summary>
    internal sealed class WorkRecord
    {
        public string CreatedUtc { get; set; }
        public string UpdatedUtc { get; set; }
        public string EngineSource { get; set; }
        public BinRecord Bin { get; set; }
        public string BinEvidence { get; set; }
        public string SelectedEcmModule { get; set; }
        public string EcmSelectionEvidence { get; set; }
        public string Compatibility { get; set; }
        public RecognitionResult Recognition { get; set; }
        public string AdapterApi { get; set; }
        public short? DeviceId { get; set; }
        public string AdapterName { get; set; }
        public string Protocol { get; set; }
        public string Note { get; set; }
        public string Stage { get; set; }
        public string EcmResult { get; set; }
        public List<string> Events { get; set; }
    }
}
