/*
 * Tests of the printer detection step. Most facts build a ProgramRun, hand it detected devices as
 * JSON through Detect, start the program with Post, and check two things: the posted
 * ProductsDetection status and the values written under the devices key of the run's file-based
 * registry. The last theory works differently. It calls DefaultPrinterUtil.SetDefaultPrinter in
 * this process against the Registry class itself, so it writes current-user and local-machine keys
 * directly and deletes those trees again in a finally block.
 */
using Hp.Bridge.Client.SDKs.DeviceDetectionSDK.JsonObjects;
using Microsoft.Win32;
using RENROTOR.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace RENROTOR.Tests
{
    public class DetectionTests
    {
        /// <summary>
        /// Prefix of every detected device's key. A serial's first ten characters appended to it
        /// name that device's key, and the bare prefix holds DevicesScanned.
        /// </summary>
        private const string Devices = @"HKLM\Software\HP\HPActiveSupport\Devices\";

        [Fact]
        public void Detection_SavesThePrintersUnderTheDevicesKey()
        {
            // Disposing the run deletes its temporary root, so the registry files and devices.json
            // written here go away with the using block.
            using (var run = new ProgramRun())
            {
                // The default printer's port, as the print spooler keeps it, is this printer's address.
                run.Set(@"HKCU\Software\Microsoft\Windows NT\CurrentVersion\Windows", "Device", "Office Printer,winspool,Ne01:");
                // The name before the first comma of the Device value, "Office Printer", names
                // this Printers key. Its Port equals the first device's Ipv4Address, and that
                // match is what makes the test expect IsDefaultPrinter true for it and false for
                // the USB device.
                run.Set(@"HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\Office Printer", "Port", "10.0.0.5");
                // Detect serializes these anonymous objects by property name. The first is a
                // network printer whose model carries a '#' suffix; the second is a USB device
                // with a VidPid and no address.
                run.Detect(new { SerialNumber = "CN1234567890", ModelNumber = "ABC12A#B19", ModelName = "Office 123", DeviceType = "Printer", DiscoveryProtocol = "SNMP", LastDetectMethod = "WSD", Ipv4Address = "10.0.0.5" },
                           new { SerialNumber = "TH98765432", ModelNumber = "XYZ34B", ModelName = "Laser 456", DeviceType = "USB", DiscoveryProtocol = "USB", VidPid = "03F0_1234" });

                // Post asserts that exactly one line was printed, and Status reads that line's
                // Status object.
                Assert.Equal("OK", ProgramRun.Status(run.Post())["ProductsDetection"]);

                // The key takes the first 10 characters of the serial; the product number is cut at '#'.
                string key = Devices + "CN12345678";
                // Worked case: serial "CN1234567890" is keyed as "CN12345678" and kept whole in
                // FullSerialNumber, while "ABC12A#B19" becomes ProductNumber "ABC12A".
                Assert.Equal("CN1234567890", run.Get(key, "FullSerialNumber"));
                Assert.Equal("ABC12A", run.Get(key, "ProductNumber"));
                Assert.Equal("Office 123", run.Get(key, "ProductName"));
                // The first device gives both LastDetectMethod "WSD" and DiscoveryProtocol "SNMP",
                // and "WSD" is the one expected. The USB device has no LastDetectMethod and is
                // expected to get "USB".
                Assert.Equal("WSD", run.Get(key, "DetectMethod"));
                Assert.Equal("10.0.0.5", run.Get(key, "Location"));
                // Active is written as "True" while IsDefaultPrinter is lower-case "true"/"false";
                // these asserts compare exactly, so the casing of each value matters.
                Assert.Equal("True", run.Get(key, "Active"));
                Assert.Equal("true", run.Get(key, "IsDefaultPrinter"));
                // This serial is exactly ten characters long, so its key is the whole serial.
                Assert.Equal("false", run.Get(Devices + "TH98765432", "IsDefaultPrinter"));
                Assert.Equal("USB", run.Get(Devices + "TH98765432", "DetectMethod"));
                Assert.Equal("03F0_1234", run.Get(Devices + "TH98765432", "VidPid"));
                // DevicesScanned sits on the bare devices key as today's date in yyyyMMdd form,
                // formatted with the invariant culture to match.
                Assert.Equal(DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture), run.Get(Devices, "DevicesScanned"));
            }
        }

        [Fact]
        public void Detection_DropsInvalidPrintersAndSetsOthersInactive()
        {
            using (var run = new ProgramRun())
            {
                // A key from an earlier scan that this detection does not find; afterwards it is
                // expected to keep its key but read Active "False".
                run.Set(Devices + "OLDPRINTER", "Active", "True");
                // A device that was marked removed and is detected again is expected to lose
                // IsRemoved and become active.
                run.Set(Devices + "CN12345678", "IsRemoved", "True");
                // Only the first device is expected to survive: the others have a serial of
                // leading zeros, a five-character serial, and a two-character model number.
                run.Detect(new { SerialNumber = "CN12345678", ModelNumber = "ABC12A", DiscoveryProtocol = "SNMP" },
                           new { SerialNumber = "0000123456", ModelNumber = "ABC12A", DiscoveryProtocol = "SNMP" },
                           new { SerialNumber = "SHORT", ModelNumber = "ABC12A", DiscoveryProtocol = "SNMP" },
                           new { SerialNumber = "TH98765432", ModelNumber = "AB", DiscoveryProtocol = "SNMP" });

                // The post is kept so the asserts below can compare its Devices array with what
                // remains in the registry.
                var post = run.Post();

                Assert.Equal("False", run.Get(Devices + "OLDPRINTER", "Active"));
                Assert.Equal("True", run.Get(Devices + "CN12345678", "Active"));
                Assert.Null(run.Get(Devices + "CN12345678", "IsRemoved"));
                // The folders are checked directly because Get returns null both for a missing key
                // and for a missing value. The path is lower-case because KeyFolder lower-cases
                // every key.
                Assert.False(Directory.Exists(Path.Combine(run.Root, "reg", "LocalMachine", "software", "hp", "hpactivesupport", "devices", "0000123456")));
                Assert.False(Directory.Exists(Path.Combine(run.Root, "reg", "LocalMachine", "software", "hp", "hpactivesupport", "devices", "th98765432")));
                // Posted serials are lower-case, and OLDPRINTER is absent from the post even
                // though its key stays with Active "False".
                Assert.Equal(new[] { "cn12345678" }, ProgramRun.Devices(post).Select(d => (string)d["Sn"]));
            }
        }

        [Theory]
        [InlineData("none", true, "HPPC_NoDevices")]
        [InlineData("none", false, "NonHP_NoDevices")]
        [InlineData("broken", false, "Error")]
        [InlineData("silent", false, "Timeout")]
        public void Detection_ReportsItsStatus(string devices, bool hpMachine, string status)
        {
            using (var run = new ProgramRun())
            {
                // With no devices found, the BIOS values that HpMachine writes are what separate
                // HPPC_NoDevices from NonHP_NoDevices.
                if (hpMachine)
                    run.HpMachine();
                // "[{" is truncated JSON, which this case expects to end in the Error status.
                if (devices == "broken")
                    run.Environment["DEVICE_DETECTION_FILE"] = run.WriteFile("devices.json", "[{");
                if (devices == "silent")
                {
                    // A pipe that nobody writes keeps the detection waiting.
                    string fifo = Path.Combine(run.Root, "devices.fifo");
                    // mkfifo must finish before the program starts so that the path is a named
                    // pipe. Opening a FIFO for reading blocks until some writer opens it, and
                    // nothing here ever does.
                    System.Diagnostics.Process.Start("mkfifo", fifo).WaitForExit();
                    run.Environment["DEVICE_DETECTION_FILE"] = fifo;
                }

                // Only the silent detection is left to time out; the others answer well within theirs.
                Assert.Equal(status, ProgramRun.Status(run.Post("-Timeout", devices == "silent" ? "1" : "30"))["ProductsDetection"]);
            }
        }

        [Fact]
        public void DesktopFramework_DetectsThroughItsServiceManager()
        {
            using (var run = new ProgramRun())
            {
                Directory.CreateDirectory(Path.Combine(run.Root, "hpsf"));
                File.WriteAllText(Path.Combine(run.Root, "hpsf", "HPSF.exe"), "");
                // The folder named by Path holds only an empty HPSF.exe. Together with the Version
                // value, this setup is expected to send detection through the service manager.
                run.Set(@"HKLM\Software\MellaDor\HPActiveSupport", "Path", Path.Combine(run.Root, "hpsf"));
                run.Set(@"HKLM\Software\MellaDor\HPActiveSupport", "Version", "1.0");
                run.Detect(new { SerialNumber = "CN12345678", ModelNumber = "ABC12A", DiscoveryProtocol = "SNMP" });

                Assert.Equal("OK", ProgramRun.Status(run.Post())["ProductsDetection"]);

                Assert.Equal(DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture), run.Get(@"HKLM\Software\MellaDor\HPActiveSupport\Devices", "DevicesScanned"));
                // Null here, together with DevicesScanned under the MellaDor key, shows the device
                // was not written under the usual devices key.
                Assert.Null(run.Get(Devices + "CN12345678", "Active"));
            }
        }

        /// <summary>
        /// Four detected printers, the first on USB without an address; each case sets the default
        /// printer's name and the registry values that one rule reads, and the first rule that
        /// matches wins.
        /// </summary>
        [Theory]
        // The port is the address, though the model name would match Alpha.
        [InlineData("Alpha 100 series", "BBBBBBBBBB", @"HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\Alpha 100 series|Port|10.0.0.2")]
        [InlineData("npiB printer", "BBBBBBBBBB", @"HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\npiB printer|Port|USB001")]
        [InlineData("Office", "CCCCCCCCCC", @"HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\Office\PrinterDriverData|HPEWSIPAddress|10.0.0.3")]
        // The address stands whole: 10.0.0.1 is not the printer at 10.0.0.10.
        [InlineData("Office", null, @"HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\Office\PrinterDriverData|HPEWSIPAddress|http://10.0.0.10/")]
        [InlineData("Office", "BBBBBBBBBB", @"HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\Office\PrinterDriverData|HPEWSIPAddress|http://npib.local")]
        // The port monitor gives Alpha's address, though the model name would match Beta.
        [InlineData("Beta 250", "AAAAAAAAAA", @"HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\Beta 250|Port|Ne01", @"HKLM\SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\Ne01|IPAddress|10.0.0.1")]
        [InlineData("Office", "AAAAAAAAAA", @"HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\Office|Port|Ne02", @"HKLM\SYSTEM\CurrentControlSet\Control\Print\Monitors\HP Standard TCP/IP Port\Ports\Ne02|HostName|npiA.example")]
        [InlineData("Gamma 400 Pro (network)", "CCCCCCCCCC")]
        [InlineData("Copier 250", "BBBBBBBBBB")]
        [InlineData("Series 300-450", "CCCCCCCCCC")]
        [InlineData("Unknown", null)]
        [InlineData("", null)]
        public void DefaultPrinter_FollowsTheRulesInOrder(string defaultPrinter, string expected, params string[] values)
        {
            // This runs in process with the Registry class, not in a ProgramRun, so keys land in
            // this process's own registry and must be removed in the finally block.
            try
            {
                // An empty name leaves the Device value unset; the finally block of the previous
                // case has already deleted it.
                if (defaultPrinter != "")
                    Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Windows").SetValue("Device", defaultPrinter + ",winspool,Ne01:");
                foreach (string value in values)
                {
                    // Each extra value has the form "key|name|data". Substring(5) drops "HKLM\"
                    // because every value goes under the local machine. For example,
                    // "HKLM\...\Office|Port|Ne02" writes Port = "Ne02" to the key
                    // "SYSTEM\...\Office".
                    string[] parts = value.Split('|');
                    Registry.LocalMachine.CreateSubKey(parts[0].Substring(5)).SetValue(parts[1], parts[2]);
                }
                // Alpha starts with IsDefault "true", so cases expecting another printer or none
                // also check that the flag is cleared. The USB entry has neither an address nor a
                // host name.
                var printers = new List<DeviceDetectionObjects>
                {
                    new DeviceDetectionObjects { SerialNumber = "UUUUUUUUUU", ModelName = "USB only", DeviceType = "USB" },
                    new DeviceDetectionObjects { SerialNumber = "AAAAAAAAAA", Ipv4Address = "10.0.0.1", HostName = "npiA", ModelName = "Alpha 100 series", IsDefault = "true" },
                    new DeviceDetectionObjects { SerialNumber = "BBBBBBBBBB", Ipv4Address = "10.0.0.2", HostName = "npiB", ModelName = "Beta 250" },
                    new DeviceDetectionObjects { SerialNumber = "CCCCCCCCCC", Ipv4Address = "10.0.0.3", ModelName = "Gamma 400 Pro" }
                };

                var result = new DefaultPrinterUtil().SetDefaultPrinter(printers);

                // Exactly the expected serial, or no serial when expected is null, may carry
                // "true".
                Assert.Equal(expected == null ? new string[0] : new[] { expected }, result.Where(p => p.IsDefault == "true").Select(p => p.SerialNumber));
                // Every entry must end with "true" or "false". That includes the USB entry, which
                // started with a null IsDefault.
                Assert.All(result, p => Assert.Contains(p.IsDefault, new[] { "true", "false" }));
            }
            finally
            {
                // throwOnMissingSubKey is false because cases with an empty printer name create no
                // current-user key.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft", false);
                Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
            }
        }
    }
}
