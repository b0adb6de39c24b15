/*
 * Reads ECM identity and parameter data over J1939 without programming, then writes the result as
 * dlcGet-style XML, a text table and a JSON journal entry. EcmInfoStep.Run builds an EcmInfo with
 * the adapter and module details. If the ECM was heard, it passes that object to
 * RenrimexSession.ReadEcmInfo, then saves the three files. EcmInfoReport turns the hex strings
 * stored in EcmInfoRecord into bytes, printable text and the "128 254 …" parameter lines used in
 * both reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace MelviRo.Maxxforce.Renrimex
{
    /// <summary>One parameter read from the ECM: block/level, total, data and the raw reply.</summary>
    internal sealed class EcmInfoRecord
    {
        /// <summary>
        /// Block and Level together identify a parameter. Value and BlockRange look records up by
        /// these numbers.
        /// </summary>
        public int Block { get; set; }
        public int Level { get; set; }
        /// <summary>
        /// The hex fields hold two hex digits per byte. They are decoded by EcmInfoReport.Bytes, so
        /// an odd final digit is dropped.
        /// </summary>
        public string TotalHex { get; set; }
        public string DataHex { get; set; }
        public string ReplyHex { get; set; }
    }

    /// <summary>ECM information read over J1939, as written to the XML and text reports.</summary>
    internal sealed class EcmInfo
    {
        public string Reader { get; set; }
        public string Library { get; set; }
        public int Port { get; set; }
        public string Protocol { get; set; }
        public string StartLocal { get; set; }
        public string EndLocal { get; set; }
        public string Element { get; set; }
        public string Module { get; set; }
        public string Serial { get; set; }
        public string ProductId { get; set; }
        public string IdentityData { get; set; }
        /// <summary>
        /// The counters are nullable. The reports print an empty field or a dash when they were not
        /// read.
        /// </summary>
        public int? StrTt { get; set; }
        public int? CalTt { get; set; }
        public int? PaTt { get; set; }
        public string StrCal { get; set; }
        public string Vin { get; set; }
        public string EngineSerial { get; set; }
        public string IdentityReplyHex { get; set; }
        public int Requests { get; set; }
        public bool PpModeUsed { get; set; }
        /// <summary>
        /// TpIdentityRead and IdentityReplyHex cover the identity read. In the XML, that reply is
        /// written with tool 182; ordinary parameters use 172.
        /// </summary>
        public bool TpIdentityRead { get; set; }
        public string TpSkipped { get; set; }
        public string Stopped { get; set; }
        public string ExitProblem { get; set; }
        public string XmlFile { get; set; }
        public string TextFile { get; set; }

        /// <summary>
        /// Returns the data of the first record with this block and level as printable text, or
        /// null if no such record exists.
        /// </summary>
        internal string Value(int block, int level)
        {
            var p = Parameters.FirstOrDefault(x => x.Block == block && x.Level == level);
            return p != null ? EcmInfoReport.Ascii(p.DataHex) : null;
        }

        internal string BlockRange
        {
            get
            {
                // Only blocks 66 and above are counted, and each distinct block is counted once.
                // Blocks 66, 70, 70, 80 give "66-80 (3 blocks)". If there are none, the result is
                // an empty string.
                var blocks = Parameters.Select(p => p.Block).Where(x => x >= 66).Distinct().ToArray();
                return blocks.Length != 0 ? blocks.Min() + "-" + blocks.Max() + " (" + blocks.Length + " blocks)" : "";
            }
        }

        public List<EcmInfoRecord> Parameters { get; set; } = new List<EcmInfoRecord>();
        public List<string> Notes { get; set; } = new List<string>();
        public string Scope { get; set; } = "Read-only parameter requests without entering PP or TP mode. Parameters requiring programming mode, Product ID and programming counters are not read. Informational only: never used for programming checks.";
    }

    /// <summary>
    /// Reads ECM information over J1939 in the dlcGet layout and saves it as XML, text and JSON
    /// in the journal folder. Read-only.
    /// </summary>
    internal static class EcmInfoStep
    {
        internal static bool Supported(FlashImage image)
        {
            // Modules with a Tprog profile, and EDC7, are excluded. A null image is also reported
            // as unsupported instead of throwing.
            return image != null && image.Module.Tprog == null && image.Module.Name != "EDC7";
        }

        internal static EcmInfo Run(FlashImage image, VehicleProgrammingBus bus, VehicleTarget target, VehicleJournal journal,
            string reader, string library, int port, string protocol, CancellationToken ct)
        {
            // S4I61 uses the NS9 element name; every other module uses ECM32. The calibration
            // falls back to the software ID when none is known.
            var info = new EcmInfo
            {
                Reader = reader, Library = library, Port = port, Protocol = protocol, Module = image.Module.Name,
                Element = image.Module.Name == "S4I61" ? "NS9" : "ECM32", StrCal = target.Calibration ?? target.SoftwareId,
                StartLocal = EcmInfoReport.Stamp(DateTime.Now),
            };
            // If the ECM was not heard, the method returns early with a note and an end time equal
            // to the start time. No files are written in that case.
            if (!target.Heard)
            {
                info.Stopped = "ECM 0x00 was not heard on the bus; ECM information was not read.";
                info.EndLocal = info.StartLocal;
                return info;
            }
            new RenrimexSession(image, bus, ct, null, null).ReadEcmInfo(info);
            info.EndLocal = EcmInfoReport.Stamp(DateTime.Now);
            // Saving errors do not fail the step. The message is added to Notes, the full
            // exception goes to the journal, and the data that was read is still returned.
            try
            {
                info.XmlFile = System.IO.Path.Combine(journal.Folder, EcmInfoReport.XmlName);
                info.TextFile = System.IO.Path.Combine(journal.Folder, EcmInfoReport.TextName);
                // The XML is written as UTF-8 without a byte-order mark, and the text table with
                // one. Escape keeps the XML to printable ASCII anyway.
                File.WriteAllText(info.XmlFile, EcmInfoReport.Xml(info), new UTF8Encoding(false));
                File.WriteAllText(info.TextFile, EcmInfoReport.Text(info), new UTF8Encoding(true));
                journal.Save("ecm-info.json", info);
            }
            catch (Exception ex) { info.Notes.Add("Could not save the ECM information files: " + ex.Message); journal.Note("ecm-info", ex.ToString()); }
            return info;
        }
    }

    /// <summary>dlcGet-compatible ECM information: the text table and the XML.</summary>
    internal static class EcmInfoReport
    {
        internal const string XmlName = "ecm-info-dlcget.xml";
        internal const string TextName = "ecm-info.txt";

        /// <summary>
        /// The invariant culture keeps the month/day order and separators the same on every system
        /// locale.
        /// </summary>
        internal static string Stamp(DateTime t) { return t.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture); }

        internal static byte[] Bytes(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return new byte[0];
            var b = new byte[hex.Length / 2];
            // Each pair of characters is parsed as base-16. A character that is not hex throws a
            // FormatException.
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }

        /// <summary>
        /// Text is trimmed of trailing 00 and FF bytes, and any byte outside 32–126 becomes '?'.
        /// For example, 41 42 07 00 FF gives "AB?".
        /// </summary>
        internal static string Ascii(string hex) { var b = Bytes(hex); return Ascii(b, 0, b.Length); }
        internal static string Ascii(byte[] b, int from, int count)
        {
            // n is capped at the array length, so a count past the end reads no further than the
            // data.
            int n = Math.Min(b.Length, from + count);
            while (n > from && (b[n - 1] == 0 || b[n - 1] == 0xFF)) n--;
            var sb = new StringBuilder();
            for (int i = from; i < n; i++) sb.Append((char)(b[i] >= 32 && b[i] < 127 ? b[i] : (byte)'?'));
            return sb.ToString();
        }

        static string Escape(string v)
        {
            if (v == null) return "";
            var sb = new StringBuilder();
            foreach (var c in v)
            {
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append("&quot;"); break;
                    // Control characters, including tabs and newlines, and non-ASCII characters
                    // become '?', so every attribute stays on printable ASCII.
                    default: sb.Append(c >= 32 && c < 127 ? c.ToString() : "?"); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// An unread counter becomes an empty attribute value instead of "0".
        /// </summary>
        static string Num(int? v) { return v == null ? "" : v.Value.ToString(CultureInfo.InvariantCulture); }

        static string Line(int tool, string hex)
        {
            var b = Bytes(hex);
            // Bytes are written in decimal after the 128 254 prefix, the tool number and the byte
            // count, with a trailing space. For example, hex 0A1B with tool 172 gives "128 254 172
            // 2 10 27 ".
            return "128 254 " + tool + " " + b.Length + " " + string.Join(" ", b.Select(x => x.ToString(CultureInfo.InvariantCulture))) + " ";
        }

        /// <summary>dlcGet XML answer: &lt;Program&gt; &lt;ECM32/NS9&gt; &lt;Vehicle/&gt; &lt;Engine/&gt; &lt;Parameter&gt; "128 254 172/182 len bytes" &lt;/Parameter&gt; &lt;/Get&gt;.</summary>
        internal static string Xml(EcmInfo i)
        {
            var x = new StringBuilder();
            x.Append("<?xml version=\"1.0\"?>\n<Get>\n");
            x.Append("<Program NAME=\"Mirovia\" VERSION=\"" + Escape(i.Reader) + "\" INITIALIZE=\"NO\" MODE=\"MANUAL\"\n  PORT=\"" + i.Port + "\" CABLE=\"DLL\" LIBRARY=\"" + Escape(i.Library) + "\" PROTOCOL=\"" + Escape(i.Protocol) + "\"\n\tSTART=\"" + Escape(i.StartLocal) + "\" END=\"" + Escape(i.EndLocal) + "\"/>\n");
            x.Append("<!-- Read by Mirovia over J1939 (PP PGN 65501 / TP PGN 65502, ECM 0x00), read-only. Parameter lines keep the dlcGet layout: 128 254 <172 PP | 182 TP> <length> <reply bytes>. -->\n");
            x.Append("<" + i.Element + " SERIALNO=\"" + Escape(i.Serial) + "\" PRODUCT-ID=\"" + Escape(i.ProductId) + "\"\n   STRTT=\"" + Num(i.StrTt) + "\" CALTT=\"" + Num(i.CalTt) + "\" STRCAL=\"" + Escape(i.StrCal) + "\"/>\n");
            x.Append("<Vehicle VIN=\"" + Escape(i.Vin) + "\" />\n<Engine SERIALNO=\"" + Escape(i.EngineSerial) + "\" />\n<Parameter>\n");
            foreach (var p in i.Parameters) x.Append(Line(172, p.ReplyHex) + "\n");
            // The identity reply is the last parameter line and is written only when one was
            // captured.
            if (i.IdentityReplyHex != null) x.Append(Line(182, i.IdentityReplyHex) + "\n");
            x.Append("</Parameter>\n</Get>\n");
            return x.ToString();
        }

        /// <summary>Human-readable table of the same information the XML carries, with each block/level's data as hex and text.</summary>
        internal static string Text(EcmInfo i)
        {
            var t = new StringBuilder();
            // Empty or missing values are printed as "-", so the columns stay readable.
            Func<string, string> v = x => string.IsNullOrEmpty(x) ? "-" : x;
            t.AppendLine("Mirovia " + i.Reader + " - ECM information (dlcGet layout), read-only");
            t.AppendLine("Adapter " + i.Library + " · device " + i.Port + " · " + i.Protocol + " · " + i.StartLocal + " - " + i.EndLocal);
            t.AppendLine();
            t.AppendLine("Module         " + i.Element + " (" + i.Module + ")");
            t.AppendLine("ECM serial     " + v(i.Serial));
            t.AppendLine("Product ID     " + v(i.ProductId));
            // PA is shown only when STRTT is present. If STRTT is missing, the whole field is a
            // dash, whatever the other counters hold.
            t.AppendLine("STRTT / CALTT  " + (i.StrTt != null ? Num(i.StrTt) + " / " + Num(i.CalTt) + (i.PaTt != null ? " (PA " + Num(i.PaTt) + ")" : "") + " (raw counters)" : "-"));
            t.AppendLine("Calibration    " + v(i.StrCal));
            t.AppendLine("VIN (85/0)     " + v(i.Vin));
            t.AppendLine("Engine serial  " + v(i.EngineSerial));
            t.AppendLine("Identity data  " + v(i.IdentityData));
            t.AppendLine("Parameters     " + i.Parameters.Count + (i.Parameters.Count > 0 ? " · blocks " + i.BlockRange : "") + " · " + i.Requests + " requests" + (i.PpModeUsed ? " · PP mode used" : ""));
            // The stop reason, skipped identity read and exit problem are printed first, followed
            // by any saving or read notes. Empty entries are skipped.
            foreach (var n in new[] { i.Stopped, i.TpSkipped, i.ExitProblem }.Concat(i.Notes)) if (!string.IsNullOrEmpty(n)) t.AppendLine("Note           " + n);
            t.AppendLine();
            t.AppendLine("Block/level  TT    Data (hex)                                Text");
            foreach (var p in i.Parameters)
            {
                // Block and level are zero-padded to 3 and 2 digits. Data longer than 40 hex
                // characters is not cut; it only pushes the text column right.
                t.AppendLine(p.Block.ToString("D3") + "/" + p.Level.ToString("D2") + "       " + p.TotalHex + "  " + p.DataHex.PadRight(40) + "  " + Ascii(p.DataHex));
            }
            return t.ToString();
        }
    }
}
