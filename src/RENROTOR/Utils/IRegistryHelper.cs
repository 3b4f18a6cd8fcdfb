namespace RENROTOR.Utils
{
    /// <summary>
    /// Writes one value of a local device's registry key.
    /// </summary>
    interface IRegistryHelper
    {
        void SetValueForDevice(string serialNumber, string valName, string val);
    }
}
