/*
 * Runs printer detection and records the outcome, returning a status string. On systems that are
 * not RENROTOR9, StartDeviceDetection hands off to DeviceDetectionSSF and returns "OK". Otherwise
 * it calls DeviceDetectionByHSA, which races the SDK's SLP, SNMP, USB and WSD detection against a
 * timeout given in seconds. The private _productsDetectionStatus field carries the result from
 * DeviceDetectionByHSA and from the catch blocks back to StartDeviceDetection. Before returning
 * that status, StartDeviceDetection lets the found list pick a default printer and passes the list
 * to DORDALIODeviceUtils to write registry values.
 */
using Hp.Bridge.Client.SDKs.DeviceDetectionSDK;
using Hp.Bridge.Client.SDKs.DeviceDetectionSDK.JsonObjects;
using IXVEVO.SupportFramework.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RENROTOR.Utils
{
    class DeviceDetectionHSA : DeviceDetection
    {
        /// <summary>
        /// Status returned on the HSA path; the values set here are "OK", "Error", "Timeout",
        /// "HPPC_NoDevices" and "NonHP_NoDevices". It is instance state written by
        /// DeviceDetectionByHSA and by the general catch, and it is not reset at the start of a
        /// call.
        /// </summary>
        private string _productsDetectionStatus = "OK";

        /// <summary>
        /// HSA device detection
        /// </summary>
        /// <param name="timeout">HSA device detection timeout setting</param>
        /// <returns>Products detection status</returns>
        public async override Task<string> StartDeviceDetection(int timeout)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("DeviceDetectionHSA - StartDeviceDetection() - ENTRY", DebugLog.IndentType.None);
            }

            //Device detection logging max days
            int DeviceDetectionLoggingMaxDays = 5;

            //Device detection timeout range [20 ~ 120]
            if (timeout < 20 || 120 < timeout)
            {
                //Device detection logging max days is 30 if the DD timeout from HKLM Registry is invalid.
                DeviceDetectionLoggingMaxDays = 30;
            }

            // When this is not RENROTOR9, SSF detection runs instead, and the result is always
            // "OK" with nothing written to the registry below.
            if (!CommonUtils.IsRENROTOR9)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("DeviceDetectionHSA - StartDeviceDetection() - Do SSF device detection since HPSSF is installed.", DebugLog.IndentType.None);
                }

                // The logging-days value is 5 for a timeout from 20 to 120 and 30 outside that
                // range. For example, a timeout of 10 gives 30 and a timeout of 60 gives 5. It is
                // used only on this SSF path, while the HSA path below takes the timeout
                // unchecked.
                DeviceDetectionSSF(DeviceDetectionLoggingMaxDays);

                return "OK";
            }

            // Stays null when detection throws or times out, and it is still passed to
            // DORDALIODeviceUtils after the try block.
            List<DeviceDetectionObjects> detectedDeviceList = null;
            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("DeviceDetectionHSA - StartDeviceDetection() - Do HSA device detection.", DebugLog.IndentType.None);
                }

                // A timeout arrives here as a TimeoutException, with the status already set to
                // "Timeout" by DeviceDetectionByHSA.
                detectedDeviceList = await DeviceDetectionByHSA(timeout);
                if ((detectedDeviceList != null) && (detectedDeviceList.Count > 0))
                {
                    // Lines are gathered into one builder so the whole device list goes to the
                    // debug log as a single message, with devices indexed from 0.
                    StringBuilder log = new StringBuilder();
                    log.AppendLine("DeviceDetectionHSA - StartDeviceDetection() - HSA detected printer count: " + detectedDeviceList.Count);
                    for (int i = 0; i < detectedDeviceList.Count; i++)
                    {
                        //Printer ID log
                        log.AppendLine("DeviceDetectionHSA - StartDeviceDetection() - HSA detected printer [" + i + "] " + detectedDeviceList[i].SerialNumber + ", " + detectedDeviceList[i].ModelNumber + ", " + detectedDeviceList[i].ModelName);
                    }
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(log.ToString(), DebugLog.IndentType.None);
                    }

                    // The list that SetDefaultPrinter returns replaces the detected list, so the
                    // registry save below works on its result.
                    detectedDeviceList = new DefaultPrinterUtil().SetDefaultPrinter(detectedDeviceList);
                }
                else if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("DeviceDetectionHSA - StartDeviceDetection() - 0 device was detection!", DebugLog.IndentType.None);
                }
            }
            catch (TimeoutException tex)
            {
                if (DebugLog.IsDebug)
                {
                    // No status change here because "Timeout" was set before the throw, and the
                    // registry steps below still run with a null list.
                    DebugLog.LogDebugMessage("DeviceDetection - StartDeviceDetection() - Timeout exception is catched: " + tex.Message, DebugLog.IndentType.None);
                }
            }
            catch (Exception e)
            {
                // Any other failure, including a fault rethrown from the SDK task, marks the run
                // as "Error". detectedDeviceList keeps whatever it held when the exception
                // occurred.
                _productsDetectionStatus = "Error";

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("DeviceDetection - StartDeviceDetection() - HSA device detection exception: " + e.Message, DebugLog.IndentType.None);
                }
            }

            //Save HSA enumerated device information to HP Peripherals\HPPrintersNetWorking\UUID_XXX Registry keys
            DORDALIODeviceUtils dordalioDeviceUtils = new DORDALIODeviceUtils(detectedDeviceList);
            // This step and the PID step run whatever the try block ended with, so they can
            // receive a null or empty list.
            dordalioDeviceUtils.SaveHSAValuesToRegistry();

            // Try to get and save PIDS data of enumerated device to registry.
            dordalioDeviceUtils.GetAndSavePIDValuesToRegistry();

            // On this path the value comes from DeviceDetectionByHSA or from the general catch, or
            // it is the value left from an earlier call.
            return _productsDetectionStatus;
        }

        /// <summary>
        /// HSA device detection
        /// </summary>
        /// <param name="timeout">HSA device detection timeout</param>
        /// <returns>detected device list</returns>
        private async Task<List<DeviceDetectionObjects>> DeviceDetectionByHSA(int timeout)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("DeviceDetectionHSA - DeviceDetectionByHSA() - ENTRY", DebugLog.IndentType.None);
            }

            // All four discovery channels are switched on for the single SDK call.
            DeviceDetectionRequestParameters parameters = new DeviceDetectionRequestParameters
            {
                enableSLP = true,
                enableSNMP = true,
                enableUSB = true,
                enableWSD = true
            };

            Task<DeviceDetectionResult> detectionTask = DeviceDetectionHelper.DeviceDetectionAsync(parameters);

            using (var timeoutCTS = new CancellationTokenSource())
            {
                // The timeout is in seconds, so 60 gives a 60000 ms delay. WhenAny yields
                // whichever task finishes first, and getting detectionTask back means detection
                // won the race.
                if (await Task.WhenAny(detectionTask, Task.Delay(timeout * 1000, timeoutCTS.Token)) == detectionTask)
                {
                    // Task detectionTask completed within timeout.
                    // Consider that the task may have faulted or been canceled.
                    // We re-await the task so that any exceptions/cancellation is rethrown.
                    timeoutCTS.Cancel();
                    // A faulted SDK task throws out of this method to StartDeviceDetection. There
                    // it becomes "Error", or it is only logged if it is a TimeoutException.
                    var deviceDetectionResult = await detectionTask;

                    if (deviceDetectionResult == null)
                    {
                        // A null result counts as an error, returns without a list and skips the
                        // DevicesScanned stamp.
                        _productsDetectionStatus = "Error";

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("DeviceDetectionHSA - DeviceDetectionByHSA() - HSA API DeviceDetectionAsync returnes null! Set ProductsDetection status to Error.", DebugLog.IndentType.None);
                        }

                        return null;
                    }

                    // Any device gives "OK". A null or empty list gives "HPPC_NoDevices" on an HP
                    // machine and "NonHP_NoDevices" otherwise.
                    if ((deviceDetectionResult.DeviceObject != null) && (deviceDetectionResult.DeviceObject.Count > 0))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage(string.Format("DeviceDetectionHSA - DeviceDetectionByHSA() - {0} devices are detected. Set ProductsDetection status to OK.", deviceDetectionResult.DeviceObject.Count), DebugLog.IndentType.None);
                        }
                        _productsDetectionStatus = "OK";
                    }
                    else if (SysInfo.IsHPMachine)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("DeviceDetectionHSA - DeviceDetectionByHSA() - 0 device was detected. For HP PC, set ProductsDetection status to HPPC_NoDevices.", DebugLog.IndentType.None);
                        }
                        _productsDetectionStatus = "HPPC_NoDevices";
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("DeviceDetectionHSA - DeviceDetectionByHSA() - 0 device was detected. For Non-HP PC, set ProductsDetection status to NonHP_NoDevices.", DebugLog.IndentType.None);
                        }
                        _productsDetectionStatus = "NonHP_NoDevices";
                    }

                    try
                    {
                        // Wrapped so that a registry failure is only logged and neither discards
                        // the detection result nor changes the status.
                        SetDevicesScanned();
                    }
                    catch (Exception e)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("DeviceDetectionHSA - DeviceDetectionByHSA() - SetDevicesScanned Exception: " + e.Message, DebugLog.IndentType.None);
                        }
                    }

                    // May be null or empty when nothing was found; StartDeviceDetection checks
                    // both before logging or choosing a default printer.
                    return deviceDetectionResult.DeviceObject;
                }

                // Reached only when the delay finished before detection did.
                _productsDetectionStatus = "Timeout";

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("DeviceDetectionHSA - DeviceDetectionByHSA() - Call HSA API DeviceDetectionAsync timeout (" + timeout + "s)! Set ProductsDetection status to Timeout.", DebugLog.IndentType.None);
                }

                // Caught by the TimeoutException handler in StartDeviceDetection, which keeps the
                // "Timeout" status set just above.
                throw new TimeoutException("Device detection timeout!");
            }
        }

        private void SetDevicesScanned()
        {
            RegistryHelper9 registryHelper9 = new RegistryHelper9();
            // Writes the current local date as a yyyyMMdd string under the name DevicesScanned.
            // The invariant culture fixes the digits and calendar whatever the user's culture
            // settings are.
            registryHelper9.SetValueForDevice(String.Empty, "DevicesScanned", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        }
    }
}
