/*
 * Runs an asynchronous software update scan and hands its results to a caller that waits with a
 * timeout. The constructor subscribes to the scan manager's completion event, StartUpdatesScan
 * launches the scan, and GetUpdatesList blocks until completion or timeout. The completion
 * handler, which may run on another thread, fills the JSON list and status, sets the volatile
 * completion flag, then signals the event. StartUpdatesScan must come before GetUpdatesList, or
 * the wait always runs to the timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using HP.SUDFClient;
using HP.SUDFClient.Model;
using IXVEVO.SupportFramework.Common.Utilities;

namespace RENROTOR.Utils
{
    class UpdatesUtil
    {
        ScanManager _scanManager;
        AutoResetEvent _scanCompletedEvent;
        /// <summary>
        /// Set only by the completion handler to OK, Error or NonHP; before completion
        /// GetUpdatesList reports Timeout instead of reading it.
        /// </summary>
        string _scanStatus;
        volatile bool _scanCompleted;
        /// <summary>
        /// Starts as an empty JSON array, which is what a scan with no results returns.
        /// </summary>
        string _updatesList = "[]";

        public UpdatesUtil()
        {
            _scanManager = new ScanManager();
            _scanManager.RunCompleted += new EventHandler<ScanCompletedEventArgs>(_scanManager_RunCompleted);
            _scanCompletedEvent = new AutoResetEvent(false);
        }

        void _scanManager_RunCompleted(object sender, ScanCompletedEventArgs e)
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("UpdatesUtil - _scanManager_RunCompleted() - ENTRY");

            // At least one result is guaranteed in this branch, so the Remove below always strips
            // a real trailing comma.
            if (e.ScanResult != null && e.ScanResult.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (HP.SUDFClient.ScanResult.IScanResult item in e.ScanResult)
                {
                    HP.SUDFClient.ScanResult.SUDFUpdateResult result = item as HP.SUDFClient.ScanResult.SUDFUpdateResult;

                    string severity = string.Empty;
                    // Severity codes 1, 2 and 3 map to Alert, Warning and Info; any other code
                    // leaves an empty severity string.
                    switch (result.Severity)
                    {
                        case 1:
                            severity = "Alert";
                            break;
                        case 2:
                            severity = "Warning";
                            break;
                        case 3:
                            severity = "Info";
                            break;
                    }

                    // Values are escaped as JSON strings, so a quote or backslash in a title or
                    // URL keeps the array whole.
                    sb.Append("{" + string.Format("\"SpName\": \"{0}\", \"Title\": \"{1}\", \"Url\": \"{2}\", \"Severity\": \"{3}\"", HttpUtility.JavaScriptStringEncode(result.Code), HttpUtility.JavaScriptStringEncode(result.Title), HttpUtility.JavaScriptStringEncode(result.Location), severity) + "},");
                }
                // remove the last ',' to make a good array.
                sb.Remove(sb.Length - 1, 1);
                
                _updatesList = "[" + sb.ToString() + "]";
                _scanStatus = "OK";

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage(string.Format("UpdatesUtil - _scanManager_RunCompleted() - Get {0} updates. Set UpdatesScan status to OK. ", e.ScanResult.Count));

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("UpdatesUtil - _scanManager_RunCompleted() - Updates list: " + _updatesList);
            }
            else
            {
                // With no results, a null error still counts as OK and the list stays []; an error
                // reports Error or NonHP depending on the SysInfo machine check.
                if (e.Error == null)
                {
                    _scanStatus = "OK";
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("UpdatesUtil - _scanManager_RunCompleted() - Can't get any updates. Since error is null, set UpdatesScan status to OK.");
                }
                else if (SysInfo.IsHPMachine)
                {
                    _scanStatus = "Error";
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("UpdatesUtil - _scanManager_RunCompleted() - Can't get any updates. Since error is not null, for HP PC, set UpdatesScan status to Error.");
                }
                else
                {
                    _scanStatus = "NonHP";
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("UpdatesUtil - _scanManager_RunCompleted() - Can't get any updates. Since error is not null, for Non-HP PC, set UpdatesScan status to NonHP.");
                }
            }
            // Set after the list and status, and before the event, so a waiter that sees
            // completion, woken or timed out, also sees them.
            _scanCompleted = true;
            // The event stays signaled until a wait consumes it, so a caller arriving after
            // completion returns at once. It then resets, so later calls wait the full timeout but
            // still return the stored results through the flag.
            _scanCompletedEvent.Set();
        }

        /// <summary>
        /// Starts the scan without waiting; results arrive through the handler subscribed in the
        /// constructor. Language joins the two command-line codes with a hyphen, so en and us give
        /// en-us.
        /// </summary>
        public void StartUpdatesScan()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("UpdatesUtil - StartUpdatesScan() - ENTRY.");

            var param = new HP.SUDFClient.ScanParams.SUDFParams();
            param.Client = "RENROTOR";
            param.SysId = SysInfo.SysID;
            param.ProductLine = SysInfo.ProductLineCode;
            param.Language = CommandLineParser.LC + "-" + CommandLineParser.CC;
            param.Country = CommandLineParser.CC;
            param.Auto = "3";

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage(string.Format("UpdatesUtil - StartUpdatesScan() - SUDFParams: Client = RENROTOR; SysId = {0}; ProductLine = {1}; Language = {2}; Country = {3}; Auto = 3", param.SysId, param.ProductLine, param.Language, param.Country));

            _scanManager.ScanSUDFUpdateAsync(param);
        }

        public string GetUpdatesList(ref string updatesScanStatus)
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("UpdatesUtil - GetUpdatesList() - ENTRY");

            // Timeout is in seconds, so 30 waits up to 30000 ms; the return value is ignored
            // because the completion flag decides the outcome.
            _scanCompletedEvent.WaitOne(CommandLineParser.Timeout * 1000);

            if (_scanCompleted)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("UpdatesUtil - GetUpdatesList() - Updates scan completed. Return updates list.");

                updatesScanStatus = _scanStatus;
                return _updatesList;
            }
            else
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("UpdatesUtil - GetUpdatesList() - Updates scan timeout. Return empty list.");

                updatesScanStatus = "Timeout";
                return "[]";
            }
        }
    }
}
