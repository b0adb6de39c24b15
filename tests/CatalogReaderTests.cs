using System;
using System.IO;
using System.Linq;
using MelviRo.Adapter411.Catalog;
using Xunit;

namespace MelviRo.Maxxforce.Tests
{
    public class CatalogReaderTests
    {
        [Fact]
        public void EmptyWindowsFolderGivesOnlyAWarning()
        {
            // An empty Windows folder path must yield no APIs and exactly one warning rather than
            // an exception.
            CatalogResult r = CatalogReader.Scan("");
            Assert.Empty(r.APIs);
            Assert.Single(r.Warnings);
        }

        [Fact]
        public void RegistrationWithoutImplementationsGivesOnlyAWarning()
        {
            string dir = NewFolder();
            try
            {
                // The support section exists but has no APIImplementations key, so the single
                // warning must name that key.
                File.WriteAllText(Path.Combine(dir, "RP121032.ini"), "[RP1210Support]\r\n; nothing registered\r\n");
                CatalogResult r = CatalogReader.Scan(dir);
                Assert.Empty(r.APIs);
                Assert.Contains("APIImplementations", Assert.Single(r.Warnings));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void ScanReadsRegistrationsDevicesAndProtocols()
        {
            string dir = NewFolder();
            try
            {
                // The reader is expected to look for DLLs in SysWOW64 on 64-bit Windows and in
                // System32 otherwise, so the test mirrors that choice.
                string dlls = Path.Combine(dir, Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32");
                Directory.CreateDirectory(dlls);
                // Entries are trimmed and compared without case: "acme" is dropped as a duplicate
                // of "ACME" and the first spelling is kept. "..\\evil" stays in the list but gets
                // no file paths.
                File.WriteAllText(Path.Combine(dir, "RP121032.ini"), "[RP1210Support]\r\nAPIImplementations=ACME, acme, ..\\evil, NOINI, NODLL\r\n");
                File.WriteAllText(Path.Combine(dir, "ACME.ini"), string.Join("\r\n",
                    "[VendorInformation]", "Name=Acme Link", "Version=2.1", "Devices=1,2,3", "Protocols=1,2",
                    "[DeviceInformation1]", "DeviceID=1", "DeviceDescription=Acme USB",
                    "[DeviceInformation2]", "DeviceID=5", "DeviceDescription=Acme A",
                    "[DeviceInformation3]", "DeviceID=5", "DeviceName=Acme B",
                    "[ProtocolInformation1]", "ProtocolString=J1939", "Devices=1,5",
                    "[ProtocolInformation2]", "ProtocolString=J1708", "Devices=1"));
                File.WriteAllText(Path.Combine(dlls, "ACME.dll"), "x");
                File.WriteAllText(Path.Combine(dlls, "NOINI.dll"), "x");
                // Empty Devices= and Protocols= values must still parse, leaving a registration
                // that has an INI but no DLL.
                File.WriteAllText(Path.Combine(dir, "NODLL.ini"), "[VendorInformation]\r\nName=No Dll\r\nDevices=\r\nProtocols=\r\n");

                CatalogResult r = CatalogReader.Scan(dir);
                // The order follows the registration line, with the duplicate removed.
                Assert.Equal(new[] { "ACME", "..\\evil", "NOINI", "NODLL" }, r.APIs.Select(a => a.Api));

                APIModel acme = r.APIs[0];
                Assert.True(acme.IniExists && acme.DllExists);
                Assert.Equal("Acme Link", acme.VendorName);
                Assert.Equal("2.1", acme.DriverVersion);
                Assert.Contains(acme.Warnings, w => w.Contains("trùng: acme"));
                // Device 1 gets both protocols; the two sections sharing DeviceID 5 lose their ID
                // and no protocol is tied to either of them.
                Assert.Equal(new short?[] { 1, null, null }, acme.Devices.Select(d => d.DeviceId));
                Assert.Equal(new[] { "J1939", "J1708" }, acme.Devices[0].ProtocolStrings);
                Assert.Empty(acme.Devices[1].Protocols);
                Assert.Equal("Acme B", acme.Devices[2].Description);
                Assert.Contains(acme.Warnings, w => w.StartsWith("DeviceID 5"));
                ProtocolModel j1939 = acme.Protocols[0];
                // The protocol keeps its listed IDs, including the ambiguous 5, and warns about
                // that ID instead of dropping it.
                Assert.Equal(new short[] { 1, 5 }, j1939.DeviceIds);
                Assert.Contains(j1939.Warnings, w => w.Contains("DeviceID 5"));

                APIModel evil = r.APIs[1];
                Assert.False(evil.IsValidApi);
                Assert.Null(evil.IniPath);
                Assert.Null(evil.DllPath);

                APIModel noIni = r.APIs[2];
                Assert.True(noIni.DllExists);
                Assert.False(noIni.IniExists);
                Assert.Contains(noIni.Warnings, w => w.Contains("thiếu INI"));
                // Without an INI no devices are read, even though the DLL is present.
                Assert.Empty(noIni.Devices);

                APIModel noDll = r.APIs[3];
                Assert.True(noDll.IniExists);
                Assert.False(noDll.DllExists);
                Assert.Equal("No Dll", noDll.VendorName);
                Assert.Contains(noDll.Warnings, w => w.StartsWith("Chưa có DLL x86"));
            }
            finally { Directory.Delete(dir, true); }
        }

        private static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mx-catalog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
