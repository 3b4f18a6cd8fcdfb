/*
 * Runs the program with a prepared registry and troubleshooting configuration and checks the
 * comma-separated AvailableDiags list posted for each device. Config wraps Resource elements in an
 * HPSF_CONFIG/TROUBLESHOOT document, and Resource fixes the title to the name, the command to run
 * and the path to /opt/tools, so cases differ only in type, category and the raw extra elements.
 * Each test sets values through a ProgramRun, calls Post and reads one device by serial number
 * with ProgramRun.Device.
 */
using System.IO;
using Xunit;

namespace RENROTOR.Tests
{
    public class AvailableDiagsTests
    {
        /// <summary>
        /// Values set directly under this key give the local machine its own serial number and
        /// product values; with a serial appended, as CN12345678 or PRINTER001, it is another
        /// device's key.
        /// </summary>
        private const string Local = @"HKLM\Software\HP\HPActiveSupport\Devices\";

        private static string Config(params string[] resources)
        {
            return "<HPSF_CONFIG><TROUBLESHOOT>" + string.Concat(resources) + "</TROUBLESHOOT></HPSF_CONFIG>";
        }

        private static string Resource(string name, string type, string category, string more = "")
        {
            return "<Resource><Name>" + name + "</Name><Title>" + name + "</Title><Type>" + type + "</Type><Command>run</Command><Path>/opt/tools</Path>"
                + "<Category>" + category + "</Category>" + more + "</Resource>";
        }

        /// <summary>
        /// With no product line code the local machine, of product type 2, is offered
        /// launchHpHwDiag; with the code 5X it gets no AvailableDiags, so the lookup gives null.
        /// </summary>
        [Theory]
        [InlineData("", "launchHpHwDiag")]
        [InlineData("5X", null)]
        public void AvailableDiags_OffersTheHardwareDiagnosticsToThePc(string productLine, string expected)
        {
            using (var run = new ProgramRun())
            {
                run.HpMachine();
                run.Set(Local, "SerialNumber", "5CG1234567");
                run.Set(Local, "ProductType", "2");
                run.Set(Local, "ProductLineCode", productLine);

                Assert.Equal(expected, ProgramRun.Device(run.Post(), "5CG1234567")["AvailableDiags"]);
            }
        }

        [Fact]
        public void AvailableDiags_FilterByCategoryTargetAndInternetWithHistory()
        {
            // Traced through the asserts below: PrinterDiag and PrinterTypedDiag reach the printer
            // by their Printer_Diagnostics category, whatever their type; PcDiag and AnyDiag reach
            // the PC; TargetDiag and OnlineDiag, with Target or Internet set to 1, and Untitled,
            // which has no Title, reach neither device.
            string config = Config(
                Resource("PrinterDiag", "Tool", "Printer_Diagnostics"),
                Resource("PcDiag", "Tool", "HPPC_Diagnostics"),
                Resource("AnyDiag", "Diagnostic", "Other"),
                Resource("PrinterTypedDiag", "Diagnostic", "Printer_Diagnostics"),
                Resource("TargetDiag", "Tool", "Printer_Diagnostics", "<Target>1</Target>"),
                Resource("OnlineDiag", "Tool", "Printer_Diagnostics", "<Internet>1</Internet>"),
                Resource("HistoryDiag", "Tool", "Printer_Diagnostics"),
                "<Resource><Name>Untitled</Name><Type>Tool</Type><Command>run</Command><Path>/opt/tools</Path><Category>Printer_Diagnostics</Category></Resource>");
            using (var run = new ProgramRun(config))
            {
                run.HpMachine();
                run.Set(Local, "SerialNumber", "5CG1234567");
                run.Set(Local, "ProductType", "5");
                run.Set(Local + "CN12345678", "Active", "True");
                // With StateDataSupport TRUE, LastRun x y and OverallResult 2, the entry for this
                // resource reads HistoryDiag_SDx+y2, the space in LastRun turned into +.
                run.Set(@"HKLM\Software\HP\HPActiveSupport\Resources\HistoryDiag", "StateDataSupport", "TRUE");
                run.Set(@"HKLM\Software\HP\HPActiveSupport\Resources\HistoryDiag", "LastRun", "x y");
                run.Set(@"HKLM\Software\HP\HPActiveSupport\Resources\HistoryDiag", "OverallResult", "2");

                var post = run.Post();

                Assert.Equal("PrinterDiag,PrinterTypedDiag,HistoryDiag_SDx+y2", ProgramRun.Device(post, "CN12345678")["AvailableDiags"]);
                Assert.Equal("PcDiag,AnyDiag", ProgramRun.Device(post, "5CG1234567")["AvailableDiags"]);
            }
        }

        [Fact]
        public void AvailableDiags_CheckTheChildrenOfEachDevice()
        {
            // A real file, so FileDiag's Child path exists, while MissingFileDiag names
            // /no/such/tool and is left out for every device.
            string tool = Path.GetTempFileName();
            // A tool with no Path is looked for in the framework's Resources folder under Program
            // Files, which is empty under Mono.
            const string installed = "/HP/HP Support Framework/Resources/installed-tool.exe";
            // Records whether /HP existed before, so the finally block deletes the folder only
            // when this test made it.
            bool madeFolder = !Directory.Exists("/HP");
            Directory.CreateDirectory(Path.GetDirectoryName(installed));
            File.WriteAllText(installed, "");
            string config = Config(
                Resource("FileDiag", "Tool", "Printer_Diagnostics", "<Child>" + tool + "</Child>"),
                Resource("MissingFileDiag", "Tool", "Printer_Diagnostics", "<Child>/no/such/tool</Child>"),
                Resource("RegDiag", "Tool", "Printer_Diagnostics", @"<Child>REG:[DORDALIODevice]\Location=10.0.0.5</Child>"),
                Resource("NotRegDiag", "Tool", "Printer_Diagnostics", @"<Child>-REG:[DORDALIODevice]\Location=10.0.0.5</Child>"),
                Resource("ValueDiag", "Tool", "Printer_Diagnostics", @"<Child>REG:[DORDALIODevice]\Location</Child>"),
                Resource("RemoteDiag", "Tool", "Printer_Diagnostics", "<RemoteSupport>1</RemoteSupport>"),
                "<Resource><Name>InstalledDiag</Name><Title>t</Title><Type>Tool</Type><Command>\"installed-tool.exe\" /run</Command><Category>Printer_Diagnostics</Category></Resource>",
                "<Resource><Name>MissingDiag</Name><Title>t</Title><Type>Tool</Type><Command>missing-tool.exe</Command><Category>Printer_Diagnostics</Category></Resource>");
            try
            {
                using (var run = new ProgramRun(config))
                {
                    run.Set(Local + "PRINTER001", "Active", "True");
                    run.Set(Local + "PRINTER001", "Location", "10.0.0.5");
                    run.Set(Local + "PRINTER002", "Active", "True");
                    run.Set(Local + "PRINTER002", "Location", "10.0.0.6");
                    run.Set(Local + "PRINTER003", "Active", "True");
                    run.Set(@"HKCU\Software\HP\HPSF\Devices\REMOTE0001", "NickName", "Office");

                    var post = run.Post();

                    Assert.Equal("FileDiag,RegDiag,ValueDiag,RemoteDiag,InstalledDiag", ProgramRun.Device(post, "PRINTER001")["AvailableDiags"]);
                    Assert.Equal("FileDiag,NotRegDiag,ValueDiag,RemoteDiag,InstalledDiag", ProgramRun.Device(post, "PRINTER002")["AvailableDiags"]);
                    Assert.Equal("FileDiag,NotRegDiag,RemoteDiag,InstalledDiag", ProgramRun.Device(post, "PRINTER003")["AvailableDiags"]);
                    Assert.Equal("RemoteDiag", ProgramRun.Device(post, "REMOTE0001")["AvailableDiags"]);
                }
            }
            finally
            {
                File.Delete(tool);
                File.Delete(installed);
                if (madeFolder)
                    Directory.Delete("/HP", true);
            }
        }
    }
}
