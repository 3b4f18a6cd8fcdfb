/*
 * Tests of the full health scan mode. The first two start the program through ProgramRun with
 * -UpdatesScan FullHealthScan. The rest call FullHealthScan9 in this process after setting
 * arguments with CommandLineParser.Parse, capture Console.Out through Posts, and read the
 * HealthScan status of each printed line. Scan points the HPSFAppService environment variable at a
 * shell script that reads the request and echoes an answer. Console output and environment
 * variables are process-wide, which is why these tests rely on parallelization being disabled.
 */
using RENROTOR.FullHealthScan;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RENROTOR.Tests
{
    public class FullHealthScanTests
    {
        [Fact]
        public void HealthScan_WithoutTheDeviceContextPostsProductMismatch()
        {
            using (var run = new ProgramRun())
            {
                run.Detect(new { SerialNumber = "CN12345678", ModelNumber = "ABC12A", DiscoveryProtocol = "SNMP" });

                // Start returns raw lines, so this assert compares the exact text, spacing
                // included.
                Assert.Equal(new[] { "{\"Status\": { \"HealthScan\": \"ProductMismatch\"}}" }, run.Start("-UpdatesScan", "FullHealthScan"));
                // The health scan takes the place of the printers' detection.
                Assert.Null(run.Get(@"HKLM\Software\HP\HPActiveSupport\Devices", "DevicesScanned"));
            }
        }

        /// <summary>
        /// The BIOS gives serial 5CG1234567 and product 1A2B3C4#ABA. A matching context goes on to
        /// the credentials, which fail with the cloud's empty answer.
        /// </summary>
        [Theory]
        [InlineData("1A2B3C4/#ABA", "5cg1234567", "Error")]
        [InlineData("1a2b3c4", "5CG1234567", "Error")]
        [InlineData("1A2B3C5", "5CG1234567", "ProductMismatch")]
        [InlineData("1A2B3C4", "5CG7654321", "ProductMismatch")]
        public void DeviceContext_MustBeThisPc(string productNumber, string serialNumber, string status)
        {
            using (var run = new ProgramRun())
            {
                run.HpMachine();

                // -Token is supplied, so a context that matches gets as far as the credentials
                // step. Only the last two cases, with a different product or serial, stop with
                // ProductMismatch.
                var post = run.Post("-UpdatesScan", "FullHealthScan", "-Pn", productNumber, "-Sn", serialNumber, "-Token", "session-token");

                Assert.Equal(status, ProgramRun.Status(post)["HealthScan"]);
            }
        }

        /// <summary>
        /// Runs one step in this process and returns the statuses it posts.
        /// </summary>
        private static List<string> Posts(Action step)
        {
            // The previous writer is kept and restored in finally, so a failing step does not
            // leave later tests writing into this StringWriter.
            TextWriter console = Console.Out;
            StringWriter posts = new StringWriter();
            Console.SetOut(posts);
            try
            {
                step();
            }
            finally
            {
                Console.SetOut(console);
            }
            // Each non-blank line must be JSON with a Status object, or the parse or the casts
            // throw.
            return posts.ToString().Split('\n').Where(l => l.Trim() != "").Select(l => (string)ProgramRun.Status(ProgramRun.Json(l))["HealthScan"]).ToList();
        }

        [Fact]
        public void Credentials_WithoutTokenOrCloudAnswerPostError()
        {
            // CommandLineParser is used statically, so each case parses its own arguments before
            // GetCredentials reads them.
            CommandLineParser.Parse(new string[0]);
            Assert.Equal(new[] { "Error" }, Posts(() => Assert.False(new FullHealthScan9().GetCredentials())));

            CommandLineParser.Parse(new[] { "-Token", "session-token" });
            Assert.Equal(new[] { "Error" }, Posts(() => Assert.False(new FullHealthScan9().GetCredentials())));
        }

        [Fact]
        public void HealthScanWindow_IsFoundByItsCommandLine()
        {
            // A copy of dash named wwahost gives a process with that executable name. The words
            // after the -c script become $0 and appear on its command line.
            string wwahost = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "wwahost");
            Directory.CreateDirectory(Path.GetDirectoryName(wwahost));
            File.Copy("/bin/dash", wwahost);
            Process.Start("chmod", "+x " + wwahost).WaitForExit();
            try
            {
                // The trailing ':' leaves a command after sleep, so the shell itself keeps running
                // while sleep runs.
                using (Process other = Process.Start(wwahost, "-c \"sleep 30; :\" other"))
                {
                    // The wait gives the process time to start before the check looks for it.
                    Thread.Sleep(1000);
                    Assert.Empty(Posts(() => Assert.False(new FullHealthScan9().DORDALIOIsOpen())));
                    // Disposing a Process does not end it, so it is killed before leaving the
                    // using block.
                    other.Kill();
                }
                using (Process window = Process.Start(wwahost, "-c \"sleep 30; :\" AD2F1837.HPSupportAssistant_x"))
                {
                    Thread.Sleep(1000);
                    // A wwahost whose command line carries "AD2F1837.HPSupportAssistant_x" is
                    // matched, and the check posts DORDALIOOpen.
                    Assert.Equal(new[] { "DORDALIOOpen" }, Posts(() => Assert.True(new FullHealthScan9().DORDALIOIsOpen())));
                    window.Kill();
                }
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(wwahost), true);
            }
        }

        /// <summary>
        /// Runs the app-service scan against a provider script and returns its posts.
        /// </summary>
        private static List<string> Scan(string provider, int timeout, int waitAfter = 0)
        {
            // The timeout is given in seconds. The environment variable is cleared in finally so
            // later tests and runs do not inherit it.
            CommandLineParser.Parse(new[] { "-Timeout", timeout.ToString() });
            Environment.SetEnvironmentVariable("HPSFAppService", provider);
            try
            {
                // Wait blocks until the scan task completes. waitAfter keeps the capture open so
                // that a progress tick posted after the status would still be counted.
                return Posts(() => { new FullHealthScan9().StartFullHealthScanAsync().Wait(); Thread.Sleep(waitAfter); });
            }
            finally
            {
                Environment.SetEnvironmentVariable("HPSFAppService", null);
            }
        }

        private static string Provider(string script)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sh");
            // The script runs under /bin/sh; chmod makes it executable so it can be started by its
            // path.
            File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        [Fact]
        public void HealthScan_PostsEstimatedProgressThenTheAppServicesStatus()
        {
            // The script saves its stdin to "$0.in" beside itself, waits three seconds, then
            // prints the status.
            string provider = Provider("cat > \"$0.in\"\nsleep 3\necho '{\"HealthScanStatus\": \"OK\"}'");
            try
            {
                // 40 seconds give a tick every two seconds, and the answer comes halfway between
                // two of them; no tick may follow the status.
                List<string> posts = Scan(provider, 40, 2500);

                Assert.Equal("OK", posts.Last());
                // With a three-second answer, a two-second tick and 2.5 seconds of extra capture,
                // the expected count of ticks lies between 2 and 4.
                Assert.InRange(posts.Count(p => p == "InProgress"), 2, 4);
                // Every post before the last must be InProgress.
                Assert.Equal(posts.Count - 1, posts.Count(p => p == "InProgress"));
                var message = ProgramRun.Json(File.ReadAllText(provider + ".in"));
                Assert.Equal("HealthScan", message["Command"]);
                Assert.Equal("RENROTOR", message["ClientID"]);
                // The hidden client token stays undecoded here.
                Assert.Equal("", message["ClientToken"]);
            }
            finally
            {
                File.Delete(provider);
                File.Delete(provider + ".in");
            }
        }

        [Theory]
        [InlineData(null, "Error")]
        [InlineData("/no/such/provider", "Error")]
        [InlineData("cat > /dev/null\nexit 3", "Error")]
        [InlineData("cat > /dev/null\necho '{\"Other\": 1}'", "Error")]
        [InlineData("cat > /dev/null\necho '{\"HealthScanStatus\": \"LoginError\"}'", "LoginError")]
        [InlineData("cat > /dev/null\nsleep 5", "TimeOut")]
        public void HealthScan_PostsErrorUnlessTheAppServiceAnswersInTime(string script, string status)
        {
            // Cases: null leaves HPSFAppService unset, an absolute path that does not exist, exit
            // 3 without output, JSON without HealthScanStatus, a LoginError that is passed
            // through, and an answer slower than the two-second timeout, which gives "TimeOut". A
            // null or absolute script is used as it is; any other is written to a temporary
            // script.
            string provider = script == null || script.StartsWith("/") ? script : Provider(script);
            try
            {
                // Two seconds give a tick every 100 ms, and one may come after the status.
                Assert.Equal(status, Assert.Single(Scan(provider, 2).Where(p => p != "InProgress")));
            }
            finally
            {
                // Only a script written by this test is deleted.
                if (provider != script)
                    File.Delete(provider);
            }
        }
    }
}
