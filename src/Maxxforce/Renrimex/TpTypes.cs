using System;
using System.Collections.Generic;
namespace MelviRo.Maxxforce.Renrimex
{
    /// <summary>One J1939 / J1708 transport-protocol message: PGN, source, destination and data.</summary>
    internal sealed class TpPacket
    {
        /// <summary>
        /// The array is kept by reference, so Length and the indexer see any later change to it.
        /// </summary>
        internal TpPacket(int pgn, int source, int destination, byte[] data)
        {
            Pgn = pgn; Source = source; Destination = destination; Data = data;
        }
        public int Pgn { get; private set; }
        public int Source { get; private set; }
        public int Destination { get; private set; }
        public byte[] Data { get; private set; }
        /// <summary>
        /// This throws when the packet was built with null data.
        /// </summary>
        public int Length { get { return Data.Length; } }
        public byte this[int index] { get { return Data[index]; } }
    }

    /// <summary>The RP1210 driver calls, as NativeRp1210 makes them.</summary>
    internal interface IRp1210Api : IDisposable
    {
        short Connect(short device, string protocol);
        short Disconnect(short client);
        short Command(short command, short client, byte[] data);
        short Send(short client, byte[] data);
        short Read(short client, byte[] data);
        string Explain(short code);
    }

    /// <summary>What a programming session needs from a bus, live or simulated.</summary>
    internal interface IProgrammingBus
    {
        long Now { get; }
        DateTime SessionLocalTime { get; }
        string Module { get; }
        string ScenarioName { get; }
        bool IsLive { get; }
        void Prepare(FlashImage image);
        void BeginExchange();
        void Delay(int ms);
        void Send(TpPacket packet);
        TpPacket Receive(int timeout);
        void BeginTrafficControl();
        void EndTrafficControl();
        bool WaitForEcmTraffic(int timeout);
        int VerifyMemory(FlashImage image);
        void Report(string kind, string detail, int bytes);
        void BeforeErase();
    }

    /// <summary>A bus that fixes its own TP wire (J1939 or J1708 framing).</summary>
    internal interface IWireBus { TpWire Wire { get; } }

    /// <summary>A bus that can switch the link to the high speed after the mode change.</summary>
    internal interface ISpeedBus { void SwitchSpeed(); }

    /// <summary>
    /// One logged session event. A null HeaderHex means no frame, and the simulation form then
    /// leaves the Bytes cell empty.
    /// </summary>
    internal sealed class SessionEvent
    {
        public long VirtualMilliseconds { get; set; }
        public string Kind { get; set; }
        public string Detail { get; set; }
        public int Bytes { get; set; }
        public string HeaderHex { get; set; }
        public string PayloadSHA256 { get; set; }
    }

    /// <summary>Outcome of a session, saved as flash-result.json.</summary>
    internal sealed class SimulationResult
    {
        public object Image { get; set; }
        public string Scenario { get; set; }
        public bool HardwareAccessed { get; set; }
        public string Mode { get; set; }
        public string[] PlannedAreas { get; set; }
        public string[] SkippedAreas { get; set; }
        public string[] Limitations { get; set; }
        public List<SessionEvent> Events { get; set; } = new List<SessionEvent>();
        public int AcknowledgedBytes { get; set; }
        public int VerifiedBytes { get; set; }
        public int IgnoredReplies { get; set; }
        public int CompletedAreas { get; set; }
        public bool EraseAttempted { get; set; }
        public bool FlashAllowed { get; set; }
        public string Status { get; set; }
        public string Failure { get; set; }
        public string EcmSerialHex { get; set; }
        public bool KeyCycleRequired { get; set; }
        public bool SpeedSwitched { get; set; }
    }

    /// <summary>
    /// One CRC descriptor found by SidChecksum.Verify. Offset is "0x" plus six hex digits, and
    /// Seed, Stored and Computed are eight hex digits each.
    /// </summary>
    internal sealed class ChecksumDescriptor
    {
        public string Offset { get; set; }
        public string Seed { get; set; }
        public string Stored { get; set; }
        public string Computed { get; set; }
        public int Ranges { get; set; }
        public int Bytes { get; set; }
        public bool Ok { get; set; }
    }

    /// <summary>
    /// AllOk is false when no descriptor was found, so an empty scan never counts as correct.
    /// </summary>
    internal sealed class ChecksumReport
    {
        public ChecksumDescriptor[] Descriptors { get; set; }
        public int Count { get; set; }
        public bool AllOk { get; set; }
        public string Summary { get; set; }
    }

    /// <summary>What FlashConfirmForm shows before a write, and what its log line reads.</summary>
    internal sealed class FlashConfirmation
    {
        public string FileName { get; set; }
        public string Code { get; set; }
        public string CodeCaption { get; set; }
        public string Target { get; set; }
        public string ChecksumSummary { get; set; }
        public bool ChecksumOk { get; set; }
        public string EcmCode { get; set; }
        public string EcmModule { get; set; }
        public string BindingNote { get; set; }
        public bool Recovery { get; set; }
        public string RecoverySerialHex { get; set; }
        public string Areas { get; set; }
        public double? BatteryVolts { get; set; }
        public string Adapter { get; set; }
        public string Protocol { get; set; }
        public bool NameMismatch { get; set; }
        public string[] Warnings { get; set; }
    }
}
