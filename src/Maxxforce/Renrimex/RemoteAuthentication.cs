/*
 * Holds host-supplied security callbacks and wraps them. CheckReady requires both Provider and
 * Ready, then calls Ready. Calculate delegates to Provider and checks the reply length.
 * EndOperation runs End and swallows any exception it throws.
 */
using System;
namespace MelviRo.Maxxforce.Renrimex {
    internal static class RemoteAuthentication {
        internal static Func<string, byte[], byte[]> Provider;
        internal static Action Ready;
        internal static Action End;
        internal static void EndOperation() { if (End != null) { try { End(); } catch { } } }
        internal static void CheckReady() { if (Provider == null || Ready == null) throw new InvalidOperationException("Online security service is not configured."); Ready(); }
        internal static byte[] Calculate(string algorithm, byte[] input) {
            // The reply must be 16 bytes for "maxx-acm" and 8 bytes otherwise. The finally block
            // zeroes the caller's input array even when the provider throws, so that array cannot
            // be reused afterwards.
            try { if (Provider == null) throw new InvalidOperationException("Online security service is not configured."); byte[] output = Provider(algorithm, input); if (output == null || output.Length != (algorithm == "maxx-acm" ? 16 : 8)) throw new InvalidOperationException("Invalid authentication response."); return output; }
            finally { Array.Clear(input, 0, input.Length); }
        }
    }
}
