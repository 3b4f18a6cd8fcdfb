/*
 * Gathers printers from a machine-wide registry list and a per-user remote list, and merges them
 * by serial number. Printers that have a location are handed to an external solutions client,
 * loaded by reflection from a signature-checked assembly. For each of those printers it then reads
 * that device's XML files, writes ink or toner levels, an impression count and a subscription flag
 * into the device's registry key, and appends dated entries to a JSON usage history. The Get*
 * readers later turn those registry values back into results. The only shared state is the cached
 * assembly folder.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Linq;
using HP.SupportAssistant.Engine.Utils;
using IXVEVO.SupportFramework.Common.Security;

namespace RENROTOR.Utils
{
    /// <summary>
    /// All members are static, and the class holds no state except the lazily cached assembly
    /// folder.
    /// </summary>
    class PrinterUtil
    {
        #region private propterty
        /// <summary>
        /// Backing value for IDFAssemblyPath: filled on first read and reused for the rest of the
        /// process.
        /// </summary>
        private static string _idfAssemblyPath;
        private static string IDFAssemblyPath
        {
            get
            {
                // Both null and an empty string trigger the lookup, so the folder is resolved at
                // most once after a non-empty value is stored.
                if (string.IsNullOrEmpty(_idfAssemblyPath))
                {
                    if (CommonUtils.IsRENROTOR9)
                    {
                        // Takes the parent of the entry assembly's folder: an executable in
                        // C:\App\bin gives C:\App\Resources\SolutionFinder\. Both branches end
                        // with a backslash, so GetMessages can append DLL file names directly.
                        _idfAssemblyPath = Directory.GetParent(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)).FullName + @"\Resources\SolutionFinder\";
                    }
                    else
                    {
                        _idfAssemblyPath = CommonUtils.ProgramFilesPath + @"\MellaDor\HP Support Solutions\Modules\";
                    }
                }
                return _idfAssemblyPath;
            }
        }
        #endregion


        #region Public mathod
        /// <summary>
        /// Download LEDM message.
        /// </summary>
        internal static void DownloadLEDMFiles(IRegistryHelper registryHelper)
        {
            // Entry point: merge the device lists, run the solutions client once for all printers
            // that have a location, then refresh each printer's registry values and usage history.
            try
            {
                // Returns null when the registry key is missing or has no subkeys. Both cases are
                // treated as "no local devices".
                List<PrinterInfo> printers = GetProductList();
                List<PrinterInfo> remotePrinters = GetRemoteProductList();
                
                // A null local list is replaced with an empty one so the remote devices can still
                // be merged into it.
                if (printers == null)
                {
                    printers = new List<PrinterInfo>();
                }

                if (remotePrinters != null && remotePrinters.Count > 0) 
                {
                    foreach (var remoteDevice in remotePrinters) 
                    {
                        // A remote device is added only when no entry with the same serial number
                        // is already present, so the local entry wins. Local {A, B} plus remote
                        // {B, C} gives {A, B, C}, with B still marked IsRemote false.
                        if (!printers.Exists(o => o.SerialNumber == remoteDevice.SerialNumber)) 
                        {
                            printers.Add(remoteDevice);
                        }
                    }
                }

                // With no devices at all the method returns before touching the solutions client
                // or any files.
                if (printers == null || printers.Count == 0) 
                {
                    return;
                }

                List<PrinterInfo> arrInkAndPaper = new List<PrinterInfo>();
                foreach (PrinterInfo printer in printers)
                {
                    // Only printers whose registry "Location" value (kept in IpAddress) is
                    // non-empty are processed. Printers without one get no solutions request and
                    // no registry or history updates.
                    if (!string.IsNullOrEmpty(printer.IpAddress))
                    {
                        arrInkAndPaper.Add(printer);
                    }
                }

                // Runs once for the whole filtered list before the per-printer updates below.
                GetMessages(arrInkAndPaper);

                // Each printer's own IsRemote flag decides whether its values go to the per-user
                // remote key or through registryHelper.
                foreach(var printer in arrInkAndPaper)
                {
                    // Each Set* method catches and logs its own exceptions, so a failure for one
                    // value or one printer does not stop the remaining calls.
                    SetInkLevel(printer.SerialNumber, printer.IsRemote, registryHelper);
                    SetPaperCount(printer.SerialNumber, printer.IsRemote, registryHelper);
                    SetMasl(printer.SerialNumber, printer.IsRemote, registryHelper);
                }
            }
            catch (Exception e)
            {
                // Only exceptions from list building or merging reach this point. They end the
                // whole run and are only logged, and only when debug logging is on.
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("PrinterUtil - DownloadLEDMFiles() - Exception: " + e.Message);
                }
            }
        }
        #endregion

        #region Private Helper

    
        /// <summary>
        /// GetMessages
        /// </summary>
        /// <param name="printers">Printers</param>
        private static void GetMessages(List<PrinterInfo> printers)
        {
            // Get the IDF URL to use for supports data for printers from registry, Production is the default
            string idfUrl = "https://idf.example/ediags";
            // An IdfUrl value under this key overrides the built-in default, but only when it is
            // present and non-empty. A missing key or a blank value keeps the default.
            RegistryKey ssfKey = Registry.LocalMachine.OpenSubKey(@"Software\" + CommonUtils.Set64BitPath() + @"MellaDor\HPSSF");
            if (ssfKey != null)
            {
                if (ssfKey.GetValue("IdfUrl") != null)
                {
                    string val = ssfKey.GetValue("IdfUrl").ToString();
                    if (!string.IsNullOrEmpty(val))
                    {
                        idfUrl = val;
                    }
                }
                // Closed explicitly because the key is opened without a using block.
                ssfKey.Close();
            }

            // All three type names are resolved against DLLs in the IDFAssemblyPath folder.
            string idfCheckLib = IDFAssemblyPath + @"HP.SSF.Controllers.IdfClient.dll";
            string idfCheckClz = "HP.SSF.Controllers.IdfClient.IdfChecker";
            string idfClientParamsClz = "HP.SSF.Controllers.IdfClient.IdfClientParams";
            string productInstanceLib = IDFAssemblyPath + @"HP.SSF.Common.dll";
            string productInstanceClz = "HP.SSF.Common.ProductInstance";

            try
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Start get printers solutions.");

                Action<int, DateTime, Object> idfCheckTelemetryHandler = null;

                object idfCheckerInstance = null;
                if (new Version(FileVersionInfo.GetVersionInfo(idfCheckLib).FileVersion) >= new Version("1.2.1.0")) //Pass false to your cached results file option and true to your Telemetry option
                {
                    idfCheckerInstance = DynamicInvoke.Invoke(idfCheckLib, idfCheckClz, null, new Object[] { idfUrl, false, idfCheckTelemetryHandler, true });
                }
                else
                {
                    idfCheckerInstance = DynamicInvoke.Invoke(idfCheckLib, idfCheckClz, null, new Object[] { idfUrl, false, idfCheckTelemetryHandler });
                }

                // This parameter object is created before the product instances so that the
                // ProductInstances and Services properties can be set on it further down.
                var idfClientParamsInstance = DynamicInvoke.Invoke(idfCheckLib, idfClientParamsClz, null, null, null, true);

                // Built inside the try, so a failure reading the command-line locale is also
                // caught and only logged.
                DeviceServiceMappedLocale loc = GetDeviceServiceMappedLocale();
                Array productInstanceArray = null;
                int i = 0;

                // The product instances and the FindSolutions call happen only when the signature
                // check on the common assembly passes. Otherwise the method ends without
                // requesting solutions.
                if (WinTrust.VerifyHPSignature(productInstanceLib))
                {
                    if (printers.Count > 0)
                    {
                        // The assembly is loaded so the array can be typed with its
                        // ProductInstance type. If that type cannot be found, Array.CreateInstance
                        // throws and the catch below ends the method.
                        Assembly hpCommonAssembly = Assembly.LoadFrom(productInstanceLib);
                        productInstanceArray = Array.CreateInstance(hpCommonAssembly.GetType(productInstanceClz), printers.Count);
                        Dictionary<string, string> productInstanceDict = new Dictionary<string, string>();
                        foreach (PrinterInfo printer in printers)
                        {
                            string printerIdString = "http://";
                            if (printer.DeviceType.ToLower().Contains("usb"))
                            {
                                printerIdString = "usb://";
                            }
                            printerIdString = printerIdString + printer.IpAddress + "?productline=" + printer.ProductLineCode
                                + "&ProductNumber=" + printer.ProductNumber + "&ProductName=" + printer.ProductName
                                + "&lc=" + loc.LanguageCode + "&cc=" + loc.CountryCode + "&client=RENROTOR";

                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("PrinterUtil - GetMessages() - ProductInstance: " + printerIdString + "&SerialNumber=" + printer.SerialNumber);
                            }

                            productInstanceDict[printerIdString.ToLower()] = printer.SerialNumber;
                            var productInstance = DynamicInvoke.Invoke(productInstanceLib, productInstanceClz, null, printerIdString + "&SerialNumber=" + printer.SerialNumber);
                            // i advances once per printer, so after the loop every slot in the
                            // array (sized printers.Count) is filled in list order.
                            productInstanceArray.SetValue(productInstance, i);
                            i++;
                        }

                        // Both properties have to be set on idfClientParamsInstance before the
                        // FindSolutions call below receives it.
                        DynamicInvoke.Invoke(idfCheckLib, idfClientParamsClz, "ProductInstances", productInstanceArray, idfClientParamsInstance, true); //Set our product instances into the IDF client params class
                        DynamicInvoke.Invoke(idfCheckLib, idfClientParamsClz, "Services", new string[] { "SFS", "OCV", "CQS" }, idfClientParamsInstance, true);   //Tell the IDF client what services we support: SSF Support Features Service plus Original Cartridge Validation and CarePack Quing Service.

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("PrinterUtil - GetMessages() - Start to get solutions");
                        }

                        DynamicInvoke.Invoke(idfCheckLib, idfCheckClz, "FindSolutions", idfClientParamsInstance, idfCheckerInstance, true);  //Now kick off the scan with our params and instance, passing true for asynchronous use
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in loading, version reading, signing or invocation ends the request
                // here, and it is only logged.
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("PrinterUtil - GetMessages() - Exception : " + e.Message);
                }
            }

        }

        /// <summary>
        /// Builds the locale sent to the solutions client from the LC and CC command-line values,
        /// both lowercased. Country cn forces language zh-hans, and tw or hk force zh-hant,
        /// whatever LC says; any other country keeps LC unchanged. For example, LC "EN" with CC
        /// "TW" gives language "zh-hant" and country "tw". A null LC or CC makes ToLower throw, and
        /// GetMessages' catch handles it.
        /// </summary>
        private static DeviceServiceMappedLocale GetDeviceServiceMappedLocale()
        {
            DeviceServiceMappedLocale loc = new DeviceServiceMappedLocale();
            string languageparam = CommandLineParser.LC.ToLower();
            string country_code = CommandLineParser.CC.ToLower();
            string language_code = languageparam;
            switch (country_code)
            {
                case "cn":
                    language_code = "zh-hans"; break;
                case "tw":
                    language_code = "zh-hant"; break;
                case "hk":
                    language_code = "zh-hant"; break;
            }
            loc.CountryCode = country_code;
            loc.LanguageCode = language_code;
            return loc;
        }


        /// <summary>
        /// Get the device list.
        /// </summary>
        /// <returns>Device list.</returns>
        private static List<PrinterInfo> GetProductList()
        {
            // Local devices live under HKEY_LOCAL_MACHINE, and the using block disposes the key on
            // every return path.
            using (RegistryKey LocalDevicesKey = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath))
            {
                if (LocalDevicesKey == null)
                {
                    // There are no devices detected.
                    return null;
                }

                // Get all of the locally attached devices
                String[] subKeyNames = LocalDevicesKey.GetSubKeyNames();
                // Returns null, not an empty list, when the key has no subkeys. It returns an
                // empty list when subkeys exist but all are reported removed.
                if (subKeyNames != null && subKeyNames.Length > 0)
                {
                    List<PrinterInfo> printerInfos = new List<PrinterInfo>();

                    // Each subkey name is the device serial number. It is later used to merge the
                    // lists, to name the device folder and to address the registry key.
                    foreach (String SerialNumber in subKeyNames)
                    {
                        using (RegistryKey DevicesSubKey = LocalDevicesKey.OpenSubKey(SerialNumber))
                        {
                            // The false argument marks these as local devices. The remote list
                            // passes true.
                            if (!DeviceDetection.DeviceIsRemoved(DevicesSubKey, false))
                            {
                                PrinterInfo printer = new PrinterInfo();

                                // Missing values default to an empty string. A device with no
                                // Location is still listed here, but DownloadLEDMFiles filters it
                                // out.
                                printer.IpAddress = (string)DevicesSubKey.GetValue("Location", "");
                                printer.ProductLineCode = (string)DevicesSubKey.GetValue("ProductLineCode", "");
                                printer.ProductName = (string)DevicesSubKey.GetValue("ProductName", "");
                                printer.ProductNumber = (string)DevicesSubKey.GetValue("ProductNumber", "");
                                printer.SerialNumber = SerialNumber;
                                printer.DeviceType = (string)DevicesSubKey.GetValue("DeviceType", "");

                                printer.IsRemote = false;

                                if (!string.IsNullOrEmpty(printer.ProductNumber))
                                {
                                    // Trims the product number at the first '#', so "ABC12A#B1H"
                                    // becomes "ABC12A". The cut happens only when index > 0, so a
                                    // value starting with '#' stays unchanged.
                                    int index = printer.ProductNumber.IndexOf("#");
                                    if (index > 0)
                                    {
                                        printer.ProductNumber = printer.ProductNumber.Substring(0, index);
                                    }
                                }

                                printerInfos.Add(printer);
                            }
                        }
                    }

                    return printerInfos;
                }
                return null;
            }
        }

        private static List<PrinterInfo> GetRemoteProductList()
        {
            // Mirrors GetProductList, but reads the per-user remote device list and marks each
            // entry IsRemote true.
            using (RegistryKey remoteDevicesKey = Registry.CurrentUser.OpenSubKey(CommonUtils.RemoteDevicesRegPath))
            {
                if (remoteDevicesKey == null)
                {
                    return null;
                }

                string[] subKeyNames = remoteDevicesKey.GetSubKeyNames();
                if (subKeyNames != null && subKeyNames.Length > 0)
                {
                    List<PrinterInfo> printerInfos = new List<PrinterInfo>();

                    foreach (String SerialNumber in subKeyNames)
                    {
                        using (RegistryKey DevicesSubKey = remoteDevicesKey.OpenSubKey(SerialNumber))
                        {
                            // The true argument marks these as remote devices for the removal
                            // check.
                            if (!DeviceDetection.DeviceIsRemoved(DevicesSubKey, true))
                            {
                                PrinterInfo printer = new PrinterInfo();

                                printer.IpAddress = (string)DevicesSubKey.GetValue("Location", "");
                                printer.ProductLineCode = (string)DevicesSubKey.GetValue("ProductLineCode", "");
                                printer.ProductName = (string)DevicesSubKey.GetValue("ProductName", "");
                                printer.ProductNumber = (string)DevicesSubKey.GetValue("ProductNumber", "");
                                printer.SerialNumber = SerialNumber;
                                printer.DeviceType = (string)DevicesSubKey.GetValue("DeviceType", "");

                                printer.IsRemote = true;

                                if (!string.IsNullOrEmpty(printer.ProductNumber))
                                {
                                    // Same '#' trimming rule as for local devices.
                                    int index = printer.ProductNumber.IndexOf("#");
                                    if (index > 0)
                                    {
                                        printer.ProductNumber = printer.ProductNumber.Substring(0, index);
                                    }
                                }

                                printerInfos.Add(printer);
                            }
                        }
                    }

                    return printerInfos;
                }

                return null;
            }
        }

        /// <summary>
        /// Set the ink level.
        /// </summary>
        /// <param name="serialNumber">Printer serial numbe.</param>
        /// <param name="isRemote">Flag the printer is remote printer.</param>
        private static void SetInkLevel(string serialNumber, bool isRemote, IRegistryHelper registryHelper)
        {
            // For each ink or toner cartridge, stores a registry value named type_label with data
            // "state:level", then appends the cartridges to the usage history.
            try
            {
                List<ProductConfig.InkToner> inks = GetCartridgesWithStatus(serialNumber);
                // An empty list (no file, no matching consumables, or a parse error) writes
                // nothing and leaves the history untouched.
                if (inks.Count > 0)
                {
                    List<ProductConfig.Cartridge> cartridges = new List<ProductConfig.Cartridge>();
                    foreach (ProductConfig.InkToner ink in inks)
                    {
                        string type = "ink";
                        // Only an exact "toner" keeps that prefix. "ink" and "inkcartridge" both
                        // map to "ink", so a black cartridge with state "ok" and level "45" is
                        // stored as ink_K = "ok:45".
                        if (ink.Type == "toner")
                        {
                            type = "toner";
                        }

                        if (isRemote)
                        {
                            // The device key path is the remote list path with the serial appended
                            // directly, opened writable. If that key is missing, SetValue throws,
                            // the catch below skips the rest of this printer's cartridges, and no
                            // history is written.
                            using (RegistryKey deviceKey = Registry.CurrentUser.OpenSubKey(CommonUtils.RemoteDevicesRegPath + serialNumber, true))
                            {
                                deviceKey.SetValue(type + "_" + ink.Cartridge.N, ink.Cartridge.S + ":" + ink.Cartridge.L);
                            }
                        }
                        else
                        {
                            registryHelper.SetValueForDevice(serialNumber, (type + "_" + ink.Cartridge.N), (ink.Cartridge.S + ":" + ink.Cartridge.L));
                        }

                        cartridges.Add(ink.Cartridge);
                    }

                    // The history is updated only after every cartridge value has been written.
                    BuildInkLevelHistory(serialNumber, cartridges);
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetInkLevel method:" + e.Message);
                }
            }
        }
        /// <summary>
        /// Get the ink level.
        /// </summary>
        /// <param name="serialNumber">Printer serial numbe.</param>
        /// <returns>Ink level.</returns>
        internal static string GetInkLevel(RegistryKey deviceKey, string serialNumber)
        {
            // Rebuilds the cartridge list from the values SetInkLevel stored and returns it
            // serialized, or null when none are found or any error occurs. Only these twelve fixed
            // names are read, so labels outside them are never returned.
            try
            {
                List<string> keys = new List<string>();
                keys.Add("ink_C");
                keys.Add("ink_CMY");
                keys.Add("ink_K");
                keys.Add("ink_M");
                keys.Add("ink_pK");
                keys.Add("ink_Y");
                keys.Add("toner_C");
                keys.Add("toner_CMY");
                keys.Add("toner_K");
                keys.Add("toner_M");
                keys.Add("toner_pK");
                keys.Add("toner_Y");
                ProductConfig.InkLevelsHistory levelHistory = new ProductConfig.InkLevelsHistory();
                levelHistory.C = new List<ProductConfig.Cartridge>();
                foreach (string key in keys)
                {
                    // A default of "" turns a missing value into a skip instead of a null.
                    string value = deviceKey.GetValue(key, "").ToString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        int keyIndex = key.IndexOf("_");
                        // The split is at the first ':'. "ok:45" gives S "ok" and L "45". A value
                        // without ':' makes the S substring throw, and the whole method returns
                        // null.
                        int valueIndex = value.IndexOf(":");
                        ProductConfig.Cartridge cartridge = new ProductConfig.Cartridge();
                        // The label is everything after the first underscore, so "toner_pK" gives
                        // "pK".
                        cartridge.N = key.Substring(keyIndex + 1, key.Length - keyIndex - 1);
                        cartridge.L = value.Substring(valueIndex + 1, value.Length - valueIndex - 1);
                        cartridge.S = value.Substring(0, valueIndex);
                        levelHistory.C.Add(cartridge);
                    }
                }

                if (levelHistory.C.Count > 0)
                {
                    // The date comes from the consumables file's last write time as an en-US short
                    // date (month/day/year). It is not the time the registry values were read.
                    levelHistory.D = File.GetLastWriteTime(CommonUtils.DevicesFilePath + serialNumber + "\\ConsumableConfigDyn.xml").ToString("d", new CultureInfo("en-US"));
                    return SerializeUtil.Serialize<ProductConfig.InkLevelsHistory>(levelHistory);
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetInkLevel method: " + e.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Get ink and toners with status from ConsumableConfigDyn.xml
        /// </summary>
        /// <param name="serialNumber">serial number</param>
        /// <returns>Ink/toner list</returns>
        private static List<ProductConfig.InkToner> GetCartridgesWithStatus(string serialNumber)
        {
            // Always returns a list, never null. It is empty when the file is missing or
            // unparsable, and it keeps any items added before an exception.
            List<ProductConfig.InkToner> inks = new List<ProductConfig.InkToner>();

            try
            {
                XmlNamespaceManager nsmgr = null;
                // nsmgr is filled through ref, so the "dd:" lookups below use the prefixes
                // declared on this file's root element.
                XmlNodeList consumableInfos = GetNodeListFromDynFile(serialNumber, ref nsmgr);
                if (consumableInfos != null)
                {
                    foreach (XmlNode consumableInfo in consumableInfos)
                    {
                        // Only consumables that report a percentage remaining are considered.
                        // Others are skipped even if they are ink.
                        XmlNode remainingNode = consumableInfo.SelectSingleNode("dd:ConsumablePercentageLevelRemaining", nsmgr);
                        if (remainingNode != null)
                        {
                            // Lowercased so that "Ink", "InkCartridge" and "Toner" all match the
                            // filter below. A missing type element becomes "" and is rejected.
                            string type = consumableInfo.SelectSingleNode("dd:ConsumableTypeEnum", nsmgr) != null ? consumableInfo.SelectSingleNode("dd:ConsumableTypeEnum", nsmgr).InnerText.ToLower() : "";
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("Type of Consumable is " + type);
                            }

                            if (type == "ink" || type == "inkcartridge" || type == "toner")
                            {
                                ProductConfig.InkToner item = new ProductConfig.InkToner();
                                item.Type = type;
                                item.Cartridge = new ProductConfig.Cartridge();
                                // The level is lowercased text. A missing label or state becomes
                                // "", which SetInkLevel would store as a value named "ink_" or
                                // with data like ":45".
                                item.Cartridge.L = remainingNode.InnerText.ToLower();
                                item.Cartridge.N = consumableInfo.SelectSingleNode("dd:ConsumableLabelCode", nsmgr) != null ? consumableInfo.SelectSingleNode("dd:ConsumableLabelCode", nsmgr).InnerText : "";
                                item.Cartridge.S = consumableInfo.SelectSingleNode("dd:ConsumableLifeState/dd:ConsumableState", nsmgr) != null ? consumableInfo.SelectSingleNode("dd:ConsumableLifeState/dd:ConsumableState", nsmgr).InnerText : "";

                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("the Consumable is ink/toner : N = " + item.Cartridge.N + ", L = " + item.Cartridge.L + ", S = " + item.Cartridge.S);
                                }

                                inks.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetInksWithStatus method: " + e.Message);
                }
            }

            return inks;
        }

        /// <summary>
        /// Adds one dated ink-level entry to the device's UsageHistory.json, creating the file if
        /// needed. The same file also holds paper counts, so each builder reads the whole file,
        /// changes only its own list and rewrites it. Because SetInkLevel runs before SetPaperCount
        /// for each printer, the paper builder reads the file the ink builder just wrote.
        /// </summary>
        private static void BuildInkLevelHistory(string serialNumber, List<ProductConfig.Cartridge> cartridges)
        {
            try
            {
                string path = CommonUtils.DevicesFilePath + serialNumber + "\\UsageHistory.json";
                ProductConfig.UsageInfoHistory history;
                // The time of day is dropped by the short-date format, so at most one entry per
                // file date can be appended.
                string date = File.GetLastWriteTime(CommonUtils.DevicesFilePath + serialNumber + "\\ConsumableConfigDyn.xml").ToString("d", new CultureInfo("en-US"));
                if (File.Exists(path))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Start to update the ink usage history.");
                    }

                    // Assumes the stored JSON contains a UsageHistory object. If it doesn't, the
                    // null access is caught below and the file is not rewritten.
                    history = SerializeUtil.Deserialize<ProductConfig.UsageInfoHistory>(File.ReadAllText(path));
                    if (history.UsageHistory.InkLevels == null)
                    {
                        history.UsageHistory.InkLevels = new List<ProductConfig.InkLevelsHistory>();
                    }

                    if (history.UsageHistory.InkLevels.Count == 0)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Add the new InkLevels node and history.");
                        }
                        history.UsageHistory.InkLevels.Add(new ProductConfig.InkLevelsHistory { D = date, C = cartridges });
                    }
                    else
                    {
                        // Only the last entry is compared, which assumes the entries are in
                        // ascending date order. If the last entry and the new date are the same
                        // day, they parse as equal and nothing is added, even when the levels
                        // changed.
                        DateTime latestTime = Convert.ToDateTime(history.UsageHistory.InkLevels.Last().D, new CultureInfo("en-US"));
                        if (Convert.ToDateTime(date, new CultureInfo("en-US")) > latestTime)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("Add the new ink level history.");
                            }
                            history.UsageHistory.InkLevels.Add(new ProductConfig.InkLevelsHistory { D = date, C = cartridges });
                        }
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Create UsageHistory.json file and add ink level history.");
                    }

                    // A brand-new file records the serial number and starts with just this ink
                    // entry. Its PaperCounts stay unset until BuildPaperCountsHistory adds them.
                    history = new ProductConfig.UsageInfoHistory();
                    history.UsageHistory = new ProductConfig.UsageInfo();
                    history.UsageHistory.InkLevels = new List<ProductConfig.InkLevelsHistory>();
                    history.UsageHistory.PrinterSerial = serialNumber;
                    history.UsageHistory.InkLevels.Add(new ProductConfig.InkLevelsHistory { D = date, C = cartridges });
                }

                string jsonString = SerializeUtil.Serialize<ProductConfig.UsageInfoHistory>(history);
                // WriteAllText replaces the whole file with the updated object.
                File.WriteAllText(path, jsonString);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in BuildInkLevelHistory method: " + e.Message);
                }
            }
        }


        /// <summary>
        /// Loads the device's consumables XML and returns its ConsumableInfo children, or null when
        /// the file is missing or anything fails. Through nsmgr it hands the caller a namespace
        /// manager built from the root element's attributes.
        /// </summary>
        private static XmlNodeList GetNodeListFromDynFile(string serialNumber, ref XmlNamespaceManager nsmgr)
        {
            XmlNodeList nodeList = null;

            try
            {
                string consumableConfigDynPath = CommonUtils.DevicesFilePath + serialNumber + "\\ConsumableConfigDyn.xml";
                if (!File.Exists(consumableConfigDynPath))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("ConsumableConfigDyn.xml file not exist for " + serialNumber);
                    }
                    // nsmgr is left as the caller passed it, which is null in both callers. They
                    // check for a null list before using it.
                    return nodeList;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(consumableConfigDynPath);

                nsmgr = new XmlNamespaceManager(doc.NameTable);

                // Each root attribute's value is registered under the text after its first colon,
                // so xmlns:dd="..." binds prefix dd. Every root attribute is registered this way,
                // not only namespace declarations.
                foreach (XmlAttribute attr in doc.DocumentElement.Attributes)
                {
                    string attrName = "ccdyn";
                    try
                    {
                        // A name with no colon (such as a plain xmlns default declaration) gives a
                        // one-element array. Indexing [1] then throws, and the prefix stays
                        // "ccdyn", so the default namespace becomes reachable as ccdyn.
                        attrName = attr.Name.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[1];
                    }
                    catch (Exception e)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Exception when trying to get prefix 'ccdyn' for " + serialNumber + ": " + e.Message);
                        }
                    }

                    nsmgr.AddNamespace(attrName, attr.Value);
                }

                // Matches only direct children of the root element, in the namespace bound to
                // ccdyn.
                nodeList = doc.DocumentElement.SelectNodes("ccdyn:ConsumableInfo", nsmgr);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetNodeListFromDynFile method: " + e.Message);
                }
            }

            return nodeList;
        }
        /// <summary>
        /// Set the paper count.
        /// </summary>
        /// <param name="serialNumber">Printer serial numbe.</param>
        /// <param name="isRemote">Flag the printer is remote printer.</param>
        private static string SetPaperCount(string serialNumber, bool isRemote, IRegistryHelper registryHelper)
        {
            string paperCount = "0";
            try
            {
                string path = CommonUtils.DevicesFilePath + serialNumber + "\\ProductUsageDyn.xml";
                if (File.Exists(path))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(path);

                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                    // Same prefix rule as GetNodeListFromDynFile: the text after the colon becomes
                    // the prefix, and "ccdyn" is the fallback for names without one.
                    foreach (XmlAttribute attr in doc.DocumentElement.Attributes)
                    {
                        string attrName = "ccdyn";
                        try
                        {
                            attrName = attr.Name.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[1];
                        }
                        catch (Exception e)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("Exception when trying to get prefix 'ccdyn' for printer " + serialNumber + " : " + e.Message);
                            }
                        }

                        nsmgr.AddNamespace(attrName, attr.Value);
                    }

                    XmlNodeList nodeList = doc.SelectNodes("pudyn:ProductUsageDyn/pudyn:PrinterSubunit/dd:TotalImpressions", nsmgr);
                    if (nodeList != null && nodeList.Count > 0)
                    {
                        // Only the first match is used, and its text is stored as-is with no
                        // numeric check.
                        paperCount = nodeList[0].InnerText;

                        if (isRemote)
                        {
                            // As in SetInkLevel, a missing remote device key makes SetValue throw.
                            // The catch then skips the history update.
                            using (RegistryKey deviceKey = Registry.CurrentUser.OpenSubKey(CommonUtils.RemoteDevicesRegPath + serialNumber, true))
                            {
                                deviceKey.SetValue("pCount", paperCount);
                            }
                        }
                        else
                        {
                            registryHelper.SetValueForDevice(serialNumber, "pCount", paperCount);
                        }

                        // The history is updated only after the registry write succeeds.
                        BuildPaperCountsHistory(serialNumber, paperCount);

                        return paperCount;
                    }
                }
                else {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Printer [" + serialNumber + "] : No ProductUsageDyn.xml file.");
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetPaperCount method:" + e.Message);
                }
            }

            return string.Empty;
        }
        /// <summary>
        /// Get the paper count.
        /// </summary>
        /// <param name="serialNumber">Printer serial numbe.</param>
        /// <returns>Paper count.</returns>
        internal static string GetPaperCount(RegistryKey deviceKey)
        {
            // Returns the string SetPaperCount stored, or null when pCount has never been written.
            return (string)deviceKey.GetValue("pCount", null);
        }

        /// <summary>
        /// Mirrors BuildInkLevelHistory for impression counts, in the same UsageHistory.json, but
        /// dated by the usage XML's last write time. The same rule applies: at most one entry per
        /// day, and only when newer than the last entry.
        /// </summary>
        private static void BuildPaperCountsHistory(string serialNumber, string paperCount)
        {
            try
            {
                string path = CommonUtils.DevicesFilePath + serialNumber + "\\UsageHistory.json";
                ProductConfig.UsageInfoHistory history;

                string date = File.GetLastWriteTime(CommonUtils.DevicesFilePath + serialNumber + "\\ProductUsageDyn.xml").ToString("d", new CultureInfo("en-US"));
                if (File.Exists(path))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Start to update the  paper usage history.");
                    }

                    // The file may have just been created by BuildInkLevelHistory with no
                    // PaperCounts list, which is why null is handled below.
                    history = SerializeUtil.Deserialize<ProductConfig.UsageInfoHistory>(File.ReadAllText(path));
                    if (history.UsageHistory.PaperCounts == null)
                    {
                        history.UsageHistory.PaperCounts = new List<ProductConfig.Capacity>();
                    }

                    if (history.UsageHistory.PaperCounts.Count == 0)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Add the new PaperCounts node and history.");
                        }
                        history.UsageHistory.PaperCounts.Add(new ProductConfig.Capacity { D = date, C = paperCount });
                    }
                    else
                    {
                        // As with ink levels, only the last stored entry's date is compared. A
                        // same-day count is not recorded even if it changed.
                        DateTime latestTime = Convert.ToDateTime(history.UsageHistory.PaperCounts.Last().D, new CultureInfo("en-US"));
                        if (Convert.ToDateTime(date, new CultureInfo("en-US")) > latestTime)
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("Add the new papercounts history.");
                            }
                            history.UsageHistory.PaperCounts.Add(new ProductConfig.Capacity { D = date, C = paperCount });
                        }
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Create UsageHistory.json file and add paper count history");
                    }

                    history = new ProductConfig.UsageInfoHistory();
                    history.UsageHistory = new ProductConfig.UsageInfo();
                    history.UsageHistory.PaperCounts = new List<ProductConfig.Capacity>();
                    history.UsageHistory.PrinterSerial = serialNumber;
                    history.UsageHistory.PaperCounts.Add(new ProductConfig.Capacity { D = date, C = paperCount });
                }

                string jsonString = SerializeUtil.Serialize<ProductConfig.UsageInfoHistory>(history);
                File.WriteAllText(path, jsonString);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in BuildPaperCountsHistory method: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Set MASL.
        /// </summary>
        /// <param name="serialNumber">Printer serial number.</param>
        /// <param name="isRemote">Remote or not.</param>
        public static void SetMasl(string serialNumber, bool isRemote, IRegistryHelper registryHelper)
        {
            // Derives a "0"/"1" subscription flag from the same consumables XML used for ink
            // levels and stores it as Masl.
            try
            {
                XmlNamespaceManager nsmgr = null;
                XmlNodeList nodeList = GetNodeListFromDynFile(serialNumber, ref nsmgr);
                if (nodeList != null)
                {
                    bool isInkToner = false;
                    string isMasl = "0";
                    foreach (XmlNode node in nodeList)
                    {
                        // Only consumables whose type starts with "ink" (including "inkcartridge")
                        // are checked; toner is skipped. A missing type element makes the
                        // null-conditional comparison false.
                        if (node.SelectSingleNode("dd:ConsumableTypeEnum", nsmgr)?.InnerText.ToLower().StartsWith("ink") == true)
                        {
                            // A node counts only when it has an IsSubscription element. The first
                            // one whose text is "true" in any case sets "1" and ends the loop. For
                            // example, ink nodes reporting "false" then "TRUE" give "1", while all
                            // "false" gives "0".
                            XmlNode infoNode = node.SelectSingleNode("dd:ConsumableLifeState/dd:IsSubscription", nsmgr);
                            if (infoNode != null)
                            {
                                isInkToner = true;
                                if (infoNode.InnerText.ToUpper() == "TRUE")
                                {
                                    isMasl = "1";
                                    break;
                                }
                            }
                        }
                    }

                    // When no ink consumable has an IsSubscription element, nothing is written, so
                    // any earlier Masl value stays as it was.
                    if (isInkToner)
                    {
                        if (isRemote)
                        {
                            using (RegistryKey deviceKey = Registry.CurrentUser.OpenSubKey(CommonUtils.RemoteDevicesRegPath + serialNumber, true))
                            {
                                deviceKey.SetValue("Masl", isMasl);
                            }
                        }
                        else
                        {
                            registryHelper.SetValueForDevice(serialNumber, "Masl", isMasl);
                        }

                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("PrinterUtil - SetMasl() - masl flag for printer " + serialNumber + ": " + isMasl.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("PrinterUtil - SetMasl() - Exception (" + serialNumber + "): " + e.Message);
                }
            }
        }
        /// <summary>
        /// Get MASL.
        /// </summary>
        /// <param name="deviceKey"></param>
        /// <returns>Return Masl</returns>
        public static string GetMasl(RegistryKey deviceKey)
        {
            // Returns the "0" or "1" stored by SetMasl, or null when it was never written.
            return (string)deviceKey.GetValue("Masl", null);
        }
        #endregion
    }
    /// <summary>
    /// One printer read from a registry device subkey. SerialNumber is the subkey name and the key
    /// for merging and for per-device paths. IpAddress holds the "Location" value. IsRemote chooses
    /// between the per-user remote key and registryHelper when values are written.
    /// </summary>
    public class PrinterInfo
    {
        public string ProductLineCode { get; set; }
        public string ProductNumber { get; set; }
        public string ProductName { get; set; }
        public string SerialNumber { get; set; }
        public string IpAddress { get; set; }
        public string DeviceType { get; set; }
        public bool IsRemote { get; set; }
    }
}
