/*
 * Builds a catalog of RP1210 adapter registrations from a Windows directory. Scan reads
 * RP121032.ini and splits its APIImplementations list. For each distinct, safe name it locates the
 * vendor INI and the x86 DLL, and ReadApi then fills devices and protocols from that vendor INI.
 * Both kinds of INI go through the private Ini parser, which throws on hard size, line, section or
 * key limits. Softer problems become warning strings on the result, the API, a device or a
 * protocol. Bad values are not guessed around: invalid IDs stay null, ambiguous device IDs are
 * cleared, and protocols link only to devices with an explicit, unique DeviceID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MelviRo.Adapter411.Catalog
{
    public static class CatalogReader
    {
        /// <summary>
        /// Caps the bytes read from any INI at 1 MiB; Ini.Read rejects a larger file before it
        /// allocates the buffer.
        /// </summary>
        public const int MaximumIniBytes = 1048576;
        /// <summary>
        /// Counts only distinct, non-empty names, and the item that would be the 257th ends the
        /// loop in Scan.
        /// </summary>
        public const int MaximumRegistrations = 256;
        /// <summary>
        /// Caps how many distinct numbers Numbers returns for a device list, including the Devices
        /// list inside each protocol section.
        /// </summary>
        public const int MaximumDevicesPerApi = 512;
        public const int MaximumProtocolsPerApi = 512;
        /// <summary>
        /// Allows 1 to 64 characters: first a letter, digit or underscore, then letters, digits,
        /// underscore, dot or hyphen, so the name never holds a path separator before it is
        /// combined into file paths.
        /// </summary>
        private static readonly Regex SafeApi = new Regex(@"^[A-Za-z0-9_][A-Za-z0-9_.-]{0,63}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches reserved Windows device names alone or followed by a dot, ignoring case, so
        /// "nul.x" is refused as well as "COM1".
        /// </summary>
        private static readonly Regex ReservedApi = new Regex(@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Besides the pattern, this refuses "..", a trailing dot and names ending in .dll or .ini.
        /// Scan appends those extensions itself, so "ACME.dll" is refused rather than becoming
        /// ACME.dll.dll.
        /// </summary>
        public static bool IsSafeApiName(string api)
        {
            return !string.IsNullOrEmpty(api) && SafeApi.IsMatch(api) && !api.Contains("..") &&
                !api.EndsWith(".", StringComparison.Ordinal) && !api.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) &&
                !api.EndsWith(".ini", StringComparison.OrdinalIgnoreCase) && !ReservedApi.IsMatch(api);
        }

        /// <summary>
        /// Never throws for the registration file: a read failure becomes a warning, and the result
        /// returns with no APIs.
        /// </summary>
        public static CatalogResult Scan(string windowsDirectory)
        {
            CatalogResult r = new CatalogResult { WindowsDirectory = windowsDirectory };
            Ini root;
            // GetFullPath runs inside the try, so a malformed directory argument is reported as a
            // warning; WindowsDirectory then keeps the raw input.
            try { r.WindowsDirectory = Path.GetFullPath(windowsDirectory); r.RegistrationPath = Path.Combine(r.WindowsDirectory, "RP121032.ini"); root = Ini.Read(r.RegistrationPath, r.Warnings); }
            catch (Exception e) { r.Warnings.Add("Không đọc được RP121032.ini: " + e.Message); return r; }
            string list = root.Get("RP1210Support", "APIImplementations");
            if (string.IsNullOrWhiteSpace(list)) { r.Warnings.Add("Thiếu [RP1210Support] APIImplementations."); return r; }
            // Ignores case, so "ACME" and "acme" count as one registration; the repeat adds a
            // warning to the first model instead of creating a second entry.
            Dictionary<string, APIModel> seen = new Dictionary<string, APIModel>(StringComparer.OrdinalIgnoreCase);
            int count = 0;
            foreach (string raw in list.Split(','))
            {
                // Each comma-separated item is trimmed and may be wrapped in matching single or
                // double quotes.
                string api = Unquote(raw.Trim());
                if (api.Length == 0) { r.Warnings.Add("Bỏ qua mục API rỗng trong APIImplementations."); continue; }
                APIModel duplicate;
                if (seen.TryGetValue(api, out duplicate)) { duplicate.Warnings.Add("API đăng ký trùng: " + api + "; chỉ hiển thị một mục."); continue; }
                // The counter rises only after the empty and duplicate checks, so skipped items do
                // not use up the 256 limit.
                if (++count > MaximumRegistrations) { r.Warnings.Add("Danh sách vượt giới hạn 256 API; phần còn lại chưa đọc."); break; }
                // VendorName starts as the API name, so the model keeps a display name even when
                // its INI is missing or unreadable.
                APIModel model = new APIModel { Api = api, VendorName = api, DriverVersion = "", RP1210Version = "", IsValidApi = IsSafeApiName(api) };
                r.APIs.Add(model);
                seen.Add(api, model);
                // Unsafe names stay in the list for display but never reach Path.Combine or
                // File.Exists.
                if (!model.IsValidApi) { model.Warnings.Add("Tên API không hợp lệ; không truy cập đường dẫn từ mục này."); continue; }
                model.IniPath = Path.Combine(r.WindowsDirectory, api + ".ini");
                // On a 64-bit OS the 32-bit DLL is looked for under SysWOW64, otherwise under
                // System32.
                model.DllPath = Path.Combine(r.WindowsDirectory, Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32", api + ".dll");
                model.IniExists = File.Exists(model.IniPath);
                model.DllExists = File.Exists(model.DllPath);
                if (!model.DllExists) model.Warnings.Add("Chưa có DLL x86 ở " + model.DllPath + ".");
                if (!model.IniExists) { model.Warnings.Add("API đã đăng ký nhưng thiếu INI của nhà cung cấp."); continue; }
                // A failure in one vendor INI is recorded on that model, and scanning goes on with
                // the next API.
                try { ReadApi(model, Ini.Read(model.IniPath, model.Warnings)); }
                catch (Exception e) { model.Warnings.Add("Không đọc được INI của API: " + e.Message); }
            }
            return r;
        }

        /// <summary>
        /// Devices are read first, then duplicate IDs are resolved, then protocols are read,
        /// because protocol-to-device linking trusts only the DeviceIds left after the duplicate
        /// pass. Ini.Get returns null for a missing key, and such values become empty strings here.
        /// </summary>
        private static void ReadApi(APIModel api, Ini ini)
        {
            api.VendorName = First(ini.Get("VendorInformation", "Name"), api.Api);
            api.DriverVersion = ini.Get("VendorInformation", "Version") ?? "";
            api.RP1210Version = ini.Get("VendorInformation", "RP1210") ?? "";
            // Whole-word check that ignores case, so "Mock Adapter" is flagged but "Mockingbird"
            // is not.
            api.IsSimulator = Regex.IsMatch(api.VendorName, @"\b(mock|simulator|simulation)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            if (!ini.HasSection("VendorInformation")) api.Warnings.Add("Thiếu phần VendorInformation.");
            // Section numbers may go up to 65535, while DeviceID values are held to 32767 so they
            // fit a short.
            foreach (int id in Numbers(ini.Get("VendorInformation", "Devices"), 65535, MaximumDevicesPerApi, api.Warnings, "VendorInformation.Devices"))
            {
                string key = "DeviceInformation" + id.ToString(CultureInfo.InvariantCulture);
                DeviceModel d = new DeviceModel { SectionId = id, RawDeviceId = ini.Get(key, "DeviceID"), DeviceName = ini.Get(key, "DeviceName") ?? "", Description = ini.Get(key, "DeviceDescription") ?? "", DeviceParams = ini.Get(key, "DeviceParams") ?? "" };
                api.Devices.Add(d);
                if (!ini.HasSection(key)) d.Warnings.Add("Thiếu phần " + key + ".");
                int parsedId;
                // The section number is never used as a fallback; a device with a bad DeviceID
                // keeps a null DeviceId and cannot be linked to protocols.
                if (!TryNumber(d.RawDeviceId, 32767, out parsedId)) d.Warnings.Add("DeviceID thiếu hoặc ngoài khoảng 0..32767; không dùng số phần INI thay thế.");
                else d.DeviceId = (short)parsedId;
                // Description falls back to DeviceName and then to the section key, for example
                // "DeviceInformation3".
                if (d.Description.Length == 0) { d.Description = First(d.DeviceName, key); d.Warnings.Add("Thiếu DeviceDescription; đang dùng tên thiết bị/phần INI."); }
            }
            // ToList materializes the groups before the loop nulls their DeviceIds. If two
            // sections both declare DeviceID 1, both lose the ID, and neither can be linked or
            // opened.
            foreach (IGrouping<short, DeviceModel> group in api.Devices.Where(d => d.DeviceId.HasValue).GroupBy(d => d.DeviceId.Value).Where(g => g.Count() > 1).ToList())
            {
                string msg = "DeviceID " + group.Key + " xuất hiện ở nhiều phần INI; ánh xạ không rõ nên không cho chọn ID này.";
                api.Warnings.Add(msg);
                foreach (DeviceModel d in group) { d.Warnings.Add(msg); d.DeviceId = null; }
            }
            foreach (int id in Numbers(ini.Get("VendorInformation", "Protocols"), 65535, MaximumProtocolsPerApi, api.Warnings, "VendorInformation.Protocols"))
            {
                string key = "ProtocolInformation" + id.ToString(CultureInfo.InvariantCulture);
                ProtocolModel p = new ProtocolModel { SectionId = id, ProtocolString = ini.Get(key, "ProtocolString") ?? "", Description = ini.Get(key, "ProtocolDescription") ?? "", ProtocolParams = ini.Get(key, "ProtocolParams") ?? "", Speed = ini.Get(key, "ProtocolSpeed") ?? "" };
                api.Protocols.Add(p);
                if (!ini.HasSection(key)) p.Warnings.Add("Thiếu phần " + key + ".");
                // An invalid protocol string is blanked, so the protocol stays listed with its
                // warnings but is never attached to a device.
                if (p.ProtocolString.Length == 0 || p.ProtocolString.Length > 512 || p.ProtocolString.Any(char.IsControl)) { p.Warnings.Add("ProtocolString thiếu hoặc không hợp lệ; không suy đoán protocol."); p.ProtocolString = ""; }
                // Uses the 32767 range so the short cast below cannot overflow.
                foreach (int deviceId in Numbers(ini.Get(key, "Devices"), 32767, MaximumDevicesPerApi, p.Warnings, key + ".Devices"))
                {
                    p.DeviceIds.Add((short)deviceId);
                    // Only devices with a parsed, unique DeviceId match; IDs cleared by the
                    // duplicate pass produce the missing-mapping warning.
                    DeviceModel device = api.Devices.FirstOrDefault(d => d.DeviceId.HasValue && d.DeviceId.Value == deviceId);
                    if (device == null) p.Warnings.Add("Protocol tham chiếu DeviceID " + deviceId + " không có ánh xạ thiết bị hợp lệ.");
                    else if (p.ProtocolString.Length > 0)
                    {
                        device.Protocols.Add(p);
                        // ProtocolStrings keeps one copy of each string, ignoring case, while
                        // Protocols may hold several entries that share a string.
                        if (!device.ProtocolStrings.Contains(p.ProtocolString, StringComparer.OrdinalIgnoreCase)) device.ProtocolStrings.Add(p.ProtocolString);
                    }
                }
            }
            // Runs after every protocol has been read, so the warning reflects the final mapping.
            foreach (DeviceModel d in api.Devices.Where(d => d.ProtocolStrings.Count == 0))
                d.Warnings.Add("Chưa có protocol được INI ánh xạ rõ cho thiết bị này.");
        }

        private static string First(string value, string fallback) { return string.IsNullOrWhiteSpace(value) ? fallback : value; }
        /// <summary>
        /// NumberStyles.None accepts only plain decimal digits after trimming, so "+5", "-1" and
        /// "0x10" fail, and so does an int overflow. Null returns false with value 0.
        /// </summary>
        private static bool TryNumber(string text, int maximum, out int value) { value = 0; return text != null && int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= 0 && value <= maximum; }
        /// <summary>
        /// Parses a comma list into distinct, in-range numbers in source order. An empty list gives
        /// no numbers and one warning. For "1, 2, x, 2" it returns [1, 2] with one invalid-item
        /// warning and one duplicate warning. Reaching the limit warns and stops only when another
        /// new value appears, so a list exactly at the limit gives no warning.
        /// </summary>
        private static List<int> Numbers(string text, int maximum, int limit, List<string> warnings, string label)
        {
            List<int> values = new List<int>();
            HashSet<int> seen = new HashSet<int>();
            if (string.IsNullOrWhiteSpace(text)) { warnings.Add("Thiếu hoặc rỗng " + label + "; không tự gán cho tất cả thiết bị."); return values; }
            foreach (string part in text.Split(','))
            {
                int value;
                if (!TryNumber(part, maximum, out value)) { warnings.Add(label + ": mục số không hợp lệ '" + part.Trim() + "'."); continue; }
                if (!seen.Add(value)) { warnings.Add(label + ": mục trùng " + value + "."); continue; }
                // Checked after the duplicate test, so repeats never trigger the limit warning.
                if (values.Count >= limit) { warnings.Add(label + ": vượt giới hạn " + limit + "."); break; }
                values.Add(value);
            }
            return values;
        }

        private static string Unquote(string value)
        {
            // Strips one matching pair of outer quotes and trims inside them; mismatched quotes
            // such as "a' are left as they are.
            if (value.Length >= 2 && ((value[0] == '"' && value[value.Length - 1] == '"') || (value[0] == '\'' && value[value.Length - 1] == '\''))) return value.Substring(1, value.Length - 2).Trim();
            return value;
        }

        /// <summary>
        /// Cuts a trailing ; or # comment that starts the text or follows whitespace, skipping such
        /// characters inside a quoted run. A quote opens only at the start, after whitespace or
        /// after '=', so key="a ; b" ; note becomes key="a ; b". A ; joined to text, as in a;b,
        /// stays as data.
        /// </summary>
        private static string StripComment(string value)
        {
            char quote = '\0';
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if ((c == '"' || c == '\'') && (i == 0 || char.IsWhiteSpace(value[i - 1]) || value[i - 1] == '=')) { quote = c; continue; }
                if ((c == ';' || c == '#') && (i == 0 || char.IsWhiteSpace(value[i - 1]))) return value.Substring(0, i).TrimEnd();
            }
            return value;
        }

        /// <summary>
        /// Looks up sections and keys without regard to case; the first value of a key wins, and
        /// repeated sections merge.
        /// </summary>
        private sealed class Ini
        {
            private readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            public bool HasSection(string section) { return sections.ContainsKey(section); }
            public string Get(string section, string key) { Dictionary<string, string> values; string value; return sections.TryGetValue(section, out values) && values.TryGetValue(key, out value) ? value : null; }
            private static string NormalizeSection(string name)
            {
                // Removes spacing and leading zeros from numbered section names, so
                // "DeviceInformation 01" is stored as DeviceInformation1, matching the keys
                // ReadApi builds. The prefix keeps the file's casing, which lookups tolerate
                // because the dictionary ignores case.
                Match match = Regex.Match(name, @"^(DeviceInformation|ProtocolInformation)\s*([0-9]+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                int id;
                return match.Success && TryNumber(match.Groups[2].Value, 65535, out id)
                    ? match.Groups[1].Value + id.ToString(CultureInfo.InvariantCulture)
                    : name;
            }
            public static Ini Read(string path, List<string> warnings)
            {
                // Refuses to follow symbolic links or other reparse points; GetAttributes also
                // throws for a missing file, and callers turn that into a warning.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("INI là liên kết file; không theo liên kết.");
                byte[] bytes;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The length check comes before allocation, and the 1 MiB cap keeps the int
                    // cast in range.
                    if (fs.Length > MaximumIniBytes) throw new InvalidDataException("INI vượt giới hạn 1 MiB.");
                    bytes = new byte[(int)fs.Length];
                    int offset = 0;
                    // Read may return fewer bytes than requested, so it loops; a zero before the
                    // buffer is full means the file shrank.
                    while (offset < bytes.Length) { int n = fs.Read(bytes, offset, bytes.Length - offset); if (n == 0) throw new EndOfStreamException("INI thay đổi khi đọc."); offset += n; }
                }
                string text;
                // With a UTF-16 or UTF-8 byte order mark, StreamReader detects the encoding from
                // the mark. Otherwise strict UTF-8 is tried first, and if any byte sequence is
                // invalid the bytes are decoded with Encoding.Default.
                if (bytes.Length >= 2 && ((bytes[0] == 0xff && bytes[1] == 0xfe) || (bytes[0] == 0xfe && bytes[1] == 0xff)) || bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf)
                    using (StreamReader reader = new StreamReader(new MemoryStream(bytes), Encoding.Default, true)) text = reader.ReadToEnd();
                else
                    try { text = new UTF8Encoding(false, true).GetString(bytes); }
                    catch (DecoderFallbackException) { text = Encoding.Default.GetString(bytes); }
                Ini ini = new Ini();
                Dictionary<string, string> current = null;
                int line = 0, entries = 0;
                using (StringReader reader = new StringReader(text))
                {
                    string raw;
                    while ((raw = reader.ReadLine()) != null)
                    {
                        // The line, section and key caps throw, so an oversized file fails as a
                        // whole rather than being read in part.
                        if (++line > 32768) throw new InvalidDataException("INI có quá nhiều dòng.");
                        if (raw.Length > 8192) throw new InvalidDataException("Dòng INI vượt 8192 ký tự.");
                        string value = StripComment(raw.Trim()).Trim();
                        if (value.Length == 0) continue;
                        if (value[0] == '[')
                        {
                            int close = value.IndexOf(']');
                            // Refuses a missing ']', an empty name and text after ']'. Resetting
                            // current drops the following keys until the next valid header.
                            if (close < 2 || value.Substring(close + 1).Trim().Length > 0) { warnings.Add("Dòng " + line + ": tiêu đề phần INI không hợp lệ."); current = null; continue; }
                            string sectionName = NormalizeSection(value.Substring(1, close - 1).Trim());
                            // A repeated section reuses the existing dictionary, so its new keys
                            // merge in while earlier values still win.
                            if (!ini.sections.TryGetValue(sectionName, out current))
                            {
                                if (ini.sections.Count >= 4096) throw new InvalidDataException("INI có quá nhiều phần.");
                                current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                ini.sections.Add(sectionName, current);
                            }
                            else warnings.Add("Dòng " + line + ": phần INI trùng " + sectionName + "; gộp các key mới.");
                            continue;
                        }
                        int eq = value.IndexOf('=');
                        // eq < 1 refuses lines without '=' and lines that start with '=', which
                        // would give an empty key.
                        if (current == null || eq < 1) { warnings.Add("Dòng " + line + ": bỏ qua dữ liệu ngoài phần/key INI hợp lệ."); continue; }
                        if (++entries > 16384) throw new InvalidDataException("INI có quá nhiều key.");
                        string key = value.Substring(0, eq).Trim(), val = Unquote(value.Substring(eq + 1).Trim());
                        if (current.ContainsKey(key)) warnings.Add("Dòng " + line + ": key trùng " + key + "; giữ giá trị đầu tiên.");
                        else current.Add(key, val);
                    }
                }
                return ini;
            }
        }
    }
}
