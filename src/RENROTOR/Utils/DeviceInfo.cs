/*
 * Holds one device's detection and product-support data as a plain mutable record. Every member is
 * an auto-property with no logic, so a new instance has null strings, false flags, a zero retry
 * count and a null default-printer flag until callers fill them in.
 */
namespace RENROTOR.Utils
{
    internal class DeviceInfo
    {
        // PIDs retry
        internal bool PIDRetry { get; set; }
        // Device detection
        public bool Active { get; set; }
        public string AfterEOS { get; set; }
        public string DetectMethod { get; set; }
        public bool DeviceNotified { get; set; }
        public string DeviceType { get; set; }
        public string Dynamic { get; set; }
        public string ExtendWarrantyPw { get; set; }
        public string EOSDate { get; set; }
        public string FaqLink { get; set; }
        public string FullSerialNumber { get; set; }
        public string IdMethod { get; set; }
        public string IpAddress { get; set; }
        /// <summary>
        /// Nullable, so unlike the other flags it can hold no value as well as true or false.
        /// </summary>
        public bool? IsDefaultPrinter { get; set; }
        public bool IsDORDALIOInstalled { get; set; }
        public bool IsRemoved { get; set; }           // device hidden by pushed.
        public bool IsRemovedProfile { get; set; }    // device hidden by config.
        public string ImageLink { get; set; }
        public string ManualLink { get; set; }
        public string Masl { get; set; }
        public string NickName { get; set; }
        public string NickProfile { get; set; }
        /// <summary>
        /// Plain counter with no limit or reset here; any retry policy built on it lives with the
        /// callers that set it.
        /// </summary>
        public int PIDSRetryCount { get; set; }
        public string ProductBigSeriesOid { get; set; }
        public string ProductAudience { get; set; }
        public string ProductImageFilePath { get; set; }
        public string ProductLineCode { get; set; }
        public string ProductLineGroup { get; set; }
        public string ProductName { get; set; }
        public string ProductNumber { get; set; }
        public string ProductNumberOid { get; set; }
        public string ProductNameOid { get; set; }
        public string ProductSeriesOid { get; set; }
        public string ProductType { get; set; }
        public string SamsungSerial { get; set; }
        public string SpecFilePath { get; set; }
        public string SerialNumber { get; set; }
        public string SoftwareLink { get; set; }
        public string SupportLink { get; set; }
        public string SupportNameOid { get; set; }
        public string SupportSubcategoryOid { get; set; }
        /// <summary>
        /// Only a flag; nothing in this class picks between FullSerialNumber and SerialNumber.
        /// </summary>
        public bool UseFullSerial { get; set; }
        public string UUID { get; set; }
        public string UUIDSrc { get; set; }
        public string VidPid { get; set; }
        public string WarrantyNoCarepaq { get; set; }
    }
}
