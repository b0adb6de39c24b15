/*
 * Writes a per-session JSON-lines log of driver activity into a new timestamped folder and saves
 * side files beside it. Record numbers each entry and stamps it with UTC time and elapsed
 * milliseconds. Durable entries are forced to disk at once; other entries are flushed once at
 * least 500 ms have passed since the last flush, and only when a later record arrives. SaveDurable
 * writes a file, rereads it to confirm the bytes, then logs its hash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
namespace MelviRo.Maxxforce.Renrimex {
    internal sealed class VehicleJournal : IDisposable {
        private readonly StreamWriter writer;
        private readonly FileStream stream;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private long sequence, lastFlush;
        internal readonly string Folder;
        internal VehicleJournal(string root) {
            // An 8-hex random suffix after the local timestamp keeps two sessions started in the
            // same second from sharing a folder.
            Folder = Path.Combine(root, "vehicle-sessions", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Folder);
            // CreateNew makes opening fail if the file already exists. FileShare.Read lets other
            // readers open the log while it is being written.
            stream = new FileStream(Path.Combine(Folder, "raw-rp1210.jsonl"), FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024);
            writer = new StreamWriter(stream, new UTF8Encoding(false), 64 * 1024);
            Note("open", "MelviRo Maxxforce " + AppVersion.Text + " vehicle session (local " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + "). Local log, one client.");
        }
        /// <summary>
        /// A timed flush only hands data to the OS; durable entries also call Flush(true) to force
        /// the file onto the disk.
        /// </summary>
        internal void Record(string kind, object detail, bool durable = false) { writer.WriteLine(json.Serialize(new { seq = ++sequence, utc = DateTime.UtcNow.ToString("o"), ms = clock.ElapsedMilliseconds, kind, detail })); if (durable || clock.ElapsedMilliseconds - lastFlush >= 500) { writer.Flush(); if (durable) stream.Flush(true); lastFlush = clock.ElapsedMilliseconds; } }
        internal void Note(string kind, string detail) { Record(kind, detail, true); }
        /// <summary>
        /// Also uses CreateNew, so saving the same name twice in one session throws.
        /// </summary>
        internal void Save(string name, object value) { using (FileStream file = new FileStream(Path.Combine(Folder, name), FileMode.CreateNew, FileAccess.Write, FileShare.Read)) using (StreamWriter writer = new StreamWriter(file, new UTF8Encoding(false))) writer.Write(json.Serialize(value)); }
        internal void SaveDurable(string name, object value) {
            byte[] encoded = new UTF8Encoding(false).GetBytes(json.Serialize(value));
            string path = Path.Combine(Folder, name);
            using (FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { file.Write(encoded, 0, encoded.Length); file.Flush(true); }
            // Rereads the file and compares bytes to confirm the write landed. A mismatch throws
            // before the checkpoint entry is logged.
            if (!File.ReadAllBytes(path).SequenceEqual(encoded)) throw new IOException("Bản sao parameter trên đĩa không khớp; dừng trước erase.");
            Note("durable-checkpoint", name + " / SHA256 " + EnginePackage.Hash(encoded));
        }
        /// <summary>
        /// Disposing the writer also closes the underlying stream.
        /// </summary>
        public void Dispose() { writer.Flush(); stream.Flush(true); writer.Dispose(); }
    }
}
