/*
 * Filters detected peripheral devices and records them in the registry. The constructor keeps the
 * devices whose serial and '#'-trimmed product number pass validation. SaveHSAValuesToRegistry
 * marks existing device keys inactive, then writes each kept device's detection data under a key
 * named by its first ten serial characters. GetAndSavePIDValuesToRegistry posts the kept devices,
 * and the host PC when eligible, in one GetDeviceListInformation request and stores the returned
 * attributes; a PIDSRetry value per key decides whether a device is sent again. Each registry
 * write blocks on an async helper and throws on failure, so callers catch per device.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Hp.Bridge.Client.SDKs.DeviceDetectionSDK.JsonObjects;
using HP.SupportAssistant.Engine.Utils;
using IXVEVO.SupportFramework.Common.Devices;
using Hp.Bridge.Client.SDKs.WindowsRegistrySDK;
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IXVEVO.SupportFramework.Service.Utilities;

namespace RENROTOR.Utils
{
    class DORDALIODeviceUtils
    {
        /// <summary>
        /// Null when the constructor got a null or empty list; otherwise holds only the devices
        /// that passed both validity checks, possibly none.
        /// </summary>
        private List<DeviceDetectionObjects> _HSADeviceList;
        /// <summary>
        /// Built by GetAndSavePIDValuesToRegistry with one entry per kept device, each flagged with
        /// whether it still needs a lookup; stays null until then, which CallPID tolerates.
        /// </summary>
        private List<DeviceInfo> _DORDALIODeviceList;
        private string _HKLMRootPath = "HKEY_LOCAL_MACHINE\\";

        internal DORDALIODeviceUtils(List<DeviceDetectionObjects> HSADeviceList)
        {
            if (HSADeviceList == null || HSADeviceList.Count == 0)
            {
                return;
            }

            _HSADeviceList = new List<DeviceDetectionObjects>();
            for (int i = 0; i < HSADeviceList.Count; i++)
            {
                DeviceDetectionObjects hsaDevice = HSADeviceList[i];

                // The product number is trimmed before validation, so a number such as ABC12A#ABA,
                // ten characters and too long, becomes ABC12A, six characters, and passes; the
                // kept object carries the trimmed value.
                hsaDevice.ModelNumber = FormatProductNumber(HSADeviceList[i].ModelNumber);

                if (SerialNumberIsValid(hsaDevice.SerialNumber) && ProductNumberIsValid(hsaDevice.ModelNumber))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("DORDALIODeviceUtils - DORDALIODeviceUtils() - SN and PN are valid. Add device " + hsaDevice.SerialNumber);
                    _HSADeviceList.Add(hsaDevice);
                }
            }
        }

        /// <summary>
        /// Needs the constructor to have run; a device not detected this run keeps its key but ends
        /// with Active set to False.
        /// </summary>
        internal void SaveHSAValuesToRegistry()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("DORDALIODeviceUtils - SaveHSAValuesToRegistry() - ENTRY");

            if (_HSADeviceList == null || _HSADeviceList.Count == 0)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("DORDALIODeviceUtils - SaveHSAValuesToRegistry() - Since no HSA devices are detected, do nothing.");
                return;
            }

            // Clearing Active on the existing keys first and then setting it to True per device
            // below leaves the devices detected now active and the others inactive.
            SetExistingActiveToFalse();

            foreach (DeviceDetectionObjects device in _HSADeviceList)
            {
                try
                {
                    // A second serial check through CommonUtils.IsSNValid; a device failing it
                    // gets no registry change while the others are still written.
                    if (!CommonUtils.IsSNValid(device.SerialNumber))
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("DORDALIODeviceUtils - SaveHSAValuesToRegistry() - SN : " + device.SerialNumber + " is invalid. Don't save device to registry.");

                        continue;
                    }

                    // Key names use only the first ten characters, so ABCDEFGHIJKL is stored under
                    // ABCDEFGHIJ, and two serials sharing that prefix write to the same key;
                    // FullSerialNumber keeps the whole serial.
                    string validSerialNumber = FormatSerialNumber(device.SerialNumber);

                    SaveStringToHKLM(validSerialNumber, "ProductNumber", device.ModelNumber);
                    SaveStringToHKLM(validSerialNumber, "ProductName", device.ModelName);
                    SaveStringToHKLM(validSerialNumber, "DeviceType", device.DeviceType);
                    SaveStringToHKLM(validSerialNumber, "FullSerialNumber", device.SerialNumber);
                    SaveStringToHKLM(validSerialNumber, "IsDefaultPrinter", device.IsDefault);
                    SaveStringToHKLM(validSerialNumber, "Active", "True");
                    if (!string.IsNullOrEmpty(device.LastDetectMethod))
                    {
                        SaveStringToHKLM(validSerialNumber, "DetectMethod", device.LastDetectMethod);
                    }
                    else
                    {
                        SaveStringToHKLM(validSerialNumber, "DetectMethod", device.DiscoveryProtocol);
                    }
                                      
                    // Location and VidPid are written only when present, so an empty address
                    // leaves a value stored by an earlier run in place.
                    if (!string.IsNullOrEmpty(device.Ipv4Address))
                    {
                        SaveStringToHKLM(validSerialNumber, "Location", device.Ipv4Address);
                    }
                    if (!string.IsNullOrEmpty(device.VidPid))
                    {
                        SaveStringToHKLM(validSerialNumber, "VidPid", device.VidPid);
                    }

                    // Removing these markers stops a device that is detected again from reading as
                    // removed.
                    DeleteRegValue(validSerialNumber, "IsRemovedProfile");
                    DeleteRegValue(validSerialNumber, "IsRemoved");
                }
                catch (Exception ex)
                {
                    // A failed write ends this device's writes where it stopped, keeping the
                    // values already written, and the loop moves on to the next device.
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("DORDALIODeviceUtils - SaveHSAValuesToRegistry() - Exception: " + ex.Message);
                }
            }
        }

        internal void GetAndSavePIDValuesToRegistry()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("DORDALIOUtils - GetAndSavePIDValuesToRegistry() - ENTRY");

            if (_HSADeviceList != null && _HSADeviceList.Count > 0)
            {
                _DORDALIODeviceList = new List<DeviceInfo>();
                for (int i = 0; i < _HSADeviceList.Count; i++)
                {
                    DeviceInfo deviceInfo = CreateDeviceInfoObject(_HSADeviceList[i]);
                    deviceInfo.PIDRetry = IfNeedToCallPID(deviceInfo.SerialNumber);
                    _DORDALIODeviceList.Add(deviceInfo);
                }
            }

            // Called even when no devices were kept, so the host PC entry can still be requested
            // on its own.
            CallPID();
        }

        /// <summary>
        /// Builds one request, posts it, and on a fault-free response saves each returned entry
        /// under the key of the serial at the same position; any exception is logged and ends the
        /// whole call.
        /// </summary>
        private void CallPID()
        {
            try
            {
                List<string> deviceSNList = new List<string>();

                GetDeviceListInformationRequest getDeviceListInformationRequest = new GetDeviceListInformationRequest();
                getDeviceListInformationRequest.LanguageCode = CommandLineParser.LC;
                getDeviceListInformationRequest.DeviceList = new List<DeviceInformation>();
                
                // The host PC goes first and uses the empty serial, both for its retry count and
                // as the key name for its saved values.
                if (SysInfo.IsHPMachine && CommonUtils.IsPNValid(SysInfo.ProductNumber) && IfNeedToCallPID(string.Empty))
                {
                    deviceSNList.Add(string.Empty);
                    DeviceInformation deviceInfoPN = new DeviceInformation();
                    deviceInfoPN.IsSamsung = false;
                    // Only the request gets the trimmed product number; SavePIDValueToRegistry
                    // stores the untrimmed SysInfo values for this entry.
                    deviceInfoPN.ProductNumber = FormatProductNumber(SysInfo.ProductNumber);
                    deviceInfoPN.ProductName = SysInfo.ProductName;
                    getDeviceListInformationRequest.DeviceList.Add(deviceInfoPN);
                }

                if (_DORDALIODeviceList != null && _DORDALIODeviceList.Count > 0)
                {
                    foreach (DeviceInfo deviceInfo in _DORDALIODeviceList)
                    {
                        // A device rejected here gets no request entry and no serial in
                        // deviceSNList, which keeps the two lists aligned by position.
                        if (!CommonUtils.IsPNValid(deviceInfo.ProductNumber))
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("DORDALIODeviceUtils - CallPID() - Invalid PN: " + deviceInfo.ProductNumber + ", ignore the device.");
                            continue;
                        }

                        if (deviceInfo.PIDRetry)
                        {
                            DeviceInformation deviceInformation = new DeviceInformation();
                            deviceInformation.IsSamsung = false;
                            deviceInformation.ProductNumber = deviceInfo.ProductNumber;
                            deviceInformation.ProductName = deviceInfo.ProductName;
                            getDeviceListInformationRequest.DeviceList.Add(deviceInformation);
                            deviceSNList.Add(deviceInfo.SerialNumber);
                        }
                    }
                }

                if (getDeviceListInformationRequest.DeviceList.Count == 0)
                    return;

                // Call PID to get device attributes
                string returnResult = AWS.WebPost(SerializeUtil.Serialize(getDeviceListInformationRequest), "GetDeviceListInformation");

                if (string.IsNullOrEmpty(returnResult))
                    return;

                var deviceListInfo = JsonHelper.JsonDeserialize<GetDeviceListInformationResponse>(returnResult);

                if (deviceListInfo == null)
                    return;

                // Values are saved only when FaultItemList is present and empty; the i-th serial
                // is paired with the i-th returned entry, which relies on the response keeping
                // request order and having at least as many entries.
                if (deviceListInfo.FaultItemList != null && deviceListInfo.FaultItemList.Count == 0)
                {
                    for (int i = 0; i < deviceSNList.Count; i++)
                    {
                        SavePIDValueToRegistry(deviceSNList[i], deviceListInfo.DeviceList[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("DORDALIOUtils - CallPID() - Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Every readable non-null string property is written under its own name, followed by the
        /// retry counter, the product type and group, and a software link. An empty serial marks
        /// the host PC entry, whose product fields come from SysInfo. A failed write ends the
        /// method, and the values written before it are kept.
        /// </summary>
        private void SavePIDValueToRegistry(string serialNumber, DeviceInfoProperties pidDeviceInfo)
        {
            if (pidDeviceInfo == null)
            {
                return;
            }
            
            try
            {
                // Because properties are found by reflection, a string property added to the
                // response type is saved too; non-string properties such as Identified are handled
                // below.
                foreach (PropertyInfo pInfo in pidDeviceInfo.GetType().GetProperties())
                {
                    if (pInfo.CanRead && pInfo.PropertyType == typeof(string))
                    {
                        object value = pInfo.GetValue(pidDeviceInfo);

                        if (value == null)
                        {
                            continue;
                        }

                        if (pInfo.Name == "DetectMethod")
                        {
                            continue;
                        }

                        // check if the URL is in http/https format
                        if ((pInfo.Name == "FaqLink"
                            || pInfo.Name == "ImageLink"
                            || pInfo.Name == "ManualLink"
                            || pInfo.Name == "SupportLink")
                            && !value.ToString().ToLowerInvariant().StartsWith("http://")
                            && !value.ToString().ToLowerInvariant().StartsWith("https://"))
                        {
                            // A link that fails the check is not written, so an older stored value
                            // under the same name stays.
                            continue;
                        }

                        if (pInfo.Name == "SecondarySerialNumber")
                        {
                            SaveStringToHKLM(serialNumber, "SamsungSerial", value.ToString());
                        }
                        else
                        {
                            // For the host PC, these three fields take the local SysInfo values
                            // instead of the returned ones, and continue skips the generic write
                            // below.
                            if (string.IsNullOrEmpty(serialNumber))
                            {
                                //Applied for ProductNumber/ProductName/ProductLineCode of No SN device
                                if (pInfo.Name == "ProductNumber")
                                {
                                    SaveStringToHKLM(serialNumber, pInfo.Name, SysInfo.ProductNumber);
                                    continue;
                                }
                                else if (pInfo.Name == "ProductName")
                                {
                                    SaveStringToHKLM(serialNumber, pInfo.Name, SysInfo.ProductName);
                                    continue;
                                }
                                else if (pInfo.Name == "ProductLineCode")
                                {
                                    SaveStringToHKLM(serialNumber, pInfo.Name, SysInfo.ProductLineCode);
                                    continue;
                                }
                            }
                            
                            SaveStringToHKLM(serialNumber, pInfo.Name, value.ToString());
                        }
                    }
                }

                // The counter becomes -1 once the device is identified, which stops future
                // lookups.
                if (pidDeviceInfo.Identified.HasValue && pidDeviceInfo.Identified.GetValueOrDefault(false))
                    SaveStringToHKLM(serialNumber, "PIDSRetry", "-1");
                else
                {
                    int iPIDsRetry = GetPIDSRetry(serialNumber);
                    // Unidentified results count up from the stored value: 0 becomes 1, then 2,
                    // then 3, after which IfNeedToCallPID returns false, so a device is sent at
                    // most three times without being identified.
                    if (iPIDsRetry < 3)
                        SaveStringToHKLM(serialNumber, "PIDSRetry", (iPIDsRetry + 1).ToString());
                }

                if (string.IsNullOrEmpty(serialNumber))
                {
                    //Applied for ProductType/ProductLineGroup of No SN device
                    SaveStringToHKLM(serialNumber, "SerialNumber", SysInfo.SerialNumber);
                    SaveStringToHKLM(serialNumber, "ProductType", SysInfo.ProductType.ToString());
                    SaveStringToHKLM(serialNumber, "ProductLineGroup", GetHostPCProductLineGroup(pidDeviceInfo.ProductAudience, SysInfo.ProductType.ToString()));
                }
                else
                {
                    //Only applied for printer or scanner
                    SaveStringToHKLM(serialNumber, "ProductType", "1");
                    // Every entry with a serial gets the fixed type 1 and group PRN, overwriting
                    // any same-named values the reflection loop wrote.
                    SaveStringToHKLM(serialNumber, "ProductLineGroup", "PRN");
                }

                //Only applied for peripheral device
                if (!string.IsNullOrEmpty(pidDeviceInfo.SupportLink))
                {
                    // Check if the support link is in http/https format
                    if ((pidDeviceInfo.SupportLink.ToLowerInvariant().StartsWith("http://") || pidDeviceInfo.SupportLink.ToLowerInvariant().StartsWith("https://")))
                    {
                        // SupportLink, already saved under its own name by the loop, is also
                        // written as SoftwareLink when it is an http or https address.
                        SaveStringToHKLM(serialNumber, "SoftwareLink", pidDeviceInfo.SupportLink);
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("DORDALIOUtils - SavePIDValueToRegistry() - Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// An empty audience is derived from the local product line code. Types 2, 3 and 4 then
        /// give BNB or NPC, and type 5 gives BPC or CPC, depending on whether the audience is com;
        /// any other type gives an empty string. For example, an empty audience with a listed line
        /// code and type 5 returns BPC.
        /// </summary>
        private string GetHostPCProductLineGroup(string audience, string productType)
        {
            if (string.IsNullOrEmpty(audience))
            {
                // Line codes in this list set the audience to com; any other code, including null,
                // sets cons.
                List<string> homeProduct = new List<string> { "5U", "5X", "6U", "6X", "7F", "8J", "AN", "FD", "TA", "FF", "TB" };
                if (homeProduct.Contains(SysInfo.ProductLineCode))
                    audience = "com";
                else
                    audience = "cons";
            }

            if (productType == "2" || productType == "3" || productType == "4")
            {
                if (audience == "com")
                    return "BNB";
                else
                    return "NPC";
            }
            else if (productType == "5")
            {
                if (audience == "com")
                    return "BPC";
                else
                    return "CPC";
            }
            else
                return string.Empty;
        }

        private DeviceInfo CreateDeviceInfoObject(DeviceDetectionObjects deviceDetectionObject)
        {
            if (deviceDetectionObject == null)
            {
                return null;
            }

            DeviceInfo deviceInfo = new DeviceInfo();

            deviceInfo.ProductName = deviceDetectionObject.ModelName;
            deviceInfo.IpAddress = deviceDetectionObject.Ipv4Address;
            deviceInfo.VidPid = deviceDetectionObject.VidPid;
            // Truncated the same way as in SaveHSAValuesToRegistry, so the retry lookup and the
            // later saves use the same key.
            deviceInfo.SerialNumber = FormatSerialNumber(deviceDetectionObject.SerialNumber);
            deviceInfo.ProductNumber = deviceDetectionObject.ModelNumber;
            deviceInfo.DeviceType = deviceDetectionObject.DeviceType;
            if (!string.IsNullOrEmpty(deviceDetectionObject.LastDetectMethod))
            {
                deviceInfo.DetectMethod = deviceDetectionObject.LastDetectMethod;
            }
            else
            {
                deviceInfo.DetectMethod = deviceDetectionObject.DiscoveryProtocol;
            }
            // The comparison ignores case: True, TRUE and true set the flag, and any other value
            // or null clears it.
            if (string.Compare(deviceDetectionObject.IsDefault, "true", true) == 0)
            {
                deviceInfo.IsDefaultPrinter = true;
            }
            else
            {
                deviceInfo.IsDefaultPrinter = false;
            }

            return deviceInfo;
        }

        /// <summary>
        /// Returns false only for the two terminal counter values, -1 after identification and 3
        /// after three unidentified results; any other value, including the 0 given for missing
        /// keys or errors, means send.
        /// </summary>
        private bool IfNeedToCallPID(string serialNumber)
        {
            int pidsRetry = GetPIDSRetry(serialNumber);
            if (pidsRetry == -1 || pidsRetry == 3)
                return false;
            else
                return true;
        }

        /// <summary>
        /// A missing parent key, device key or value, a non-string value, or text that does not
        /// parse as an integer all yield 0.
        /// </summary>
        private int GetPIDSRetry(string serialNumber)
        {
            try
            {
                using (RegistryKey parentKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + CommonUtils.Set64BitPath() + "HP\\HPActiveSupport\\Devices"))
                {
                    if (parentKey == null)
                            return 0;
                    using (RegistryKey deviceKey = parentKey.OpenSubKey(serialNumber))
                    {
                        if (deviceKey == null)
                            return 0;

                        string pidsRetry = (string)deviceKey.GetValue("PIDSRetry", string.Empty);
                        if (string.IsNullOrEmpty(pidsRetry))
                            return 0;

                        return Convert.ToInt32(pidsRetry);
                    }
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Writes one string value under the device's subkey, creating the subkey first when it
        /// cannot be opened. The async helper calls run on a pool thread while this method blocks;
        /// any failure is rethrown as a plain Exception.
        /// </summary>
        private void SaveStringToHKLM(string serialNumber, string valName, string val)
        {
            try
            {
                Task.Run(async () =>
                {
                    //The Device registry Path
                    string regFullPath = _HKLMRootPath + CommonUtils.LocalDevicesRegPath + "\\" + serialNumber; 

                    //Check if the device registry path already exist or has to be created
                    using (RegistryKey deviceKey = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath + "\\" + serialNumber))
                    {
                        // A null key means it does not exist yet; creation is tried, and a false
                        // result aborts before any value is written.
                        if (deviceKey == null)
                        {
                            //Create the registry path
                            if (await WindowsRegistryHelper.WriteRegistryKeyAsync(regFullPath) == false)
                                throw new Exception("Failed to create registry key");
                        }
                    }


                    //save the new registry key value

                    await WindowsRegistryHelper.WriteRegistryValueAsync(regFullPath, valName, Hp.Bridge.Client.SDKs.WindowsRegistrySDK.Enums.RegistryValueDataTypes.REG_SZ, val);
                }).Wait();
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to save registry value: " + ex.Message);
            }
            

        }

        /// <summary>
        /// Blocks until the delete finishes; any error inside the task is swallowed, so the caller
        /// never sees a failure.
        /// </summary>
        private void DeleteRegValue(string serialNumber, string valName)
        {
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    string regFullPath = _HKLMRootPath + CommonUtils.LocalDevicesRegPath + "\\" + serialNumber;
                    await WindowsRegistryHelper.DeleteRegistryValueAsync(regFullPath, valName);
                }
                catch (Exception)
                {
                }
            }).Wait();

        }

        /// <summary>
        /// A missing key or no subkeys does nothing, and the first failed write silently stops the
        /// loop, leaving the remaining subkeys unchanged.
        /// </summary>
        private void SetExistingActiveToFalse()
        {
            try
            {
                using (RegistryKey devicesRegKey = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath))
                {
                    if (devicesRegKey == null)
                        return;
                    string[] allSubKeys = devicesRegKey.GetSubKeyNames();
                    if (allSubKeys == null || allSubKeys.Length == 0)
                        return;
                    foreach (string subKey in allSubKeys)
                    {
                        SaveStringToHKLM(subKey, "Active", "False");
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Example: ABCDE12345 passes, ABCDE1234 is too short, ABCDE-12345 fails the pattern, and
        /// 0000012345 fails the prefix rule.
        /// </summary>
        public static bool SerialNumberIsValid(string serialNumber)
        {
            // serial number cannot be empty.
            if (string.IsNullOrEmpty(serialNumber))
            {
                return false;
            }

            // serial number should have 10 digits at least.
            // serial number should have 14 digits at most.
            if (serialNumber.Length < 10 || serialNumber.Length > 14)
            {
                return false;
            }

            // serial number should match regex.
            string strRegex = @"^[A-Za-z0-9]*$";
            Regex regex = new Regex(strRegex);
            if (!regex.IsMatch(serialNumber))
            {
                return false;
            }

            // serial number should not starts with "0000" or "xxxx"
            if (serialNumber.StartsWith("0000") || serialNumber.StartsWith("xxxx"))
            {
                return false;
            }

            // The prefix test is case-sensitive, so a serial starting with XXXX also reaches here.
            return true;
        }

        /// <summary>
        /// Accepts five to eight ASCII letters, digits or '#'; for example ABC12 and AB#12A pass,
        /// while ABC1 and ABC12-A fail.
        /// </summary>
        public static bool ProductNumberIsValid(string productNumber)
        {
            if (string.IsNullOrEmpty(productNumber))
                return false;

            if (productNumber.Length < 5 || productNumber.Length > 8)
                return false;

            string strRegex = @"^[A-Za-z0-9#]*$";
            Regex regex = new Regex(strRegex);
            if (regex.IsMatch(productNumber))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps the first ten characters, the length used for device key names; null, empty and
        /// strings of ten or fewer characters are returned as given.
        /// </summary>
        public static string FormatSerialNumber(string serialNumber)
        {
            if (!string.IsNullOrEmpty(serialNumber))
            {
                if (serialNumber.Length > 10)
                {
                    return serialNumber.Substring(0, 10);
                }
            }

            return serialNumber;
        }

        /// <summary>
        /// Cuts at the first '#', so ABC12A#ABA becomes ABC12A; a number with no '#', or one
        /// starting with '#', is returned as given.
        /// </summary>
        public static string FormatProductNumber(string productNumber)
        {
            if (!string.IsNullOrEmpty(productNumber))
            {
                int index = productNumber.IndexOf("#");
                if (index > 0)
                {
                    return productNumber.Substring(0, index);
                }
            }

            return productNumber;
        }
    }
}
