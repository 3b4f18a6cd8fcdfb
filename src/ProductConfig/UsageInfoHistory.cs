using System.Collections.Generic;

namespace ProductConfig
{
    public class UsageInfoHistory
    {
        public UsageInfo UsageHistory { get; set; }
    }

    public class UsageInfo
    {
        public string PrinterSerial { get; set; }
        /// <summary>
        /// One snapshot per day, in the order they were taken.
        /// </summary>
        public List<InkLevelsHistory> InkLevels { get; set; }
        public List<Capacity> PaperCounts { get; set; }
    }

    public class InkLevelsHistory
    {
        /// <summary>
        /// The day, in en-US short date form; C holds the cartridges of that day.
        /// </summary>
        public string D { get; set; }
        public List<Cartridge> C { get; set; }
    }

    public class Capacity
    {
        public string D { get; set; }
        public string C { get; set; }
    }

    /// <summary>
    /// N is the label code, L the level and S the state.
    /// </summary>
    public class Cartridge
    {
        public string N { get; set; }
        public string L { get; set; }
        public string S { get; set; }
    }

    public class InkToner
    {
        public string Type { get; set; }
        public Cartridge Cartridge { get; set; }
    }
}
