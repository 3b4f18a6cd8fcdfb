namespace RENROTOR.FullHealthScan
{
    /// <summary>
    /// One change of a watched registry value. Receivers read the value again themselves, so it
    /// carries nothing more.
    /// </summary>
    public class RegistryValueChangeEvent
    {
    }
}
