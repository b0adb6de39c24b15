/*
 * Records an ECM work session that is prepared but not yet flashed, and locates packaged engine
 * data by SHA-256. Create builds the record from the bin, the adapter and an optional recognition
 * result, creates the session folder, and logs the first event through Add. Add rewrites
 * session.json after every event. EnginePackage reads embedded resources and checks the module
 * manifest against OriginalHash. Its Extract method writes an engine executable into a folder
 * named by the hash of its content, and refuses the folder if it is a reparse point, holds DLLs or
 * has changed content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
namespace MelviRo.Maxxforce {sealed class WorkSession {
public string Folder { get; private set; }
public WorkRecord Record { get; private set; }
/// <summary>
/// A null adapter throws before anything touches disk. The folder name joins the local time stamp
/// with the first 8 hex digits of a new Guid, so two sessions started in the same second still get
/// separate folders. A recognition result replaces the evidence text that says the operator chose
/// the module. Compatibility always starts as blocked.
/// </summary>
public static WorkSession Create(string root, BinRecord bin, AdapterEntry adapter, string note, string protocol = null, string ecmModule = null, RecognitionResult recognition = null){if (adapter == null) throw new InvalidOperationException("Chọn adapter trước khi lưu hồ sơ.");var s = new WorkSession { Folder = Path.Combine(root, "sessions", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8)) };s.Record = new WorkRecord { CreatedUtc = DateTime.UtcNow.ToString("o"), EngineSource = "MelviRo4.11 / " + EnginePackage.OriginalHash, Bin = bin, AdapterApi = adapter.Api.Api, DeviceId = adapter.Device == null ? (short?)null : adapter.Device.DeviceId, AdapterName = adapter.Name, Protocol = protocol, Note = note, Stage = "prepared", EcmResult = "Chưa xác minh; hồ sơ chuẩn bị không phải kết quả flash", Events = new List<string>() };s.Record.BinEvidence = "File được chọn trong bộ chuẩn bị; chưa theo dõi file thực sự được mở trong 4.11.";s.Record.SelectedEcmModule = ecmModule;s.Record.EcmSelectionEvidence = "Operator selection only; not queried ECM identity and not a verified DT mapping.";if (recognition != null) s.Record.EcmSelectionEvidence = "Automatic content/layout classification; RenriMex module: " + (recognition.RenrimexModule ?? "unresolved") + ". Not queried ECM identity; not flash compatibility validation.";s.Record.Recognition = recognition;s.Record.Compatibility = "UNVERIFIED - FLASH BLOCKED";Directory.CreateDirectory(s.Folder);s.Add("Lưu cấu hình chuẩn bị. Chưa kết nối ECM.");return s;}
/// <summary>
/// Serializes the whole record to session.json.tmp and then swaps it in. File.Replace is used when
/// session.json exists and File.Move on the first write, so readers see either the old or the new
/// complete file.
/// </summary>
public void Add(string text){Record.UpdatedUtc = DateTime.UtcNow.ToString("o");Record.Events.Add(Record.UpdatedUtc + " " + text);string dst = Path.Combine(Folder, "session.json"), tmp = dst + ".tmp";File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(Record), System.Text.Encoding.UTF8);if (File.Exists(dst)) File.Replace(tmp, dst, null);else File.Move(tmp, dst);}}
static class EnginePackage { internal const string OriginalHash = "969045AA30E612868DE27809FF708ED4A135C47446833D87A701F6C9EA5D8AE0";
/// <summary>
/// Gives 64 uppercase hex characters without dashes, which is the format OriginalHash is compared
/// in.
/// </summary>
internal static string Hash(byte[] data) { using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(data)).Replace("-", ""); }
/// <summary>
/// Throws InvalidDataException when the named resource is missing from the assembly.
/// </summary>
static byte[] Resource(string name){using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))using (MemoryStream m = new MemoryStream()){ if (s == null) throw new InvalidDataException("Thiếu thành phần " + name); s.CopyTo(m); return m.ToArray();}}
internal static byte[] Get(string api, short deviceId, string protocol)
{
    // Throws for every argument.
    throw new InvalidOperationException("Legacy native engine is excluded from the hosted release.");
}
internal static string[] ModuleNames() {
    JavaScriptSerializer js = new JavaScriptSerializer();
    Dictionary<string,string> manifest = js.Deserialize<Dictionary<string,string>>(System.Text.Encoding.UTF8.GetString(Resource("Maxxforce.EngineManifest")));
    // A manifest without sourceSha256 fails in the dictionary indexer instead.
    if (manifest["sourceSha256"] != OriginalHash) throw new InvalidDataException("Nguồn danh sách module không đúng.");
    // moduleNames is itself a JSON array stored as a string, so it needs a second deserialization.
    return js.Deserialize<string[]>(manifest["moduleNames"]);
}
internal static string Extract(string root, AdapterEntry adapter, string protocol)
{
    FlashAccess.RequireLaunch();
    // The adapter must be openable, have a device id, and list the requested protocol.
    if (!adapter.CanOpen || adapter.Device == null || !adapter.Device.DeviceId.HasValue || !adapter.SupportedProtocols.Contains(protocol)) throw new InvalidOperationException("Adapter/giao thức chưa đủ điều kiện mở bàn flash.");
    // Identical engine bytes map to the same folder, so repeated extractions reuse it.
    byte[] data = Get(adapter.Api.Api, adapter.Device.DeviceId.Value, protocol); string folder = Path.Combine(root, "engines", Hash(data)); Directory.CreateDirectory(folder);
    if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0 || Directory.GetFiles(folder, "*.dll").Length != 0) throw new IOException("Thư mục engine có liên kết hoặc DLL ngoài gói.");
    string exe = Path.Combine(folder, "MelviRo4.11.exe");
    // CreateNew never overwrites an existing file. Flush(true) pushes the bytes to disk before the
    // check below.
    if (!File.Exists(exe)) using (FileStream fs = new FileStream(exe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { fs.Write(data, 0, data.Length); fs.Flush(true); }
    // The file is re-read and hashed, so a file already in the folder is accepted only if it
    // matches the data exactly.
    if ((File.GetAttributes(exe) & FileAttributes.ReparsePoint) != 0 || Hash(File.ReadAllBytes(exe)) != Hash(data)) throw new InvalidDataException("File engine đã thay đổi; không mở.");
    return exe;
}}}
