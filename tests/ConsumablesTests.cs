/*
 * Drives the program through detection and posting of printers whose consumable and page count
 * data are laid out as files, then checks the results: the posted UsedPaperCount, Masl and
 * Inklevels fields, registry values named type_label holding state:level, and each printer's
 * UsageHistory.json. Consumable and DataFiles build the two XML documents a test needs, and
 * History reads the JSON back from a folder named by the serial in lower case.
 */
using ProductConfig;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace RENROTOR.Tests
{
    public class ConsumablesTests
    {
        private const string Devices = @"HKLM\Software\HP\HPActiveSupport\Devices\";

        /// <summary>
        /// A null level leaves out the percentage element and a null subscription leaves out
        /// IsSubscription, so tests can check what happens when either is missing.
        /// </summary>
        private static string Consumable(string type, string label, string level, string state, string subscription = null)
        {
            return "<ccdyn:ConsumableInfo><dd:ConsumableLabelCode>" + label + "</dd:ConsumableLabelCode>"
                + "<dd:ConsumableTypeEnum>" + type + "</dd:ConsumableTypeEnum>"
                + (level == null ? "" : "<dd:ConsumablePercentageLevelRemaining>" + level + "</dd:ConsumablePercentageLevelRemaining>")
                + "<dd:ConsumableLifeState><dd:ConsumableState>" + state + "</dd:ConsumableState>"
                + (subscription == null ? "" : "<dd:IsSubscription>" + subscription + "</dd:IsSubscription>")
                + "</dd:ConsumableLifeState></ccdyn:ConsumableInfo>";
        }

        /// <summary>
        /// The printer's ConsumableConfigDyn.xml and ProductUsageDyn.xml, as its solution finder
        /// leaves them.
        /// </summary>
        private static void DataFiles(ProgramRun run, string serialNumber, string pageCount, params string[] consumables)
        {
            string folder = run.DeviceFolder(serialNumber);
            File.WriteAllText(Path.Combine(folder, "ConsumableConfigDyn.xml"),
                "<ccdyn:ConsumableConfigDyn xmlns=\"urn:ccdyn\" xmlns:ccdyn=\"urn:ccdyn\" xmlns:dd=\"urn:dd\">" + string.Concat(consumables) + "</ccdyn:ConsumableConfigDyn>");
            File.WriteAllText(Path.Combine(folder, "ProductUsageDyn.xml"),
                "<pudyn:ProductUsageDyn xmlns:pudyn=\"urn:pudyn\" xmlns:dd=\"urn:dd\"><pudyn:PrinterSubunit><dd:TotalImpressions>" + pageCount + "</dd:TotalImpressions></pudyn:PrinterSubunit></pudyn:ProductUsageDyn>");
        }

        private static UsageInfo History(string serialNumber)
        {
            // The folder is named by the serial in lower case, as the seeded file for cnink00002
            // below shows.
            string json = File.ReadAllText(ProgramRun.DevicesFiles + serialNumber.ToLowerInvariant() + "/UsageHistory.json");
            return new JavaScriptSerializer().Deserialize<UsageInfoHistory>(json).UsageHistory;
        }

        [Fact]
        public void Consumables_AreRecordedAndListed()
        {
            using (var run = new ProgramRun())
            {
                run.Detect(new { SerialNumber = "CNINK00001", ModelNumber = "ABC12A", DiscoveryProtocol = "SNMP", Ipv4Address = "10.0.0.5" });
                // Two consumables: K as ink at 45 percent with a subscription, CMY as inkCartridge
                // at 10 percent and low, without one.
                DataFiles(run, "CNINK00001", "1234", Consumable("ink", "K", "45", "ok", "true"), Consumable("inkCartridge", "CMY", "10", "low"));
                // A remote printer, kept under the current user, is posted with the values of the same run.
                const string remoteKey = @"HKCU\Software\HP\HPSF\Devices\CNREMOTE01";
                run.Set(remoteKey, "ProductNumber", "ABC12A");
                run.Set(remoteKey, "ProductName", "Remote");
                run.Set(remoteKey, "Location", "10.0.0.9");
                run.Set(remoteKey, "NickName", "Office");
                DataFiles(run, "CNREMOTE01", "77", Consumable("ink", "K", "60", "ok", "false"));

                var post = run.Post();
                var printer = ProgramRun.Device(post, "CNINK00001");
                var remote = ProgramRun.Device(post, "CNREMOTE01");
                // The remote printer's own files give it 77 pages and, with IsSubscription false,
                // Masl 0; its one ink reads back from the Inklevels JSON as K ok 60.
                Assert.Equal("77", remote["UsedPaperCount"]);
                Assert.Equal("0", remote["Masl"]);
                var remoteLevels = new JavaScriptSerializer().Deserialize<InkLevelsHistory>((string)remote["Inklevels"]);
                Assert.Equal(new[] { "K ok 60" }, remoteLevels.C.Select(c => c.N + " " + c.S + " " + c.L));

                Assert.Equal("1234", printer["UsedPaperCount"]);
                // Masl is 1 here, as the K ink has IsSubscription true.
                Assert.Equal("1", printer["Masl"]);
                var levels = new JavaScriptSerializer().Deserialize<InkLevelsHistory>((string)printer["Inklevels"]);
                // The levels are sorted before comparing, so the check holds whatever order they
                // are posted in; N, S and L carry the label, state and level given to Consumable.
                Assert.Equal(new[] { "CMY low 10", "K ok 45" }, levels.C.Select(c => c.N + " " + c.S + " " + c.L).OrderBy(c => c));
                // Each consumable is also written to the device's registry key as a value named
                // type_label holding state:level.
                Assert.Equal("ok:45", run.Get(Devices + "CNINK00001", "ink_K"));

                UsageInfo history = History("CNINK00001");
                // After one run the history holds one paper count and one ink entry that covers
                // both consumables.
                Assert.Equal("1234", history.PaperCounts.Single().C);
                Assert.Equal(2, history.InkLevels.Single().C.Count);
            }
        }

        [Fact]
        public void UsageHistory_TakesOneEntryForEachLaterDay()
        {
            using (var run = new ProgramRun())
            {
                run.Detect(new { SerialNumber = "CNINK00002", ModelNumber = "ABC12A", DiscoveryProtocol = "SNMP", Ipv4Address = "10.0.0.5" });
                DataFiles(run, "CNINK00002", "500", Consumable("ink", "K", "45", "ok"));
                // Seeds a history entry from an earlier day, with 100 pages and K at 90.
                File.WriteAllText(ProgramRun.DevicesFiles + "cnink00002/UsageHistory.json",
                    "{\"UsageHistory\":{\"PrinterSerial\":\"cnink00002\",\"InkLevels\":[{\"D\":\"1/2/2020\",\"C\":[{\"N\":\"K\",\"L\":\"90\",\"S\":\"ok\"}]}],\"PaperCounts\":[{\"D\":\"1/2/2020\",\"C\":\"100\"}]}}");

                // Two runs in a row on one day add a single entry, so the history ends with just
                // two: 100 then 500 pages, and K at 90 then 45.
                run.Start();
                run.Start();

                UsageInfo history = History("CNINK00002");
                Assert.Equal(new[] { "100", "500" }, history.PaperCounts.Select(p => p.C));
                Assert.Equal(new[] { "90", "45" }, history.InkLevels.Select(i => i.C.Single().L));
            }
        }

        [Fact]
        public void Consumables_FollowTheirTypeSubscriptionAndAddress()
        {
            using (var run = new ProgramRun())
            {
                run.Detect(new { SerialNumber = "CNTONER001", ModelNumber = "ABC12A", DiscoveryProtocol = "SNMP", Ipv4Address = "10.0.0.5" },
                           new { SerialNumber = "CNNOSUBS01", ModelNumber = "ABC12A", DiscoveryProtocol = "SNMP", Ipv4Address = "10.0.0.6" },
                           new { SerialNumber = "CNUSBONLY1", ModelNumber = "ABC12A", DiscoveryProtocol = "USB" });
                // CNTONER001 mixes cases: toner K is kept under toner_K and ink C under ink_C
                // despite IsSubscription FALSE, while paper Y leaves no ink_Y value and ink M,
                // which has no level, is not written.
                DataFiles(run, "CNTONER001", "10", Consumable("toner", "K", "80", "ok"), Consumable("ink", "C", "30", "ok", "FALSE"),
                    Consumable("paper", "Y", "50", "ok"), Consumable("ink", "M", null, "ok"));
                DataFiles(run, "CNNOSUBS01", "20", Consumable("ink", "K", "45", "ok"));
                DataFiles(run, "CNUSBONLY1", "30", Consumable("ink", "K", "45", "ok", "true"));

                var post = run.Post();

                Assert.Equal("ok:80", run.Get(Devices + "CNTONER001", "toner_K"));
                Assert.Equal("ok:30", run.Get(Devices + "CNTONER001", "ink_C"));
                Assert.Null(run.Get(Devices + "CNTONER001", "ink_Y"));
                Assert.Null(run.Get(Devices + "CNTONER001", "ink_M"));
                // One IsSubscription of FALSE, in upper case, is enough to post Masl 0.
                Assert.Equal("0", ProgramRun.Device(post, "CNTONER001")["Masl"]);
                // Without a subscription field nothing is written.
                Assert.Null(ProgramRun.Device(post, "CNNOSUBS01")["Masl"]);
                // A printer without an address is not read at all.
                var usb = ProgramRun.Device(post, "CNUSBONLY1");
                Assert.Null(usb["Inklevels"]);
                Assert.Null(usb["UsedPaperCount"]);
                Assert.Null(usb["Masl"]);
            }
        }
    }
}
