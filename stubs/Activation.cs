// STAND-IN for the offline activation check of the Classic panel (VehicleTestForm.ApplyActivation).
// The real check verifies activation codes signed by the code issuer; the issuer's key is not in the
// sources, so this stand-in can verify no code: a code of the right shape is refused as SaiMa, a code of
// any other shape gets SaiDang, and Ok is never returned. MachineCode is computed from this machine, and
// LuuMa stores a code under the data root.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MelviRo.Maxxforce.Renrimex
{
    internal enum ActivationState
    {
        /// <summary>Code verified for this machine (never given by this stand-in).</summary>
        Ok,
        /// <summary>Code for this machine, past its end date.</summary>
        HetHan,
        /// <summary>Code of the right shape that does not verify for this machine.</summary>
        SaiMa,
        /// <summary>Empty, or not a 20-character activation code.</summary>
        SaiDang
    }

    internal sealed class ActivationResult
    {
        internal ActivationResult(ActivationState state, DateTime? hanDung) { State = state; HanDung = hanDung; }
        internal ActivationState State { get; private set; }
        internal DateTime? HanDung { get; private set; }
    }

    internal static class Activation
    {
        internal const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        internal const string CodeFile = "ma-kich-hoat.txt";
        private static string machineCode;

        /// <summary>16 base32 characters from a SHA-256 of this machine's name, user domain, OS and processor count.</summary>
        internal static string MachineCode
        {
            get
            {
                if (machineCode == null)
                {
                    string seed = Environment.MachineName + "|" + Environment.UserDomainName + "|" + Environment.OSVersion.Platform + "|" + Environment.ProcessorCount;
                    byte[] hash;
                    using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed.ToUpperInvariant()));
                    machineCode = Base32(hash, 16);
                }
                return machineCode;
            }
        }

        /// <summary>The machine code in groups of four, as the operator reads it out.</summary>
        internal static string MachineCodeDisplay
        {
            get
            {
                string code = MachineCode;
                var sb = new StringBuilder();
                for (int i = 0; i < code.Length; i += 4) sb.Append(i == 0 ? "" : "-").Append(code.Substring(i, Math.Min(4, code.Length - i)));
                return sb.ToString();
            }
        }

        internal static string Normalize(string code) { return MelviRo.Lic.MiroviaLic.ChuanHoaToken(code).ToUpperInvariant(); }

        internal static ActivationResult Kiem(string code, string machineCode, DateTime today)
        {
            string c = Normalize(code);
            if (c.Length != 20) return new ActivationResult(ActivationState.SaiDang, null);
            foreach (char ch in c) if (Alphabet.IndexOf(ch) < 0) return new ActivationResult(ActivationState.SaiDang, null);
            // Verifying the code against machineCode and today needs the issuer's key, which does not ship:
            // every well-formed code is refused for this machine.
            return new ActivationResult(ActivationState.SaiMa, null);
        }

        internal static void LuuMa(string root, string code)
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, CodeFile), Normalize(code) + Environment.NewLine, new UTF8Encoding(false));
        }

        private static string Base32(byte[] data, int chars)
        {
            var sb = new StringBuilder();
            int buffer = 0, bits = 0, i = 0;
            while (sb.Length < chars)
            {
                if (bits < 5) { buffer = (buffer << 8) | data[i++]; bits += 8; }
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
            return sb.ToString();
        }
    }
}
