// STAND-IN for the host application's online security service (sign-in and the security-key
// calculation for live ECM sessions), which the example host hands to
// MiroviaMaxxforceHost.ConfigureSecurity. That service is not rebuilt: it refuses. Ready() refuses
// every operation, Calculate() answers no seed, End() closes the refused operation.
using System;
using System.Diagnostics;

namespace MiroviaHost.Stubs
{
    internal static class OnlineSecurityService
    {
        internal const string Refusal = "Online security service (stand-in): not signed in — no security access is granted.";
        private static int refused;

        /// <summary>Called before a live operation; the stand-in refuses it.</summary>
        internal static void Ready()
        {
            refused++;
            throw new InvalidOperationException(Refusal);
        }

        /// <summary>Security key for an ECM seed; the stand-in computes none and refuses.</summary>
        internal static byte[] Calculate(string algorithm, byte[] seed)
        {
            refused++;
            throw new InvalidOperationException(Refusal + " (" + algorithm + ", " + (seed == null ? 0 : seed.Length) + "-byte seed)");
        }

        /// <summary>End of an operation: reports how many requests were refused and starts counting anew.</summary>
        internal static void End()
        {
            Trace.WriteLine("Online security service (stand-in): operation ended, " + refused + " request(s) refused.");
            refused = 0;
        }
    }
}
