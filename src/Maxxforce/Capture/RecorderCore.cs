using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using MelviRo.Adapter411.Catalog;

namespace MelviRo.Maxxforce.Capture {
    /// <summary>
    /// Switches the NEXIQ driver's own RP1210 logging on by editing the driver INI, and puts the INI
    /// back afterwards. No adapter connection is opened here. The [Logging] keys are the recorder's
    /// reading of the driver's logging options and are not verified on hardware.
    /// </summary>
    public static class RecorderCore {
        /// <summary>
        /// 512 MiB, 536,870,912 bytes. It is written as MaxFileSize and is also the at-limit
        /// threshold in GetLogStatus.
        /// </summary>
        public const long LogLimitBytes = 512L * 1024L * 1024L;
        const string Section = "Logging", LogName = "rp1210.log", JournalName = "recovery-journal.json", OriginalName = "original-config.ini";
        /// <summary>
        /// Only these files go into the package; the original INI and the journal stay local.
        /// </summary>
        static readonly string[] Packed = { "rp1210.log", "events.jsonl", "metadata.json", "session.json", "manifest.json", "fingerprints.jsonl", "files.jsonl" };
        // ISO-8859-1 maps every byte to one char and back, so INI lines the recorder does not own
        // are written back byte for byte.
        static readonly Encoding Raw = Encoding.GetEncoding(28591);
        static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// The NEXIQ USB-Link 3 / 2 entries of the Windows folder's RP1210 registration. An empty
        /// list (no Windows folder, no registration) is a normal answer.
        /// </summary>
        public static IEnumerable<ConfigCandidate> DiscoverCandidates() {
            var list = new List<ConfigCandidate>();
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // An empty list is returned, not an error.
            if (String.IsNullOrEmpty(windows)) return list;
            CatalogResult catalog = CatalogReader.Scan(windows);
            foreach (string gen in new[] { "3", "2" }) {
                // For gen "3" this gives the API NULN3R32 and the INI NULN3R32.ini in the
                // catalog's Windows folder.
                string api = "NULN" + gen + "R32", ini = Path.Combine(catalog.WindowsDirectory, api + ".ini");
                APIModel model = catalog.APIs.Find(a => a.Api.Equals(api, StringComparison.OrdinalIgnoreCase));
                // A candidate is skipped only when it is neither registered nor present on disk.
                if (model == null && !File.Exists(ini)) continue;
                var c = new ConfigCandidate { Label = "NEXIQ USB-Link " + gen, ConfigPath = ini };
                // Only a registered API with an existing INI is marked Supported.
                if (model != null && model.IniExists) { c.Status = "Đã tìm thấy INI của driver"; c.Supported = true; c.ConfigPathEvidence = "RP121032.ini [RP1210Support] APIImplementations có " + api + "; INI của driver: " + ini; }
                else if (model != null) { c.Status = "Thiếu INI của driver"; c.ConfigPathEvidence = "RP121032.ini có " + api + " nhưng không thấy " + ini; }
                else { c.Status = "Driver chưa đăng ký RP1210"; c.ConfigPathEvidence = "Có " + ini + " nhưng RP121032.ini không liệt kê " + api; }
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// The session folder, its description files, the original INI copy and the recovery journal
        /// are all on disk before the INI is changed, so a crash at any point leaves a folder that
        /// Recover can put right.
        /// </summary>
        public static SessionInfo StartWithConfig(string configPath, string adapterLabel, string outputRoot, Dictionary<string, string> sessionInfo) {
            // An absolute path is stored in the journal so Recover works from any working
            // directory.
            configPath = Path.GetFullPath(configPath);
            byte[] original = File.ReadAllBytes(configPath);
            DateTime started = DateTime.UtcNow;
            // Runs of non-alphanumerics become one dash. For example, "NEXIQ USB-Link 3" gives the
            // suffix "NEXIQ-USB-Link-3"; a null label leaves the id ending in "-".
            string id = started.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + Regex.Replace(adapterLabel ?? "", "[^A-Za-z0-9]+", "-").Trim('-');
            string root = Path.GetFullPath(outputRoot), folder = Path.Combine(root, id);
            // A taken name gets "-2", then "-3" and so on.
            for (int n = 2; Directory.Exists(folder); n++) folder = Path.Combine(root, id + "-" + n);
            Directory.CreateDirectory(folder);
            var session = new SessionInfo { DirectoryPath = folder, LogPath = Path.Combine(folder, LogName), JournalPath = Path.Combine(folder, JournalName), StartedUtc = started, State = "Active" };
            IniText ini = IniText.Parse(original);
            // The driver reads its INI in the ANSI code page, so the log path is stored as those bytes.
            List<OwnedKey> keys = Apply(ini, new[] { "Enable", "1" }, new[] { "LogFile", Raw.GetString(Encoding.Default.GetBytes(session.LogPath)) }, new[] { "MaxFileSize", LogLimitBytes.ToString(CultureInfo.InvariantCulture) });
            byte[] applied = ini.ToBytes();
            // Restore decides by these two hashes which state the INI is in.
            var journal = new RecoveryJournal { Version = 1, SessionId = Path.GetFileName(folder), ConfigPath = configPath, AdapterLabel = adapterLabel, StartedUtc = started.ToString("o", CultureInfo.InvariantCulture), OriginalSha256 = Sha(original), AppliedSha256 = Sha(applied), Keys = keys, State = "Applying" };
            WriteDurable(Path.Combine(folder, OriginalName), original);
            WriteJson(Path.Combine(folder, "metadata.json"), new Dictionary<string, object> { { "recorder", "MelviRo Session Recorder 0.1" }, { "adapter_label", adapterLabel }, { "config_path", configPath }, { "config_sha256_before", journal.OriginalSha256 }, { "config_sha256_applied", journal.AppliedSha256 }, { "log_file", LogName }, { "log_limit_bytes", LogLimitBytes }, { "os", Environment.OSVersion.VersionString }, { "started_utc", journal.StartedUtc } });
            var info = new Dictionary<string, object> { { "session_id", journal.SessionId }, { "adapter_label", adapterLabel }, { "started_utc", journal.StartedUtc } };
            if (sessionInfo != null) foreach (var pair in sessionInfo) info[pair.Key] = pair.Value;
            WriteJson(Path.Combine(folder, "session.json"), info);
            WriteJson(Path.Combine(folder, "manifest.json"), new Dictionary<string, object> { { "session_id", journal.SessionId }, { "package_files", Packed }, { "local_only", new[] { OriginalName, JournalName } }, { "note", "The ZIP holds only package_files; the original INI and the recovery journal stay in this folder." } });
            // The journal is written last, still "Applying", so it exists before the INI can
            // change.
            WriteJson(session.JournalPath, journal);
            try {
                // An edit that landed after the INI was read is not overwritten.
                if (!Same(Sha(File.ReadAllBytes(configPath)), journal.OriginalSha256)) throw new IOException("Cấu hình driver vừa bị thay đổi trong lúc bật ghi; INI được giữ nguyên. Đóng tool flash rồi bật ghi lại.");
                WriteDurable(configPath, applied);
            } catch (Exception ex) { journal.State = "Failed"; journal.LastError = ex.Message; WriteJson(session.JournalPath, journal); throw; }
            // "Active" is recorded only after the new INI is on disk.
            journal.State = "Active"; WriteJson(session.JournalPath, journal);
            Mark(session, "config_applied", "Đã bật ghi log của driver vào " + LogName + " (giới hạn 512 MiB) trong " + configPath);
            return session;
        }

        public static void FingerprintFile(SessionInfo session, string path, string role) {
            var file = new FileInfo(path);
            string sha;
            // FileShare.ReadWrite lets a file that another process still has open for writing be
            // hashed.
            using (var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) sha = Sha(stream);
            AppendLine(Path.Combine(session.DirectoryPath, "fingerprints.jsonl"), new Dictionary<string, object> { { "utc", Now() }, { "role", role }, { "name", file.Name }, { "bytes", file.Length }, { "sha256", sha } });
        }

        public static void Mark(SessionInfo session, string milestone, string note) {
            AppendLine(Path.Combine(session.DirectoryPath, "events.jsonl"), new Dictionary<string, object> { { "utc", Now() }, { "milestone", milestone }, { "note", note } });
        }

        public static LogStatus GetLogStatus(SessionInfo session) {
            var log = new FileInfo(session.LogPath);
            long bytes = log.Exists ? log.Length : 0L;
            bool atLimit = bytes >= LogLimitBytes;
            // The state is no_log, at_limit, logging or empty, checked in that order.
            return new LogStatus { Exists = log.Exists, Bytes = bytes, AtLimit = atLimit, State = !log.Exists ? "no_log" : atLimit ? "at_limit" : bytes > 0 ? "logging" : "empty" };
        }

        public static RestoreResult Stop(SessionInfo session) { return Restore(session.DirectoryPath, session); }

        public static RestoreResult Recover(string sessionFolder) { return Restore(Path.GetFullPath(sessionFolder), null); }

        /// <summary>
        /// The INI is rewritten only while it still has the SHA-256 the recorder left; any other
        /// content is a Conflict and stays untouched. An INI already back at the original hash is
        /// only recorded as restored.
        /// </summary>
        static RestoreResult Restore(string folder, SessionInfo session) {
            string journalPath = session != null && session.JournalPath != null ? session.JournalPath : Path.Combine(folder, JournalName);
            if (!File.Exists(journalPath)) return new RestoreResult { Message = "Thư mục này không có recovery journal của bộ ghi: " + folder };
            RecoveryJournal journal = new JavaScriptSerializer().Deserialize<RecoveryJournal>(File.ReadAllText(journalPath, Utf8));
            // A journal without keys is treated as owning none.
            if (journal.Keys == null) journal.Keys = new List<OwnedKey>();
            // Recover has no session, so one is rebuilt from the journal.
            if (session == null) session = new SessionInfo { DirectoryPath = folder, LogPath = Path.Combine(folder, LogName), JournalPath = journalPath, StartedUtc = DateTime.Parse(journal.StartedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), State = journal.State };
            var result = new RestoreResult { Session = session };
            string message;
            // A restored session is not written again, but still gets an event and a fresh file
            // list.
            if (journal.State == "Restored") message = "Phiên này đã được khôi phục trước đó; INI không bị ghi lại.";
            else {
                byte[] current = File.Exists(journal.ConfigPath) ? File.ReadAllBytes(journal.ConfigPath) : null;
                string sha = current == null ? null : Sha(current);
                // An INI already matching the original is only recorded as restored, without a
                // write.
                if (sha != null && Same(sha, journal.OriginalSha256)) message = "INI của driver đã đúng như trước khi bật ghi; không cần ghi lại.";
                else if (sha != null && Same(sha, journal.AppliedSha256)) {
                    IniText ini = IniText.Parse(current);
                    byte[] back = Unapply(ini, journal.Keys) ? ini.ToBytes() : null;
                    // The undo is written only when it reproduces the original bytes exactly (same
                    // SHA-256).
                    if (back == null || !Same(Sha(back), journal.OriginalSha256)) return Refuse(journal, journalPath, result, "Recovery journal không khớp INI hiện tại; INI được giữ nguyên. " + HandFix(journal, folder));
                    WriteDurable(journal.ConfigPath, back);
                    message = "Đã trả lại " + journal.Keys.Count + " dòng cấu hình ghi log trong " + journal.ConfigPath + "; INI đúng bản gốc (SHA-256).";
                } else if (current == null) return Refuse(journal, journalPath, result, "Không thấy " + journal.ConfigPath + "; không tạo lại file. Cài lại hoặc đặt lại INI của driver rồi bấm Khôi phục phiên cũ lần nữa.");
                else return Refuse(journal, journalPath, result, "INI của driver đã bị thay đổi sau khi bật ghi (SHA-256 khác bản bộ ghi để lại), nên bộ ghi không sửa gì. " + HandFix(journal, folder));
                journal.State = "Restored"; journal.LastError = null;
                WriteJson(journalPath, journal);
            }
            session.State = "Restored";
            Mark(session, "config_restored", message);
            // The file list is rebuilt after the event is appended, so it records the event file's
            // new size.
            WriteFileList(folder);
            result.Restored = true; result.Message = message;
            return result;
        }

        static RestoreResult Refuse(RecoveryJournal journal, string journalPath, RestoreResult result, string message) {
            // The Conflict state and message are saved in the journal; Restored stays false.
            journal.State = "Conflict"; journal.LastError = message;
            WriteJson(journalPath, journal);
            result.Session.State = "Conflict"; result.Conflict = true; result.Message = message;
            return result;
        }

        static string HandFix(RecoveryJournal journal, string folder) {
            var lines = new List<string>();
            // An added section header has Existed false, so it appears as a line to delete.
            foreach (OwnedKey key in journal.Keys) lines.Add(key.Existed ? "đổi \"" + key.AppliedLine + "\" lại thành \"" + key.OriginalLine + "\"" : "xóa dòng \"" + key.AppliedLine + "\"");
            return "Đóng tool flash, mở " + journal.ConfigPath + " và " + (lines.Count == 0 ? "kiểm tra lại nội dung" : string.Join("; ", lines.ToArray())) + " (bản gốc lúc bật ghi: " + Path.Combine(folder, OriginalName) + "), rồi bấm Khôi phục phiên cũ lần nữa.";
        }

        /// <summary>
        /// Each wanted key is set in [Logging]: an existing line is replaced, a missing key is added
        /// right after the section header, and a missing section is appended. Lines already as wanted
        /// are not owned.
        /// </summary>
        static List<OwnedKey> Apply(IniText ini, params string[][] wanted) {
            var owned = new List<OwnedKey>();
            int header = ini.FindSection(Section);
            // The appended header is owned with a "[" key, so Unapply finds it by its exact text
            // anywhere in the file.
            if (header < 0) { ini.Insert(ini.Text.Count, "[" + Section + "]"); header = ini.Text.Count - 1; owned.Add(new OwnedKey { Key = "[" + Section + "]", AppliedLine = "[" + Section + "]" }); }
            // insertAt advances, so added keys keep the wanted order below the header.
            int insertAt = header + 1;
            foreach (string[] pair in wanted) {
                string line = pair[0] + "=" + pair[1];
                int at = ini.FindKey(header, pair[0]);
                // Lines already as wanted are not owned, and restore leaves them alone.
                if (at >= 0 && ini.Text[at] == line) continue;
                if (at >= 0) { owned.Add(new OwnedKey { Key = pair[0], Existed = true, OriginalLine = ini.Text[at], AppliedLine = line }); ini.Text[at] = line; }
                else { owned.Add(new OwnedKey { Key = pair[0], AppliedLine = line }); ini.Insert(insertAt++, line); }
            }
            return owned;
        }

        /// <summary>Undoes the owned keys last first; false when a line the journal names is gone.</summary>
        static bool Unapply(IniText ini, List<OwnedKey> keys) {
            // Last first means the keys are removed while their section header is still there to
            // find them.
            for (int k = keys.Count - 1; k >= 0; k--) {
                OwnedKey key = keys[k];
                int at = -1;
                if (key.Key.StartsWith("[", StringComparison.Ordinal)) at = ini.Text.IndexOf(key.AppliedLine);
                else { int header = ini.FindSection(Section); if (header >= 0) at = ini.FindLine(header, key.AppliedLine); }
                if (at < 0) return false;
                if (key.Existed) ini.Text[at] = key.OriginalLine; else ini.RemoveAt(at);
            }
            return true;
        }

        static void WriteFileList(string folder) {
            var sb = new StringBuilder();
            var serializer = new JavaScriptSerializer();
            foreach (string path in Directory.GetFiles(folder)) {
                var file = new FileInfo(path);
                // files.jsonl is skipped because it is the file being rewritten.
                if (file.Name == "files.jsonl") continue;
                sb.Append(serializer.Serialize(new Dictionary<string, object> { { "name", file.Name }, { "bytes", file.Length }, { "modified_utc", file.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture) }, { "packed", Array.IndexOf(Packed, file.Name) >= 0 } })).Append('\n');
            }
            WriteDurable(Path.Combine(folder, "files.jsonl"), Utf8.GetBytes(sb.ToString()));
        }

        static void WriteJson(string path, object value) { WriteDurable(path, Utf8.GetBytes(new JavaScriptSerializer().Serialize(value))); }

        /// <summary>
        /// The bytes are flushed to the disk in a ".partial" file beside the target, which then
        /// replaces the target, so the target is always either the old or the new content.
        /// </summary>
        static void WriteDurable(string path, byte[] bytes) {
            string partial = path + ".partial";
            // Flush(true) pushes the bytes to disk before the swap. FileMode.Create overwrites a
            // ".partial" left by an earlier crash.
            using (var f = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None)) { f.Write(bytes, 0, bytes.Length); f.Flush(true); }
            // File.Replace needs an existing target; a first write uses Move.
            if (File.Exists(path)) File.Replace(partial, path, null); else File.Move(partial, path);
        }

        static void AppendLine(string path, object value) {
            byte[] bytes = Utf8.GetBytes(new JavaScriptSerializer().Serialize(value) + "\n");
            using (var f = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read)) { f.Write(bytes, 0, bytes.Length); f.Flush(true); }
        }

        static string Now() { return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Case-insensitive, so a hash written in upper case still matches Hex's lower-case form.
        /// </summary>
        static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        static string Sha(byte[] bytes) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes)); }
        static string Sha(Stream stream) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(stream)); }
        static string Hex(byte[] hash) { return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// INI lines with their own line ends kept apart, so unchanged lines keep their exact bytes.
        /// Only the last line may lack a line end; adding after it or removing it moves that missing
        /// end along, so an add followed by a remove gives the original bytes back.
        /// </summary>
        sealed class IniText {
            public readonly List<string> Text = new List<string>();
            readonly List<string> ends = new List<string>();
            /// <summary>
            /// Used for inserted lines when the file has no line end at all.
            /// </summary>
            string newLine = "\r\n";

            public static IniText Parse(byte[] bytes) {
                var ini = new IniText();
                string s = Raw.GetString(bytes);
                // An empty file gives no lines. A trailing line end adds no empty last line.
                for (int i = 0; i < s.Length; ) {
                    int lf = s.IndexOf('\n', i);
                    if (lf < 0) { ini.Text.Add(s.Substring(i)); ini.ends.Add(""); break; }
                    // A CR counts as part of the line end only right before LF; a lone CR stays in
                    // the text.
                    int end = lf > i && s[lf - 1] == '\r' ? lf - 1 : lf;
                    ini.Text.Add(s.Substring(i, end - i)); ini.ends.Add(s.Substring(end, lf + 1 - end));
                    // Inserted lines copy the first line's ending; an LF-only file keeps getting
                    // "\n".
                    if (ini.ends.Count == 1) ini.newLine = ini.ends[0];
                    i = lf + 1;
                }
                return ini;
            }

            public byte[] ToBytes() {
                var sb = new StringBuilder();
                for (int i = 0; i < Text.Count; i++) sb.Append(Text[i]).Append(ends[i]);
                return Raw.GetBytes(sb.ToString());
            }

            public void Insert(int at, string line) {
                string end = newLine;
                // Appending after a last line that has no end moves the missing end. For example,
                // "a" plus "b" gives "a\r\nb".
                if (at == Text.Count && at > 0 && ends[at - 1].Length == 0) { ends[at - 1] = newLine; end = ""; }
                Text.Insert(at, line); ends.Insert(at, end);
            }

            public void RemoveAt(int at) {
                // Removing that appended line restores the missing end: "a\r\nb" becomes "a"
                // again.
                if (at == Text.Count - 1 && at > 0 && ends[at].Length == 0) ends[at - 1] = "";
                Text.RemoveAt(at); ends.RemoveAt(at);
            }

            /// <summary>
            /// The trimmed characters are the UTF-8 byte order mark as ISO-8859-1 reads it, so a
            /// BOM before the first header still matches.
            /// </summary>
            static bool IsHeader(string line) { string t = line.Trim().TrimStart('\u00EF', '\u00BB', '\u00BF'); return t.StartsWith("[", StringComparison.Ordinal) && t.EndsWith("]", StringComparison.Ordinal); }

            public int FindSection(string name) {
                for (int i = 0; i < Text.Count; i++) if (IsHeader(Text[i]) && Text[i].Trim().TrimStart('\u00EF', '\u00BB', '\u00BF').Trim('[', ']').Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) return i;
                return -1;
            }

            public int FindKey(int header, string key) {
                for (int i = header + 1; i < Text.Count && !IsHeader(Text[i]); i++) {
                    string t = Text[i].TrimStart(); int eq = t.IndexOf('=');
                    // Needs a non-empty key before "="; ";" and "#" comment lines are ignored, and
                    // names match case-insensitively.
                    if (eq > 0 && !t.StartsWith(";", StringComparison.Ordinal) && !t.StartsWith("#", StringComparison.Ordinal) && t.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return i;
                }
                return -1;
            }

            public int FindLine(int header, string line) {
                // Exact text match, unlike FindKey, so only the line the journal recorded is
                // found.
                for (int i = header + 1; i < Text.Count && !IsHeader(Text[i]); i++) if (Text[i] == line) return i;
                return -1;
            }
        }
    }
}
