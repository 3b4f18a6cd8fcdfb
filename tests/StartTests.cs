/*
 * Runs the whole program through a ProgramRun harness and checks what it produces. One test gives
 * it two detected devices and reads back the single posted result. The other turns debug logging
 * on in the copied configuration and reads the log file.
 */
using System.IO;
using Xunit;

namespace RENROTOR.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_PostsTheDevicesAsOneLineAndCloses()
        {
            using (var run = new ProgramRun())
            {
                // The second device has no Ipv4Address, yet both objects are still expected to
                // appear in the post.
                run.Detect(new { SerialNumber = "CN12345678", ModelNumber = "ABC12A", ModelName = "Office 123", DiscoveryProtocol = "SNMP", Ipv4Address = "10.0.0.5" },
                           new { SerialNumber = "TH98765432", ModelNumber = "XYZ34B", ModelName = "Laser 456", DiscoveryProtocol = "USB" });

                // No -UpdatesScan argument is passed, so the post is expected to have no Updates
                // key.
                var post = run.Post("-LC", "en", "-CC", "us");

                Assert.Equal(2, ProgramRun.Devices(post).Count);
                Assert.Equal("ABC12A", ProgramRun.Device(post, "CN12345678")["Pn"]);
                Assert.Equal("OK", ProgramRun.Status(post)["ProductsDetection"]);
                Assert.False(post.ContainsKey("Updates"));
            }
        }

        [Fact]
        public void DebugLog_WritesTimestampedMessagesWhenTheConfigurationTurnsItOn()
        {
            using (var run = new ProgramRun())
            {
                string config = Path.Combine(run.App, "RENROTOR.exe.config");
                // The replacement needs the exact attribute text; if it doesn't match, the file
                // stays unchanged and the log assertion below fails.
                File.WriteAllText(config, File.ReadAllText(config).Replace("\"IsDebug\" value=\"false\"", "\"IsDebug\" value=\"true\""));

                run.Start();

                string log = File.ReadAllText(Path.Combine(run.App, "RENROTOR.log"));
                // The ^ anchor requires the entry message to be the log's first line, after a
                // timestamp with milliseconds.
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} DeviceDetectionHSA - StartDeviceDetection\(\) - ENTRY", log);
            }
        }
    }
}
