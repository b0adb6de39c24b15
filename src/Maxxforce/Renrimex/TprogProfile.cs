/*
 * Describes one programming profile as mutable fields with defaults, plus flags derived from
 * Route, of which only "tprog" and "uds" count as writable.
 */
using System;
namespace MelviRo.Maxxforce.Renrimex {
    internal sealed class TprogProfile {
        /// <summary>
        /// ConfirmToken is Name up to the first " (" and uppercased; e.g. "Abc (x)" gives "ABC". A
        /// name that begins with " (" is kept whole, because the split index must be above 0.
        /// </summary>
        internal int Id; internal string Route = "tprog", Name; internal bool Ata, Can; internal bool Writable { get { return Route == "tprog" || Route == "uds"; } } internal bool Uds { get { return Route == "uds"; } } internal string ConfirmToken { get { int split = Name.IndexOf(" (", StringComparison.Ordinal); return (split > 0 ? Name.Substring(0, split) : Name).ToUpperInvariant(); } }
        internal int Pgn, Address; internal byte Mid = 0x80;
        internal int[] Pa; internal long Seed = 0x0000CFA7L; internal int[] Cal = new int[0], Str = new int[0];
        internal byte Fill = 0xFF;
        internal bool NameCheck = true;
        internal int EraseTimeout = 35000, CrcT, CrcS;
        internal bool PaSelectable, Sleep15, CalWhole, PaInStrOnAta, IdmSplit, Mode05At500, RebootMessage;
        internal int CanBlock; internal bool Can1M;
        public override string ToString() { return Name; }
    }
}
