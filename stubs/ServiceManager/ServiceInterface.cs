// Stand-in for the installed desktop framework's service manager, a separate assembly of this
// name that DeviceDetection loads beside the exe. It is a host program: it starts no detection
// and only reports a status, but it writes device properties to the registry for real.
using Microsoft.Win32;

namespace HP.SupportFramework.ServiceManager.Interfaces
{
    public class ServiceInterface
    {
        private const string DevicesRegPath = @"Software\MellaDor\HPActiveSupport\Devices\";

        public static ServiceInterface Instance { get; } = new ServiceInterface();

        public string StartDeviceDetections(int timeout, string mode)
        {
            return "Started";
        }

        public void AddOrModifyDeviceProperty(string serialNumber, string name, string value, RegistryValueKind kind)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DevicesRegPath + serialNumber))
            {
                key.SetValue(name, value, kind);
            }
        }
    }
}
