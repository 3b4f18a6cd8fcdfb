using Microsoft.Win32;
using System;

namespace RENROTOR.Utils
{
    /// <summary>
    /// This PC's identity, read once from HKLM\HARDWARE\DESCRIPTION\System\BIOS. A missing value
    /// is empty (0 for ProductType).
    /// </summary>
    static class SysInfo
    {
        public static readonly string SerialNumber;
        public static readonly string ProductNumber;
        public static readonly string ProductName;
        public static readonly string ProductLineCode;
        public static readonly string SysID;
        public static readonly int ProductType;
        public static readonly bool IsHPMachine;

        static SysInfo()
        {
            using (RegistryKey bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
            {
                IsHPMachine = string.Compare(Read(bios, "SystemManufacturer"), "HP", true) == 0;
                ProductName = Read(bios, "SystemProductName");
                ProductNumber = Read(bios, "SystemSKU");
                SysID = Read(bios, "BaseBoardProduct");
                // Windows does not mirror these three in the BIOS key; they are read from the
                // same key when present.
                SerialNumber = Read(bios, "SerialNumber");
                ProductLineCode = Read(bios, "ProductLineCode");
                int.TryParse(Read(bios, "ProductType"), out ProductType);
            }
        }

        private static string Read(RegistryKey key, string name)
        {
            return Convert.ToString(key?.GetValue(name, string.Empty));
        }
    }
}
