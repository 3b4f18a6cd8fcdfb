using RENROTOR.Utils;
using System;
using System.Windows.Forms;

namespace RENROTOR
{
    static class Program
    {
        /// <summary>
        /// Started with the device context on the command line, for example
        /// RENROTOR.exe -LC en -CC us -UpdatesScan Updates.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            CommandLineParser.Parse(args);
            // Without the desktop framework this is the version 9 program, which detects the
            // printers itself.
            CommonUtils.IsRENROTOR9 = !CommonUtils.DORDALIODesktopIsInstalled();
            Localization.Instance.Initialize(CommandLineParser.LC, CommandLineParser.CC);

            Application.EnableVisualStyles();
            Application.Run(new frmMain9());
        }
    }
}
