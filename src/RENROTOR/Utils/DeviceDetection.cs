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
    /// <summary>
    /// Starts device scans through the support framework service and builds the JSON list of remote
    /// and local devices from the registry.
    /// </summary>
    internal class DeviceDetection
    {
        public virtual async Task<string> StartDeviceDetection(int timeout)
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("DeviceDetection - StartDeviceDetection() - ENTRY", DebugLog.IndentType.None);
            int timeout1 = timeout;
            // Timeouts outside 20..120 are replaced by 30. For example, 10 becomes 30 and 60 stays
            // 60.
            if (timeout < 20 || 120 < timeout)
                timeout1 = 30;
            // When IsRENROTOR9 is true, no scan is started, but "OK" is still returned.
            if (!CommonUtils.IsRENROTOR9)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("DeviceDetection - StartDeviceDetection() - Do SSF device detection.", DebugLog.IndentType.None);
                DeviceDetectionSSF(timeout1);
            }
            return "OK";
        }

        public void DeviceDetectionSSF(int timeout)
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("DeviceDetection - DeviceDetectionSSF() - ENTRY", DebugLog.IndentType.None);
            
            string assemblyName = "HP.SupportFramework.ServiceManager";
            string typeName = "HP.SupportFramework.ServiceManager.Interfaces.ServiceInterface";
            // Fetches the service singleton by reflection. It becomes the target instance for the
            // later calls.
            object item = DynamicInvoke.Invoke(assemblyName, typeName, "Instance", (object[])null, (object)null, false, false);
            object obj = DynamicInvoke.Invoke(assemblyName, typeName, "StartDeviceDetections", new object[2]
            {
        (object) timeout,
        (object) "0"
            }, item, true, false);
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("DeviceDetection - DeviceDetectionSSF() - StartDeviceDetections return: " + obj.ToString(), DebugLog.IndentType.None);
            try
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("DeviceDetection - DeviceDetectionSSF() - Set DevicesScanned to current date", DebugLog.IndentType.None);
                // Records the scan date as yyyyMMdd with the invariant culture, so the stored
                // string doesn't depend on the user's locale.
                DynamicInvoke.Invoke(assemblyName, typeName, "AddOrModifyDeviceProperty", new object[4]
                {
           (object) "",
           (object) "DevicesScanned",
           (object) DateTime.Now.ToString("yyyyMMdd", (IFormatProvider) CultureInfo.InvariantCulture),
           (object) RegistryValueKind.String
                }, item, true, false);
            }
            catch (Exception ex)
            {
                // A failure to save is swallowed, and it is logged only in debug mode.
                if (!DebugLog.IsDebug)
                    return;
                DebugLog.LogDebugMessage("DeviceDetection - DeviceDetectionSSF() - Failed to save registry value DevicesScanned: " + ex.Message, DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Returns a JSON array text: local devices first, then remote ones. deviceCounter is
        /// passed on to each entry.
        /// </summary>
        public string GetDevicesList(IAvailableDiagsUtil diagsUtil)
        {
            string empty1 = string.Empty;
            string str1 = string.Empty;
            string str2 = string.Empty;
            int deviceCounter = 1;
            List<string> stringList = new List<string>();
            try
            {
                using (RegistryKey registryKey1 = Registry.CurrentUser.OpenSubKey(CommonUtils.RemoteDevicesRegPath))
                {
                    if (registryKey1 != null)
                    {
                        foreach (string subKeyName in registryKey1.GetSubKeyNames())
                        {
                            using (RegistryKey registryKey2 = registryKey1.OpenSubKey(subKeyName))
                            {
                                // Remote subkey names are remembered so that a local subkey with
                                // the same name is skipped later and the device appears only once.
                                string str3 = GetDeviceFromRegKey(registryKey2, deviceCounter, true, diagsUtil);
                                if (str3 != string.Empty)
                                {
                                    if (string.IsNullOrEmpty(str1))
                                        str1 = str3;
                                    else
                                        str1 = str1 + "," + str3;
                                    ++deviceCounter;
                                    stringList.Add(subKeyName);
                                }
                            }
                        }
                    }
                }
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath))
                {
                    string str3 = (string)null;
                    if (registryKey != null)
                    {
                        // The local root key itself may describe this machine. GetDeviceFromRegKey
                        // handles the key named "Devices" specially.
                        str3 = GetDeviceFromRegKey(registryKey, deviceCounter, false, diagsUtil);
                        if (str3 != string.Empty)
                        {
                            if (string.IsNullOrEmpty(str2))
                                str2 = str3;
                            else
                                str2 = str2 + "," + str3;
                            ++deviceCounter;
                        }
                        foreach (string subKeyName in registryKey.GetSubKeyNames())
                        {
                            if (!stringList.Contains(subKeyName))
                            {
                                using (RegistryKey keyToGetFrom = registryKey.OpenSubKey(subKeyName))
                                {
                                    str3 = GetDeviceFromRegKey(keyToGetFrom, deviceCounter, false, diagsUtil);
                                    if (str3 != string.Empty)
                                    {
                                        if (string.IsNullOrEmpty(str2))
                                            str2 = str3;
                                        else
                                            str2 = str2 + "," + str3;
                                        ++deviceCounter;
                                        stringList.Add(subKeyName);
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
            // Local entries come before remote entries in the output. An empty side adds no stray
            // comma.
            empty1 = str2;
            if (string.IsNullOrEmpty(empty1))
                empty1 = str1;
            else if (!string.IsNullOrEmpty(str1))
                empty1 = empty1 + "," + str1;
            return "[" + empty1 + "]";
        }

        private string GetDeviceFromRegKey(
          RegistryKey deviceKey,
          int deviceCounter,
          bool isRemote,
          IAvailableDiagsUtil diagsUtil)
        {
            bool flag1 = false;
            // The last path segment is the device id. It is used as the serial number when none is
            // stored.
            // Mono keeps a trailing backslash in the name and lower-cases it.
            string keyName = deviceKey.Name.TrimEnd('\\');
            string str1 = keyName.Substring(keyName.LastIndexOf("\\") + 1);
            if (string.Compare(str1, "Devices", true) == 0)
            {
                // The root "Devices" key is the PC itself. It is listed only on HP machines, and
                // then it is always Active and may be Managed.
                if (SysInfo.IsHPMachine)
                    flag1 = true;
                else
                    return string.Empty;
            }
            bool IsLoggedIn = DeviceDetection.IsLoggedIn();
            if (DeviceDetection.DeviceIsRemoved(deviceKey, isRemote, IsLoggedIn))
                return string.Empty;
            string str2 = (string)deviceKey.GetValue("Active", (object)string.Empty);
            if (isRemote)
            {
                // A remote device counts as active if the local key with the same id says
                // Active=True.
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath + str1))
                {
                    if (registryKey != null && string.Compare((string)registryKey.GetValue("Active", (object)"False"), "True", true) == 0)
                        str2 = "True";
                }
            }
            else if (flag1)
                str2 = "True";
            if (string.IsNullOrEmpty(str2))
                str2 = "False";
            string str3 = "false";
            if (isRemote)
            {
                if (!string.IsNullOrEmpty((string)deviceKey.GetValue("NickName", (object)string.Empty)))
                    str3 = "true";
            }
            else if (IsLoggedIn)
            {
                if (!string.IsNullOrEmpty((string)deviceKey.GetValue("NickProfile", (object)string.Empty)))
                    str3 = "true";
            }
            else if (!string.IsNullOrEmpty((string)deviceKey.GetValue("NickName", (object)string.Empty)) || flag1 && (CommonUtils.DORDALIODesktopIsInstalled() || CommonUtils.IsRENROTOR9))
                str3 = "true";
            // SimulateSKU and SimulateSerial take priority over the real ProductNumber and
            // SerialNumber when they are present.
            string str4 = (string)deviceKey.GetValue("SimulateSKU", deviceKey.GetValue("ProductNumber", (object)string.Empty));
            string str5 = (string)deviceKey.GetValue("ProductName", (object)string.Empty);
            string str7 = (string)deviceKey.GetValue("ProductLineCode", (object)string.Empty);
            string productSeriesOid = (string)deviceKey.GetValue("ProductSeriesOid", (object)string.Empty);
            string productNameOid = (string)deviceKey.GetValue("ProductNameOid", (object)string.Empty);
            string str8 = (string)deviceKey.GetValue("ProductType", (object)"1");
            string detectMethod = this.FormatDetectMethod((string)deviceKey.GetValue("DetectMethod", (object)string.Empty));
            string str9 = (string)deviceKey.GetValue("SimulateSerial", deviceKey.GetValue("SerialNumber", (object)string.Empty));
            if (str9 == string.Empty)
                str9 = str1;
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Composing deviceStr for " + str9, DebugLog.IndentType.None);
            Device device = new Device();
            device.Pn = HttpUtility.UrlEncode(DeviceDetection.FormatProductNumber(str4));
            device.Sn = str9;
            device.Pl = str7;
            device.PName = HttpUtility.UrlEncode(str5);
            device.sOid = productSeriesOid;
            device.pOid = productNameOid;
            // ProductType defaults to "1". A value that isn't numeric throws here.
            device.Type = Convert.ToInt32(str8);
            device.DetectMethod = detectMethod;
            device.Location = (string)deviceKey.GetValue("Location", (object)null);
            if (flag1)
                device.SysID = SysInfo.SysID;
            string serialNumber = str9;
            // This machine's own serial number is blanked before the warranty lookup, and ink,
            // paper and MASL details are skipped for it.
            if (serialNumber == SysInfo.SerialNumber)
                serialNumber = string.Empty;
            WarrantyUtil warrantyUtil = new WarrantyUtil(serialNumber);
            device.WSD = warrantyUtil.WSD;
            device.WED = warrantyUtil.WED;
            device.CED = warrantyUtil.CED;
            if (!string.IsNullOrEmpty(serialNumber))
            {
                device.UsedPaperCount = PrinterUtil.GetPaperCount(deviceKey);
                device.Inklevels = PrinterUtil.GetInkLevel(deviceKey, str9);
                device.Masl = PrinterUtil.GetMasl(deviceKey);
            }
            device.AvailableDiags = diagsUtil.GetAvailableDiags(serialNumber, str8, isRemote, str7);
            string str10 = SerializeUtil.Serialize<Device>(device);
            // Removes the closing brace of the serialized object and appends Managed and Active as
            // raw JSON booleans, which is why both must be "true" or "false".
            string str11 = str10.Substring(0, str10.Length - 1) + ",\"Managed\":" + str3 + ",\"Active\":" + str2.ToLowerInvariant() + "}";
            return str11;
        }

        public static bool DeviceIsRemoved(RegistryKey deviceKey, bool isRemote) => DeviceDetection.DeviceIsRemoved(deviceKey, isRemote, DeviceDetection.IsLoggedIn());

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
        /// A device is removed if its IsRemoved flag is set (the Profile variant when the user is
        /// logged in). A local device is also removed if it is inactive and has no nickname.
        /// </summary>
        public static bool DeviceIsRemoved(
          RegistryKey deviceKey,
          bool isRemote,
          bool isLoggedIn)
        {
            if (isRemote)
            {
                if (string.Compare((string)deviceKey.GetValue("IsRemoved", (object)string.Empty), "True", true) == 0)
                    return true;
            }
            else
            {
                string str1 = string.Empty;
                string str2;
                if (isLoggedIn)
                {
                    str2 = (string)deviceKey.GetValue("IsRemovedProfile", (object)string.Empty);
                    str1 = (string)deviceKey.GetValue("NickProfile", (object)string.Empty);
                }
                else
                {
                    str2 = (string)deviceKey.GetValue("IsRemoved", (object)string.Empty);
                    str1 = (string)deviceKey.GetValue("NickName", (object)string.Empty);
                }
                if (string.Compare(str2, "True", true) == 0)
                    return true;
                if (string.Compare((string)deviceKey.GetValue("Active", (object)string.Empty), "False", true) == 0 && string.IsNullOrEmpty(str1))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps at most 15 characters and replaces anything other than letters, digits, '_', '#'
        /// or space with '_'. For example, "AB-12/C" becomes "AB_12_C".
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

        private string FormatDetectMethod(string detectMethod)
        {
            if (string.IsNullOrEmpty(detectMethod))
                return string.Empty;
            if (detectMethod.ToUpper().Contains("USB"))
                return "USB";
            // Any value containing USB maps to "USB", "INP" stays "INP", and every other non-empty
            // value becomes "LAN".
            return detectMethod.ToUpper() == "INP" ? "INP" : "LAN";
        }
    }

    internal class Device
    {
        public string Pn { get; set; }

        public string Sn { get; set; }

        public string Pl { get; set; }

        public string PName { get; set; }

        public string sOid { get; set; }

        public string pOid { get; set; }

        public string SysID { get; set; }

        public int Type { get; set; }

        public string DetectMethod { get; set; }

        public string WSD { get; set; }

        public string WED { get; set; }

        public string CED { get; set; }

        public string Location { get; set; }

        public string Inklevels { get; set; }

        public string UsedPaperCount { get; set; }

        public string AvailableDiags { get; set; }

        public string Masl { get; set; }
    }
}
