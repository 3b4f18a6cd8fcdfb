// Stand-in for the bridge client's Windows registry SDK: it writes and deletes for real through
// Microsoft.Win32.Registry, on paths that start with the hive's full name.
using Hp.Bridge.Client.SDKs.WindowsRegistrySDK.Enums;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Hp.Bridge.Client.SDKs.WindowsRegistrySDK.Enums
{
    public enum RegistryValueDataTypes
    {
        REG_SZ
    }
}

namespace Hp.Bridge.Client.SDKs.WindowsRegistrySDK
{
    public static class WindowsRegistryHelper
    {
        public static Task<bool> WriteRegistryKeyAsync(string path)
        {
            return Task.Run(() =>
            {
                using (RegistryKey key = OpenKey(path, true))
                {
                    return key != null;
                }
            });
        }

        public static Task<bool> WriteRegistryValueAsync(string path, string name, RegistryValueDataTypes type, string value)
        {
            return Task.Run(() =>
            {
                // The registry holds no null string: such a write fails.
                if (value == null)
                    return false;
                using (RegistryKey key = OpenKey(path, true))
                {
                    key.SetValue(name, value, RegistryValueKind.String);
                    return true;
                }
            });
        }

        public static Task<bool> DeleteRegistryValueAsync(string path, string name)
        {
            return Task.Run(() =>
            {
                using (RegistryKey key = OpenKey(path, false))
                {
                    if (key == null || key.GetValue(name) == null)
                        return false;
                    key.DeleteValue(name);
                    return true;
                }
            });
        }

        /// <summary>
        /// "HKEY_LOCAL_MACHINE\A\\B" opens A\B under the hive; empty names between backslashes are
        /// skipped. With create, missing keys are made; otherwise a missing key gives null.
        /// </summary>
        private static RegistryKey OpenKey(string path, bool create)
        {
            string[] names = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            RegistryKey hive;
            switch (names[0])
            {
                case "HKEY_LOCAL_MACHINE":
                    hive = Registry.LocalMachine;
                    break;
                case "HKEY_CURRENT_USER":
                    hive = Registry.CurrentUser;
                    break;
                default:
                    throw new ArgumentException("Unknown hive: " + names[0]);
            }
            string subKey = string.Join("\\", names.Skip(1));
            return create ? hive.CreateSubKey(subKey) : hive.OpenSubKey(subKey, true);
        }
    }
}
