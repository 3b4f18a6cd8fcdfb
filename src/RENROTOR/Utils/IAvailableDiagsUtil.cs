namespace RENROTOR.Utils
{
    /// <summary>
    /// Lists the diagnostics that one device can run, as "Diag1,Diag2", or null when there are none.
    /// </summary>
    interface IAvailableDiagsUtil
    {
        string GetAvailableDiags(string serialNumber, string productType, bool isRemote, string productLineCode = null);
    }
}
