/*
 * Plain data holders shared by the capture code: config choices, session and log status, restore
 * outcomes, and a recovery journal listing each owned key with its original and applied lines plus
 * file hashes.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MelviRo.Maxxforce.Capture {
    public sealed class ConfigCandidate {
        public string ConfigPath { get; set; } public string Label { get; set; } public string ConfigPathEvidence { get; set; } public string Status { get; set; } public bool Supported { get; set; }
        /// <summary>
        /// Joins Label and Status with a dash, so Label "A" and Status "ok" give "A — ok".
        /// </summary>
        public override string ToString(){ return Label + " — " + Status; }
    }
    /// <summary>
    /// PackageExporter compares State with the literal "Restored" and reads DirectoryPath as the
    /// folder to package.
    /// </summary>
    public sealed class SessionInfo { public string DirectoryPath { get; set; } public string LogPath { get; set; } public string JournalPath { get; set; } public DateTime StartedUtc { get; set; } public string State { get; set; } }
    public sealed class RestoreResult { public bool Restored { get; set; } public bool Conflict { get; set; } public string Message { get; set; } public SessionInfo Session { get; set; } }
    public sealed class LogStatus { public bool Exists { get; set; } public long Bytes { get; set; } public bool AtLimit { get; set; } public string State { get; set; } }
    public sealed class OwnedKey { public string Key { get; set; } public bool Existed { get; set; } public string OriginalLine { get; set; } public string AppliedLine { get; set; } }
    public sealed class RecoveryJournal { public int Version { get; set; } public string SessionId { get; set; } public string ConfigPath { get; set; } public string AdapterLabel { get; set; } public string StartedUtc { get; set; } public string OriginalSha256 { get; set; } public string AppliedSha256 { get; set; } public List<OwnedKey> Keys { get; set; } public string State { get; set; } public string LastError { get; set; } }
}
