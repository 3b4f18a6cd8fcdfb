using HP.ProfileService.Models;
using System.Collections.Generic;

namespace IXVEVO.SupportFramework.Common.Models
{
    /// <summary>
    /// The cloud's answer for a cached session: its credentials and data, or the faults.
    /// </summary>
    public class GetSessionCacheResponse
    {
        public SessionCredentials Credentials { get; set; }
        public object Data { get; set; }
        public List<FaultItem> FaultItemList { get; set; }
    }

    public class FaultItem
    {
        public string ReturnCode { get; set; }
    }
}
