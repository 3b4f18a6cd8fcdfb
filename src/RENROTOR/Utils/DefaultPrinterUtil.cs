/*
 * Marks at most one device in a detected-device list as the Windows default printer.
 * SetDefaultPrinter clears every IsDefault flag, reads the default printer's name from the current
 * user's registry and its port through WMI, then tries matches in a fixed order: port against IPv4
 * address, the EWS address value in the printer's driver data, the port monitor's address or host
 * name, model-name containment, the model name's numeric token, and a number range. The first
 * device that any step matches is flagged "true" and the list returned at once, so earlier steps
 * win and later ones run only when earlier ones find nothing.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using Hp.Bridge.Client.SDKs.DeviceDetectionSDK.JsonObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RENROTOR.Utils
{
    internal class DefaultPrinterUtil
    {
        /// <summary>
        /// Changes the devices of the given list in place and returns that same list; IsDefault is
        /// a string holding "false" or "true".
        /// </summary>
        internal List<DeviceDetectionObjects> SetDefaultPrinter(
          List<DeviceDetectionObjects> deviceList)
        {
            // Every flag is reset before matching, and each later "true" is followed by a return,
            // so on exit at most one device is flagged.
            foreach (DeviceDetectionObjects device in deviceList)
                device.IsDefault = "false";
            // With no name found, whether from an empty registry value or a read error, no device
            // is flagged.
            string defaultPrinterName = GetDefaultPrinterName();
            if (string.IsNullOrEmpty(defaultPrinterName))
                return deviceList;
            // An empty port skips this first step and also makes GetDefaultPrinterAddress return
            // null, so the port-monitor step is skipped as well.
            string defaultPrinterPort = GetDefaultPrinterPort(defaultPrinterName);
            if (!string.IsNullOrEmpty(defaultPrinterPort))
            {
                for (int index = 0; index < deviceList.Count; ++index)
                {
                    // A device matches when the port name equals its IPv4 address ignoring case,
                    // or when its host name appears anywhere in the lower-cased printer name; a
                    // device with no host name can match only by address.
                    if (string.Compare(defaultPrinterPort, deviceList[index].Ipv4Address, true) == 0 || !string.IsNullOrEmpty(deviceList[index].HostName) && defaultPrinterName.ToLowerInvariant().Contains(deviceList[index].HostName.ToLowerInvariant()))
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("DeviceDetectionProxy - SetDefaultPrinter() - Set IsDefault to true for " + deviceList[index].SerialNumber, DebugLog.IndentType.None);
                        deviceList[index].IsDefault = "true";
                        return deviceList;
                    }
                }
            }
            // When the printer has no such key, this step is skipped.
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\" + defaultPrinterName + "\\PrinterDriverData"))
            {
                if (registryKey != null)
                {
                    // A missing value gives null, which skips this step.
                    string ewsIPAddress = (string)registryKey.GetValue("HPEWSIPAddress");
                    if (!string.IsNullOrEmpty(ewsIPAddress))
                    {
                        for (int index = 0; index < deviceList.Count; ++index)
                        {
                            // The address must stand whole in the value, so "10.0.0.1" doesn't match
                            // "10.0.0.15", and a device without one is skipped.
                            if (!string.IsNullOrEmpty(deviceList[index].Ipv4Address) && Regex.IsMatch(ewsIPAddress, "(?<![\\d.])" + Regex.Escape(deviceList[index].Ipv4Address) + "(?![\\d.])"))
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("DeviceDetectionProxy - SetDefaultPrinter() - By compare IP in HPEWSIPAddress, set IsDefault to true for printer " + deviceList[index].SerialNumber, DebugLog.IndentType.None);
                                deviceList[index].IsDefault = "true";
                                return deviceList;
                            }
                            // Address and host name are both tried for one device before the next
                            // device is tried, so an earlier device's host-name match wins over a
                            // later device's address match.
                            if (!string.IsNullOrEmpty(deviceList[index].HostName) && ewsIPAddress.ToLowerInvariant().Contains(deviceList[index].HostName.ToLowerInvariant()))
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("DeviceDetectionProxy - SetDefaultPrinter() - By compare IP in HPEWSIPAddress, set IsDefault to true for printer " + deviceList[index].SerialNumber, DebugLog.IndentType.None);
                                deviceList[index].IsDefault = "true";
                                return deviceList;
                            }
                        }
                    }
                }
            }
            HardAddressInfo defaultPrinterAddress = GetDefaultPrinterAddress(defaultPrinterPort);
            if (defaultPrinterAddress != null)
            {
                for (int index = 0; index < deviceList.Count; ++index)
                {
                    // When the port key stores an IP address, only addresses are compared; its
                    // host name is used only when no address is stored, and then the device's host
                    // name must be a substring of it, so port host "printer01.local" matches
                    // device host "printer01".
                    if (!string.IsNullOrEmpty(defaultPrinterAddress.IPAddress))
                    {
                        if (string.Compare(defaultPrinterAddress.IPAddress, deviceList[index].Ipv4Address, true) == 0)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("DeviceDetectionProxy - SetDefaultPrinter() - By compare IP, set IsDefault to true for printer " + deviceList[index].SerialNumber, DebugLog.IndentType.None);
                            deviceList[index].IsDefault = "true";
                            return deviceList;
                        }
                    }
                    else if (!string.IsNullOrEmpty(defaultPrinterAddress.HostName) && !string.IsNullOrEmpty(deviceList[index].HostName) && defaultPrinterAddress.HostName.ToLowerInvariant().Contains(deviceList[index].HostName.ToLowerInvariant()))
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("DeviceDetectionProxy - SetDefaultPrinter() - By compare host name, set IsDefault to true for printer " + deviceList[index].SerialNumber, DebugLog.IndentType.None);
                        deviceList[index].IsDefault = "true";
                        return deviceList;
                    }
                }
            }
            // Compared both ways, lower-cased: printer name "Office Printer 4100 PCL" matches
            // model "printer 4100", and printer name "Printer 4100" matches model "Office Printer
            // 4100 series".
            for (int index = 0; index < deviceList.Count; ++index)
            {
                string modelName = deviceList[index].ModelName;
                if (!string.IsNullOrEmpty(modelName))
                {
                    modelName = modelName.ToLowerInvariant();
                    if (defaultPrinterName.ToLowerInvariant().Contains(modelName) || modelName.Contains(defaultPrinterName.ToLowerInvariant()))
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("DeviceDetectionProxy - SetDefaultPrinter() - By compare model name, set IsDefaultPrinter to true for printer " + deviceList[index].SerialNumber, DebugLog.IndentType.None);
                        deviceList[index].IsDefault = "true";
                        return deviceList;
                    }
                }
            }
            // With no digit-bearing word in the printer name, no further step runs and no device
            // is flagged.
            string numberPartFromModelName = GetNumberPartFromModelName(defaultPrinterName);
            if (!string.IsNullOrEmpty(numberPartFromModelName))
            {
                for (int index = 0; index < deviceList.Count; ++index)
                {
                    string numberPart = GetNumberPartFromModelName(deviceList[index].ModelName);
                    // A device with no model name yields an empty token, which never equals the
                    // non-empty token here; case is ignored, so "x200DN" matches "X200dn".
                    if (string.Compare(numberPartFromModelName, numberPart, true) == 0)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("DeviceDetectionProxy - SetDefaultPrinter() - By compare number part in model name, Set IsDefaultPrinter to true for printer " + deviceList[index].SerialNumber, DebugLog.IndentType.None);
                        deviceList[index].IsDefault = "true";
                        return deviceList;
                    }
                }
                try
                {
                    // Treats the token as a range written as two numbers. For "100-200", firstNumber
                    // is "100" and secondNumber is "200". A device whose first number falls between
                    // them, in either order, matches.
                    string firstNumber = Regex.Match(numberPartFromModelName, "\\d+").Value;
                    // IndexOf lands on the matched number, since the regex returns the leftmost
                    // run of digits; for "4100-4200", afterFirstNumber is 4 and the remainder is
                    // "-4200".
                    int afterFirstNumber = numberPartFromModelName.IndexOf(firstNumber) + firstNumber.Length;
                    string secondNumber = Regex.Match(numberPartFromModelName.Substring(afterFirstNumber), "\\d+").Value;
                    // When the token holds only one number, as "4100", secondNumber is empty and
                    // Convert.ToInt32 throws, so control passes to the outer catch and only a
                    // debug message is written; a number too large for Int32 ends the same way.
                    int rangeStart = Convert.ToInt32(firstNumber);
                    int rangeEnd = Convert.ToInt32(secondNumber);
                    for (int index = 0; index < deviceList.Count; ++index)
                    {
                        try
                        {
                            // "X4150dn" gives 4150, which falls inside 4100 to 4200. A device
                            // whose token has no digits throws here and is skipped by the inner
                            // catch, so one such model name doesn't end the loop.
                            int modelNumber = Convert.ToInt32(Regex.Match(GetNumberPartFromModelName(deviceList[index].ModelName), "\\d+").Value);
                            if (rangeStart <= modelNumber && modelNumber <= rangeEnd || rangeEnd <= modelNumber && modelNumber <= rangeStart)
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("DeviceDetectionProxy - SetDefaultPrinter() - By compare number range, Set IsDefaultPrinter to true for printer " + deviceList[index].SerialNumber, DebugLog.IndentType.None);
                                deviceList[index].IsDefault = "true";
                                return deviceList;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("DefaultPrinterUtil - SetDefaultPrinter() - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            return deviceList;
        }

        /// <summary>
        /// Splits on single spaces only and keeps the whole word, letters included: "Printer X200dn
        /// series" gives "X200dn". Null, empty or digit-free input gives an empty string.
        /// </summary>
        private static string GetNumberPartFromModelName(string modelName)
        {
            if (string.IsNullOrEmpty(modelName))
                return string.Empty;
            foreach (string word in modelName.Split(' '))
            {
                if (word.Any(char.IsDigit))
                    return word;
            }
            return string.Empty;
        }

        /// <summary>
        /// Looks the port up under the standard TCP/IP port monitor first and, when absent, under a
        /// second monitor's Ports key. Returns null for an empty port, a port found under neither,
        /// or any exception; either property may be null when its value is missing.
        /// </summary>
        private HardAddressInfo GetDefaultPrinterAddress(string defaultPrinterPort)
        {
            if (string.IsNullOrEmpty(defaultPrinterPort))
                return null;
            try
            {
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\Standard TCP/IP Port\\Ports\\" + defaultPrinterPort) ?? Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\HP Standard TCP/IP Port\\Ports\\" + defaultPrinterPort))
                {
                    if (registryKey == null)
                        return null;
                    HardAddressInfo hardAddressInfo = new HardAddressInfo();
                    hardAddressInfo.IPAddress = (string)registryKey.GetValue("IPAddress");
                    hardAddressInfo.HostName = (string)registryKey.GetValue("HostName");
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("DeviceDetectionProxy - GetDefaultPrinterAddressAsync() - IPAddress : " + hardAddressInfo.IPAddress, DebugLog.IndentType.None);
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("DeviceDetectionProxy - GetDefaultPrinterAddressAsync() - HostName : " + hardAddressInfo.HostName, DebugLog.IndentType.None);
                    return hardAddressInfo;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("DeviceDetectionProxy - GetDefaultPrinterAddressAsync() - Exception: " + ex.Message, DebugLog.IndentType.None);
            }
            return null;
        }

        private string GetDefaultPrinterPort(string defaultPrinterName)
        {
            string port = string.Empty;
            // Backslashes and single quotes are escaped so the name can sit inside the quoted WQL
            // literal; a null name becomes empty.
            string escapedName = (defaultPrinterName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            // The leading % makes LIKE match any printer whose name ends with the given name, such
            // as a name with a server prefix. The printer of exactly that name wins; when none
            // is, the last port read is kept.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format("SELECT * from Win32_Printer WHERE Name LIKE '%{0}'", escapedName)))
            {
                using (ManagementObjectCollection objectCollection = searcher.Get())
                {
                    // Only a ManagementException raised while enumerating is caught, and the port
                    // read up to that point is returned; with no printer found the result is
                    // empty.
                    try
                    {
                        foreach (ManagementBaseObject instance in objectCollection)
                        {
                            port = instance["PortName"].ToString();
                            if (string.Compare(instance["Name"]?.ToString(), defaultPrinterName, true) == 0)
                                break;
                        }
                    }
                    catch (ManagementException ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("DefaultPrinterUtil - GetDefaultPrinterPort() - Exception: " + ex.Message, DebugLog.IndentType.None);
                    }
                }
            }
            return port;
        }

        /// <summary>
        /// The current user's Windows "Device" value holds comma-separated fields with the printer
        /// name first; a missing value or any error gives an empty string.
        /// </summary>
        private string GetDefaultPrinterName()
        {
            try
            {
                string device = string.Empty;
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\Windows"))
                {
                    if (registryKey != null)
                        device = (string)registryKey.GetValue("Device");
                }
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("DeviceDetectionProxy - GetDefaultPrinterName() - Device: " + device, DebugLog.IndentType.None);
                if (!string.IsNullOrEmpty(device))
                {
                    // For "Office Printer,winspool,Ne01:" the comma is at 14 and "Office Printer"
                    // is returned; a value with no comma, or one starting with a comma, is
                    // returned whole.
                    int commaIndex = device.IndexOf(",");
                    if (commaIndex > 0)
                        return device.Substring(0, commaIndex);
                    return device;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("DeviceDetectionProxy - GetDefaultPrinterName() - Exception: " + ex.Message, DebugLog.IndentType.None);
            }
            return string.Empty;
        }

        /// <summary>
        /// Holds the IPAddress and HostName values read from a port's registry key.
        /// </summary>
        private class HardAddressInfo
        {
            public string IPAddress { get; set; }

            public string HostName { get; set; }
        }
    }
}
