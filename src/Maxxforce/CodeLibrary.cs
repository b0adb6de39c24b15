/*
 * Identifies ECM calibration files and codes against a calibration code library that is
 * deserialized once from an embedded JSON resource into Data and indexed case-insensitively in
 * ByCode. Recognize is the entry point for file contents: it first tries ZeroFillImage, which
 * matches a 00-filled full-image layout against the NavCatalog rules, and otherwise scans the
 * bytes with KnownCodesInside for standalone eight-character codes. Annotate cross-checks a result
 * produced by other content recognition, and EcmApplication, EngineFromJ1939 and Lookup answer
 * questions about a code that is typed in or reported by an ECM. Every non-null result from
 * Recognize and ZeroFillImage ends with the IdentificationOnly warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Drawing;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Ionic.Zip;
using MelviRo.Maxxforce.Renrimex;

namespace MelviRo.Maxxforce
{
    internal static class CodeLibrary
    {
        /// <summary>
        /// Loaded during type initialization, so a missing resource or malformed JSON surfaces as a
        /// TypeInitializationException on the first use of any member of this class, not at a later
        /// call.
        /// </summary>
        internal static readonly CodeLibraryData Data = Load();
        /// <summary>
        /// Keys are compared ignoring case, so Find and KnownCodesInside accept any casing. Two
        /// library entries whose codes differ only in case make ToDictionary throw, and the library
        /// then fails to load.
        /// </summary>
        private static readonly Dictionary<string, LibraryCode> ByCode =
            Data.Codes.ToDictionary(c => c.Code, StringComparer.OrdinalIgnoreCase);
        internal const string IdentificationOnly = "Code library result = identification only. It never creates a programming plan.";

        private static CodeLibraryData Load()
        {
            // The null-coalescing throw turns an absent embedded resource into a named error
            // instead of a failure inside StreamReader.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Maxxforce.CodeLibrary")
                ?? throw new InvalidDataException("Missing calibration code library."))
            using (var r = new StreamReader(s, Encoding.UTF8))
                return new JavaScriptSerializer { MaxJsonLength = 8000000 }.Deserialize<CodeLibraryData>(r.ReadToEnd());
        }
        internal static LibraryCode Find(string code)
        {
            LibraryCode c;
            // Blank input returns null without a lookup. Otherwise surrounding whitespace is
            // trimmed, so " abcd1234 " finds the same entry as "ABCD1234".
            return string.IsNullOrWhiteSpace(code) || !ByCode.TryGetValue(code.Trim(), out c) ? null : c;
        }
        /// <summary>
        /// A null or unknown engine key comes back unchanged, so callers can always display the
        /// result; only a known key is replaced by its trimmed display name.
        /// </summary>
        internal static string EngineName(string engine) { return engine == null || !Data.Engines.TryGetValue(engine, out var s) ? engine : s.Trim(); }
        internal static string EngineFromJ1939(string softwareId)
        {
            // RenriMex's software-ID rules name the ECM's J1939 application from the ID the ECM reports on the bus. This is not a
            // file check: nothing in a .bin names its own J1939 ID.
            if (string.IsNullOrEmpty(softwareId)) return null;
            // Rules are tried in library order and the first pattern that matches anywhere in the
            // ID wins, so a more specific rule has to come before a broader one.
            foreach (var rule in Data.J1939Rules)
                if (Regex.IsMatch(softwareId, rule.Pattern, RegexOptions.CultureInvariant)) return rule.Engine;
            return null;
        }
        /// <summary>
        /// Resolves a code to an engine application and reports in how which source answered; how
        /// stays null when nothing matched.
        /// </summary>
        internal static string EcmApplication(string code, out string how)
        {
            how = null;
            if (string.IsNullOrWhiteSpace(code)) return null;
            var c = Find(code);
            // A library entry counts only if it records an engine, and its Application text is
            // preferred over the engine's display name. An entry without an engine falls through
            // to the J1939 rules.
            if (c != null && c.Engine != null) { how = "code library"; return c.Application ?? EngineName(c.Engine); }
            var engine = EngineFromJ1939(code.Trim());
            if (engine == null) return null;
            how = "RenriMex J1939 software-ID rule";
            return EngineName(engine);
        }
        internal static bool SameApplication(string a, string b)
        {
            if (a == null || b == null) return false;
            // Whitespace is removed and case is folded before comparing, so "Engine A 11" and
            // "ENGINEA11" count as the same application.
            Func<string, string> keyOf = x => Regex.Replace(x, "\\s+", "").ToUpperInvariant();
            return keyOf(a) == keyOf(b);
        }

        private static string Ascii(byte[] b, int o, int n)
        {
            // An out-of-range read returns an empty string instead of throwing, so the
            // code-pattern check in ZeroFillImage rejects an offset that lies past the end of the
            // file.
            return o < 0 || o + n > b.Length ? "" : Encoding.ASCII.GetString(b, o, n);
        }
        private static bool AllByte(byte[] b, int start, int end, byte v)
        {
            // A range outside the array is reported as not filled; an empty range (start == end)
            // counts as filled.
            if (start < 0 || end > b.Length) return false;
            for (int i = start; i < end; i++) if (b[i] != v) return false;
            return true;
        }
        private static bool Alnum(byte x)
        {
            // Only ASCII digits and letters count, so bytes 0x80 and above, punctuation, spaces,
            // 0x00 and 0xFF all act as separators.
            return x >= '0' && x <= '9' || x >= 'A' && x <= 'Z' || x >= 'a' && x <= 'z';
        }
        internal static string SourceText(LibraryCode c)
        {
            var s = new List<string>();
            // Source tags are matched exactly and listed in a fixed order, RenriMex research
            // before the BIN reference set. An entry with neither tag ends with an empty source
            // list after the dash.
            if (c.Sources != null && c.Sources.Contains("renrimex"))
                s.Add("RenriMex research (" + (c.Status ?? "no status") + ")");
            if (c.Sources != null && c.Sources.Contains("binset"))
                s.Add("BIN reference set");
            // Example: sample sizes 1048576 and 2097152 append "; sample size 1,048,576 /
            // 2,097,152 byte", with the group separator set by the current culture.
            return "Code library " + Data.Version + ": " + c.Code + " = " + (c.Application ?? "engine not determined")
                + (c.Module != null ? " / " + c.Module : "") + (c.V411 != null ? " / V4.11 " + c.V411 : "") + " — " + string.Join(" + ", s)
                + (c.Bytes != null && c.Bytes.Length > 0 ? "; sample size " + string.Join(" / ", c.Bytes.Select(x => x.ToString("N0"))) + " byte" : "") + ".";
        }
        /// <summary>
        /// Returns each library code found as a standalone eight-character alphanumeric run, keyed
        /// by the library's own spelling, with at most six offsets per code; an empty dictionary
        /// means no known code.
        /// </summary>
        internal static Dictionary<string, List<int>> KnownCodesInside(byte[] b)
        {
            // A calibration code starts after a non-alphanumeric byte (0xFF fill, spaces, 0x00);
            // substrings of longer calibration headers such as ...S4HK44HE must not count as the code.
            var found = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            // The buffer is reused for every start; only runs of exactly eight reach the lookup,
            // so it is always fully overwritten before it is read.
            char[] buf = new char[8];
            // A start needs eight bytes left, so the inner reads of b[o + n] never run past the
            // array.
            for (int o = 0; o + 8 <= b.Length; o++)
            {
                if (!Alnum(b[o])) continue;
                // Starts preceded by a letter or digit are skipped, so only the first byte of a
                // run is ever examined.
                if (o > 0 && Alnum(b[o - 1])) continue;
                int n = 0;
                while (n < 8 && Alnum(b[o + n])) { buf[n] = (char)b[o + n]; n++; }
                // A run shorter than 8 is skipped past; a run longer than 8 is not a code, and its
                // interior starts are rejected by the check above.
                if (n < 8) { o += n; continue; }
                // Example: FF "ABCDEFGH" FF is accepted at the "A". "XABCDEFGH" is rejected here
                // at the "X", because a ninth alphanumeric byte follows, and its "A" start fails
                // the preceding-byte check. A code that ends exactly at the end of the file has no
                // following byte and is accepted.
                if (o + 8 < b.Length && Alnum(b[o + 8])) continue;
                LibraryCode hit;
                if (!ByCode.TryGetValue(new string(buf), out hit)) continue;
                List<int> at;
                // The key is the library's canonical code, so copies in the file with different
                // casing collect under one entry.
                if (!found.TryGetValue(hit.Code, out at)) found[hit.Code] = at = new List<int>();
                // Offsets after the sixth are dropped, but the scan continues so that other codes
                // are still detected.
                if (at.Count < 6) at.Add(o);
            }
            return found;
        }
        /// <summary>
        /// Recognizes a full-size image whose unused space is 00 instead of FF, using fixed-offset
        /// markers and the NavCatalog content rules. Returns null when the base layout checks fail
        /// or when no rule yields a code pair.
        /// </summary>
        private static RecognitionResult ZeroFillImage(byte[] b)
        {
            // Base layout: at least 0x840100 bytes, the HexAt marker at 0x20000, and the whole
            // first 0x20000 bytes zero.
            if (b.Length < 0x840100 || !NavCatalog.HexAt(b, 0x20000, "9ABCDEF0") || !AllByte(b, 0, 0x20000, 0)) return null;
            // The 16-character strategy ID must appear three times, 16 bytes apart, at 0x20010,
            // 0x20020 and 0x20030.
            var strategy = Ascii(b, 0x20010, 16);
            if (strategy != Ascii(b, 0x20020, 16) || strategy != Ascii(b, 0x20030, 16) || !NavCatalog.HexAt(b, 0x400000, "4840000260000000")) return null;
            // Each candidate holds the rule, the code read for it, and whether every rule check
            // matched.
            var cands = new List<Tuple<ContentRule, string, bool>>();
            foreach (var r in NavCatalog.Current.Rules)
            {
                var tail = b.Length - r.Bytes;
                // Only rules whose image is 1 to 64 bytes smaller than the file are considered.
                // For example, a rule of N bytes and a file of N + 10 bytes give a 10-byte tail.
                if (tail < 1 || tail > 64) continue;
                foreach (var at in r.CodeOffsets)
                {
                    var candidate = Ascii(b, at, 8);
                    // The code must be "P" followed by seven uppercase letters or digits, and it
                    // must repeat 16 bytes later.
                    if (!Regex.IsMatch(candidate, @"\AP[A-Z0-9]{7}\z", RegexOptions.CultureInvariant) || candidate != Ascii(b, at + 16, 8)) continue;
                    // A full match also needs the strategy, the calibration header at 0x840046 and
                    // both address tables to agree with the rule; partial matches are kept as a
                    // fallback.
                    var full = r.Strategy == strategy && NavCatalog.HexAt(b, 0x840046, r.HeaderHex)
                        && NavCatalog.HexAt(b, 0x20048, r.Table1Hex) && NavCatalog.HexAt(b, r.Table2Offset, r.Table2Hex);
                    cands.Add(Tuple.Create(r, candidate, full));
                }
            }
            if (cands.Count == 0) return null;
            // If any candidate is full, the partial ones are discarded; otherwise all partial
            // candidates are kept.
            var selected = cands.Any(c => c.Item3) ? cands.Where(c => c.Item3).ToArray() : cands.ToArray();
            var header = Ascii(b, 0x840046, 8);
            var tailBytes = b.Length - selected[0].Item1.Bytes;
            var result = new RecognitionResult
            {
                RuleVersion = Data.Version,
                StrategyId = strategy,
                FileKind = "Full-image BIN with unused bytes 00 (NAV / TProg images use FF), " + tailBytes.ToString() + "-byte tail",
                FileOrigin = "Layout recognized from the content (00 fill + tail); not inferred from the file name or extension."
            };
            // Selected candidates that differ in module or in code produce a conflict with no code
            // assigned. Candidates that agree on both count as one answer, even when they come
            // from different rules.
            if (selected.Select(c => c.Item1.RenrimexModule).Distinct().Count() > 1 || selected.Select(c => c.Item2).Distinct().Count() > 1)
            {
                result.Code = "full-image-00-fill-conflict";
                result.Message = "Full-image layout with 00 fill, but the code / module is ambiguous (" + string.Join(", ", selected.Select(c => c.Item2 + " " + c.Item1.RenrimexModule).Distinct()) + "). Not assigned.";
                result.Warnings.Add(IdentificationOnly); return result;
            }
            var s = selected[0].Item1; var cal = selected[0].Item2; var complete = selected[0].Item3;
            result.CalibrationCode = cal; result.RenrimexModule = s.RenrimexModule;
            // On a partial match the family comes from the header itself, with a leading "CA"
            // removed, because the header is not in the RenriMex rules.
            result.CalibrationFamily = complete ? s.Family : (header.StartsWith("CA", StringComparison.Ordinal) ? header.Substring(2) : header);
            // Only module S4I61 maps to NS9 (I367); every other module is reported as ECM-32.
            result.ReferenceModule = s.RenrimexModule == "S4I61" ? "NS9 (I367)" : "ECM-32";
            result.Evidence.Add(complete ? "Strategy (3 copies), calibration header " + s.Family + ", both address tables and the code pair match RenriMex rule " + s.RenrimexModule + "; only the size (+" + (b.Length - s.Bytes) + " byte) and the unused-byte fill (00) differ." : "Strategy (3 copies), the 0x400000 marker and the code pair at the " + s.RenrimexModule + " offset match; calibration header " + header + " is not in the RenriMex rules.");
            // Example: a 10-byte tail shows its first four bytes as hex, followed by " + 6 byte".
            result.Evidence.Add("Tail after the NAV-size image: " + BitConverter.ToString(b, s.Bytes, Math.Min(b.Length - s.Bytes, 4)).Replace("-", "") + (b.Length - s.Bytes > 4 ? " + " + (b.Length - s.Bytes - 4).ToString() + " byte" : "") + ".");
            var lib = Find(cal);
            string engineHow = null;
            // The library's engine is used only when the entry has no module or its module equals
            // this layout's module.
            if (lib != null && lib.Engine != null && (lib.Module == null || lib.Module == s.RenrimexModule))
            { result.EngineApplication = lib.Application ?? EngineName(lib.Engine); engineHow = "code library"; }
            else
            {
                // Only the first name rule whose pattern matches the code is consulted; if that
                // rule's module differs from the layout, no engine is assigned.
                var nameRule = NavCatalog.Current.NameRules.FirstOrDefault(n => Regex.IsMatch(cal, n.Pattern, RegexOptions.CultureInvariant));
                if (nameRule != null && nameRule.Module == s.RenrimexModule) { result.EngineApplication = nameRule.Description; engineHow = "RenriMex software-ID rule " + nameRule.Pattern; }
            }
            if (lib != null) result.Evidence.Add(SourceText(lib));
            // A module disagreement does not block recognition; it only adds a warning.
            if (lib != null && lib.Module != null && lib.Module != s.RenrimexModule)
                result.Warnings.Add("Code library lists " + cal + " as module " + lib.Module + ", but this layout is " + s.RenrimexModule + ". Verify the file.");
            result.Code = "full-image-00-fill";
            result.Message = (result.EngineApplication ?? "Engine not determined") + " / " + s.RenrimexModule + " — full-image BIN with 00 fill" + (engineHow == null ? "" : " (" + engineHow + ")") + ". Identification only: program with the NAV / TProg image of " + cal + ".";
            result.Warnings.Add("Unused bytes are 00 in this file; NAV / TProg images keep them FF. Real 00 data cannot be told apart from fill, so the app does not convert this file and has no write route for it.");
            result.Warnings.Add(IdentificationOnly);
            return result;
        }
        internal static RecognitionResult Recognize(byte[] b)
        {
            // The 00-fill layout check runs first, and when it matches, its result is returned
            // without running the code scan.
            var zeroFill = ZeroFillImage(b);
            if (zeroFill != null) return zeroFill;
            var found = KnownCodesInside(b);
            if (found.Count == 0) return null;
            var result = new RecognitionResult { RuleVersion = Data.Version };
            // Several distinct codes are reported as a conflict that lists at most six of them, in
            // dictionary enumeration order.
            if (found.Count > 1)
            {
                result.Code = "library-code-conflict";
                result.Message = "The file contains " + found.Count + " different known calibration codes (" + string.Join(", ", found.Keys.Take(6)) + (found.Count > 6 ? ", …" : "") + "); no single code is assigned.";
                foreach (var kv in found.Take(6)) result.Evidence.Add(kv.Key + " at " + string.Join(", ", kv.Value.Select(x => "0x" + x.ToString("X6"))));
                result.Warnings.Add(IdentificationOnly); return result;
            }
            KeyValuePair<string, List<int>> hit = found.First();
            // Find cannot return null here because the key came from ByCode.
            var c = Find(hit.Key);
            result.Code = "library-code-match";
            result.CalibrationCode = c.Code; result.RenrimexModule = c.Module;
            result.EngineApplication = c.Application;
            result.ReferenceModule = c.V411;
            // A size match is exact: the file length must equal one of the library's sample sizes.
            bool sizeKnown = c.Bytes != null && c.Bytes.Contains(b.Length);
            result.FileKind = "Image containing a known calibration code";
            result.FileOrigin = "Code read from the file contents; the file name is not used.";
            result.Message = c.Code + ": " + (c.Application ?? "engine not determined") + (c.Module != null ? " / " + c.Module : "") + " — calibration code library. Identification only.";
            result.Evidence.Add("Code " + c.Code + " found inside the file at " + string.Join(", ", hit.Value.Select(x => "0x" + x.ToString("X6"))) + ".");
            result.Evidence.Add(SourceText(c));
            // A size match only adds the sample layout as evidence, and a mismatch only adds a
            // warning; neither changes the code assignment.
            if (sizeKnown && c.Layout != null) result.Evidence.Add("Library sample of the same size: " + c.Layout + ". This file's own layout was not verified.");
            if (!sizeKnown && c.Bytes != null && c.Bytes.Length > 0) result.Warnings.Add("Library samples of " + c.Code + " are " + string.Join(" / ", c.Bytes.Select(x => x.ToString("N0"))) + " byte; this file is " + b.Length.ToString("N0") + " — another container, a modified file or a damaged one.");
            if (c.Engine == null) result.Warnings.Add("No engine application is recorded for this code (RenriMex status: " + (c.Status ?? "none") + "). Not guessed from the code pattern.");
            if (c.Status == "candidate-layout") result.Warnings.Add("The module is only a layout candidate in the RenriMex research.");
            if (c.Note != null) result.Warnings.Add(c.Note + ".");
            result.Warnings.Add(IdentificationOnly);
            return result;
        }
        /// <summary>
        /// Adds library evidence and mismatch warnings to a result produced by content recognition.
        /// A null result, or one whose code is not in the library, is left untouched.
        /// </summary>
        internal static void Annotate(RecognitionResult r)
        {
            // Identification only: add the code source and cross-check it with the content recognition, never change the decision.
            var c = Find(r == null ? null : r.CalibrationCode);
            if (c == null) return;
            r.Evidence.Add(SourceText(c));
            // Applications are compared with SameApplication, so differences in spacing or case do
            // not warn; modules are compared exactly.
            if (c.Application != null && r.EngineApplication != null && !SameApplication(c.Application, r.EngineApplication))
                r.Warnings.Add("Code library lists " + c.Code + " as " + c.Application + "; content recognition gives " + r.EngineApplication + ". Verify the file.");
            if (c.Module != null && r.RenrimexModule != null && c.Module != r.RenrimexModule)
                r.Warnings.Add("Code library lists " + c.Code + " as module " + c.Module + "; content recognition gives " + r.RenrimexModule + ". Verify the file.");
        }

        /// <summary>
        /// Builds the text for the code lookup view: a header, then either an exact entry or a
        /// J1939 hint, then up to 80 prefix matches.
        /// </summary>
        internal static string Lookup(string text)
        {
            // Null input becomes empty, and the query is trimmed and uppercased before any check.
            var q = (text ?? "").Trim().ToUpperInvariant();
            var sb = new StringBuilder();
            sb.AppendLine("CALIBRATION CODE LIBRARY " + Data.Version);
            sb.AppendLine(Data.Codes.Length + " codes — " + string.Join(" · ", Data.Sources.Select(s => s.Key + ": " + s.Value)));
            sb.AppendLine("Identification only. The library never enables programming; an ECM is programmed only after Read ECM matches the file.");
            sb.AppendLine();
            // A query under three characters returns only the header and a prompt.
            if (q.Length < 3) { sb.AppendLine("Type at least 3 characters of a calibration code (for example PBL6 or OSEAKKMA)."); return sb.ToString(); }
            var exact = Find(q);
            if (exact != null)
            {
                sb.AppendLine(exact.Code);
                sb.AppendLine("  Engine:   " + (exact.Application ?? "not determined") + (exact.Engine != null ? "  (" + exact.Engine + ")" : ""));
                sb.AppendLine("  Module:   " + (exact.Module ?? "not determined") + (exact.V411 != null ? "   ·   V4.11: " + exact.V411 : ""));
                sb.AppendLine("  Status:   " + (exact.Status ?? "—"));
                sb.AppendLine("  Sources:  " + string.Join(" + ", (exact.Sources ?? new string[0]).Select(s => s == "renrimex" ? "RenriMex research" : s == "binset" ? "BIN reference set" : s).ToArray()));
                if (exact.Bytes != null && exact.Bytes.Length > 0) sb.AppendLine("  Size:     " + string.Join(" / ", exact.Bytes.Select(x => x.ToString("N0"))) + " byte");
                if (exact.Layout != null) sb.AppendLine("  Layout:   " + exact.Layout);
                if (exact.Note != null) sb.AppendLine("  Note:     " + exact.Note);
                sb.AppendLine();
            }
            else if (q.Length == 8)
            {
                // Only a full eight-character query that is not in the library is tried against
                // the J1939 rules.
                var engine = EngineFromJ1939(q);
                sb.AppendLine(q + " is not in the library.");
                sb.AppendLine(engine == null ? "  No RenriMex J1939 naming rule matches it." : "  If an ECM reports it over J1939, RenriMex names it " + EngineName(engine) + " (" + engine + "). That rule is for the software ID read from the ECM, not a file check.");
                sb.AppendLine();
            }
            // The exact entry is excluded so it is not listed twice, and the list stops at 80
            // entries.
            var matches = Data.Codes.Where(c => c.Code.StartsWith(q, StringComparison.OrdinalIgnoreCase) && c != exact).Take(80).ToArray();
            if (matches.Length > 0)
            {
                sb.AppendLine("Codes starting with " + q + ":");
                foreach (var c in matches) sb.AppendLine("  " + c.Code + "   " + (c.Application ?? "engine not determined") + (c.Module != null ? "  ·  " + c.Module : ""));
                // The hint appears whenever the list reaches its cap of 80.
                if (matches.Length == 80) sb.AppendLine("  … type more characters to narrow the list.");
            }
            else if (exact == null && q.Length < 8) sb.AppendLine("No code starts with " + q + ".");
            return sb.ToString();
        }
    }
}
