/*
 * Checks that an RP1210 adapter driver is installed as a 32-bit DLL that exports the five
 * functions in Required. Inspect looks for the driver's .ini in the Windows folder and for its DLL
 * in SysWOW64 on 64-bit Windows or System32 otherwise, then passes the DLL bytes to
 * CheckX86Exports, which walks the PE export directory by hand. NullFunctionExportFixture builds a
 * small image that passes the structural checks but has zero function addresses, so
 * CheckX86Exports rejects it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows.Forms;

namespace MelviRo.Maxxforce
{
    internal static class DriverFiles
    {
        internal static readonly string[] Required = { "RP1210_ClientConnect", "RP1210_ClientDisconnect", "RP1210_SendMessage", "RP1210_ReadMessage", "RP1210_SendCommand" };
        /// <summary>
        /// Returns true only for a PE32 i386 image whose export table names every entry of Required
        /// with a non-zero address inside the file. Malformed headers or offsets produce false
        /// rather than an exception.
        /// </summary>
        internal static bool CheckX86Exports(byte[] bytes)
        {
            try
            {
                // Offset 0x3C holds e_lfanew, the PE header offset; the optional header starts 24
                // bytes later, after the 4-byte signature and the 20-byte file header.
                int lfanew = BitConverter.ToInt32(bytes, 0x3c), optional = lfanew + 24;
                // Requires the PE signature, machine 0x014C (i386) and optional-header magic 0x10B
                // (PE32), so 64-bit DLLs are rejected.
                if (BitConverter.ToUInt32(bytes, lfanew) != 0x4550 || BitConverter.ToUInt16(bytes, lfanew + 4) != 0x014C || BitConverter.ToUInt16(bytes, optional) != 0x10B) return false;
                int sections = BitConverter.ToUInt16(bytes, lfanew + 6), sectionAt = optional + BitConverter.ToUInt16(bytes, lfanew + 20);
                // Maps an RVA to a file offset through each 40-byte section header's
                // VirtualAddress (+12), SizeOfRawData (+16) and PointerToRawData (+20); an RVA
                // outside every section throws, which the catch turns into false.
                Func<uint, int> RvaToOffset = rva =>
                {
                    for (int i = 0; i < sections; i++)
                    {
                        int s = sectionAt + i * 40; uint virt = BitConverter.ToUInt32(bytes, s + 12), size = BitConverter.ToUInt32(bytes, s + 16);
                        if (rva >= virt && rva - virt < size) return checked((int)(rva - virt + BitConverter.ToUInt32(bytes, s + 20)));
                    }
                    throw new InvalidDataException("Invalid RVA");
                };
                // In PE32, optional header +96 is the export data directory; the export directory
                // holds NumberOfFunctions at +20 and NumberOfNames at +24.
                int exports = RvaToOffset(BitConverter.ToUInt32(bytes, optional + 96)); uint count = BitConverter.ToUInt32(bytes, exports + 24), functions = BitConverter.ToUInt32(bytes, exports + 20);
                if (count > 100000 || functions == 0 || functions > 100000) return false;
                int functionTable = RvaToOffset(BitConverter.ToUInt32(bytes, exports + 28));
                int names = RvaToOffset(BitConverter.ToUInt32(bytes, exports + 32)), ordinals = RvaToOffset(BitConverter.ToUInt32(bytes, exports + 36));
                var found = new HashSet<string>();
                // Names are walked by index, and the ordinal at the same index selects the entry
                // in the function table.
                for (long i = 0; i < count; i++)
                {
                    int nameAt = RvaToOffset(BitConverter.ToUInt32(bytes, checked(names + (int)(i * 4))));
                    int end = Array.IndexOf(bytes, (byte)0, nameAt);
                    if (end < 0 || end - nameAt > 512) return false;
                    string name = Encoding.ASCII.GetString(bytes, nameAt, end - nameAt);
                    if (!Required.Contains(name)) continue;
                    ushort ordinal = BitConverter.ToUInt16(bytes, checked(ordinals + (int)(i * 2)));
                    if (ordinal >= functions) return false;
                    uint functionRva = BitConverter.ToUInt32(bytes, checked(functionTable + ordinal * 4));
                    // A zero address, or one that maps outside the file, rejects the DLL even
                    // though the name is present.
                    if (functionRva == 0) return false;
                    int functionAt = RvaToOffset(functionRva); if (functionAt < 0 || functionAt >= bytes.Length) return false;
                    found.Add(name);
                }
                return Required.All(found.Contains);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is OverflowException || ex is InvalidDataException || ex is IndexOutOfRangeException) { return false; }
        }
        // Minimal x86 PE: PE header at 128, one section, exporting the five required RP1210 names with every function address 0.
        internal static byte[] NullFunctionExportFixture()
        {
            byte[] data = new byte[2048];
            Action<int, uint> U32 = (at, value) => Array.Copy(BitConverter.GetBytes(value), 0, data, at, 4);
            Action<int, ushort> U16 = (at, value) => Array.Copy(BitConverter.GetBytes(value), 0, data, at, 2);
            // e_lfanew at 60 is 128 and SizeOfOptionalHeader at 148 is 224, so the section table
            // starts at 376; the section's VirtualAddress, SizeOfRawData and PointerToRawData sit
            // at 388, 392 and 396.
            U16(0, 0x5A4D); U32(60, 128); U32(128, 0x4550); U16(132, 0x14C); U16(134, 1); U16(148, 224); U16(152, 0x10B);
            U32(248, 0x1000); U32(252, 0x200); U32(388, 0x1000); U32(392, 0x400); U32(396, 0x200);
            // The export directory sits at file offset 0x200 (RVA 0x1000). Its tables at RVAs
            // 0x1040, 0x1080 and 0x10A0 map to offsets 576, 640 and 672, and the function table at
            // 576 stays zero.
            U32(532, 5); U32(536, 5); U32(540, 0x1040); U32(544, 0x1080); U32(548, 0x10A0);
            int name = 0x2c0;
            for (int i = 0; i < Required.Length; i++)
            {
                // Each name RVA converts the name's file offset back through the section (0x1000 +
                // offset − 0x200), and ordinal i points at function slot i.
                U32(640 + i * 4, (uint)(0x1000 + name - 0x200)); U16(672 + i * 2, (ushort)i);
                byte[] raw = Encoding.ASCII.GetBytes(Required[i]); Array.Copy(raw, 0, data, name, raw.Length); name += raw.Length + 1;
            }
            return data;
        }
        internal static string Inspect(string basename, out bool available)
        {
            available = false;
            // A 32-bit DLL is looked for in SysWOW64 on 64-bit Windows and in System32 on 32-bit
            // Windows.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows), dll = Environment.Is64BitOperatingSystem ? Path.Combine(windows, "SysWOW64", basename + ".dll") : Path.Combine(windows, "System32", basename + ".dll");
            if (!File.Exists(Path.Combine(windows, basename + ".ini")) || !File.Exists(dll)) return "Chưa tìm thấy đủ driver RP1210 32-bit. Cài driver chính hãng NEXIQ trên laptop này.";
            if (!CheckX86Exports(File.ReadAllBytes(dll))) return "DLL không phải x86 hoặc thiếu hàm RP1210 mà 4.11 cần.";
            // available becomes true only after the export check passes; both earlier returns
            // leave it false.
            available = true; return "Đã tìm thấy driver x86 " + FileVersionInfo.GetVersionInfo(dll).FileVersion + ". Chưa kiểm tra adapter hay ECM.";
        }
    }
}
