using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using MelviRo.Maxxforce.Renrimex;
using MelviRo.Standalone.Preflight;

namespace MelviRo.Security
{
    /// <summary>
    /// Writes a checksum-corrected NEW copy of a BIN or protected ZIP, reads it back and checks every
    /// SID block. The original is only read.
    /// </summary>
    internal static class MaxxChecksumExport
    {
        /// <summary>
        /// 33554432 bytes is 32 MiB, the size cap passed to the ZIP reader for the single entry,
        /// both for the original and for the read-back copy.
        /// </summary>
        private const long MaxBytes = 33554432L;

        /// <summary>
        /// payloadSha and containerSha are the hashes taken when the file was checked. Any mismatch
        /// stops the call before anything is created at destinationPath.
        /// </summary>
        internal static void SaveCopy(string sourcePath, string candidatePath, string zipPassword, string destinationPath, string payloadSha, string containerSha)
        {
            string source = Path.GetFullPath(sourcePath), destination = Path.GetFullPath(destinationPath);
            // Case is ignored, so a path that differs from the original only in letter case is
            // still refused.
            if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)) throw new IOException("The copy cannot replace the original. Choose a new file name.");
            if (File.Exists(destination)) throw new IOException(Path.GetFileName(destination) + " already exists. Choose a new file name; nothing was overwritten.");
            // The container is hashed again here because the source may have changed on disk
            // between the check and the save.
            if (MaxxFileInspection.HashFile(source) != containerSha) throw new InvalidDataException("The original file changed after it was checked. Load it again; nothing was written.");
            byte[] payload = MaxxFileInspection.ReadRaw(candidatePath);
            if (MaxxFileInspection.Hash(payload) != payloadSha) throw new InvalidDataException("The bytes to correct are not the bytes that were checked. Load the file again; nothing was written.");
            // Only the source extension decides ZIP handling. The destination extension is never
            // consulted.
            bool zip = string.Equals(Path.GetExtension(source), ".zip", StringComparison.OrdinalIgnoreCase);
            string entryName = null;
            EncryptionAlgorithm encryption = EncryptionAlgorithm.None;
            if (zip)
            {
                // The copy takes the entry name and the protection of the checked entry.
                ZipImageData entry = PreflightValidator.ReadSingleZipImage(source, zipPassword, MaxBytes);
                // The ZIP entry must hash to the same payloadSha as the candidate bytes, so the
                // name and protection taken below belong to the checked content.
                if (MaxxFileInspection.Hash(entry.Bytes) != payloadSha) throw new InvalidDataException("The ZIP entry is not the checked file. Load the ZIP again; nothing was written.");
                entryName = entry.EntryName;
                using (ZipFile archive = ZipFile.Read(source))
                {
                    // The entry name must match exactly, including case.
                    ZipEntry original = archive.Entries.FirstOrDefault(e => e.FileName == entryName);
                    if (original == null) throw new InvalidDataException("Entry " + entryName + " was not found in the ZIP; nothing was written.");
                    // Only the algorithm is carried over. The copy is protected with the same
                    // zipPassword that opened the original.
                    encryption = original.Encryption;
                }
            }
            byte[] corrected = MaxxFileInspection.Corrected(payload);
            if (corrected == null) throw new InvalidDataException("The SID checksum blocks of this file cannot be corrected; nothing was written.");
            // The block count is taken from the uncorrected payload, and the read-back copy must
            // show the same count.
            int blocks = SidChecksum.Verify(payload).Count;
            // This is set only after CreateNew succeeds, so the catch below can never delete a
            // file that existed before this call.
            bool created = false;
            try
            {
                // CreateNew throws if a file appeared at destination after the Exists check above,
                // so nothing is overwritten even in that race.
                using (FileStream stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    created = true;
                    if (zip)
                    {
                        using (ZipFile archive = new ZipFile())
                        {
                            if (encryption != EncryptionAlgorithm.None) { archive.Password = zipPassword; archive.Encryption = encryption; }
                            archive.AddEntry(entryName, corrected);
                            archive.Save(stream);
                        }
                    }
                    else stream.Write(corrected, 0, corrected.Length);
                    // Flush(true) asks the OS to write through to disk before the file is read
                    // back.
                    stream.Flush(true);
                }
                // Read the written file back and check every block on its own bytes.
                byte[] back;
                if (zip)
                {
                    ZipImageData copy = PreflightValidator.ReadSingleZipImage(destination, zipPassword, MaxBytes);
                    if (copy.EntryName != entryName) throw new InvalidDataException("The new ZIP holds " + copy.EntryName + " instead of " + entryName + ".");
                    back = copy.Bytes;
                }
                else back = MaxxFileInspection.ReadRaw(destination);
                ChecksumReport check = SidChecksum.Verify(back);
                // The copy must hold byte-identical content, the same number of SID blocks, and
                // every block must be correct.
                if (!back.SequenceEqual(corrected) || check.Count != blocks || check.Descriptors.Any(d => !d.Ok))
                    throw new InvalidDataException("The new copy did not verify when read back (" + check.Descriptors.Count(d => d.Ok) + "/" + blocks + " SID blocks match). It was removed.");
            }
            catch
            {
                // Any failure after creation removes the new file, including a failed read-back.
                // The original exception is then rethrown.
                if (created && File.Exists(destination)) File.Delete(destination);
                throw;
            }
        }
    }
}
