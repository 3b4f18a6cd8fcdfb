/*
 * Starts device scans through a service object reached by DynamicInvoke, and builds a JSON array
 * describing known devices from the registry. GetDevicesList walks remote device keys under the
 * current user, then the local devices key and its subkeys under the local machine, and passes
 * each to GetDeviceFromRegKey. That method drops removed devices, fills a Device object,
 * serializes it and appends Managed and Active flags. IsLoggedIn, which checks for a profile file,
 * decides which registry values govern removal and management.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using HP.SupportAssistant.Engine.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using System.Linq;

namespace RENROTOR.Utils
{
    internal class DeviceDetection
    {
        /// <summary>
        /// Returns "OK" whatever the scan's outcome; with no await, the scan runs before the
        /// returned task completes.
        /// </summary>
        public virtual async Task<string> StartDeviceDetection(int timeout)
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("DeviceDetection - StartDeviceDetection() - ENTRY", DebugLog.IndentType.None);
            int detectionTimeout = timeout;
            // Values from 20 through 120 pass unchanged and any other becomes 30: 10 and 150 both
            // give 30, while 60 stays 60.
            if (timeout < 20 || 120 < timeout)
                detectionTimeout = 30;
            // When IsRENROTOR9 is true, no scan is started, but "OK" is still returned.
            if (!CommonUtils.IsRENROTOR9)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("DeviceDetection - StartDeviceDetection() - Do SSF device detection.", DebugLog.IndentType.None);
                DeviceDetectionSSF(detectionTimeout);
            }
            return "OK";
        }

        public void DeviceDetectionSSF(int timeout)
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("DeviceDetection - DeviceDetectionSSF() - ENTRY", DebugLog.IndentType.None);
            
            string assemblyName = CommonUtils.ServiceManagerDll;
            string typeName = CommonUtils.ServiceInterfaceClass;
            // The object fetched as "Instance" is the target of both later calls, so it must be
            // obtained first; failures in these two calls aren't caught here.
            object serviceInterface = DynamicInvoke.Invoke(assemblyName, typeName, "Instance", null, null, false, false);
            object result = DynamicInvoke.Invoke(assemblyName, typeName, "StartDeviceDetections", new object[] { timeout, "0" }, serviceInterface, true, false);
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("DeviceDetection - DeviceDetectionSSF() - StartDeviceDetections return: " + result.ToString(), DebugLog.IndentType.None);
            try
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("DeviceDetection - DeviceDetectionSSF() - Set DevicesScanned to current date", DebugLog.IndentType.None);
                // Records the scan day under DevicesScanned as eight digits, year then month then
                // day, formatted with the invariant culture so the result doesn't follow the
                // user's locale. Only this write is guarded, and after a failure the method ends
                // either way.
                DynamicInvoke.Invoke(assemblyName, typeName, "AddOrModifyDeviceProperty", new object[]
                {
                    "",
                    "DevicesScanned",
                    DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                    RegistryValueKind.String
                }, serviceInterface, true, false);
            }
            catch (Exception ex)
            {
                if (!DebugLog.IsDebug)
                    return;
                DebugLog.LogDebugMessage("DeviceDetection - DeviceDetectionSSF() - Failed to save registry value DevicesScanned: " + ex.Message, DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Lists local devices first and remote ones after, comma-joined inside brackets, giving
        /// "[]" when there are none. Any exception ends the gathering, but the devices gathered
        /// before it are still returned.
        /// </summary>
        public string GetDevicesList(IAvailableDiagsUtil diagsUtil)
        {
            string remoteDevices = string.Empty;
            string localDevices = string.Empty;
            int deviceCounter = 1;
            List<string> listedSubKeyNames = new List<string>();
            try
            {
                using (RegistryKey remoteDevicesKey = Registry.CurrentUser.OpenSubKey(CommonUtils.RemoteDevicesRegPath))
                {
                    if (remoteDevicesKey != null)
                    {
                        foreach (string subKeyName in remoteDevicesKey.GetSubKeyNames())
                        {
                            using (RegistryKey deviceKey = remoteDevicesKey.OpenSubKey(subKeyName))
                            {
                                // An empty string means the device is removed, or is this PC and
                                // excluded; it is neither counted nor recorded.
                                string device = GetDeviceFromRegKey(deviceKey, deviceCounter, true, diagsUtil);
                                if (device != string.Empty)
                                {
                                    if (string.IsNullOrEmpty(remoteDevices))
                                        remoteDevices = device;
                                    else
                                        remoteDevices = remoteDevices + "," + device;
                                    ++deviceCounter;
                                    listedSubKeyNames.Add(subKeyName);
                                }
                            }
                        }
                    }
                }
                using (RegistryKey localDevicesKey = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath))
                {
                    string device = null;
                    if (localDevicesKey != null)
                    {
                        // The local devices key itself is passed before its subkeys;
                        // GetDeviceFromRegKey treats a key whose last name segment is "Devices" as
                        // this PC.
                        device = GetDeviceFromRegKey(localDevicesKey, deviceCounter, false, diagsUtil);
                        if (device != string.Empty)
                        {
                            if (string.IsNullOrEmpty(localDevices))
                                localDevices = device;
                            else
                                localDevices = localDevices + "," + device;
                            ++deviceCounter;
                        }
                        foreach (string subKeyName in localDevicesKey.GetSubKeyNames())
                        {
                            // A subkey already listed from the current-user key is skipped, so a
                            // device present in both appears once, as remote.
                            if (!listedSubKeyNames.Contains(subKeyName))
                            {
                                using (RegistryKey deviceKey = localDevicesKey.OpenSubKey(subKeyName))
                                {
                                    device = GetDeviceFromRegKey(deviceKey, deviceCounter, false, diagsUtil);
                                    if (device != string.Empty)
                                    {
                                        if (string.IsNullOrEmpty(localDevices))
                                            localDevices = device;
                                        else
                                            localDevices = localDevices + "," + device;
                                        ++deviceCounter;
                                        listedSubKeyNames.Add(subKeyName);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetKeysforDevices method:" + ex.Message, DebugLog.IndentType.None);
            }
            // Local "{a}" and remote "{b},{c}" give "[{a},{b},{c}]"; with no local devices the
            // result is "[{b},{c}]".
            string devices = localDevices;
            if (string.IsNullOrEmpty(devices))
                devices = remoteDevices;
            else if (!string.IsNullOrEmpty(remoteDevices))
                devices = devices + "," + remoteDevices;
            return "[" + devices + "]";
        }

        /// <summary>
        /// Returns one device's JSON object, or an empty string when the device is skipped;
        /// isRemote selects which registry values decide removal, Active and Managed.
        /// </summary>
        private string GetDeviceFromRegKey(
          RegistryKey deviceKey,
          int deviceCounter,
          bool isRemote,
          IAvailableDiagsUtil diagsUtil)
        {
            bool isThisPC = false;
            // The last path segment is the device id. It is used as the serial number when none is
            // stored.
            // Mono keeps a trailing backslash in the name and lower-cases it.
            string keyName = deviceKey.Name.TrimEnd('\\');
            string deviceId = keyName.Substring(keyName.LastIndexOf("\\") + 1);
            // The key named "Devices" stands for this PC and is kept only when the SysInfo machine
            // check is true.
            if (string.Compare(deviceId, "Devices", true) == 0)
            {
                if (SysInfo.IsHPMachine)
                    isThisPC = true;
                else
                    return string.Empty;
            }
            bool isLoggedIn = DeviceDetection.IsLoggedIn();
            if (DeviceDetection.DeviceIsRemoved(deviceKey, isRemote, isLoggedIn))
                return string.Empty;
            string active = (string)deviceKey.GetValue("Active", string.Empty);
            // A remote device is also active when the local-machine key with the same device id
            // has Active "True" in any case; this PC is always active.
            if (isRemote)
            {
                using (RegistryKey localDeviceKey = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath + deviceId))
                {
                    if (localDeviceKey != null && string.Compare((string)localDeviceKey.GetValue("Active", "False"), "True", true) == 0)
                        active = "True";
                }
            }
            else if (isThisPC)
                active = "True";
            // Active is lower-cased into the JSON below, so "True" becomes true.
            if (string.IsNullOrEmpty(active))
                active = "False";
            string managed = "false";
            // A remote device needs a NickName. A local device needs a NickProfile when logged in;
            // when logged out it needs a NickName, or must be this PC with
            // DORDALIODesktopIsInstalled() or IsRENROTOR9 true. A logged-in PC without a
            // NickProfile stays unmanaged.
            if (isRemote)
            {
                if (!string.IsNullOrEmpty((string)deviceKey.GetValue("NickName", string.Empty)))
                    managed = "true";
            }
            else if (isLoggedIn)
            {
                if (!string.IsNullOrEmpty((string)deviceKey.GetValue("NickProfile", string.Empty)))
                    managed = "true";
            }
            else if (!string.IsNullOrEmpty((string)deviceKey.GetValue("NickName", string.Empty)) || isThisPC && (CommonUtils.DORDALIODesktopIsInstalled() || CommonUtils.IsRENROTOR9))
                managed = "true";
            // SimulateSKU takes precedence over ProductNumber, as SimulateSerial does over
            // SerialNumber below; each falls back to empty.
            string productNumber = (string)deviceKey.GetValue("SimulateSKU", deviceKey.GetValue("ProductNumber", string.Empty));
            string productName = (string)deviceKey.GetValue("ProductName", string.Empty);
            string productLineCode = (string)deviceKey.GetValue("ProductLineCode", string.Empty);
            string productSeriesOid = (string)deviceKey.GetValue("ProductSeriesOid", string.Empty);
            string productNameOid = (string)deviceKey.GetValue("ProductNameOid", string.Empty);
            // Parsed with Convert.ToInt32 below; a non-numeric value throws, and GetDevicesList's
            // catch then ends the listing.
            string productType = (string)deviceKey.GetValue("ProductType", "1");
            string detectMethod = this.FormatDetectMethod((string)deviceKey.GetValue("DetectMethod", string.Empty));
            string deviceSerialNumber = (string)deviceKey.GetValue("SimulateSerial", deviceKey.GetValue("SerialNumber", string.Empty));
            if (deviceSerialNumber == string.Empty)
                deviceSerialNumber = deviceId;
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Composing deviceStr for " + deviceSerialNumber, DebugLog.IndentType.None);
            Device device = new Device();
            device.Pn = HttpUtility.UrlEncode(DeviceDetection.FormatProductNumber(productNumber));
            device.Sn = deviceSerialNumber;
            device.Pl = productLineCode;
            device.PName = HttpUtility.UrlEncode(productName);
            device.sOid = productSeriesOid;
            device.pOid = productNameOid;
            device.Type = Convert.ToInt32(productType);
            device.DetectMethod = detectMethod;
            device.Location = (string)deviceKey.GetValue("Location", null);
            if (isThisPC)
                device.SysID = SysInfo.SysID;
            // This PC's own serial is blanked for the warranty, paper, ink and diagnostics
            // lookups, while Sn keeps it: when both read "ABC123", WarrantyUtil receives "".
            string serialNumber = deviceSerialNumber;
            if (serialNumber == SysInfo.SerialNumber)
                serialNumber = string.Empty;
            WarrantyUtil warrantyUtil = new WarrantyUtil(serialNumber);
            device.WSD = warrantyUtil.WSD;
            device.WED = warrantyUtil.WED;
            device.CED = warrantyUtil.CED;
            if (!string.IsNullOrEmpty(serialNumber))
            {
                device.UsedPaperCount = PrinterUtil.GetPaperCount(deviceKey);
                device.Inklevels = PrinterUtil.GetInkLevel(deviceKey, deviceSerialNumber);
                device.Masl = PrinterUtil.GetMasl(deviceKey);
            }
            device.AvailableDiags = diagsUtil.GetAvailableDiags(serialNumber, productType, isRemote, productLineCode);
            string json = SerializeUtil.Serialize<Device>(device);
            // Drops the serialized text's last character and appends the flags as bare JSON
            // booleans: a text ending ",\"Masl\":null}" ends
            // ",\"Masl\":null,\"Managed\":true,\"Active\":false}".
            return json.Substring(0, json.Length - 1) + ",\"Managed\":" + managed + ",\"Active\":" + active.ToLowerInvariant() + "}";
        }

        public static bool DeviceIsRemoved(RegistryKey deviceKey, bool isRemote) => DeviceDetection.DeviceIsRemoved(deviceKey, isRemote, DeviceDetection.IsLoggedIn());

        /// <summary>
        /// The user counts as logged in when a Profile.json file exists under the local
        /// application-data folder; IsRENROTOR9 selects which of two fixed subpaths is checked.
        /// </summary>
        public static bool IsLoggedIn()
        {
            string path;
            if (CommonUtils.IsRENROTOR9)
                path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Packages\\AD2F1837.HPSupportAssistant_v10z8vjag6ke6\\LocalCache\\Profile\\Profile.json";
            else
                path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\MellaDor\\HP Support Framework\\Profile\\Profile.json";
            return System.IO.File.Exists(path);
        }

        /// <summary>
        /// Remote devices are removed only by IsRemoved "True". Local ones use IsRemovedProfile and
        /// NickProfile when logged in, IsRemoved and NickName otherwise, and are removed when the
        /// flag is "True", or when Active is "False" and the nickname is empty. For example, a
        /// logged-out local device with Active "false" is kept with NickName "Office" and removed
        /// with none; a missing Active never removes it.
        /// </summary>
        public static bool DeviceIsRemoved(
          RegistryKey deviceKey,
          bool isRemote,
          bool isLoggedIn)
        {
            if (isRemote)
            {
                if (string.Compare((string)deviceKey.GetValue("IsRemoved", string.Empty), "True", true) == 0)
                    return true;
            }
            else
            {
                string nickName = string.Empty;
                string removed;
                if (isLoggedIn)
                {
                    removed = (string)deviceKey.GetValue("IsRemovedProfile", string.Empty);
                    nickName = (string)deviceKey.GetValue("NickProfile", string.Empty);
                }
                else
                {
                    removed = (string)deviceKey.GetValue("IsRemoved", string.Empty);
                    nickName = (string)deviceKey.GetValue("NickName", string.Empty);
                }
                if (string.Compare(removed, "True", true) == 0)
                    return true;
                if (string.Compare((string)deviceKey.GetValue("Active", string.Empty), "False", true) == 0 && string.IsNullOrEmpty(nickName))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// "AB-12/3" gives "AB_12_3"; a 20-character number keeps its first 15.
        /// char.IsLetterOrDigit also keeps non-ASCII letters.
        /// </summary>
        public static string FormatProductNumber(string productNumber)
        {
            if (string.IsNullOrEmpty(productNumber))
                return string.Empty;
            char[] chArray;
            if (productNumber.Length > 15)
                chArray = productNumber.Substring(0, 15).ToCharArray();
            else
                chArray = productNumber.ToCharArray();
            for (int index = 0; index < chArray.Length; ++index)
            {
                char ch = chArray[index];
                if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '#' && ch != ' ')
                    chArray[index] = '_';
            }
            return new string(chArray);
        }

        /// <summary>
        /// Any value containing "USB" gives "USB", exactly "INP" gives "INP", and other non-empty
        /// values give "LAN", all ignoring case: "usb001" gives "USB", "inp" gives "INP", "wsd"
        /// gives "LAN".
        /// </summary>
        private string FormatDetectMethod(string detectMethod)
        {
            if (string.IsNullOrEmpty(detectMethod))
                return string.Empty;
            if (detectMethod.ToUpper().Contains("USB"))
                return "USB";
            return detectMethod.ToUpper() == "INP" ? "INP" : "LAN";
        }
    }

    /// <summary>
    /// Filled by GetDeviceFromRegKey and serialized by SerializeUtil; Managed and Active are
    /// appended after serialization, not held here.
    /// </summary>
    internal class Device
    {
        public string Pn { get; set; }

        public string Sn { get; set; }

        public string Pl { get; set; }

        public string PName { get; set; }

        public string sOid { get; set; }

        public string pOid { get; set; }

        /// <summary>
        /// Set only for this PC.
        /// </summary>
        public string SysID { get; set; }

        public int Type { get; set; }

        public string DetectMethod { get; set; }

        public string WSD { get; set; }

        public string WED { get; set; }

        public string CED { get; set; }

        public string Location { get; set; }

        /// <summary>
        /// Left unset for this PC and for devices without a serial, as are UsedPaperCount and Masl.
        /// </summary>
        public string Inklevels { get; set; }

        public string UsedPaperCount { get; set; }

        public string AvailableDiags { get; set; }

        public string Masl { get; set; }
    }
}
