/*
 * Finds installed RP1210 drivers that can reach J1939 and ranks them. Scan reads the driver
 * catalog under the Windows folder and drops unusable APIs. It then turns every device that has an
 * id and a J1939 protocol into one entry. ProbeOrder puts the chosen adapter first and, unless
 * that adapter is a legacy port or remote link, appends the other eligible adapters as fallbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelviRo.Adapter411.Catalog;
namespace MelviRo.Maxxforce.Renrimex {
    internal sealed class VehicleAdapter {
        internal readonly string Api, Vendor, Name, DllPath;
        internal readonly string DriverVersion;
        internal readonly short DeviceId;
        internal readonly string J1708Protocol;
        internal VehicleAdapter(APIModel api, DeviceModel device) {
            Api = api.Api; Vendor = api.VendorName ?? ""; Name = device.Description; DllPath = api.DllPath; DriverVersion = api.DriverVersion; DeviceId = device.DeviceId.Value;
            // Takes the first protocol string whose prefix before ':' is J1708, ignoring case; the
            // value is null when the device lists none.
            J1708Protocol = device.ProtocolStrings.FirstOrDefault(p => p.Split(':')[0].Equals("J1708", StringComparison.OrdinalIgnoreCase));
        }
        public override string ToString() { return Api + " · " + Name + " · ID " + DeviceId + (IsLegacyPort ? " · cổng COM/ISA đời cũ" : ""); }
        /// <summary>
        /// Legacy when the uppercased name contains "ISA" or contains "COM" followed directly by a
        /// digit; e.g. "COM1 adapter" matches but "COMPACT" does not.
        /// </summary>
        internal bool IsLegacyPort { get { string upper = (Name ?? "").ToUpperInvariant(); if (upper.Contains("ISA")) return true; for (int com = upper.IndexOf("COM", StringComparison.Ordinal); com >= 0; com = upper.IndexOf("COM", com + 3, StringComparison.Ordinal)) if (com + 3 < upper.Length && char.IsDigit(upper[com + 3])) return true; return false; } }
        /// <summary>
        /// Remote is decided by one fixed API name or one vendor substring, both compared without
        /// regard to case.
        /// </summary>
        internal bool IsRemote { get { return Api.Equals("HBLINK32", StringComparison.OrdinalIgnoreCase) || Vendor.IndexOf("HabaLink", StringComparison.OrdinalIgnoreCase) >= 0; } }
        /// <summary>
        /// Lower is preferred: USB 0, no recognised transport 1, Bluetooth 2, wireless 3. Bluetooth
        /// is checked first, so a name containing both Bluetooth and USB ranks 2.
        /// </summary>
        internal int TransportRank { get { string name = Name ?? ""; if (name.IndexOf("Bluetooth", StringComparison.OrdinalIgnoreCase) >= 0) return 2; if (name.IndexOf("WiFi", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Wi-Fi", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("WLAN", StringComparison.OrdinalIgnoreCase) >= 0) return 3; return name.IndexOf("USB", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0; } }
        internal static VehicleAdapter[] ProbeOrder(VehicleAdapter selected, IList<VehicleAdapter> all) {
            if (selected == null) return new VehicleAdapter[0];
            VehicleAdapter[] first = { selected };
            // Fallbacks exclude the selection and every legacy or remote adapter. They sort by
            // transport rank, then by sharing the selection's API, then by original list position
            // to keep ties stable. Example: with a USB adapter selected on API A, a Bluetooth
            // adapter on A sorts after a USB adapter on API B, because rank wins.
            return selected.IsLegacyPort || selected.IsRemote ? first : first.Concat(all.Select((a, i) => new { a, i }).Where(x => x.a != selected && !x.a.IsLegacyPort && !x.a.IsRemote).OrderBy(x => x.a.TransportRank).ThenBy(x => x.a.Api.Equals(selected.Api, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(x => x.i).Select(x => x.a)).ToArray();
        }

        internal static VehicleAdapter[] Scan(out string[] warnings) {
            CatalogResult catalog = CatalogReader.Scan(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            List<string> notes = new List<string>(catalog.Warnings);
            List<VehicleAdapter> found = new List<VehicleAdapter>();
            foreach (APIModel api in catalog.APIs) {
                // Skips invalid APIs, APIs whose DLL is missing, simulators, and any API whose
                // name contains "mock".
                if (!api.IsValidApi || !api.DllExists || api.IsSimulator || api.Api.IndexOf("mock", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // A DLL that lacks x86 exports or cannot be read becomes a warning and is skipped
                // instead of aborting the scan.
                try { if (!DriverFiles.CheckX86Exports(File.ReadAllBytes(api.DllPath))) { notes.Add(api.Api + ": thiếu export x86."); continue; } } catch (Exception ex) { notes.Add(api.Api + ": " + ex.Message); continue; }
                foreach (DeviceModel device in api.Devices.Where(d => d.DeviceId.HasValue && d.ProtocolStrings.Any(p => p.Split(':')[0].Equals("J1939", StringComparison.OrdinalIgnoreCase))))
                    found.Add(new VehicleAdapter(api, device));
            }
            warnings = notes.ToArray();
            // Sorts non-legacy adapters first, then two named APIs ahead of the rest, then by API
            // name and device id.
            return found.OrderBy(x => x.IsLegacyPort ? 1 : 0).ThenBy(x => x.Api.Equals("NULN3R32", StringComparison.OrdinalIgnoreCase) ? 0 : x.Api.Equals("NULN2R32", StringComparison.OrdinalIgnoreCase) ? 1 : 2).ThenBy(x => x.Api).ThenBy(x => x.DeviceId).ToArray();
        }
    }
}
