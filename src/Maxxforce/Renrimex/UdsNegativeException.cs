/*
 * Carries a UDS negative response code in Code, with the step and the NRC text in the message.
 */
using System;

namespace MelviRo.Maxxforce.Renrimex {
    internal sealed class UdsNegativeException : InvalidOperationException {
        internal readonly int Code;
        internal UdsNegativeException(string step, int code) : base(step + " - " + AcmSession.NrcText(code) + " (NRC 0x" + code.ToString("X2") + ").") { Code = code; }
    }
}
