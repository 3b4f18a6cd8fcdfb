using RENROTOR.Utils;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RENROTOR
{
    /// <summary>
    /// Shows the progress of one run and posts each result to the caller, then closes itself.
    /// </summary>
    public partial class frmMain9 : Form
    {
        private static frmMain9 _instance;

        public frmMain9()
        {
            InitializeComponent();
            _instance = this;

            this.Text = Localization.Instance.GetTranslationFromKey("WindowTitle");
            this.lblMessage.Text = Localization.Instance.GetTranslationFromKey("ScanningMessage");
            this.btnClose.Text = Localization.Instance.GetTranslationFromKey("CloseButton");
            Localization.Instance.SetRTLMode(this);
        }

        /// <summary>
        /// Writes one result as one line to standard output, where the caller reads it, and moves
        /// the progress bar. Any thread may call it.
        /// </summary>
        public static void PostDevicesData(string data, int progress)
        {
            Console.Out.WriteLine(data);
            Console.Out.Flush();

            frmMain9 form = _instance;
            if (form != null && form.IsHandleCreated && !form.IsDisposed)
            {
                form.BeginInvoke(new Action(() => form.progressBar.Value = progress));
            }
        }

        /// <summary>
        /// A full health scan when the caller asks for one; otherwise the printers, their
        /// consumables and, when asked for, the updates, posted together at the end.
        /// </summary>
        internal static async Task ScanAsync()
        {
            FullHealthScan.FullHealthScan9 scan = new FullHealthScan.FullHealthScan9();
            if (scan.FullHealthScanIsRequired())
            {
                // Each step posts its own status when it stops the scan.
                if (!scan.DORDALIOIsOpen() && scan.DeviceContextIsLocalHost() && scan.GetCredentials())
                {
                    await scan.StartFullHealthScanAsync();
                }
                return;
            }

            string productsDetection = await new DeviceDetectionHSA().StartDeviceDetection(CommandLineParser.Timeout);

            string updates = null;
            string updatesScan = null;
            if (CommandLineParser.UpdatesScan == CommandLineParser.UpdatesScanOptions.Updates)
            {
                UpdatesUtil updatesUtil = new UpdatesUtil();
                updatesUtil.StartUpdatesScan();
                updates = updatesUtil.GetUpdatesList(ref updatesScan);
            }

            PrinterUtil.DownloadLEDMFiles(new RegistryHelper9());
            string devices = new DeviceDetection().GetDevicesList(new AvailableDiagsUtil9());

            string data = "{\"Devices\": " + devices;
            string status = "\"ProductsDetection\": \"" + productsDetection + "\"";
            if (updates != null)
            {
                data += ", \"Updates\": " + updates;
                status += ", \"UpdatesScan\": \"" + updatesScan + "\"";
            }
            PostDevicesData(data + ", \"Status\": {" + status + "}}", 100);
        }

        private async void frmMain9_Shown(object sender, EventArgs e)
        {
            WindowForeground.BringToFront(this);
            await Task.Run(ScanAsync);
            if (!IsDisposed)
            {
                Close();
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
