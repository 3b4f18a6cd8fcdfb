// Stand-in for the bridge client's device detection SDK, that is for the printers on USB and on
// the network: it reports the devices listed in the JSON array of the file that the environment
// variable DEVICE_DETECTION_FILE names, keeping those found by an enabled protocol.
using Hp.Bridge.Client.SDKs.DeviceDetectionSDK.JsonObjects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Hp.Bridge.Client.SDKs.DeviceDetectionSDK.JsonObjects
{
    /// <summary>
    /// The detection SDK's request flags, result and device records, with one call that runs on the
    /// thread pool and filters a prepared list rather than probing. A protocol name matches
    /// whatever its case, and a missing or unset file gives an empty list.
    /// </summary>
    public class DeviceDetectionRequestParameters
    {
        public bool enableSLP { get; set; }
        public bool enableSNMP { get; set; }
        public bool enableUSB { get; set; }
        public bool enableWSD { get; set; }
    }

    public class DeviceDetectionResult
    {
        public List<DeviceDetectionObjects> DeviceObject { get; set; }
    }

    public class DeviceDetectionObjects
    {
        public string SerialNumber { get; set; }
        public string ModelNumber { get; set; }
        public string ModelName { get; set; }
        public string DeviceType { get; set; }
        public string IsDefault { get; set; }
        public string LastDetectMethod { get; set; }
        public string DiscoveryProtocol { get; set; }
        public string Ipv4Address { get; set; }
        public string VidPid { get; set; }
        public string HostName { get; set; }
    }
}

namespace Hp.Bridge.Client.SDKs.DeviceDetectionSDK
{
    public static class DeviceDetectionHelper
    {
        public static Task<DeviceDetectionResult> DeviceDetectionAsync(DeviceDetectionRequestParameters parameters)
        {
            return Task.Run(() =>
            {
                DeviceDetectionResult result = new DeviceDetectionResult { DeviceObject = new List<DeviceDetectionObjects>() };
                string file = Environment.GetEnvironmentVariable("DEVICE_DETECTION_FILE");
                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                    return result;

                var enabled = new List<string>();
                if (parameters.enableSLP) enabled.Add("SLP");
                if (parameters.enableSNMP) enabled.Add("SNMP");
                if (parameters.enableUSB) enabled.Add("USB");
                if (parameters.enableWSD) enabled.Add("WSD");

                var devices = new JavaScriptSerializer().Deserialize<List<DeviceDetectionObjects>>(File.ReadAllText(file));
                result.DeviceObject = devices.Where(d => enabled.Contains((d.DiscoveryProtocol ?? "").ToUpperInvariant())).ToList();
                return result;
            });
        }
    }
}
