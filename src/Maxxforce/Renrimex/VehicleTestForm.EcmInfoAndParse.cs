/*
 * Holds the form's shared lookup tables and result holders, formats ECM identification for display
 * and logs, translates fixed Vietnamese UI texts into English, and runs the Parse step. Module
 * names come from TprogProfiles, and the protocol lists are fixed arrays built once. Parse work
 * flows through ParseLists, which yields three range lists plus a possibly CRC-corrected image.
 * ParsePreview only describes the outcome and turns errors into text. WriteParse writes each
 * non-empty list as a hex text file, then rewrites the source image only when its bytes changed,
 * both through WriteParseAtomic.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Reflection;
using Ionic.Zip;

namespace MelviRo.Maxxforce.Renrimex
{
    internal sealed partial class VehicleTestForm : Form
    {
        internal static readonly string Version = AppVersion.Text;
        internal static readonly string Tagline = Version
            + " · SID checksum validation · ECM/file/power confirmation · Serial-bound recovery · PA / STR / CAL · Mirovia activation";
        /// <summary>
        /// Matches a P followed by exactly seven uppercase letters or digits, with no such
        /// character directly before or after; "xP1234ABC." yields "P1234ABC", while "AP1234ABC"
        /// and "P1234ABCD" yield nothing. Matching is case-sensitive.
        /// </summary>
        private static readonly Regex NameCode = new Regex(
            @"(?<![A-Z0-9])P[A-Z0-9]{7}(?![A-Z0-9])",
            RegexOptions.CultureInvariant);
        internal static readonly string[] TprogModules = TprogProfiles.All.Select(p => p.Name).ToArray();
        /// <summary>
        /// Profiles whose Route is "later" stay in TprogModules but are left out of the ECM type
        /// list.
        /// </summary>
        internal static readonly string[] EcmTypes = TprogProfiles.All.Where(p => p.Route != "later")
            .Select(p => p.Name).ToArray();
        internal static readonly string[] J1939Protocols = { "J1939:Baud=250", "J1939:Baud=500", "J1939" };
        /// <summary>
        /// Same order as J1939Protocols with a 1000 baud entry added before the bare "J1939"
        /// string.
        /// </summary>
        internal static readonly string[] J1939Protocols1M = { "J1939:Baud=250", "J1939:Baud=500", "J1939:Baud=1000", "J1939" };
        internal static readonly string[] AtaProtocols = { "J1708", "ATAHS" };
        internal sealed class RecoveryNote
        {
            public string Utc { get; set; }
            public string SerialHex { get; set; }
            public string FileSHA256 { get; set; }
            public string Calibration { get; set; }
            public string Module { get; set; }
            public string Folder { get; set; }
            public string Failure { get; set; }
        }
        /// <summary>
        /// Index i here pairs with lists[i] from ParseLists, so the order .pta, .str, .cal must
        /// match that method's list order.
        /// </summary>
        static readonly string[] ParseExt = { ".pta", ".str", ".cal" };
        internal sealed class ConnectOutcome
        {
            internal string Folder;
            internal string Protocol;
            internal string Stop;
            internal string Error;
            internal string LastFailure;
            internal VehicleAdapter Adapter;
            internal BusIdentity Bus;
            internal readonly List<string> Log = new List<string>();
            internal readonly List<string> Tried = new List<string>();
        }

        internal sealed class VehicleOutcome
        {
            internal string Folder;
            internal string Error;
            internal VehicleTarget Target;
            internal SimulationResult Result;
            internal ParseResult Parse;
            internal EcmInfo Info;
        }
        /// <summary>
        /// Rows are produced lazily, and none at all until both ecmInfo and target exist. The VIN
        /// row appears only on a mismatch after trimming, so " 1ABC" against "1ABC" adds nothing.
        /// </summary>
        internal IEnumerable<KeyValuePair<string, string>> EcmInfoRows()
        {
            EcmInfo i = this.ecmInfo;
            if (i == null || this.target == null) yield break;
            if (i.Vin != null && this.target.Vin != null && i.Vin.Trim() != this.target.Vin.Trim())
                yield return Row("VIN (ECM 85/0)", i.Vin);
            yield return Row("ECM serial", i.Serial ?? "Not read");
            yield return Row("Product ID", i.ProductId ?? "Not read (Identify avoids programming mode)");
            yield return Row("STRTT / CALTT", i.StrTt.HasValue ? (i.StrTt + " / " + i.CalTt + " (raw)") : "Not read (Identify avoids programming mode)");
            yield return Row("Engine serial", i.EngineSerial ?? "Not reported");
            yield return Row("ECM parameters", i.Parameters.Count + " read" + (i.Parameters.Count > 0 ? " · blocks " + i.BlockRange : "")
                + (i.PpModeUsed ? " · PP mode" : ""));
            // The first non-null of ExitProblem, Stopped and TpSkipped wins; only when all three
            // are null does the row report the saved XML or that nothing was saved.
            yield return Row("ECM info", i.ExitProblem ?? i.Stopped ?? i.TpSkipped
                ?? (i.XmlFile != null ? "Saved ecm-info-dlcget.xml (dlcGet layout) in the session log" : "Read; files not saved"));
        }
        private static string ReaderVersion()
        {
            try
            {
                // GetEntryAssembly can return null, which leaves only the "(Classic …)" part; with
                // version 2.1.5 the result is "2.1.5 (Classic …)", and any exception falls back to
                // "Classic …" without parentheses.
                Version v = Assembly.GetEntryAssembly() == null ? null : Assembly.GetEntryAssembly().GetName().Version;
                return (v == null ? "" : v.Major + "." + v.Minor + "." + v.Build + " ")
                    + "(Classic " + Version + ")";
            }
            catch { return "Classic " + Version; }
        }
        private static KeyValuePair<string, string> Row(string k, string v) { return new KeyValuePair<string, string>(k, v); }
        /// <summary>
        /// Prefers the target's VIN as is; the ECM-reported VIN is only a fallback and is labelled
        /// with its source parameter. Without a target the result is null even if the ECM reported
        /// a VIN.
        /// </summary>
        internal string EcmVinText()
        {
            if (this.target == null) return null;
            if (this.target.Vin != null) return this.target.Vin;
            return this.ecmInfo != null && this.ecmInfo.Vin != null
                ? this.ecmInfo.Vin + " (ECM parameter 85/0)" : null;
        }
        private static string EcmInfoLine(EcmInfo i)
        {
            if (i == null) return "";
            // The leading newline lets callers append this straight after another message; Trim
            // applies to the engine serial or to its dash placeholder.
            return "\nECM info: serial " + (i.Serial ?? "—")
                + " · product " + (i.ProductId ?? "—")
                + " · STRTT/CALTT " + (i.StrTt.HasValue ? i.StrTt + "/" + i.CalTt : "—")
                + " · VIN(85/0) " + (i.Vin ?? "—")
                + " · engine " + (i.EngineSerial ?? "—").Trim()
                + " · " + i.Parameters.Count + " parameters";
        }

        private void AppendEcmInfo(EcmInfo i)
        {
            if (i == null) return;
            this.Append("ECM information (dlcGet layout, read-only): serial " + (i.Serial ?? "—")
                + " · product " + (i.ProductId ?? "—")
                + " · STRTT " + (i.StrTt.HasValue ? i.StrTt.ToString() : "—")
                + " · CALTT " + (i.CalTt.HasValue ? i.CalTt.ToString() : "—")
                + " · VIN " + (i.Vin ?? "—") + " · engine serial " + (i.EngineSerial ?? "—").Trim()
                + " · " + i.Parameters.Count + " parameters"
                + (i.Parameters.Count > 0 ? " (blocks " + i.BlockRange + ")" : "") + " · " + i.Requests + " requests.");
            // At most the first eight Notes are logged, and null or empty entries from either
            // source are skipped.
            foreach (string n in new[] { i.ExitProblem, i.Stopped, i.TpSkipped }.Concat(i.Notes.Take(8)))
                if (!String.IsNullOrEmpty(n)) this.Append("ECM info: " + n);
            if (i.XmlFile != null)
                this.Append("ECM info saved: " + i.XmlFile);
        }

        /// <summary>
        /// Attaches to each listed control a translator that replaces known Vietnamese texts with
        /// English right away and again on every later text change.
        /// </summary>
        private void ConfigureMxTranslations()
        {
            var translations = new Dictionary<string, string>
            {
                { "Chọn BIN / NAV / ZIP để hiện kết quả ngay bên dưới.", "Select a file to inspect its identity and supported route." },
                { "Chưa chọn file", "No file selected" },
                { "Kết quả sẽ xuất hiện tại đây sau khi chọn BIN / NAV / ZIP.", "Select a BIN / NAV / ZIP file to see the recognition result." },
                { "Chưa xác định", "Not determined" },
                { "Chọn file để xem thông tin parameters. Không cần cắm adapter để nhận dạng file.", "Select a file to inspect parameter coverage. No adapter connection is required." },
                { "Chưa đọc ECM với file/adapter hiện tại.", "ECM not verified for the current file / adapter. Read the ECM before arming." },
                { "Kết nối / Đọc ECM cần kích hoạt trước — dán mã máy Mirovia hoặc mã offline ở dòng trên.", "ECM access requires an active host licence. Return to Connection to activate this machine." },
                { "Chọn file để nhận dạng. Khi chưa kết nối, app chỉ đọc nội dung file trên máy tính.", "Ready for file inspection. No vehicle connection is open." },
                { "Bấm Kết nối để thử adapter và xem ECM (không cần file). Muốn flash: chọn file ở bước 1.", "Connect to identify the ECM without a file. Select a supported file before programming." },
                { "Chưa thấy adapter J1939 nào — cài driver RP1210 x86 của hãng rồi bấm Quét driver.", "No J1939 adapter found. Install the vendor's x86 RP1210 driver, then rescan." },
                { "Nguồn ổn định, động cơ tắt; tôi muốn flash thử PA / STR / CAL và giữ parameter đọc được của EDC7.", "Stable power, engine OFF. I authorize experimental PA / STR / CAL programming and preservation of the parameters read from this EDC7." },
                { "Nguồn điện ổn định, động cơ tắt; tôi muốn flash thử STR + CAL trên đúng ECM vừa đọc.", "Stable power, engine OFF. I authorize experimental STR + CAL programming on the ECM just verified." },
                { "Chưa chọn vùng ghi nào — tick PA / STR / CAL ở bên trái trước khi xác nhận.", "No program area selected. Tick PA / STR / CAL on the left before arming." },
                { "Chưa chọn vùng ghi nào — tick PA / STR / CAL (như TProg 4.11) rồi xác nhận.", "No program area selected. Tick PA / STR / CAL (as in TProg 4.11), then arm." },
                { "Chưa chọn vùng ghi nào (PA / STR / CAL).", "No program area selected (PA / STR / CAL)." },
                { "Chưa chọn vùng ghi nào (PA / STR / CAL) để mô phỏng.", "No program area selected (PA / STR / CAL) to simulate." },
                { "ZIP mã hóa cần mật khẩu trước khi chuẩn bị phiên.", "This ZIP is password-protected. Enter its password." },
                { "Không đọc được ZIP: sai mật khẩu, file hỏng hoặc dạng ZIP không hỗ trợ.", "Cannot open the ZIP: wrong password, damaged file or unsupported ZIP type." },
                { "ZIP chứa nhiều file; chỉ nhận đúng một file dữ liệu.", "The ZIP must contain exactly one BIN or NAV file (remove other files)." },
                { "File duy nhất trong ZIP phải là BIN hoặc NAV.", "The file inside the ZIP must be a BIN or NAV." },
                { "ZIP không chứa file BIN.", "The ZIP contains no BIN or NAV file." },
                { "ZIP rỗng hoặc vượt giới hạn 32 MB của ảnh Maxxforce.", "The ZIP is empty or larger than the 32 MB Maxxforce limit." }
            };
            foreach (Control control in new Control[] { this.file, this.identity, this.state, this.readiness, this.ready,
                this.recognizedCode, this.recognizedEcm, this.recognizedModule, this.recognizedKind, this.recognizedParameters })
            {
                Control current = control;
                Action translate = () =>
                {
                    string english;
                    // Setting Text re-raises TextChanged and runs translate again on the English
                    // text; since no dictionary key is English, that second pass makes no
                    // dictionary replacement.
                    if (translations.TryGetValue(current.Text, out english)) { current.Text = english; return; }
                    // The ready text is built from ReadyPrefix plus the chosen areas, so it cannot
                    // be a fixed key; this branch rebuilds it in English and is skipped when
                    // ReadyPrefix itself starts with "Power is stable".
                    if (ReferenceEquals(current, this.ready) && current.Text.StartsWith(ReadyPrefix, StringComparison.Ordinal)
                        && !ReadyPrefix.StartsWith("Power is stable", StringComparison.Ordinal))
                    {
                        string rest = current.Text.Substring(ReadyPrefix.Length);
                        // Example: rest "STR + CAL trên ECM…" is cut at " trên " to give areas
                        // "STR + CAL"; without " trên " the cut is at " và ", and without either
                        // the whole rest is used.
                        int end = rest.IndexOf(" trên ", StringComparison.Ordinal);
                        if (end < 0) end = rest.IndexOf(" và ", StringComparison.Ordinal);
                        if (end < 0) end = rest.Length;
                        string areas = rest.Substring(0, end);
                        current.Text = "Stable power, engine OFF. I authorize experimental " + areas
                            + " programming on the ECM just verified"
                            + (rest.Contains("EDC7") ? " and preservation of the parameters read from this EDC7." : ".");
                    }
                };
                current.TextChanged += (sender, e) => translate();
                // TextChanged covers only later changes, so the current text is translated once
                // here.
                translate();
            }
        }

        internal sealed class ParseResult
        {
            internal byte[] NewBytes;   // set only when the file was actually rewritten with a fixed CRC
            /// <summary>
            /// Hash of NewBytes, set together with it.
            /// </summary>
            internal string NewSha;
            internal List<string> Lines = new List<string>();
        }
        /// <summary>
        /// Writes to a temporary file beside the target, flushes it through to disk, reads it back
        /// and compares before swapping it in: File.Replace without a backup when the target
        /// exists, File.Move otherwise. CreateNew fails rather than overwrite an existing file of
        /// the same name. The finally block deletes the temporary file only when this call created
        /// it and the swap did not consume it, as after a failed verification or swap.
        /// </summary>
        static void WriteParseAtomic(string path, byte[] bytes)
        {
            // The GUID makes the temporary name differ on every call.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".parse-tmp";
            bool created = false;
            try
            {
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    created = true;
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush(true);
                }
                if (!File.ReadAllBytes(temporary).SequenceEqual(bytes))
                    throw new IOException("Parse: temporary file verification failed.");
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally
            {
                if (created && File.Exists(temporary)) File.Delete(temporary);
            }
        }
        // Parse preview: lists the range files that would be written next to the file and
        // whether the image on disk would be rewritten with a corrected CRC.
        internal static string[] ParsePreview(FlashImage img)
        {
            // Returns an empty array when Parse is not allowed for the image. Exceptions inside
            // the try become a single "PARSE:" line instead of propagating.
            var lines = new List<string>();
            if (!ParseAllowed(img)) return lines.ToArray();
            string bas = ParseBase(img);
            try
            {
                byte[] fixedBytes, original; string code; int[][][] lists;
                lists = ParseLists(img, out fixedBytes, out original, out code);
                string[] paths = ParsePaths(img, lists);
                // Only non-empty lists are named, each with its range count; lists of 4, 0 and 2
                // ranges give "x.pta (4), x.cal (2)".
                string[] planned = Enumerable.Range(0, 3).Where(i => lists[i].Length > 0)
                    .Select(i => Path.GetFileName(bas + ParseExt[i]) + " (" + lists[i].Length + ")").ToArray();
                lines.Add("PARSE (TProg): writes " + String.Join(", ", planned)
                    + " next to the file" + (paths.Any(File.Exists) ? " — existing list files are REPLACED" : "") + ".");
                // fixedBytes is what gets written back in WriteParse. When it differs from
                // original, the file on disk would be rewritten.
                if (fixedBytes != null && !fixedBytes.SequenceEqual(original))
                    lines.Add("PARSE (TProg): OVERWRITES " + Path.GetFileName(img.SourcePath) + " on disk with the CRC-corrected image ("
                        + code + "). The original bytes are NOT kept — copy the file first if you need it.");
                else if (fixedBytes != null)
                    lines.Add("PARSE (TProg): " + Path.GetFileName(img.SourcePath) + " already has the correct CRC — the BIN is not rewritten.");
            }
            catch (Exception ex) { lines.Add("PARSE: " + ex.Message); }
            return lines.ToArray();
        }
        internal static string SidecarWarning(FlashImage img)
        {
            // UDS modules return null here, as do images without both sidecar files; the message
            // only reports that such lists exist and are ignored.
            if (img == null || (img.Module.Tprog != null && img.Module.Tprog.Uds)) return null; // no .str/.cal route
            string b = ParseBase(img);
            if (!File.Exists(b + ".str") || !File.Exists(b + ".cal")) return null;
            return "TPPROG utilizes .STR and .CAL files (TProg \"No Parsing Warning\"): "
                + Path.GetFileName(b) + ".str / .cal exist next to the file. As in TProg, the plan is built from the file itself; these lists are not used.";
        }
        static ParseResult WriteParse(FlashImage img)
        {
            var r = new ParseResult();
            // Unlike ParsePreview, errors from ParseLists and from the writes propagate to the
            // caller, and list files already written stay on disk.
            if (!ParseAllowed(img)) { r.Lines.Add("Parse: not used for ACM (TProg 4.11 ACM route has no Parse)."); return r; }
            string bas = ParseBase(img);
            byte[] fixedBytes, original; string code;
            int[][][] lists = ParseLists(img, out fixedBytes, out original, out code);
            ParsePaths(img, lists);
            for (int i = 0; i < 3; i++)
            {
                if (lists[i].Length == 0) continue;
                var sb = new StringBuilder();
                // Each range becomes one line: the first value as seven hex digits and the second
                // as six, e.g. {0x10000, 0x200} gives "0010000,000200". ASCII suffices because the
                // text holds only hex digits, commas and newlines.
                foreach (int[] rg in lists[i]) sb.Append(rg[0].ToString("X7") + "," + rg[1].ToString("X6") + "\n");
                // Each list file is replaced atomically, and all lists are written before the
                // image is touched.
                WriteParseAtomic(bas + ParseExt[i], Encoding.ASCII.GetBytes(sb.ToString()));
                r.Lines.Add("Parse: wrote " + bas + ParseExt[i] + " (" + lists[i].Length + " ranges).");
            }
            // A null fixedBytes means there is no CRC image to write, so only the list files are
            // produced.
            if (fixedBytes != null)
                if (fixedBytes.SequenceEqual(original))
                    r.Lines.Add("Parse: " + img.SourcePath + " already has the correct CRC — not rewritten.");
                else
                {
                    // GetFullPath gives an absolute path for both the swap and the log line.
                    string abs = Path.GetFullPath(img.SourcePath);
                    WriteParseAtomic(abs, fixedBytes);
                    // Only this branch fills NewBytes and NewSha, so a non-null NewBytes tells
                    // callers the image was rewritten.
                    r.NewBytes = fixedBytes;
                    r.NewSha = EnginePackage.Hash(fixedBytes);
                    r.Lines.Add("Parse: OVERWROTE " + abs + " with the CRC-corrected image (" + code + ").");
                }
            return r;
        }
    }
}
