/*
 * Tests the update scan in two ways: whole-program runs through ProgramRun, and direct UpdatesUtil
 * calls through the Scan helper. Both read a catalog file named by SUDF_CATALOG_FILE, a JSON array
 * of entries with Code, Title, Location, Severity and optional SysId. Scan sets the timeout with
 * CommandLineParser, points the variable at the catalog, starts the scan and then reads the list
 * and status. The cases cover SysId filtering, severity names, an empty or missing catalog, and a
 * scan that never finishes.
 */
using RENROTOR.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace RENROTOR.Tests
{
    public class UpdatesTests
    {
        [Fact]
        public void UpdatesScan_PostsTheUpdatesThatFitThisPc()
        {
            using (var run = new ProgramRun())
            {
                // sp1 has an empty SysId and sp2 has 8A1B, while sp3 has 9999; the test expects
                // only the first two to fit this machine.
                run.HpMachine();
                run.Environment["SUDF_CATALOG_FILE"] = run.WriteFile("catalog.json",
                    "[{\"Code\":\"sp1\",\"Title\":\"BIOS\",\"Location\":\"https://example.test/sp1.exe\",\"Severity\":1,\"SysId\":\"\"},"
                    + "{\"Code\":\"sp2\",\"Title\":\"Audio\",\"Location\":\"https://example.test/sp2.exe\",\"Severity\":2,\"SysId\":\"8A1B\"},"
                    + "{\"Code\":\"sp3\",\"Title\":\"Other\",\"Location\":\"https://example.test/sp3.exe\",\"Severity\":3,\"SysId\":\"9999\"}]");

                var post = run.Post("-UpdatesScan", "Updates");

                var updates = ((ArrayList)post["Updates"]).Cast<Dictionary<string, object>>().ToList();
                Assert.Equal(new[] { "sp1", "sp2" }, updates.Select(u => (string)u["SpName"]));
                Assert.Equal("https://example.test/sp2.exe", updates[1]["Url"]);
                Assert.Equal("OK", ProgramRun.Status(post)["UpdatesScan"]);
                // Detect is never called in this run, and product detection is expected to report
                // HPPC_NoDevices.
                Assert.Equal("HPPC_NoDevices", ProgramRun.Status(post)["ProductsDetection"]);
            }
        }

        /// <summary>
        /// Without a catalog, Updates is an empty array either way; the status tells an HP machine
        /// (Error) from a non-HP one (NonHP).
        /// </summary>
        [Theory]
        [InlineData(true, "Error")]
        [InlineData(false, "NonHP")]
        public void UpdatesScan_WithoutACatalogReportsErrorOrNonHP(bool hpMachine, string status)
        {
            using (var run = new ProgramRun())
            {
                if (hpMachine)
                    run.HpMachine();

                var post = run.Post("-UpdatesScan", "Updates");

                Assert.Empty((ArrayList)post["Updates"]);
                Assert.Equal(status, ProgramRun.Status(post)["UpdatesScan"]);
            }
        }

        private static string Scan(string catalog, int timeout, out string status)
        {
            // Parsing has to happen before the scan starts, so that the timeout given here is the
            // one the scan uses.
            CommandLineParser.Parse(new[] { "-Timeout", timeout.ToString() });
            Environment.SetEnvironmentVariable("SUDF_CATALOG_FILE", catalog);
            try
            {
                UpdatesUtil updates = new UpdatesUtil();
                updates.StartUpdatesScan();
                // A ref argument must be assigned before the call; GetUpdatesList then sets it,
                // for example to OK or Timeout.
                status = null;
                return updates.GetUpdatesList(ref status);
            }
            finally
            {
                // The variable is set for the whole process, so it is cleared even when the scan
                // throws.
                Environment.SetEnvironmentVariable("SUDF_CATALOG_FILE", null);
            }
        }

        [Fact]
        public void UpdatesList_NamesEachSeverity()
        {
            string catalog = Path.GetTempFileName();
            // Builds entries with severities 1, 2, 3 and 7. For example, 2 gives
            // {"Code":"sp2","Title":"T","Location":"U","Severity":2}, and 7 is expected to map to
            // an empty name.
            File.WriteAllText(catalog, "[" + string.Join(",", new[] { 1, 2, 3, 7 }.Select(s => "{\"Code\":\"sp" + s + "\",\"Title\":\"T\",\"Location\":\"U\",\"Severity\":" + s + "}")) + "]");
            try
            {
                string list = Scan(catalog, 30, out string status);

                // The list is returned as a JSON string, so it is parsed before the Severity names
                // are checked.
                var updates = new JavaScriptSerializer().Deserialize<List<Dictionary<string, string>>>(list);
                Assert.Equal(new[] { "Alert", "Warning", "Info", "" }, updates.Select(u => u["Severity"]));
                Assert.Equal("OK", status);
            }
            finally
            {
                File.Delete(catalog);
            }
        }

        [Fact]
        public void UpdatesList_IsEmptyAndOkWithoutUpdates()
        {
            string catalog = Path.GetTempFileName();
            File.WriteAllText(catalog, "[]");
            try
            {
                // An empty catalog gives the literal [] with status OK, not Timeout.
                Assert.Equal("[]", Scan(catalog, 30, out string status));
                Assert.Equal("OK", status);
            }
            finally
            {
                File.Delete(catalog);
            }
        }

        [Fact]
        public void UpdatesList_TimesOutWhenTheScanDoesNotFinish()
        {
            // A pipe that nobody writes keeps the scan waiting.
            string catalog = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The test depends on the mkfifo command being available to start.
            Process.Start("mkfifo", catalog).WaitForExit();
            try
            {
                // With timeout 1 the scan is still blocked on the pipe, so the list is [] and the
                // status is Timeout.
                Assert.Equal("[]", Scan(catalog, 1, out string status));
                Assert.Equal("Timeout", status);
            }
            finally
            {
                // Lets the waiting scan end; another process writes, as Mono refuses a second
                // opener of the pipe in this one.
                Process.Start("sh", "-c \"echo [] > " + catalog + "\"").WaitForExit(5000);
                // WaitForExit(5000) limits the wait for the writer, so the pipe is deleted even if
                // the writer hangs.
                File.Delete(catalog);
            }
        }
    }
}
