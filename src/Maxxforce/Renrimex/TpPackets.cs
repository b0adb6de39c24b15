namespace MelviRo.Maxxforce.Renrimex
{
    /// <summary>
    /// CAN (J1939) TP command frames: one 8-byte single frame, command and sub-type first, the
    /// unused bytes 0xFF as in the other J1939 frames of this program. ATA builds its own 2-byte
    /// frames in TpWire.
    /// </summary>
    internal static class TpPackets
    {
        const byte ModeCommand = 0x6C, EnterMode = 0x30, ExitMode = 0x31;

        /// <summary>Enter (6C 30) or exit (6C 31) programming mode; a fresh array each call.</summary>
        internal static byte[] Mode(bool enter)
        {
            return Simple(ModeCommand, enter ? EnterMode : ExitMode);
        }

        internal static byte[] Simple(byte command, byte subtype)
        {
            return new byte[] { command, subtype, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        }
    }
}
