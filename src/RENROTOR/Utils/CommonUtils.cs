/*
 * Supplies shared environment facts and checks: whether Windows is 64-bit, the registry and file
 * locations the program reads, and format tests for serial and product numbers. Registry paths
 * under Software insert Set64BitPath, so on 64-bit Windows they name the Wow6432Node view.
 * IsRENROTOR9 chooses between two path roots. Each path property computes its value once and
 * caches it in a static field, so the flag must be set before any path is first read.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace RENROTOR.Utils
{
    internal class CommonUtils
    {
        /// <summary>
        /// Backing flag for IsRENROTOR9. It stays false until a caller sets it, and while false the
        /// path properties use their second root.
        /// </summary>
        private static bool _installedWithHPSAUWP = false;

        /// <summary>
        /// This and the following path fields hold an empty string until first read, which the
        /// properties treat as "not yet computed".
        /// </summary>
        private static string _localDevicesRegPath = string.Empty;

        private static string _remoteDevicesRegPath = string.Empty;

        private static string _devicesFilePath = string.Empty;

        private static string _warrantyRegPath = string.Empty;

        private static string _programFilesPath = string.Empty;

        /// <summary>
        /// 64-bit Windows is detected by the SysWOW64 folder on the system drive. This is
        /// independent of the bitness of the current process. Without a system directory (as under
        /// Mono) the system counts as not 64-bit.
        /// </summary>
        public static bool Is64BitSystem()
        {
            if (!String.IsNullOrEmpty(Environment.SystemDirectory) && File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + "windows\\syswow64\\notepad.exe"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// True when pointers are 8 bytes wide, meaning a 64-bit process, and false for any other
        /// size. It reports the process, not the operating system, so a 32-bit process on 64-bit
        /// Windows gets false here while Is64BitSystem returns true.
        /// </summary>
        public static bool Is64BitProcess
        {
            get
            {
                bool is64BitProcess = false;
                if (IntPtr.Size == 8)
                {
                    is64BitProcess = true;
                }
                else if (IntPtr.Size == 4)
                {
                    is64BitProcess = false;
                }

                return is64BitProcess;
            }
        }

        /// <summary>
        /// Returns the segment to place between "Software\" and the rest of a key path. Example: on
        /// 64-bit Windows, "Software\" + Set64BitPath() + "X" gives Software\Wow6432Node\X, and
        /// elsewhere it gives Software\X.
        /// </summary>
        public static string Set64BitPath()
        {
            string str64BitPath;

            if (!Is64BitSystem())
            {
                str64BitPath = string.Empty;
            }
            else
            {
                str64BitPath = @"Wow6432Node\";
            }
            return str64BitPath;
        }

        /// <summary>
        /// Read only when a path property first fills its cache, so setting it afterwards has no
        /// effect on paths already computed.
        /// </summary>
        internal static bool IsRENROTOR9
        {
            get { return _installedWithHPSAUWP; }
            set { _installedWithHPSAUWP = value; }
        }

        /// <summary>
        /// Reports an install only when four things hold: the key exists, its Path value names a
        /// folder containing the expected executable, and its Version value is non-empty. A missing
        /// key or any empty value gives false.
        /// </summary>
        internal static bool DORDALIODesktopIsInstalled()
        {
            using (RegistryKey installerRegKey = Registry.LocalMachine.OpenSubKey(@"Software\" + Set64BitPath() + @"MellaDor\HPActiveSupport"))
            {
                if (installerRegKey == null)
                {
                    return false;
                }
                // Both reads default to empty, so a missing value leads to false instead of a
                // null.
                string ver = (string)installerRegKey.GetValue("Version", string.Empty);
                string path = (string)installerRegKey.GetValue("Path", string.Empty);

                if (!String.IsNullOrEmpty(path))
                {
                    if (File.Exists(Path.Combine(path, "HPSF.exe")))
                    {
                        if (!String.IsNullOrEmpty(ver))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }        

        /// <summary>
        /// This and the following paths are computed on first use and then kept. Set IsRENROTOR9
        /// before the first read, because later changes are ignored.
        /// </summary>
        internal static string LocalDevicesRegPath
        {
            get
            {
                if (String.IsNullOrEmpty(_localDevicesRegPath))
                {
                    if (IsRENROTOR9)
                    {
                        _localDevicesRegPath = @"Software\" + Set64BitPath() + @"HP\HPActiveSupport\Devices\";
                    }
                    else
                    {
                        _localDevicesRegPath = @"Software\" + Set64BitPath() + @"MellaDor\HPActiveSupport\Devices\";
                    }
                }

                return _localDevicesRegPath;
            }
        }

        /// <summary>
        /// Unlike the local path, this one has no Set64BitPath segment and is the same on 32-bit
        /// and 64-bit Windows.
        /// </summary>
        internal static string RemoteDevicesRegPath
        {
            get
            {
                if (String.IsNullOrEmpty(_remoteDevicesRegPath))
                {
                    if (IsRENROTOR9)
                    {
                        _remoteDevicesRegPath = @"Software\HP\HPSF\Devices\";
                    }
                    else
                    {
                        _remoteDevicesRegPath = @"Software\MellaDor\HPSF\Devices\";
                    }
                }

                return _remoteDevicesRegPath;
            }
        }

        /// <summary>
        /// Joins the common application data folder with a backslash and ends with one, so a file
        /// or folder name can be appended directly.
        /// </summary>
        internal static string DevicesFilePath
        {
            get
            {
                if (String.IsNullOrEmpty(_devicesFilePath))
                {
                    if (IsRENROTOR9)
                    {
                        _devicesFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + @"HP\HP Support Framework\Devices\";
                    }
                    else
                    {
                        _devicesFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + @"MellaDor\HP Support Framework\Devices\";
                    }
                }
                return _devicesFilePath;
            }
        }

        /// <summary>
        /// Computed and cached the same way as LocalDevicesRegPath, including the 64-bit segment.
        /// </summary>
        internal static string WarrantyRegPath
        {
            get
            {
                if (String.IsNullOrEmpty(_warrantyRegPath))
                {
                    if (IsRENROTOR9)
                    {
                        _warrantyRegPath = @"Software\" + Set64BitPath() + @"HP\HPActiveSupport\HPSF\Warranty\";
                    }
                    else
                    {
                        _warrantyRegPath = @"Software\" + Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF\Warranty\";
                    }
                }

                return _warrantyRegPath;
            }
        }

        /// <summary>
        /// Resolves to the 32-bit Program Files folder on 64-bit Windows whatever the process
        /// bitness, and to the plain folder on 32-bit Windows. Example on 64-bit Windows: a 32-bit
        /// process gets C:\Program Files (x86) and keeps it, and a 64-bit process gets C:\Program
        /// Files and appends " (x86)". The result has no trailing separator and is cached.
        /// </summary>
        internal static string ProgramFilesPath
        {
            get
            {
                if (!String.IsNullOrEmpty(_programFilesPath))
                {
                    return _programFilesPath;
                }
                else
                {                   
                    string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    string programFilesProcess;
                    if (Is64BitSystem())
                    {
                        if (programFiles.EndsWith("(x86)"))
                        {
                            programFilesProcess = programFiles;
                        }
                        else
                        {
                            programFilesProcess = programFiles + (Is64BitProcess ? " (x86)" : "");
                        }
                    }
                    else
                    {
                        programFilesProcess = programFiles;
                    }

                    _programFilesPath = programFilesProcess;
                    return _programFilesPath;
                }
            }
        }

        /// <summary>
        /// These two properties return fixed strings and do no lookup themselves.
        /// </summary>
        internal static string ServiceManagerDll
        {
            get
            {
                return "HP.SupportFramework.ServiceManager";
            }
        }

        internal static string ServiceInterfaceClass
        {
            get
            {
                return "HP.SupportFramework.ServiceManager.Interfaces.ServiceInterface";
            }
        }

        /// <summary>
        /// Example: "ABC1234567" has 10 characters and matches. "ABC123456" has 9 and fails, and so
        /// does any 15-character value under the default pattern.
        /// </summary>
        internal static bool IsSNValid(string serialNumber)
        {
            bool isSNValid = false;
            try
            {
                // 10 to 14 letters, digits, whitespace or commas. A null serial throws and returns
                // false. The upper bound is 15 when IsQuavilorIntegration() returns true.
                Regex snPattern = new Regex("^[a-zA-Z0-9\\s,]{10,14}$");
                if (CommonUtils.IsQuavilorIntegration())
                {
                    snPattern = new Regex("^[a-zA-Z0-9\\s,]{10,15}$");
                }
                isSNValid = snPattern.IsMatch(serialNumber);
            }
            catch
            {
                isSNValid = false;
            }
                              
            return isSNValid;
        }

        internal static bool IsQuavilorIntegration()
        {
            return false;
        }

        /// <summary>
        /// Chooses one of three checks in order. Example with '#': for "AB123#ABA", the part before
        /// the first '#' is AB123, which is 5 to 8 letters, digits or whitespace, and the full
        /// length is 9, inside 9..12, so it is valid. "AB123#" fails at length 6. Without '#', the
        /// whole value must be 5 to 8 such characters. A null value throws inside the try and
        /// returns false.
        /// </summary>
        internal static bool IsPNValid(string productNumber)
        {
            bool isPNValid = false;
            try
            {
                if (productNumber.Contains("#"))
                {
                    int idx = productNumber.IndexOf("#");
                    string pn = productNumber.Substring(0, idx);
                    Regex pnPattern = new Regex("^[a-zA-Z0-9\\s]{5,8}$");
                    isPNValid = pnPattern.IsMatch(pn);
                    if (isPNValid && (productNumber.Length < 9 || productNumber.Length > 12))
                    {
                        isPNValid = false;
                    }
                }
                else if (productNumber.Contains("-") && IsQuavilorIntegration())
                {
                    if (productNumber.Length < 10 || productNumber.Length > 16)
                    {
                        isPNValid = false;
                    }
                    else
                    {
                        Regex pnPattern = new Regex("^[a-zA-Z0-9/-]+$");
                        isPNValid = pnPattern.IsMatch(productNumber);
                    }
                }
                else
                {
                    Regex pnPattern = new Regex("^[a-zA-Z0-9\\s]{5,8}$");
                    isPNValid = pnPattern.IsMatch(productNumber);
                }
            }
            catch
            {
                isPNValid = false;
            }

            return isPNValid;
        }
    }
}
