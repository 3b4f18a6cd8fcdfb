/*
 * Builds a comma-separated list of the diagnostics that can be offered for one device. The first
 * call to GetAvailableDiags runs Load, which reads HPSF_Config.xml from the application folder,
 * keeps resources that have a Title and a Name and pass Resource.IsValid, stores them in the
 * shared static _resources, and captures device serial numbers from the registry into HKLM_SN_List
 * and HKCU_SN_List. Each call then checks the serial against the local or remote list, filters
 * resources with Resource.IsValidForDevice, keeps those whose category matches the product type,
 * drops those that need a target or the Internet, and appends per-resource history read from the
 * registry. The loaded state is static, shared by every instance, and is not reloaded after the
 * first call.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Web;

namespace RENROTOR.Utils
{
    /// <summary>
    /// A controller class to provide information for RENROTOR 9
    /// </summary>
    internal class AvailableDiagsUtil9 : IAvailableDiagsUtil
    {
        /// <summary>
        /// Names of the subkeys under CommonUtils.RemoteDevicesRegPath in the current-user hive,
        /// consulted only for remote devices. It stays null when that key is missing, so then no
        /// remote device passes the check.
        /// </summary>
        internal static List<String> HKCU_SN_List { get; set; }

        /// <summary>
        /// Names of the subkeys under CommonUtils.LocalDevicesRegPath in the local-machine hive,
        /// consulted for local devices. The list always starts with an empty string, so an empty
        /// serial passes the local check.
        /// </summary>
        internal static List<String> HKLM_SN_List { get; set; }

        #region IAvailableDiagsUtil Members
        /// <summary>
        /// 2021-04-12
        /// Get Available Diagnostics for one device
        /// </summary>
        /// <param name="serialNumber">Device serial number</param>
        /// <param name="productType">Product type</param>
        /// <param name="isRemote">Whether it is a remote device or not</param>
        /// <param name="productLineCode">Product line code which will replace the serialNumber when not empty, e.g., E4DB before global replacement;ProductLineCodeUtils.Instance.GetProductLineCode(SN)</param>
        /// <returns>Available Diagnostics in format: Diag1,Diag2</returns>
        public string GetAvailableDiags(string serialNumber, string productType, bool isRemote, string productLineCode = null)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("AvailableDiagsUtils9 - GetAvailableDiags() - Entry (SN = " + serialNumber + ", productType = " + productType + ", isRemote = " + isRemote.ToString() + ")", DebugLog.IndentType.None);
            }

            try
            {
                // Load once
                if (!_loaded)
                {
                    // Load sets _loaded before it reads anything, so a missing or broken config is
                    // not retried. _resources then stays empty and every later call returns null.
                    Load();
                }

                // Maps the product type code to the category text that resources are matched
                // against. Any code not listed leaves the prefix empty, so only resources with an
                // empty Category element can match. The computer fallback below does not apply in
                // that case.
                string prefix = string.Empty;
                switch (productType)
                {
                    case "1":
                        prefix = "Printer_Diagnostics";    // HP Printer/Scanner
                        break;
                    case "2":
                    case "3":
                    case "5":
                        prefix = "HPPC_Diagnostics";    // HP Computer
                        break;
                    case "4":
                        prefix = "Mobile_Diagnostics";  // HP Mobile
                        break;
                    case "6":
                        prefix = "Monitor_Diagnostics";    // HP Monitor
                        break;
                    case "7":
                        prefix = "Scanner_Diagnostics";    // HP Scanner
                        break;
                    default:
                        break;
                }

                List<Resource> filteredDiags = new List<Resource>();
                // Returns null when the serial is not in the device list for its side (remote or
                // local). An empty list is treated the same way.
                List<Resource> resources = GetResourcesForDevice(serialNumber, isRemote, productLineCode);
                if (resources == null || resources.Count == 0)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("AvailableDiagsUtils9 - GetAvailableDiags() - No resources are available for device " + serialNumber, DebugLog.IndentType.None);
                    }
                    return null;
                }
                //Parse resources and filter the ones related to this device
                for (int i = 0; i < resources.Count; i++)
                {
                    bool categoryAdded = false;
                    Resource resource = resources[i];
                    for (int j = 0; j < resource.Categories.Count; j++)
                    {
                        //To filter resources by category, Ex: Printer_Diagnostics
                        if (String.Compare(resource.Categories[j], prefix, true) == 0)
                        {
                            filteredDiags.Add(resource);
                            categoryAdded = true;
                        }
                    }

                    /* 10/26/2012 - Additional logic to find HPPC diagnostic */
                    /* 06/21/2013 - To fix a problem that when more than 3 HPPC diagnostics are in the list */
                    //Hardware Diags for HP Printers are not conposed with "Printer" or "HPPC" as category
                    //Treat them as typeof(HPPC) and added them to the list if user click HPPC_Diagnostics
                    if (!categoryAdded)
                    {
                        // This fallback runs only for the computer prefix. It takes any resource
                        // of Type "Diagnostic" whose categories do not contain the exact text
                        // "Printer_Diagnostics". List.Contains compares exactly, unlike the
                        // case-insensitive match above.
                        if (String.Compare(prefix, "HPPC_Diagnostics", true) == 0 &&
                            String.Compare(resource.Type, "Diagnostic", true) == 0 &&
                            !resource.Categories.Contains("Printer_Diagnostics"))
                        {
                            filteredDiags.Add(resource);
                        }
                    }
                }

                if (filteredDiags.Count == 0)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("AvailableDiagsUtils9 - GetAvailableDiags() - No diags are available!", DebugLog.IndentType.None);
                    }
                    return null;
                }

                //Log the filtered diags
                StringBuilder strDiags = new StringBuilder();
                for (int i = 0; i < filteredDiags.Count; i++)
                {
                    // Produces log text such as "(1) A; (2) B; ". It is built even when debug
                    // logging is off.
                    strDiags.Append(String.Format("({0}) {1}; ", i + 1, filteredDiags[i].Name));
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AvailableDiagsUtils9 - GetAvailableDiags() - Available diags (SN = " + serialNumber + "): " + strDiags.ToString(), DebugLog.IndentType.None);
                }

                //Check each diag in [HKLM\Software\HP\HPActiveSupport\Resources\{Name}]
                StringBuilder strTools = new StringBuilder();
                foreach (Resource resource in filteredDiags)
                {
                    //TargetSpecific not supported
                    if (resource.Target != "0")
                    {
                        // Any Target text other than exactly "0" skips the resource. Load supplies
                        // "0" when the element is absent.
                        continue;
                    }

                    //Diags that need Internet are not shown
                    if (resource.Internet != "0")
                    {
                        // Same rule for Internet: only the exact text "0" keeps the resource. A
                        // missing element defaults to "0".
                        continue;
                    }

                    //Check lastrun/state/result in [HKLM\Software\HP\HPActiveSupport\Resources\{Name}] after validity checking
                    //Support sending diag to PSAT with lastrun/state/result
                    StringBuilder sbHistory = new StringBuilder();
                    // The per-resource key is Software\, then the segment returned by
                    // CommonUtils.Set64BitPath, then the Resources path and the resource Name.
                    // When the key is absent, the history stays empty.
                    using (RegistryKey regKeyIndividualResources = Registry.LocalMachine.OpenSubKey(@"Software\" + CommonUtils.Set64BitPath() + @"HP\HPActiveSupport\Resources\" + resource.Name))
                    {
                        if (regKeyIndividualResources != null)
                        {
                            // The history suffix is built in a fixed order with no separators:
                            // "SD" if StateDataSupport is "true" in any case, then the URL-encoded
                            // LastRun, then OverallResult as an integer. For example,
                            // StateDataSupport "True", LastRun "a b" and OverallResult 2 give
                            // "SDa+b2".
                            string regValueStateData = (string)regKeyIndividualResources.GetValue("StateDataSupport", string.Empty);
                            if (String.Compare(regValueStateData, "true", true) == 0)
                            {
                                sbHistory.Append("SD");
                            }

                            string lastRun = (string)regKeyIndividualResources.GetValue("LastRun", string.Empty);
                            if (!string.IsNullOrEmpty(lastRun))
                            {
                                sbHistory.Append(HttpUtility.UrlEncode(lastRun));
                            }

                            object overallResult = regKeyIndividualResources.GetValue("OverallResult", null);
                            if (overallResult != null)
                            {
                                sbHistory.Append(Convert.ToInt32(overallResult));
                            }
                        }
                    }

                    // A resource with no history is written as ",Name". Otherwise it is written as
                    // ",Name_History", for example ",Diag_SDa+b2".
                    if (String.IsNullOrEmpty(sbHistory.ToString()))
                    {
                        strTools.Append("," + resource.Name);
                    }
                    else
                    {
                        strTools.Append("," + resource.Name + "_" + sbHistory);
                    }
                }

                // Every entry starts with a comma, so the first character is dropped. For example,
                // ",A,B_SD" becomes "A,B_SD". When every filtered resource was skipped, the
                // builder is empty and the method falls through to return null.
                string strDrvTool = strTools.ToString();
                if (!String.IsNullOrEmpty(strDrvTool))
                {
                    //Remove the first ","
                    string tmpDiags = strDrvTool.Substring(1);
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("AvailableDiagsUtil9 - GetAvailableDiags() - Formated available diags: " + tmpDiags, DebugLog.IndentType.None);
                    }
                    return tmpDiags;
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the try block is logged and swallowed. The caller gets
                // null, the same as when no diagnostics are found.
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AvailableDiagsUtil9 - GetAvailableDiags() - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }

            //No validation diags
            return null;
        }
        #endregion

        /// <summary>
        /// Fills both serial lists from the registry. Load calls this once, so devices registered
        /// after that first load are not seen by later calls. An exception while reading the local
        /// key also stops the remote list from being built.
        /// </summary>
        private static void GetDeviceSNFullList()
        {
            HKLM_SN_List = new List<string>();
            // The empty entry is added before the registry is read, so it is present even when the
            // local key is missing or the read fails.
            HKLM_SN_List.Add("");

            try
            {
                RegistryKey regKeyLocalDevice = Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath);
                if (regKeyLocalDevice != null)
                {
                    string[] regSubKeyNames = regKeyLocalDevice.GetSubKeyNames();
                    if (regSubKeyNames != null)
                    {
                        foreach (string regKeyName in regSubKeyNames)
                        {
                            HKLM_SN_List.Add(regKeyName);
                        }
                    }
                }

                // Remote devices
                var remoteDevice = Registry.CurrentUser.OpenSubKey(CommonUtils.RemoteDevicesRegPath);
                if (remoteDevice != null)
                {
                    // A new remote list is created only when the remote key exists. Otherwise the
                    // property keeps its previous value.
                    HKCU_SN_List = new List<string>();
                    string[] regSubKeyNames = remoteDevice.GetSubKeyNames();
                    if (regSubKeyNames != null)
                    {
                        foreach (string regKeyName in regSubKeyNames)
                        {
                            HKCU_SN_List.Add(regKeyName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AvailableDiagsUtil9 - GetDeviceSNFullList() - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
        }

        #region Private methods
        // Private fields
        static bool _loaded = false;
        /// <summary>
        /// Holds every valid resource parsed from the config. It is shared by all instances and all
        /// calls, and GetResourcesForDevice filters it per device.
        /// </summary>
        static List<Resource> _resources = new List<Resource>();

        /// <summary>
        /// 2021-04-12 Load relative information from HPSF_Config.xml
        /// </summary>
        private static void Load()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("AvailableDiagsUtil9 - Load() - Entry", DebugLog.IndentType.None);
            }

            // The flag is set first, so an early return below still counts as loaded.
            _loaded = true;

            XmlDocument xmlDoc = null;
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HPSF_Config.xml");
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("AvailableDiagsUtil9 - Load() - To load: " + fileName, DebugLog.IndentType.None);
            }

            if (File.Exists(fileName))
            {
                xmlDoc = new XmlDocument();
                // With no resolver, external resources referenced from the XML, such as DTDs or
                // external entities, are not fetched.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(File.ReadAllText(fileName));
            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AvailableDiagsUtil9 - Load() - Error: Can't find HPSF_Config.xml in the same folder of RENROTOR.exe!", DebugLog.IndentType.None);
                }
                return; // No HPSF_Config.xml exist
            }

            // The XmlNodeList indexer returns null when the list is empty, so a config without
            // this path is caught by the null check below.
            XmlNode troubleshootNode = xmlDoc.SelectNodes("/HPSF_CONFIG/TROUBLESHOOT")[0];
            if (troubleshootNode == null)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AvailableDiagsUtil9 - Load() - Error: No /HPSF_CONFIG/TROUBLESHOOT node!", DebugLog.IndentType.None);
                }
                return; // No /HPSF_CONFIG/TROUBLESHOOT exist
            }

            XmlNodeList resourceNodes = troubleshootNode.SelectNodes("Resource");
            if (resourceNodes == null)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AvailableDiagsUtil9 - Load() -  Error: No Resource node!", DebugLog.IndentType.None);
                }
                return; // No Resource node exist
            }

            //Get real SNs from registry
            GetDeviceSNFullList();

            // The serial lists are filled only after the config passes the node checks above. If
            // any of those checks returns early, both lists stay null and GetResourcesForDevice
            // rejects every device.
            foreach (XmlNode resourceNode in resourceNodes)
            {
                //Won't show a resource if no title e.g., WinMigRPC/WinEmbedRPC/WinEmbedCCCLoader/WinSetupLoader/WinRecoveryLoader/WinMigLoader/WinFLLoader
                // UMWWS_Diags declared hide; UMWWan_Diags declared internal; UMWEmbedMemorySize declared no title
                if (resourceNode["Title"] == null)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(String.Format("AvailableDiagsUtil9 - Load() -  Resource ({0}) without a Title. Don't show it!", resourceNode["Name"]?.InnerText), DebugLog.IndentType.None);
                    }
                    continue;
                }

                Resource resource = new Resource();
                // A missing Name element is turned into an empty string, which the next check
                // rejects.
                resource.Name = resourceNode["Name"] != null ? resourceNode["Name"].InnerText : "";
                //Resource Name required
                if (String.IsNullOrEmpty(resource.Name))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("AvailableDiagsUtil9 - Load() -  Error: Resource without a Name!", DebugLog.IndentType.None);
                    }
                    continue;
                }
                resource.Type = resourceNode["Type"] != null ? resourceNode["Type"].InnerText : "";
                //RENROTOR/BasekitRENROTOR.dll, no command provided for bundled diags e.g., HPQuery_Usage
                resource.Command = resourceNode["Command"] != null ? resourceNode["Command"].InnerText : "";
                // Only Path and the non-registry Child entries get their environment variables
                // resolved. Command is kept as raw text.
                resource.Path = resourceNode["Path"] != null ? GetExecutablePath(resourceNode["Path"].InnerText) : "";
                // Internet, RemoteSupport and Target default to "0" when absent. GetAvailableDiags
                // keeps a resource only when Target and Internet are exactly "0".
                resource.Internet = resourceNode["Internet"] != null ? resourceNode["Internet"].InnerText : "0";
                resource.RemoteSupport = resourceNode["RemoteSupport"] != null ? resourceNode["RemoteSupport"].InnerText : "0";
                resource.Target = resourceNode["Target"] != null ? resourceNode["Target"].InnerText : "0"; //Global value
                resource.Children = new List<string>();
                //HP_DiagnosticsOverview has one child node "<Child>HPPC3</Child>"
                foreach (XmlNode childNode in resourceNode.SelectNodes("Child"))
                {
                    // Child text containing "REG:" is stored unchanged. All other child text is
                    // treated as a path and resolved.
                    if (childNode.InnerText.Contains("REG:"))
                    {
                        resource.Children.Add(childNode.InnerText);
                    }
                    else
                    {
                        resource.Children.Add(GetExecutablePath(childNode.InnerText));
                    }
                }
                //check the validity and add it to the list
                if (resource.IsValid())
                {
                    resource.Categories = new List<string>();
                    //Add if Category matched, ex: Printer_Diagnostics
                    foreach (XmlNode categoryNode in resourceNode.SelectNodes("Category"))
                    {
                        // Category text is trimmed, so surrounding whitespace in the XML does not
                        // prevent a match.
                        String category = categoryNode.InnerText.Trim();
                        resource.Categories.Add(category);
                    }
                    _resources.Add(resource);
                }
            }

            if (_resources.Count > 0)
            {
                // Produces a numbered log list in the same "(n) Name; " form that
                // GetAvailableDiags uses.
                StringBuilder strDiags = new StringBuilder();
                for (int i = 0; i < _resources.Count; i++)
                {
                    strDiags.Append(String.Format("({0}) {1}; ", i + 1, _resources[i].Name));
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AvailableDiagsUtil9 - Load() -  Resources loaded: " + strDiags.ToString(), DebugLog.IndentType.None);
                }

            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AvailableDiagsUtil9 - Load() -  No Resources are loaded!", DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// 2021-04-15 Get the path with variables resolved
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static String GetExecutablePath(String path)
        {
            // Replaces each %NAME% of a defined environment variable with its value, ignoring
            // case. For example, "%SystemDrive%\Tools" with SystemDrive "C:" becomes "C:\Tools".
            // Unknown %X% tokens are left unchanged. Any exception, including a null path, returns
            // an empty string.
            try
            {
                if (path.Equals(""))
                {
                    return "";
                }

                //Variables  - Resolve all environment variables
                //e.g., %ProgramFiles%, %PREINSTALL_OS_ROOT%, %SystemDrive%
                System.Collections.IDictionary allEnvVars = System.Environment.GetEnvironmentVariables();
                foreach (string envVar in allEnvVars.Keys)
                {
                    // The while loop replaces every occurrence of the same variable, not just the
                    // first one.
                    while (path.ToLower().Contains("%" + envVar.ToLower() + "%"))
                    {
                        int index = path.ToLower().IndexOf("%" + envVar.ToLower() + "%");
                        // Adding the variable name's length plus 2 skips both percent signs. For
                        // example, "%Temp%" spans 4 + 2 = 6 characters.
                        path = path.Substring(0, index) + allEnvVars[envVar] + path.Substring(index + envVar.Length + 2);
                    }
                }

                return path;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AvailableDiagsUtil9 - GetExecutablePath - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            return "";
        }

        /// <summary>
        /// 2021-04-13 Get diag prefix by product type
        /// </summary>
        /// <param name="productType"></param>
        /// <returns></returns>
        private static String GetDevicePrefix(String productType)
        {
            //Diag Prefix 
            string prefix = string.Empty;
            // Uses the same product type codes as GetAvailableDiags but returns short underscore
            // prefixes, and it also maps "8". Any other code gives an empty string.
            switch (productType)
            {
                case "2":
                case "3":
                case "5":
                    prefix = "HPPC_";
                    break;
                case "4":
                    prefix = "Mobile_";
                    break;
                case "6":
                    prefix = "Monitor_";
                    break;
                case "7":
                    prefix = "Scanner_";
                    break;
                case "1":
                    prefix = "Printer_";
                    break;
                case "8":
                    prefix = "Calculator_";
                    break;
                default:
                    break;
            }

            return prefix;
        }

        /// <summary>
        /// 2021-04-13 Get resouces for valid device
        /// </summary>
        /// <param name="deviceSN"></param>
        /// <param name="isRemote"></param>
        /// <param name="productLineCode"></param>
        /// <returns></returns>
        private static List<Resource> GetResourcesForDevice(string deviceSN, bool isRemote, string productLineCode)
        {
            if (_resources == null)
            {
                return null;
            }

            bool isValidDevice = false;
            // Remote devices are looked up in the current-user list and local devices in the
            // local-machine list. List.Contains compares the serial case-sensitively.
            if (isRemote)
            {
                if (HKCU_SN_List != null && HKCU_SN_List.Contains(deviceSN))
                {
                    isValidDevice = true;
                }
            }
            else
            {
                if (HKLM_SN_List != null && HKLM_SN_List.Contains(deviceSN))
                {
                    isValidDevice = true;
                }
            }

            // A serial that is not found logs a message and returns null. GetAvailableDiags then
            // returns null without filtering any resources.
            if (!isValidDevice)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AvailableDiagsUtil9 - GetResourcesForDevice - Not a valid device: " + deviceSN, DebugLog.IndentType.None);
                }
                return null;
            }

            //Log the filtered resources
            StringBuilder strResources = new StringBuilder();
            // The log line starts with this header, and each resource that passes the filter is
            // appended as "(n) Name; ".
            strResources.Append(String.Format("AvailableDiagsUtil9 - GetResourcesForDevice - Resources for device (SN = {0}): ", deviceSN));
            {
                int index = 1;
                List<Resource> resourcesForDevice = new List<Resource>();
                // Each stored resource is kept only if Resource.IsValidForDevice accepts the
                // serial, the remote flag and the product line code. The list returned can be
                // empty, which GetAvailableDiags treats the same as null.
                foreach (Resource resource in _resources)
                {
                    //Filter those invalid resources
                    if (!resource.IsValidForDevice(deviceSN, isRemote, productLineCode))
                    {
                        continue;
                    }

                    resourcesForDevice.Add(resource);

                    strResources.Append(String.Format("({0}) {1}; ", index++, resource.Name));
                }

                //For debug
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(strResources.ToString(), DebugLog.IndentType.None);
                }
                return resourcesForDevice;
            }
        }
        #endregion Private methods
    }
}
