/*
 * Plain data classes form a tree: a result holds API entries, each API entry holds devices and
 * protocols, devices keep their own protocol lists and raw protocol strings, and protocols list
 * the short device ids they belong to. No behavior lives here. Every collection is created at
 * construction and exposed with a private setter, so callers can add to the lists but cannot
 * replace them, and each level carries its own warnings list.
 */
using System.Collections.Generic;

namespace MelviRo.Adapter411.Catalog
{
    public sealed class CatalogResult
    {
        public string WindowsDirectory { get; set; }
        public string RegistrationPath { get; set; }
        public List<APIModel> APIs { get; private set; } = new List<APIModel>();
        public List<string> Warnings { get; private set; } = new List<string>();
    }

    public sealed class APIModel
    {
        public string Api { get; set; }
        public string VendorName { get; set; }
        public string DriverVersion { get; set; }
        public string RP1210Version { get; set; }
        public string IniPath { get; set; }
        public string DllPath { get; set; }
        public bool IniExists { get; set; }
        public bool DllExists { get; set; }
        public bool IsValidApi { get; set; }
        public bool IsSimulator { get; set; }
        public List<DeviceModel> Devices { get; private set; } = new List<DeviceModel>();
        public List<ProtocolModel> Protocols { get; private set; } = new List<ProtocolModel>();
        public List<string> Warnings { get; private set; } = new List<string>();
    }

    public sealed class DeviceModel
    {
        public int SectionId { get; set; }
        /// <summary>
        /// Nullable, so null means no numeric id was assigned, while RawDeviceId is a separate
        /// string that can be kept alongside it.
        /// </summary>
        public short? DeviceId { get; set; }
        public string RawDeviceId { get; set; }
        public string DeviceName { get; set; }
        public string Description { get; set; }
        public string DeviceParams { get; set; }
        public List<ProtocolModel> Protocols { get; private set; } = new List<ProtocolModel>();
        public List<string> ProtocolStrings { get; private set; } = new List<string>();
        public List<string> Warnings { get; private set; } = new List<string>();
    }

    public sealed class ProtocolModel
    {
        public int SectionId { get; set; }
        public string ProtocolString { get; set; }
        public string Description { get; set; }
        public string ProtocolParams { get; set; }
        public string Speed { get; set; }
        /// <summary>
        /// Holds plain short values, not DeviceModel references, so a protocol points back to
        /// devices only by matching DeviceId.
        /// </summary>
        public List<short> DeviceIds { get; private set; } = new List<short>();
        public List<string> Warnings { get; private set; } = new List<string>();
    }
}
