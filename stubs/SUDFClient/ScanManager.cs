// Stand-in for the update-scan client and its catalog server: a scan lists the entries of the
// JSON catalog that the environment variable SUDF_CATALOG_FILE names
// ([{"Code", "Title", "Location", "Severity", "SysId"}, ...]) that fit the scanned system, and
// reports them on another thread; without a catalog the scan reports an error.
using HP.SUDFClient.Model;
using HP.SUDFClient.ScanParams;
using HP.SUDFClient.ScanResult;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace HP.SUDFClient.ScanParams
{
    /// <summary>
    /// Runs each scan as a thread-pool task that keeps the catalog entries whose SysId is empty or
    /// equals the parameter's, ignoring case, then raises RunCompleted from that task with either
    /// the results or the exception.
    /// </summary>
    public class SUDFParams
    {
        public string Client { get; set; }
        public string SysId { get; set; }
        public string ProductLine { get; set; }
        public string Language { get; set; }
        public string Country { get; set; }
        public string Auto { get; set; }
    }
}

namespace HP.SUDFClient.ScanResult
{
    public interface IScanResult
    {
    }

    public class SUDFUpdateResult : IScanResult
    {
        public int Severity { get; set; }
        public string Code { get; set; }
        public string Title { get; set; }
        public string Location { get; set; }
    }
}

namespace HP.SUDFClient.Model
{
    public class ScanCompletedEventArgs : EventArgs
    {
        public List<IScanResult> ScanResult { get; set; }
        public Exception Error { get; set; }
    }
}

namespace HP.SUDFClient
{
    public class ScanManager
    {
        public event EventHandler<ScanCompletedEventArgs> RunCompleted;

        public void ScanSUDFUpdateAsync(SUDFParams param)
        {
            Task.Run(() =>
            {
                ScanCompletedEventArgs args = new ScanCompletedEventArgs();
                try
                {
                    string catalog = Environment.GetEnvironmentVariable("SUDF_CATALOG_FILE");
                    if (string.IsNullOrEmpty(catalog) || !File.Exists(catalog))
                        throw new FileNotFoundException("No update catalog", catalog);

                    args.ScanResult = new List<IScanResult>();
                    foreach (var entry in new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(catalog)))
                    {
                        string sysId = Text(entry, "SysId");
                        if (sysId != "" && string.Compare(sysId, param.SysId, true) != 0)
                            continue;
                        args.ScanResult.Add(new SUDFUpdateResult
                        {
                            Code = Text(entry, "Code"),
                            Title = Text(entry, "Title"),
                            Location = Text(entry, "Location"),
                            Severity = Convert.ToInt32(entry.ContainsKey("Severity") ? entry["Severity"] : 0)
                        });
                    }
                }
                catch (Exception e)
                {
                    args.ScanResult = null;
                    args.Error = e;
                }
                RunCompleted?.Invoke(this, args);
            });
        }

        private static string Text(Dictionary<string, object> entry, string name)
        {
            return entry.ContainsKey(name) && entry[name] != null ? entry[name].ToString() : "";
        }
    }
}
