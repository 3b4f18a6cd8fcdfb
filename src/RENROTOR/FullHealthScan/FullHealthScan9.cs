/*
 * Finds out whether a particular app window is running by checking each wwahost process, first by
 * its main window title and then by the command line that WMI reports for it. It also runs a scan
 * through an app service call that races against a timeout. Both paths report through
 * PostHealthScanStatus, which wraps the status in a small JSON object and passes it to frmMain9
 * with a progress value. The scan starts the estimated-progress monitor before the call and stops
 * it on both the success and the exception path, before posting the final status at 100.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using System;
using System.Diagnostics;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using static IXVEVO.SupportFramework.Common.Utilities.DebugLog;

namespace RENROTOR.FullHealthScan
{
    /// <summary>
    /// Reports whether the DORDALIO window is open and runs the full scan against a time limit, posting
    /// each result to frmMain9.
    /// </summary>
    internal class FullHealthScan9 : FullHealthScanBase
    {
        /// <summary>
        /// Returns true only after posting status_DORDALIOOpen at 100. Any exception ends the check
        /// with false and posts nothing.
        /// </summary>
        public override bool DORDALIOIsOpen()
        {
            try
            {
                // Check if DORDALIO UI is open
                Process[] dordalioProcess = Process.GetProcessesByName("wwahost");
                // With no wwahost process, the check returns false at once and skips the
                // not-running log at the end of the method.
                if (dordalioProcess.Length == 0)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("FullHealthScan9 - DORDALIOIsOpen() - Can't find wwahost process.", IndentType.None);
                    }
                    return false;
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScan9 - DORDALIOIsOpen() - wwahost process count: " + dordalioProcess.Length, IndentType.None);
                }

                // Processes are checked in the order GetProcessesByName returns them, and the
                // first match ends the whole check.
                for (int i = 0; i < dordalioProcess.Length; i++)
                {
                    // If DORDALIO UI is open, main window title is "HP Support Assistant"
                    string mainWindowTitle = dordalioProcess[i].MainWindowTitle;
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("FullHealthScan9 - DORDALIOIsOpen() - wwwahost process main window title: " + mainWindowTitle, IndentType.None);
                    }

                    // The true argument makes the comparison case-insensitive, and a null title
                    // compares as unequal.
                    if (string.Compare(mainWindowTitle, "HP Support Assistant", true) == 0)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("FullHealthScan9 - DORDALIOIsOpen() - By checking main window title, DORDALIO is running in UI mode.", IndentType.None);
                        }
                        PostHealthScanStatus(status_DORDALIOOpen, 100);
                        return true;
                    }

                    // If DORDALIO UI is not open (for example, DORDALIO is minimized to system tray, or dordalio UI is closed but wwahost exists), main window title is empty
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + dordalioProcess[i].Id))
                    {
                        // A process id selects at most one running process, so this loop yields
                        // zero or one object; it yields none if the process has already exited.
                        foreach (ManagementBaseObject obj in searcher.Get())
                        {
                            // CommandLine can come back null when WMI cannot read it, so it is
                            // tested before Contains is called.
                            string commandLine = (string)obj["CommandLine"];
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("FullHealthScan9 - DORDALIOIsOpen() - wwwahost process commandLine: " + commandLine, IndentType.None);
                            }

                            // Contains is ordinal and case-sensitive, so the identifier must match
                            // exactly.
                            if (!String.IsNullOrEmpty(commandLine) && commandLine.Contains("AD2F1837.HPSupportAssistant"))
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("FullHealth9 - DORDALIOIsOpen() - By checking command line, DORDALIO is running in UI mode.", IndentType.None);
                                }
                                PostHealthScanStatus(status_DORDALIOOpen, 100);
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScan9 - DORDALIOIsOpen() - Exception: " + e.Message, IndentType.None);
                }
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("FullHealthScan9 - DORDALIOIsOpen() - DORDALIO is not running in UI mode.", IndentType.None);
            }
            // Reached when no process matches or when an exception was caught; nothing is posted
            // in either case.
            return false;
        }

        public async Task StartFullHealthScanAsync()
        {
            StartEstimateProgressMonitor();
            try
            {
                // Both branches below overwrite this value; it only matters if the code changes.
                string healthScanStatus = status_Error;
                // The service call starts here and runs while the delay below races against it.
                Task<string> healthScanTask = new AppServiceClient().CallAppServiceAsync(_strCredentials, _data);
                using (CancellationTokenSource timeoutHealthScan = new CancellationTokenSource())
                {
                    // Timeout is in seconds, so a value of 300 gives a 300000 ms delay; if the
                    // delay finishes first, the scan task is left running and its result is
                    // ignored.
                    if (await Task.WhenAny(healthScanTask, Task.Delay(CommandLineParser.Timeout * 1000, timeoutHealthScan.Token)) == healthScanTask)
                    {
                        // Cancelling the token ends the pending delay once the scan has won the
                        // race.
                        timeoutHealthScan.Cancel();
                        // Awaiting again rethrows any scan failure into the catch below, which
                        // stops the progress and posts "Error".
                        healthScanStatus = await healthScanTask;
                    }
                    else
                    {
                        // A timeout is reported as its own status rather than as an error.
                        healthScanStatus = status_Timeout;
                    }
                }

                // The monitor is stopped here and in the catch block, so it is stopped before the
                // final status is posted on either path.
                StopEstimateProgressMonitor();

                PostHealthScanStatus(healthScanStatus, 100);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScan9 - StartFullHealthScan() - Exception: " + e.Message, IndentType.None);
                }
                StopEstimateProgressMonitor();
                PostHealthScanStatus(status_Error, 100);
            }
        }

        protected override void PostHealthScanStatus(string healthScanStatus, int progress)
        {
            // The status is inserted verbatim between the quotes, so a status of Done yields
            // {"Status": { "HealthScan": "Done"}}.
            frmMain9.PostDevicesData("{\"Status\": { \"HealthScan\": \"" + healthScanStatus + "\"}}", progress);            
        }
    }
}
