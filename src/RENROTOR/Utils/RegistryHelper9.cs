/*
 * Implements IRegistryHelper by writing a string value under a device's subkey of the local
 * devices registry path, named by serial number.
 */
using Hp.Bridge.Client.SDKs.WindowsRegistrySDK;
using Hp.Bridge.Client.SDKs.WindowsRegistrySDK.Enums;
using System;
using System.Threading.Tasks;

namespace RENROTOR.Utils
{
    class RegistryHelper9:IRegistryHelper
    {
        public void SetValueForDevice(string serialNumber, string valName, string val)
        {
            try
            {
                // The async registry helper calls run on a pool thread while this method blocks
                // until they finish, so the value is written when it returns.
                Task.Run(async () =>
               {
                   //The Device registry Path
                   string deviceRegPath = "HKEY_LOCAL_MACHINE" + "\\" + CommonUtils.LocalDevicesRegPath + "\\" + serialNumber;

                   //Check if the device registry path already exist or has to be created
                   using (Microsoft.Win32.RegistryKey devicesKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(CommonUtils.LocalDevicesRegPath))
                   {
                       if (devicesKey == null)
                       {
                       //Create the registry path
                       if (await WindowsRegistryHelper.WriteRegistryKeyAsync(deviceRegPath) == false)
                           throw new Exception("Failed to create registry key");
                       }
                   }


               //save the new registry key value

               await WindowsRegistryHelper.WriteRegistryValueAsync(deviceRegPath, valName, RegistryValueDataTypes.REG_SZ, val);
               }).Wait();
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown inside the task, reaches callers as a plain
                // Exception with the caught exception's message appended.
                throw new Exception("Failed to save registry value: " + ex.Message);
            }
        }
    }
}
