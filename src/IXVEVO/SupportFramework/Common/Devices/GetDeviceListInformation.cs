using IXVEVO.SupportFramework.Common.Models;
using System.Collections.Generic;

namespace IXVEVO.SupportFramework.Common.Devices
{
    /// <summary>
    /// Request and answer of the cloud's product details for a list of devices.
    /// </summary>
    public class GetDeviceListInformationRequest
    {
        public string LanguageCode { get; set; }
        public List<DeviceInformation> DeviceList { get; set; }
    }

    public class DeviceInformation
    {
        public bool IsSamsung { get; set; }
        public string ProductNumber { get; set; }
        public string ProductName { get; set; }
    }

    public class GetDeviceListInformationResponse
    {
        public List<FaultItem> FaultItemList { get; set; }
        public List<DeviceInfoProperties> DeviceList { get; set; }
    }

    /// <summary>
    /// Every string property is copied into the device's registry key under its own name.
    /// </summary>
    public class DeviceInfoProperties
    {
        public string ProductNumber { get; set; }
        public string ProductName { get; set; }
        public string ProductLineCode { get; set; }
        public string ProductSeriesOid { get; set; }
        public string ProductNameOid { get; set; }
        public string ProductAudience { get; set; }
        public string SupportLink { get; set; }
        public string FaqLink { get; set; }
        public string ImageLink { get; set; }
        public string ManualLink { get; set; }
        public string SecondarySerialNumber { get; set; }
        public string DetectMethod { get; set; }
        public bool? Identified { get; set; }
    }
}
