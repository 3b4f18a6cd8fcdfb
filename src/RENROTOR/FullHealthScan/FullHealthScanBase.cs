/*
 * Shared groundwork for a full health scan driven by command-line options. Derived classes decide
 * how a status is reported through PostHealthScanStatus and how an open DORDALIO is detected.
 * DeviceContextIsLocalHost and GetCredentials each post a final status with progress 100 when they
 * return false. GetCredentials fills _credentials, _strCredentials and _data on success. Progress
 * comes either from a watched HKLM registry value or from a timer that estimates it, and each
 * source has a matching Stop method.
 */
using HP.ProfileService.Models;
using IXVEVO.SupportFramework.Common.Models;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Service.Utilities;
using RENROTOR.Utils;
using RENROTOR.WindowsRegistryAccess;
using System;
using System.Threading;

namespace RENROTOR.FullHealthScan
{
    abstract class FullHealthScanBase
    {
        protected readonly string status_ProductMismatch = "ProductMismatch";
        protected readonly string status_DORDALIOScanning = "DORDALIOScanning";
        protected readonly string status_DORDALIOOpen = "DORDALIOOpen";
        protected readonly string status_NoDORDALIO = "NoDORDALIO";
        protected readonly string status_LogoutError = "LogoutError";
        protected readonly string status_LoginError = "LoginError";
        protected readonly string status_InProgress = "InProgress";
        protected readonly string status_OK = "OK";
        protected readonly string status_Error = "Error";
        protected readonly string status_Timeout = "TimeOut";

        protected string _strCredentials;
        protected string _data;
        protected SessionCredentials _credentials;

        /// <summary>
        /// Set from the registry handler when the scan reports a final code. It stays null unless a
        /// derived class assigns it, and the handler checks for that.
        /// </summary>
        protected AutoResetEvent _healthScanFinishedEvent;
        private RegistryValueChange _progressChange;
        private string _progressRegPath;
        private string _progressRegName;
        private Timer _progressTimer;
        private int _estimateProgress;
        public abstract bool DORDALIOIsOpen();

        protected abstract void PostHealthScanStatus(string healthScanStatus, int progress);
        /// <summary>
        /// True only when the UpdatesScan option is FullHealthScan. Unlike the other checks, it
        /// posts nothing.
        /// </summary>
        public bool FullHealthScanIsRequired()
        {
            if (CommandLineParser.UpdatesScan == CommandLineParser.UpdatesScanOptions.FullHealthScan)
            {
                return true;
            }

            return false;
        }

        public bool DeviceContextIsLocalHost()
        {
            // Both numbers must be given on the command line; a missing one is reported as a
            // product mismatch.
            if (string.IsNullOrEmpty(CommandLineParser.Pn) || string.IsNullOrEmpty(CommandLineParser.Sn))
            {
                PostHealthScanStatus(status_ProductMismatch, 100);
                return false;
            }

            string localSN = SysInfo.SerialNumber;
            string localPN = SysInfo.ProductNumber;
            // The local product number is cut at its first '#', so 'AB123X#C1' compares as
            // 'AB123X'.
            if (!string.IsNullOrEmpty(localPN) && localPN.Contains("#"))
            {
                localPN = localPN.Substring(0, localPN.IndexOf("#"));
            }

            string dcPN = CommandLineParser.Pn;
            if (dcPN.Contains("#"))
            {
                dcPN = dcPN.Substring(0, dcPN.IndexOf("#"));
                // Only the command-line number also drops a '/' just before the '#', so
                // 'AB123X/#C1' also becomes 'AB123X'.
                if (dcPN.EndsWith("/"))
                {
                    dcPN = dcPN.Substring(0, dcPN.Length - 1);
                }
            }
            // Both comparisons ignore case, and both the product and the serial number must match.
            if (string.Compare(dcPN, localPN, true) == 0 && string.Compare(CommandLineParser.Sn, localSN, true) == 0)
            {
                return true;
            }

            PostHealthScanStatus(status_ProductMismatch, 100);
            return false;
        }

        public bool GetCredentials()
        {
            // Without a cache token there is nothing to look up, so the generic Error status is
            // posted.
            if (string.IsNullOrEmpty(CommandLineParser.Token))
            {
                PostHealthScanStatus(status_Error, 100);
                return false;
            }

            string faultItemReturnCode = status_Error;
            string awsResponse = AWS.WebGet(null, "cache?CacheToken=" + CommandLineParser.Token);
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage($"FullHealthScanBase - GetCredentials() - AWS Cache API response length: {awsResponse?.Length ?? 0}", DebugLog.IndentType.None);
            }
            if (!string.IsNullOrEmpty(awsResponse))
            {
                GetSessionCacheResponse response = JsonHelper.JsonDeserialize<GetSessionCacheResponse>(awsResponse);
                // Credentials alone decide success. If Data is missing or its tag is not found,
                // _data keeps its previous value.
                if (response.Credentials != null)
                {
                    _credentials = response.Credentials;
                    _strCredentials = JsonHelper.JsonSerializer(response.Credentials);

                    if (response.Data != null)
                    {
                        // Copies the raw Data JSON text from the first '{' after the tag to the
                        // '}' that closes it, so a nested object inside Data stays whole.
                        int indexOfDataTag = awsResponse.IndexOf("\"Data\":");
                        if (indexOfDataTag > 0)
                        {
                            indexOfDataTag = awsResponse.IndexOf("{", indexOfDataTag);
                            int indexOfDataTagEnd = indexOfDataTag;
                            // Example: for "Data":{"a":{"b":1},"c":2} the walk meets '{' (depth
                            // 2), then '}' (depth 1), then '}' (depth 0). It stops on the brace
                            // that closes Data.
                            for (int depth = 1; depth > 0; )
                            {
                                indexOfDataTagEnd = awsResponse.IndexOfAny(new[] { '{', '}' }, indexOfDataTagEnd + 1);
                                depth += awsResponse[indexOfDataTagEnd] == '{' ? 1 : -1;
                            }
                            _data = awsResponse.Substring(indexOfDataTag, indexOfDataTagEnd - indexOfDataTag + 1);
                        }
                    }
                    return true;
                }
                // Without credentials, the first fault item's ReturnCode is posted as the status.
                // The status falls back to Error when there are no fault items or the response was
                // empty.
                if (response.FaultItemList != null && response.FaultItemList.Count > 0)
                {
                    faultItemReturnCode = response.FaultItemList[0].ReturnCode;
                }
            }

            PostHealthScanStatus(faultItemReturnCode, 100);

            return false;
        }

        protected bool StartProgressMonitor(string progressRegValuePath, string progressRegValueName)
        {
            try
            {
                _progressRegPath = progressRegValuePath;
                _progressRegName = progressRegValueName;

                // The path is opened under HKLM, and the handler is attached before Start so no
                // change is missed.
                _progressChange = new RegistryValueChange(Microsoft.Win32.Registry.LocalMachine, _progressRegPath, _progressRegName);
                _progressChange.RegistryValueChanged += ProgressChange_RegistryValueChanged;
                _progressChange.Start();

                return true;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScanBase - StartProgressMonitor() - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            return false;

        }

        protected void StopProgressMonitor()
        {
            try
            {
                // If StartProgressMonitor never ran, _progressChange is null; the resulting
                // exception is caught and only logged.
                _progressChange.Stop();
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScanBase - StopProgressMonitor() - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
        }

        private void ProgressChange_RegistryValueChanged(object sender, RegistryValueChangedEventArgs e)
        {
            try
            {

                // The value is read again from the registry on each change rather than taken from
                // the event arguments.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_progressRegPath))
                {
                    if (key != null)
                    {
                        // With DORDALIO desktop installed, the value is a string result code;
                        // otherwise it is an integer percentage.
                        if (CommonUtils.DORDALIODesktopIsInstalled())
                        {
                            // A missing value defaults to "0" and so counts as success. "25" ends
                            // the scan as Error, and any other code is ignored. A value stored as
                            // a non-string type fails the cast and is only logged.
                            switch ((string)key.GetValue(_progressRegName, "0"))
                            {
                                case "0":
                                    if (_healthScanFinishedEvent != null)
                                    {
                                        _healthScanFinishedEvent.Set();
                                    }
                                    PostHealthScanStatus(status_OK, 100);
                                    break;
                                case "25":
                                    if (_healthScanFinishedEvent != null)
                                    {
                                        _healthScanFinishedEvent.Set();
                                    }
                                    PostHealthScanStatus(status_Error, 100);
                                    break;
                            }
                        }
                        else
                        {
                            // Only values from 0 to 100 are posted; others are dropped. A value
                            // stored as a non-integer fails the cast and is only logged.
                            int progress = (int)key.GetValue(_progressRegName, 0);
                            if (0 <= progress && progress <= 100)
                            {
                                PostHealthScanStatus(status_InProgress, progress);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScanUtil - ProgressChange_RegistryValueChanged() - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }

        }

        /// <summary>
        /// Estimated progress: 20 ticks across the timeout, 5% each; a 300 s timeout gives
        /// 15000 ms and a 10 s one 500 ms.
        /// </summary>
        protected bool StartEstimateProgressMonitor()
        {
            try
            {
                int interval = CommandLineParser.Timeout * 1000 / 20;
                // A due time of 0 makes the first tick fire at once and post 0.
                // System.Threading.Timer runs the callback on a thread-pool thread, so
                // PostHealthScanStatus is called off the caller's thread.
                _progressTimer = new Timer(progressTimerMethod, null, 0, interval);

                return true;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("FullHealthScanBase - StartEstimateProgressMonitor() - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            return false;
        }

        protected void StopEstimateProgressMonitor()
        {
            // The null check lets this run even if the timer was never created.
            _progressTimer?.Dispose();
        }

        private void progressTimerMethod(Object o)
        {
            // Each tick posts before adding 5, so ticks post 0, 5 and so on up to 95. After that
            // the counter keeps growing but nothing more is posted until the timer is disposed.
            if (0 <= _estimateProgress && _estimateProgress < 100)
            {
                PostHealthScanStatus(status_InProgress, _estimateProgress);
            }
            _estimateProgress += 5;
        }
    }
}
