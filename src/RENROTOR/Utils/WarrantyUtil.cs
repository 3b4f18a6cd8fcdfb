/*
 * Reads three warranty strings for one serial number from the registry at construction and exposes
 * them as read-only properties that return null for missing or empty values. Nothing is re-read
 * later, so a new instance is needed to see registry changes.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;
using System;

namespace RENROTOR.Utils
{
    class WarrantyUtil
    {
        #region Properties

        private string _WSD;

        private string _WED;

        private string _CED;

        #endregion

        public WarrantyUtil(string serialNumber)
        {
            RetrieveWarrantyInfo(serialNumber);
        }

        #region Public Properties

        public string WSD
        {
            get
            {
                if (!string.IsNullOrEmpty(_WSD))
                    return _WSD;
                return null;
            }
        }

        public string WED
        {
            get
            {
                if (!string.IsNullOrEmpty(_WED))
                    return _WED;
                return null;
            }
        }

        public string CED
        {
            get
            {
                if (!string.IsNullOrEmpty(_CED))
                    return _CED;
                return null;
            }
        }


        #endregion

        #region Private Methods

        private void RetrieveWarrantyInfo(string serialNumber)
        {
            try
            {
                // The serial is appended directly to WarrantyRegPath with no separator added here;
                // a missing key leaves all three values null.
                using (RegistryKey warrantyRegKey = Registry.LocalMachine.OpenSubKey(CommonUtils.WarrantyRegPath + serialNumber))
                {
                    if (warrantyRegKey == null)
                        return;

                    _WSD = (string)warrantyRegKey.GetValue("WSD", null);
                    _WED = (string)warrantyRegKey.GetValue("WED", null);
                    _CED = (string)warrantyRegKey.GetValue("CED", null);
                }
            }
            catch (Exception ex)
            {
                // A non-string registry value makes its cast throw; the values read before it are
                // kept and the rest stay null.
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("WarrantyUtil - RetrieveWarrantyInfo() - Exception: " + ex.Message);
            }
        }

        #endregion
    }
}
