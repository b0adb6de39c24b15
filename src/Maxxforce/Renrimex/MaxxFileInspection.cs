using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace MelviRo.Maxxforce.Renrimex
{
    /// <summary>
    /// The Classic panel's file check: module and calibration from the recognizers, and the SID
    /// checksum blocks (SidChecksum) with whether a corrected copy can be made.
    /// </summary>
    internal sealed class MaxxFileInspection
    {
        internal const string Mismatch = "MISMATCH", Match = "OK", NotFound = "NOT FOUND";

        public string Module { get; private set; }
        public string Calibration { get; private set; }
        public string Status { get; private set; }
        public string Reason { get; private set; }
        public bool CanCorrect { get; private set; }

        /// <summary>The bytes of a BIN / NAV on disk, read as the panel reads a memory image (at most 32 MiB).</summary>
        internal static byte[] ReadRaw(string path) { return VehicleTestForm.ReadImage(path); }

        /// <summary>SHA-256 of the file as it is on disk (for a ZIP: the container), in EnginePackage.Hash form.</summary>
        internal static string HashFile(string path)
        {
            using (FileStream stream = new FileStream(Path.GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
        }

        internal static string Hash(byte[] bytes) { return EnginePackage.Hash(bytes); }

        internal static MaxxFileInspection Analyze(byte[] payload)
        {
            RecognitionResult r = FileRecognizer.Recognize(payload);
            MaxxFileInspection result = new MaxxFileInspection
            {
                Module = r == null ? null : r.RenrimexModule ?? r.HardwareFamily ?? r.ReferenceModule,
                Calibration = r == null ? null : r.CalibrationCode
            };
            ChecksumReport report = SidChecksum.Verify(payload);
            if (report.Count == 0)
            {
                result.Status = NotFound;
                result.Reason = "No SID checksum block found in the file; nothing to check or correct.";
            }
            else if (report.AllOk)
            {
                result.Status = Match;
                result.Reason = "SID checksum: all " + report.Count + " block(s) match.";
            }
            else
            {
                ChecksumDescriptor[] wrong = report.Descriptors.Where(d => !d.Ok).ToArray();
                result.Status = Mismatch;
                result.CanCorrect = Corrected(payload) != null;
                result.Reason = "SID checksum: " + wrong.Length + " of " + report.Count + " block(s) wrong — " +
                    string.Join(", ", wrong.Select(d => d.Offset + " (stored " + d.Stored + ", computed " + d.Computed + ")")) + "." +
                    (result.CanCorrect ? " A corrected new copy can be saved." : " The blocks cannot be corrected in this file.");
            }
            return result;
        }

        /// <summary>
        /// A copy whose every SID block stores the CRC of its ranges; null when there is no block, or
        /// when writing the CRCs would change the set of blocks or never make all of them match.
        /// </summary>
        internal static byte[] Corrected(byte[] payload)
        {
            byte[] b = (byte[])payload.Clone();
            string[] blocks = SidChecksum.Verify(b).Descriptors.Select(d => d.Offset).ToArray();
            if (blocks.Length == 0) return null;
            // A stored CRC may lie inside another block's ranges, so repeat until every block holds.
            for (int round = 0; round <= blocks.Length; round++)
            {
                ChecksumReport now = SidChecksum.Verify(b);
                if (!now.Descriptors.Select(d => d.Offset).SequenceEqual(blocks)) return null;
                if (now.AllOk) return b;
                foreach (ChecksumDescriptor d in now.Descriptors.Where(x => !x.Ok)) Store(b, Convert.ToInt32(d.Offset.Substring(2), 16));
            }
            return null;
        }

        // Descriptor at p: seed, stored CRC, range count, then start/end pairs (big-endian).
        private static void Store(byte[] b, int p)
        {
            uint crc = U32(b, p);
            int count = (int)U32(b, p + 8);
            for (int k = 0; k < count; k++) crc = SidChecksum.Crc(b, (int)U32(b, p + 12 + k * 8), (int)U32(b, p + 16 + k * 8), crc);
            for (int i = 0; i < 4; i++) b[p + 4 + i] = (byte)(crc >> (24 - 8 * i));
        }

        private static uint U32(byte[] b, int o)
        {
            return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];
        }
    }
}
