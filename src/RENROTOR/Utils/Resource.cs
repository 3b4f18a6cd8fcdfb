/*
 * Represents one configured resource and decides, for each device serial number, whether the
 * resource applies. IsValid must run first. Unless the command is an mshelp, http or https link or
 * Path is set, it requires the command's executable in the resources folder under
 * ProgramFilesPath. It then evaluates the Children dependency strings against every serial in
 * AvailableDiagsUtil9's machine and user lists and records the serials that pass. IsValidForDevice
 * answers from those recorded lists. Dependencies are file paths or "REG:" registry tests, read
 * through native calls that try the 32-bit view and then the 64-bit view. A registry test-mode
 * override makes both methods return true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using System.Management;
using IXVEVO.SupportFramework.Common.Utilities;

namespace RENROTOR.Utils
{
  
    public class Resource
    {
        private string name;
        private string type;
        private string path;
        private string command;
        private List<string> categories = null;
        /// <summary>
        /// A null or empty Children list makes every serial pass the dependency check.
        /// </summary>
        private List<string> children = null;

        private string internetNeeded;
        /// <summary>
        /// Stored as text. RemoteSupport counts as enabled when it equals "1": compared exactly for
        /// remote devices and ignoring case for local ones.
        /// </summary>
        private string remoteSupport;
        private string target;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        public string Command
        {
            get { return command; }
            set { command = value; }
        }

        public List<string> Children
        {
            get { return children; }
            set { children = value; }
        }

        public List<string> Categories
        {
            get { return categories; }
            set { categories = value; }
        }

        public string Internet
        {
            get { return internetNeeded; }
            set { internetNeeded = value; }
        }


        public string RemoteSupport
        {
            get { return remoteSupport; }
            set { remoteSupport = value; }

        }

        public string Target
        {
            get { return target; }
            set { target = value; }
        }

        /// <summary>
        /// Serials from AvailableDiagsUtil9.HKCU_SN_List whose dependencies passed in IsValid, used
        /// for remote devices. Entries are appended and not cleared in this class.
        /// </summary>
        private List<string> HKCU_SupportDeviceSN_List = new List<string>();

        /// <summary>
        /// Serials from AvailableDiagsUtil9.HKLM_SN_List that passed, used for local devices.
        /// IsValid also adds "" here when the IsWindiagExist flag is set.
        /// </summary>
        private List<string> HKLM_SupportDeviceSN_List = new List<string>();

        /// <summary>
        /// Static, so every Resource shares it. It maps a full executable path to true once IsValid
        /// has accepted that path.
        /// </summary>
        private static Dictionary<string, bool> _exeValidFiles = new Dictionary<string, bool>();

        /// <summary>
        /// The checks run in order. Test mode returns true. The launchHpHwDiag resource applies
        /// only to an empty serial (the local host), and not when productLineCode is exactly "5X".
        /// Remote devices need RemoteSupport exactly "1" and a serial in the user list. Local
        /// devices need a serial in the machine list, so these lookups find nothing until IsValid
        /// has run on this instance.
        /// </summary>
        internal bool IsValidForDevice(string deviceSN, bool isRemote, string productLineCode)
        {
            if (IsConfigInTestMode)
            {
                return true;
            }

            //Handle Windows Diagnostics
            if (String.Compare(this.Name, "launchHpHwDiag", true) == 0)
            {               
                if (String.IsNullOrEmpty(deviceSN) && String.Compare(productLineCode, "5X") != 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            //for remote, unsupport devices
            if (isRemote)
            {
                if (this.remoteSupport == "1" && HKCU_SupportDeviceSN_List.Contains(deviceSN))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            // A listed local device whose ProductType marks it as manually added still needs
            // RemoteSupport "1" in any case. Other listed devices pass.
            if (HKLM_SupportDeviceSN_List.Contains(deviceSN))
            {
                if (IsManuallyAddedPC(deviceSN) &&
                    String.Compare(this.remoteSupport, "1", true) != 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

       
        /// <summary>
        /// Returns true when at least one serial, or the local host for launchHpHwDiag, supports
        /// this resource, and records each one as it goes. Command must be set, because a null
        /// command throws at the first ToLower call.
        /// </summary>
        internal bool IsValid()
        {
            if (IsConfigInTestMode)
            {
                return true;
            }
                   
            bool isExecutable = true;

            // Because the command is lowercased, the prefix tests ignore case. Links are not files
            // on disk, so they skip the executable check.
            if (this.command.ToLower().IndexOf("mshelp://") == 0)
            {
                isExecutable = false;
            }
            else if (this.command.ToLower().IndexOf("http://") == 0 || this.command.ToLower().IndexOf("https://") == 0)
            {
                isExecutable = false;
            }
     
            if(isExecutable && String.IsNullOrEmpty(this.Path))
            {
                // Example: a command of "Tool.exe" /s, a quoted name followed by arguments, yields
                // Tool.exe. The file checked is then the Resources folder under ProgramFilesPath
                // plus Tool.exe.
                string executable = this.GetExecutableName(this.command);
                // ProgramFilesPath has no trailing separator, so the path adds its own.
                string path = CommonUtils.ProgramFilesPath + @"\HP\HP Support Framework\Resources\" + executable;

                bool isForceCheckingExe = true;

                // Executables whose names contain any of these substrings need not exist on disk,
                // but they still pass through the cache step below.
                if (executable.Contains("HPSFViewer") || executable.Contains("DORDALIOLauncher") ||
                    executable.Contains("PSGRedirector") || executable.Contains("VirtualAgent") ||
                    executable.Contains("HPSupportCases") || executable.Contains("InstallRoot"))
                {
                    isForceCheckingExe = false;
                }

  
                if (isForceCheckingExe && !File.Exists(path))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("AvailableDiagsUtil9 - Resource - IsValid() - Couldn't find file: " + path, DebugLog.IndentType.None);
                    }
                    return false;
                }
                else
                {
                    // The first acceptance of a path records it as valid. The key is the full
                    // path, so another Resource with the same executable finds the same entry.
                    if (!_exeValidFiles.ContainsKey(path))
                    {
                        _exeValidFiles.Add(path, true);
                    }
                    else if (!_exeValidFiles[path])
                    {
                        return false;
                    }                   
                }               
            }

            bool isSupported = false;

            // HKLM_SN_List is enumerated without a null check, unlike HKCU_SN_List below, so it
            // must be non-null by this point.
            foreach(string serialNumber in AvailableDiagsUtil9.HKLM_SN_List)
            {
                // A serial is recorded only if every child dependency passes for it. With isRemote
                // false, [DORDALIODevice] resolves to that serial's key under HKEY_LOCAL_MACHINE.
                if (CheckChildrenDependency(this.children, serialNumber, false))
                {
                    HKLM_SupportDeviceSN_List.Add(serialNumber);
                    isSupported = true;
                }
            }

            if (AvailableDiagsUtil9.HKCU_SN_List != null)
            {
                foreach (string serialNumber in AvailableDiagsUtil9.HKCU_SN_List)
                {
                    // Here isRemote is true, so [DORDALIODevice] resolves to the serial's key
                    // under HKEY_CURRENT_USER.
                    if (CheckChildrenDependency(this.children, serialNumber, true))
                    {
                        HKCU_SupportDeviceSN_List.Add(serialNumber);
                        isSupported = true;
                    }
                }
            }

            //For Windows Diagnostics
            if (String.Compare(this.Name, "launchHpHwDiag", true) == 0 && this.IsWinDiagInstalled())
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Resource - IsValid() - WinDiag is installed. Load it for local host.", DebugLog.IndentType.None);
                }
                HKLM_SupportDeviceSN_List.Add("");
                isSupported = true;
            }

            return isSupported;
        }

        /// <summary>
        /// True only when the IsWindiagExist value equals "true", ignoring case. A missing key or
        /// value gives false.
        /// </summary>
        private bool IsWinDiagInstalled()
        {
            using (RegistryKey dordalioKey = Registry.LocalMachine.OpenSubKey("Software\\" + CommonUtils.Set64BitPath() + @"HP\HPActiveSupport"))
            {
                if (dordalioKey != null)
                {
                    string value = (string)dordalioKey.GetValue("IsWindiagExist", string.Empty);
                    if (String.Compare(value, "true", true) == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The native calls let callers pass view-selection flags in samDesired. Callers in this
        /// class ignore the RegOpenKeyEx return code and instead test whether the output handle is
        /// non-zero.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint RegOpenKeyEx(
                UIntPtr hKey,
                string lpSubKey,
                uint ulOptions,
                int samDesired,
                out IntPtr phkResult
                );

        
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegQueryValueEx(
                IntPtr hKey,
                string lpValueName,
                int lpReserved,
                out uint lpType,
                StringBuilder lpData,
                ref uint lpcbData
                );

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Windows success code, compared against RegQueryValueEx results.
        /// </summary>
        private static int ERROR_SUCCESS = 0;

        /// <summary>
        /// Null until IsConfigInTestMode is first read, then holds its result for this instance.
        /// </summary>
        private bool? _isConfigInTestMode = null;

        /// <summary>
        /// Reads the override flag once per instance. A missing key, a value other than "true" in
        /// any case, or any exception counts as false, and false is cached as well.
        /// </summary>
        private bool IsConfigInTestMode
        {
            get
            {
                if (_isConfigInTestMode.HasValue)
                {
                    return _isConfigInTestMode.Value;
                }

                bool isTestMode = false;

                try
                {
                    using (RegistryKey testRegKey = Registry.LocalMachine.OpenSubKey("Software\\" + CommonUtils.Set64BitPath() + @"MellaDor\DORDALIOTest"))
                    {
                        if (testRegKey != null)
                        {
                            isTestMode = String.Compare((string)testRegKey.GetValue("ConfigResourceOverride", "false"), "true", true) == 0;
                        }
                    }
                }
                catch { }

                _isConfigInTestMode = isTestMode;
                return isTestMode;
            }
        }

        /// <summary>
        /// A null or empty serial returns before any registry access. Otherwise the serial's key
        /// under LocalDevicesRegPath is read from HKEY_LOCAL_MACHINE, and a missing key gives
        /// false.
        /// </summary>
        private bool IsManuallyAddedPC(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                return false;
            }

            string path = CommonUtils.LocalDevicesRegPath + serialNumber;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                if (key != null)
                {
                    string type = (string)key.GetValue("ProductType", "");
                    if (new List<String>(){"2", "3", "4", "5"}.Contains(type)) //in build case, except 1-self support, others types are 2-B2B, 3-Custom, 4-IW, 5-vPro
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Null and empty commands come back unchanged, and commands containing VirtualAgent are
        /// returned whole. Otherwise the method takes the text between the first pair of double
        /// quotes, or the whole command when there is no quote. Example: "C:\a b\x.exe" -r splits
        /// into an empty string, C:\a b\x.exe and " -r", and yields C:\a b\x.exe. The command
        /// tool.exe -r has no quote and is returned as tool.exe -r.
        /// </summary>
        private string GetExecutableName(string command)
        {
            try
            {
                if(command == "" || command == null)
                {
                    return command;
                }

                if (command.Contains("VirtualAgent"))
                {
                    return command;
                }

                string[] wordsInCommand = command.Split('\"');
                string executable = string.Empty;
                if (wordsInCommand.Length > 1)
                {
                    executable = wordsInCommand[1];
                }
                else
                {
                    executable = wordsInCommand[0];
                }
                
                return executable;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("AvailableDiagsUtil9 - Resource - GetExecutableName - Exception: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            return "";
        }


        /// <summary>
        /// Acts as a logical AND over all child strings. A null or empty list passes, and the first
        /// failing child ends the loop with false.
        /// </summary>
        private static bool CheckChildrenDependency(List<string> children, string deviceSerialNumber, bool isRemote)
        {
            if (children == null)
            {
                return true;
            }

            if (children.Count == 0)
            {
                return true;
            }

            foreach (string child in children)
            {
                if (!CheckChildDependency(child, deviceSerialNumber, isRemote))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Evaluates one dependency string, and an empty child passes. A leading '-' marks a
        /// negated test. For REG: strings, placeholders become full key paths, the text up to the
        /// first backslash is the hive name, and an '=' makes it a value comparison instead of an
        /// existence test. Any other string is a file path. Any exception, such as a REG: string
        /// with no backslash making Substring fail, returns false.
        /// </summary>
        private static bool CheckChildDependency(string child, string deviceSerialNumber, bool isRemote)
        {
            if (String.IsNullOrEmpty(child))
            {
                return true;
            }

            bool minus;            
            try
            {
                minus = false;
                if (child.IndexOf('-') == 0)
                {
                    child = child.Substring(1);
                    minus = true;
                }

                // The device placeholder appends the serial number to the Devices key under the
                // machine hive for local checks, or under the user hive for remote checks.
                if (child.Contains("REG:"))
                {
                    child = child.Replace("REG:", "");
                    child = child.Replace("[DORDALIOMain]", @"HKEY_LOCAL_MACHINE\SOFTWARE\HP\HPActiveSupport");
                    if (isRemote)
                    {
                        child = child.Replace("[DORDALIODevice]", @"HKEY_CURRENT_USER\SOFTWARE\HP\HPSF\Devices\" + deviceSerialNumber);
                    }
                    else
                    {
                        child = child.Replace("[DORDALIODevice]", @"HKEY_LOCAL_MACHINE\SOFTWARE\HP\HPActiveSupport\Devices\" + deviceSerialNumber);
                    }

                    int rootKeyLen = child.IndexOf('\\');
                    string rootKeyName = child.Substring(0, rootKeyLen);

                    int valueIndex = child.IndexOf('=');
                    // Without '=', the whole remainder is first tried as a key, and if that fails
                    // its last segment is tried as a value name. Example:
                    // HKEY_LOCAL_MACHINE\SOFTWARE\A\B gives subKeyName SOFTWARE\A\B, subKeyName2
                    // SOFTWARE\A and valueName B. The non-negated check passes when key B exists
                    // or when SOFTWARE\A has a value named B.
                    if (valueIndex == -1)
                    {
                        string subKeyName = child.Substring(rootKeyLen + 1);
                        int valueNameIdx = child.LastIndexOf('\\');
                        string subKeyName2 = child.Substring(rootKeyLen + 1, valueNameIdx - rootKeyLen - 1);
                        string valueName = child.Substring(valueNameIdx + 1);

                        if (!CheckRegistryKey(minus, rootKeyName, subKeyName))
                        {
                            return CheckRegistryValue(minus, rootKeyName, subKeyName2, valueName);                        
                        }
                        else
                        {
                            if (minus)
                            {
                                return CheckRegistryValue(minus, rootKeyName, subKeyName2, valueName);
                            }
                            else
                            {
                                return true;
                            }
                        }

                    }
                    else
                    {
                        // Example: HKEY_LOCAL_MACHINE\SOFTWARE\A\Ver=1.0||2.0 gives subKeyName
                        // SOFTWARE\A, valueName Ver and value 1.0||2.0. The split uses the last
                        // backslash, so the text after '=' must not contain one.
                        int valueNameIdx = child.LastIndexOf('\\');
                        string subKeyName = child.Substring(rootKeyLen + 1, valueNameIdx - rootKeyLen - 1);
                        string valueName = child.Substring(valueNameIdx + 1, valueIndex - valueNameIdx - 1);
                        string value = child.Substring(valueIndex + 1);
                        return CheckRegistryValue(minus, rootKeyName, subKeyName, valueName, value);                      
                    }
                }
                else
                {
                    // If the path is missing, one retry swaps the Program Files folder name for
                    // the other form. Example: a missing C:\Program Files\X\a.exe is retried as
                    // C:\Program Files (x86)\X\a.exe. The (x86) form is tested first, because it
                    // also contains "Program Files" and would otherwise become Program Files (x86)
                    // (x86).
                    bool filePathExist = false;
                    if (File.Exists(child))
                    {
                        filePathExist = true;
                    }
                    else if (child.Contains("Program Files (x86)"))
                    {
                        child = child.Replace("Program Files (x86)", "Program Files");
                        filePathExist = File.Exists(child);
                    }
                    else if (child.Contains("Program Files"))
                    {
                        child = child.Replace("Program Files", "Program Files (x86)");
                        filePathExist = File.Exists(child);
                    }

                    return filePathExist;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Configuration] [CheckChildDependency()] Exception: " + ex.Message, DebugLog.IndentType.None);
                }
                return false;
            }
        }

        /// <summary>
        /// Reports whether the key opens for querying, inverted when minus is set. An unknown hive
        /// name yields true when negated and false otherwise. Paths naming Wow6432Node are opened
        /// without a view flag. Other paths try the 32-bit view, then the 64-bit view. Any handle
        /// that opens is closed before returning.
        /// </summary>
        private static bool CheckRegistryKey(bool minus, string rootKeyName, string subKeyName)
        {
            int KEY_QUERY_VALUE = 0x0001;
            int KEY_WOW64_64KEY = 0x0100;
            int KEY_WOW64_32KEY = 0x0200;
            UIntPtr rootKey = TransferKeyName(rootKeyName);
            if (rootKey == UIntPtr.Zero)
            {
                if (minus)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            IntPtr hKeyResult = IntPtr.Zero;

            if (subKeyName.Contains("Wow6432Node"))
            {
                RegOpenKeyEx(rootKey, subKeyName, 0, KEY_QUERY_VALUE, out hKeyResult);
            }
            else
            {
                RegOpenKeyEx(rootKey, subKeyName, 0, KEY_QUERY_VALUE | KEY_WOW64_32KEY, out hKeyResult);

                if (hKeyResult == IntPtr.Zero)
                {
                    RegOpenKeyEx(rootKey, subKeyName, 0, KEY_QUERY_VALUE | KEY_WOW64_64KEY, out hKeyResult);
                }
            }

            bool bRet = true;
            if (hKeyResult == IntPtr.Zero)
            {
                bRet = false;
            }
            else
            {
                RegCloseKey(hKeyResult);
            }

            if (minus)
            {
                return !bRet;
            }
            else
            {
                return bRet;
            }
        }

        /// <summary>
        /// Compares a registry value with the expected text. With alternatives separated by ||, the
        /// value must equal one entry exactly, including case. A single expected value is compared
        /// ignoring case. Example: a stored 2.0 against 1.0||2.0 splits into 1.0 and 2.0 and
        /// matches. If the hive is unknown, the key does not open or the query fails, the default
        /// is returned: false, or true when negated.
        /// </summary>
        private static bool CheckRegistryValue(bool minus, string rootKeyName, string subKeyName, string valName, string val)
        {
            int KEY_QUERY_VALUE = 0x0001;
            int KEY_WOW64_64KEY = 0x0100;
            int KEY_WOW64_32KEY = 0x0200;
            bool result = false;
            if (minus)
            {
                result = true;
            }

            UIntPtr rootKey = TransferKeyName(rootKeyName);

            if (rootKey == UIntPtr.Zero)
            {
                return result;
            }

            IntPtr hKeyResult = IntPtr.Zero;
            if (subKeyName.Contains("Wow6432Node"))
            {
                RegOpenKeyEx(rootKey, subKeyName, 0, KEY_QUERY_VALUE, out hKeyResult);
            }
            else
            {
                RegOpenKeyEx(rootKey, subKeyName, 0, KEY_QUERY_VALUE | KEY_WOW64_32KEY, out hKeyResult);

                if (hKeyResult == IntPtr.Zero)
                {
                    RegOpenKeyEx(rootKey, subKeyName, 0, KEY_QUERY_VALUE | KEY_WOW64_64KEY, out hKeyResult);
                }
            }

            if (hKeyResult != IntPtr.Zero)
            {
                StringBuilder valForBuilder = new StringBuilder("".PadLeft(1024));
                uint type = 0;
                uint nbytes = 1024;
                // The handle is closed right after the query, before the result is examined, so
                // each opened key is released whichever branch follows.
                int rt = RegQueryValueEx(hKeyResult, valName, 0, out type, valForBuilder, ref nbytes);
                RegCloseKey(hKeyResult);
                if (rt == ERROR_SUCCESS)
                {
                    bool ret = false;
                    if (val.Contains("||"))
                    {
                        string[] valList = val.Split(new string[] { "||" }, 
                            StringSplitOptions.RemoveEmptyEntries);
                        if (valList.Contains(valForBuilder.ToString()))
                        {
                            ret = true;
                        }
                    }
                    else
                    {
                        ret = (string.Compare(valForBuilder.ToString(), val, true) == 0);
                    }

                    if (minus)
                    {
                        return !ret;
                    }
                    else
                    {
                        return ret;
                    }
                }
            }           
            return result;
        }

        /// <summary>
        /// Tests only whether a value with this name can be read, inverted when minus is set, and
        /// ignores the data returned. When the key cannot be opened, the failure is logged in debug
        /// mode and the default is returned: false, or true when negated.
        /// </summary>
        private static bool CheckRegistryValue(bool minus, string rootKeyName, string subKeyName, string valName)
        {
            int KEY_QUERY_VALUE = 0x0001;
            int KEY_WOW64_64KEY = 0x0100;
            int KEY_WOW64_32KEY = 0x0200;
            bool result = false;
            if (minus)
            {
                result = true;
            }

            UIntPtr rootKey = TransferKeyName(rootKeyName);

            if (rootKey == UIntPtr.Zero)
            {
                return result;
            }
            IntPtr hKeyResult = IntPtr.Zero;
            if (subKeyName.Contains("Wow6432Node"))
            {
                RegOpenKeyEx(rootKey, subKeyName, 0, KEY_QUERY_VALUE, out hKeyResult);
            }
            else
            {
                RegOpenKeyEx(rootKey, subKeyName, 0, KEY_QUERY_VALUE | KEY_WOW64_32KEY, out hKeyResult);

                if (hKeyResult == IntPtr.Zero)
                {
                    RegOpenKeyEx(rootKey, subKeyName, 0, KEY_QUERY_VALUE | KEY_WOW64_64KEY, out hKeyResult);
                }
            }

            if (hKeyResult != IntPtr.Zero)
            {
                StringBuilder valForBuilder = new StringBuilder("".PadLeft(1024));
                uint type = 0;
                uint nbytes = 1024;
                int rt = RegQueryValueEx(hKeyResult, valName, 0, out type, valForBuilder, ref nbytes);
                RegCloseKey(hKeyResult);
                bool ret = false;
                if (rt == ERROR_SUCCESS)
                {
                    ret = true;
                }

                if (minus)
                {
                    return !ret;
                }
                else
                {
                    return ret;
                }
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[Configuration] [CheckRegistryValue()] Can't find REG value.", DebugLog.IndentType.None);
            }
            return result;
        }

        /// <summary>
        /// Maps the exact upper-case full hive names to the predefined root handles. Abbreviations
        /// such as HKLM, or any other casing, give zero, which callers treat as an unknown hive.
        /// </summary>
        private static UIntPtr TransferKeyName(string rootkeyName)
        {
            UIntPtr HKEY_CLASSES_ROOT = (UIntPtr)0x80000000;
            UIntPtr HKEY_CURRENT_USER =  (UIntPtr)0x80000001;
            UIntPtr HKEY_LOCAL_MACHINE = (UIntPtr)0x80000002;
            UIntPtr HKEY_USERS =         (UIntPtr)0x80000003;
            UIntPtr HKEY_CURRENT_CONFIG =(UIntPtr)0x80000005;

            switch (rootkeyName)
            {
                case "HKEY_CLASSES_ROOT":
                    return HKEY_CLASSES_ROOT;
                case "HKEY_CURRENT_CONFIG":
                    return HKEY_CURRENT_CONFIG;
                case "HKEY_CURRENT_USER":
                    return HKEY_CURRENT_USER;
                case "HKEY_LOCAL_MACHINE":
                    return HKEY_LOCAL_MACHINE;
                case "HKEY_USERS":
                    return HKEY_USERS;
            }
            return UIntPtr.Zero;
        }
    }
}
