/*
 * Tests of the Devices array in the program's single post. Each test writes values under the local
 * devices key in the local-machine hive and under the remote key in the current-user hive, runs
 * the program, and looks devices up by their lower-case Sn. The asserts cover which keys are
 * listed and in what order, how registry values map to posted fields, and the Managed and Active
 * flags.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace RENROTOR.Tests
{
    public class DevicesListTests
    {
        private const string Local = @"HKLM\Software\HP\HPActiveSupport\Devices\";
        private const string Remote = @"HKCU\Software\HP\HPSF\Devices\";

        [Fact]
        public void DevicesList_CarriesThePcsSysIdAndWarranty()
        {
            using (var run = new ProgramRun())
            {
                // HpMachine writes BIOS serial 5CG1234567 and BaseBoardProduct 8A1B. The PC's
                // entry is expected to carry these as Sn and SysID.
                run.HpMachine();
                // SerialNumber and ProductType on the bare devices key describe the PC itself.
                // Type is expected as the number 2, not the string "2".
                run.Set(Local, "SerialNumber", "5CG1234567");
                run.Set(Local, "ProductType", "2");
                // The PC's warranty date sits on the Warranty key itself, while a printer's dates
                // sit under Warranty\<serial>.
                run.Set(@"HKLM\Software\HP\HPActiveSupport\HPSF\Warranty", "WED", "2027-01-31");
                run.Set(Local + "CN12345678", "Active", "True");
                run.Set(@"HKLM\Software\HP\HPActiveSupport\HPSF\Warranty\CN12345678", "WSD", "2025-01-01");
                run.Set(@"HKLM\Software\HP\HPActiveSupport\HPSF\Warranty\CN12345678", "CED", "2028-01-01");

                var post = run.Post();

                var pc = ProgramRun.Device(post, "5CG1234567");
                Assert.Equal("8A1B", pc["SysID"]);
                Assert.Equal(2, pc["Type"]);
                Assert.Equal("2027-01-31", pc["WED"]);
                // The PC is expected to be Managed and Active even though no Active value was
                // written for it.
                Assert.Equal(true, pc["Managed"]);
                Assert.Equal(true, pc["Active"]);
                var printer = ProgramRun.Device(post, "CN12345678");
                // The Dictionary indexer throws on a missing key, so this assert also proves that
                // SysID is posted, with a null value, for a printer.
                Assert.Null(printer["SysID"]);
                Assert.Equal("2025-01-01", printer["WSD"]);
                Assert.Equal("2028-01-01", printer["CED"]);
            }
        }

        [Fact]
        public void DevicesList_ListsLocalBeforeRemoteAndLeavesRemovedOut()
        {
            using (var run = new ProgramRun())
            {
                // Not an HP machine, so the devices key itself is not listed.
                run.Set(Local, "DevicesScanned", "20240101");
                // One key exercises several mappings: SimulateSKU is posted in place of
                // ProductNumber, "WSD" is posted as "LAN", pCount becomes UsedPaperCount, and
                // toner_K "ok:45" becomes an ink level named K with level 45 and status ok.
                run.Set(Local + "LOCAL00001", "Active", "True");
                run.Set(Local + "LOCAL00001", "ProductNumber", "ABC12A#B19");
                run.Set(Local + "LOCAL00001", "SimulateSKU", "SIM12A#XYZ");
                run.Set(Local + "LOCAL00001", "DetectMethod", "WSD");
                run.Set(Local + "LOCAL00001", "pCount", "77");
                run.Set(Local + "LOCAL00001", "Masl", "0");
                run.Set(Local + "LOCAL00001", "toner_K", "ok:45");
                // An inactive key with no nickname is expected to be left out. NICKNAMED1 below is
                // just as inactive but is listed, as Managed, because of its NickName.
                run.Set(Local + "INACTIVE01", "Active", "False");
                run.Set(Local + "NICKNAMED1", "Active", "False");
                run.Set(Local + "NICKNAMED1", "NickName", "Front desk");
                run.Set(Local + "REMOVED001", "Active", "True");
                run.Set(Local + "REMOVED001", "IsRemoved", "True");
                // SHARED0001 has a key in both hives and is expected to appear once, with its
                // ProductName taken from the remote key.
                run.Set(Local + "SHARED0001", "Active", "True");
                run.Set(Remote + "SHARED0001", "ProductName", "Shared printer");
                run.Set(Remote + "REMOTE0001", "NickName", "Office");
                // A remote key marked IsRemoved is left out, just like a local one.
                run.Set(Remote + "REMOTEGONE", "IsRemoved", "True");

                var devices = ProgramRun.Devices(run.Post());

                var serials = devices.Select(d => (string)d["Sn"]).ToList();
                // Membership is checked apart from order; the next line then checks only the
                // relative order of local and remote entries.
                Assert.Equal(new[] { "local00001", "nicknamed1", "remote0001", "shared0001" }, serials.OrderBy(s => s));
                Assert.True(serials.IndexOf("local00001") < serials.IndexOf("remote0001") && serials.IndexOf("nicknamed1") < serials.IndexOf("shared0001"));

                var local = devices.Single(d => (string)d["Sn"] == "local00001");
                // The '#' of the SKU is posted URL-encoded as %23.
                Assert.Equal("SIM12A%23XYZ", local["Pn"]);
                Assert.Equal("LAN", local["DetectMethod"]);
                Assert.Equal("77", local["UsedPaperCount"]);
                Assert.Equal("0", local["Masl"]);
                Assert.Contains("\"N\":\"K\",\"L\":\"45\",\"S\":\"ok\"", (string)local["Inklevels"]);
                // Boxed booleans are compared as objects, which matches how JavaScriptSerializer
                // returns JSON true and false.
                Assert.Equal(new object[] { false, true }, new[] { local["Managed"], local["Active"] });

                var nicknamed = devices.Single(d => (string)d["Sn"] == "nicknamed1");
                Assert.Equal(new object[] { true, false }, new[] { nicknamed["Managed"], nicknamed["Active"] });
                var remote = devices.Single(d => (string)d["Sn"] == "remote0001");
                Assert.Equal(new object[] { true, false }, new[] { remote["Managed"], remote["Active"] });
                // A remote device is active when its local key says so.
                var shared = devices.Single(d => (string)d["Sn"] == "shared0001");
                Assert.Equal(new object[] { false, true }, new[] { shared["Managed"], shared["Active"] });
                // The space in the name is posted form-encoded as '+'.
                Assert.Equal("Shared+printer", shared["PName"]);
            }
        }

        [Fact]
        public void DevicesList_FollowsTheProfileWhenSignedIn()
        {
            using (var run = new ProgramRun())
            {
                // Profile.json under the run's home folder, which Start passes as HOME, switches
                // the listing to the profile's rules.
                string profile = Path.Combine(run.Root, "home", ".local", "share", "Packages", "AD2F1837.HPSupportAssistant_v10z8vjag6ke6", "LocalCache", "Profile");
                Directory.CreateDirectory(profile);
                File.WriteAllText(Path.Combine(profile, "Profile.json"), "{}");
                // With the profile present, a key marked IsRemoved is still listed but unmanaged,
                // while IsRemovedProfile hides its key.
                run.Set(Local + "HIDDENPUSH", "IsRemoved", "True");
                run.Set(Local + "HIDDENPROF", "IsRemovedProfile", "True");
                // NickProfile makes an inactive key listed and Managed. A plain NickName no longer
                // does, so PLAINNICK1 is expected to be left out.
                run.Set(Local + "PROFILENIC", "Active", "False");
                run.Set(Local + "PROFILENIC", "NickProfile", "Mine");
                run.Set(Local + "PLAINNICK1", "Active", "False");
                run.Set(Local + "PLAINNICK1", "NickName", "Not mine");

                var devices = ProgramRun.Devices(run.Post());

                Assert.Equal(new[] { "hiddenpush", "profilenic" }, devices.Select(d => (string)d["Sn"]).OrderBy(s => s));
                Assert.Equal(true, devices.Single(d => (string)d["Sn"] == "profilenic")["Managed"]);
                Assert.Equal(false, devices.Single(d => (string)d["Sn"] == "hiddenpush")["Managed"]);
            }
        }
    }
}
