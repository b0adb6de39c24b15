using System.Collections.Generic;
using MelviRo.Maxxforce.Renrimex;
namespace MelviRo.Maxxforce
{
    /// <summary>
    /// What FileRecognizer found in one file. Public get/set properties because WorkRecord
    /// serialises it into session.json.
    /// </summary>
    internal sealed class RecognitionResult
    {
        public string RuleVersion { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public string FileKind { get; set; }
        public string FileOrigin { get; set; }
        public string ParameterInfo { get; set; }
        public string StrategyId { get; set; }
        public string CalibrationCode { get; set; }
        public string CalibrationFamily { get; set; }
        public string RenrimexModule { get; set; }
        public string ReferenceModule { get; set; }
        public string EngineApplication { get; set; }
        public string HardwareFamily { get; set; }
        public string SuggestedModule { get; set; }
        public string[] MatchedSampleNames { get; set; }
        public bool UserConfirmedBackup { get; set; }
        public RecognizedBlock[] MemoryBlocks { get; set; }
        public BinRecord File { get; set; }
        /// <summary>
        /// Evidence and Warnings start empty, so callers can add to them without a null check. The
        /// array properties stay null unless they are set.
        /// </summary>
        public List<string> Evidence { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// One memory block of the recognised file, with its offset, size in bytes and kind; Mirror
    /// flags a mirror block.
    /// </summary>
    internal sealed class RecognizedBlock
    {
        public int Offset { get; set; }
        public int Bytes { get; set; }
        public string Kind { get; set; }
        public bool Mirror { get; set; }
    }

    /// <summary>Shape of the embedded resource Maxxforce.ReferenceCatalog.</summary>
    internal sealed class ReferenceCatalog
    {
        public string Version { get; set; }
        public ReferenceSample[] Samples { get; set; }
        public NameRule[] NameRules { get; set; }
    }

    /// <summary>
    /// One known sample in the catalog, matched by its SHA256 value.
    /// </summary>
    internal sealed class ReferenceSample
    {
        public string SHA256 { get; set; }
        public string Name { get; set; }
        public string ReferenceModule { get; set; }
        public string Module { get; set; }
        public string Application { get; set; }
        public string Code { get; set; }
        public string Format { get; set; }
        public string Status { get; set; }
        public string Origin { get; set; }
        public string[] Evidence { get; set; }
        public string[] Warnings { get; set; }
        /// <summary>
        /// Copied into RecognitionResult.UserConfirmedBackup when this sample matches.
        /// </summary>
        public bool UserConfirmedBackup { get; set; }
    }
}
