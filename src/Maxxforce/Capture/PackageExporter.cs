/*
 * Packages a restored capture session into a ZIP beside its session folder. Export checks the
 * session state and free space, then streams each listed file into the archive while hashing it,
 * and adds a status note and a SHA-256 sums entry. Only then is the temporary .partial file
 * renamed to its final name; on any failure it is deleted and the exception rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace MelviRo.Maxxforce.Capture {
    /// <summary>Exports only after restore. No upload or non-capture files.</summary>
    public static class PackageExporter {
        public static string Export(SessionInfo session) {
            if (session == null) throw new ArgumentNullException("session");
            if (session.State != "Restored") throw new System.InvalidOperationException("Khôi phục cấu hình trước khi xuất ZIP.");
            var folder = Path.GetFullPath(session.DirectoryPath);
            var status = RecorderCore.GetLogStatus(session);
            var drive = new DriveInfo(Path.GetPathRoot(folder));
            // Requires room for the log size reported by GetLogStatus plus a 16 MiB margin, so a
            // 100 MiB log needs 116 MiB free on the drive holding the session folder.
            if (drive.AvailableFreeSpace < status.Bytes + 16L * 1024L * 1024L) throw new IOException("Ổ lưu không đủ chỗ cho ZIP. Giải phóng dung lượng rồi thử lại; dữ liệu gốc được giữ nguyên.");
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
            // The ZIP sits next to the session folder, not inside it: D:\caps\s1 becomes
            // D:\caps\s1-<stamp>.zip, and trimming the separator stops a trailing backslash from
            // placing it inside.
            var zipPath = folder.TrimEnd(Path.DirectorySeparatorChar) + "-" + stamp + ".zip";
            var partial = zipPath + ".partial";
            // Only these names are copied; anything else in the session folder is left out of the
            // archive.
            var included = new[] { "rp1210.log", "events.jsonl", "metadata.json", "session.json", "manifest.json", "fingerprints.jsonl", "files.jsonl" };
            var sums = new StringBuilder();
            var excluded = new List<string>();
            bool logIncluded = false; long copiedLogBytes = 0L;
            try {
                // CreateNew makes the export fail rather than overwrite if a .partial file with
                // this name already exists.
                using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create, false)) {
                    foreach (var name in included) {
                        var path = Path.Combine(folder, name);
                        if (!File.Exists(path)) continue;
                        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { excluded.Add(name + ": reparse point excluded"); continue; }
                        // FileShare.None makes the open fail if another process still has the file
                        // open, which aborts the whole export.
                        using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                        using (var sha = SHA256.Create()) {
                            using (var dest = zip.CreateEntry(name, CompressionLevel.Fastest).Open()) {
                                var buffer = new byte[128*1024]; int read;
                                // Each chunk goes to the entry and the hash in the same pass, so
                                // the sum matches exactly the bytes archived.
                                while ((read = source.Read(buffer,0,buffer.Length)) > 0) { dest.Write(buffer,0,read); sha.TransformBlock(buffer,0,read,buffer,0); }
                                sha.TransformFinalBlock(new byte[0],0,0);
                            }
                            sums.Append(BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant()).Append("  ").Append(name).AppendLine();
                            if (name == "rp1210.log") { logIncluded = true; copiedLogBytes = source.Length; }
                        }
                    }
                    var logLimitReached = copiedLogBytes >= RecorderCore.LogLimitBytes;
                    var statusText = "MelviRo Session Recorder 0.1\r\n" +
                        "Mode: vendor RP1210 diagnostic log collection. No adapter connection is opened by this recorder.\r\n" +
                        "Log included in this ZIP: " + logIncluded + "\r\n" +
                        "Log bytes copied into this ZIP: " + copiedLogBytes + "\r\n" +
                        "Limit reached: " + logLimitReached + "\r\n" +
                        "Protocol completeness: UNVERIFIED. File existence/size is not proof of full TX/RX or successful programming.\r\n" +
                        ((logIncluded && copiedLogBytes > 0) ? "Inspect driver log content, timestamps, TX/RX and final response before drawing conclusions.\r\n" : "NO PROTOCOL EVIDENCE: no non-empty driver log was included.\r\n") +
                        (logLimitReached ? "POSSIBLY TRUNCATED: vendor logger may stop at the configured size cap.\r\n" : "") +
                        "Original INI and recovery journal remain in the local session directory and are not included.\r\nLogs can contain ECU identifiers, file paths and programming data. Review before sharing. Nothing is uploaded automatically.\r\nExcluded entries: " + string.Join("; ", excluded.ToArray()) + "\r\n";
                    // The status and sums entries are written last and are not themselves listed
                    // in SHA256SUMS.txt.
                    WriteEntry(zip, "CAPTURE-STATUS.txt", statusText);
                    WriteEntry(zip, "SHA256SUMS.txt", sums.ToString());
                }
                // The rename runs only after the archive is disposed and its directory written, so
                // a file bearing the .zip name is complete.
                File.Move(partial, zipPath);
                return zipPath;
            } catch {
                if (File.Exists(partial)) try { File.Delete(partial); } catch { }
                throw;
            }
        }
        /// <summary>
        /// Writes UTF-8 without a byte order mark; disposing the writer flushes the text before the
        /// entry stream closes.
        /// </summary>
        static void WriteEntry(ZipArchive zip, string name, string value) {
            using (var s = zip.CreateEntry(name, CompressionLevel.Fastest).Open())
            using (var w = new StreamWriter(s, new UTF8Encoding(false))) w.Write(value);
        }
    }
}
