/*
 * A test helper that runs RENROTOR.exe under mono. The constructor copies the build files into
 * Root/app. Set and Get edit the file-based registry under Root. Detect, WriteFile and Environment
 * prepare the inputs, and Start launches the process with its registry path and HOME inside Root
 * and returns its non-blank output lines. Post, Json, Status and Devices parse those lines, and
 * Dispose deletes the root together with any folders made under DevicesFiles. Test parallelization
 * is disabled for the assembly because tests share Console.Out, environment variables and that
 * fixed device folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENROTOR.Tests
{
    /// <summary>
    /// Runs RENROTOR.exe as its caller does: from a fresh copy of the build, with its own registry
    /// and home folders, and returns the lines it posts.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// The test output folder, from which the listed program files are copied.
        /// </summary>
        private static readonly string Build = AppDomain.CurrentDomain.BaseDirectory;
        // Where the program reads each printer's data files under Mono.
        public const string DevicesFiles = "/usr/share/HP/HP Support Framework/Devices/";

        /// <summary>
        /// A Guid keeps each instance's root apart from every other run's.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "renrotor-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// These entries are applied last in Start, after inherited variables are removed, so they
        /// decide the program's environment.
        /// </summary>
        public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();
        /// <summary>
        /// Folders under DevicesFiles lie outside Root, so they are tracked here for Dispose.
        /// </summary>
        private readonly List<string> _deviceFolders = new List<string>();

        public string App => Path.Combine(Root, "app");

        public ProgramRun(string hpsfConfig = null)
        {
            Directory.CreateDirectory(App);
            // File.Copy throws if any of these files is missing from the build output.
            foreach (string name in new[] { "RENROTOR.exe", "RENROTOR.exe.config", "Stubs.dll", "HP.SupportFramework.ServiceManager.dll", "libuser32.so", "libAdvapi32.so", "HPSF_Config.xml" })
                File.Copy(Path.Combine(Build, name), Path.Combine(App, name));
            // A given config replaces the copied HPSF_Config.xml.
            if (hpsfConfig != null)
                File.WriteAllText(Path.Combine(App, "HPSF_Config.xml"), hpsfConfig);
        }

        /// <summary>
        /// Sets a string value in the program's registry, kept in files as Mono keeps it; the key
        /// starts with HKLM or HKCU.
        /// </summary>
        public void Set(string key, string name, string value)
        {
            string file = Path.Combine(KeyFolder(key), "values.xml");
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            // Values of the same name are removed first, so a repeated Set replaces the value
            // instead of adding a second one.
            values.Elements("value").Where(v => (string)v.Attribute("name") == name).Remove();
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), value));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            values.Save(file);
        }

        public string Get(string key, string name)
        {
            string file = Path.Combine(KeyFolder(key), "values.xml");
            if (!File.Exists(file))
                return null;
            // Returns the first matching value, or null when either the key folder or the value is
            // missing.
            return XElement.Load(file).Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        private string KeyFolder(string key)
        {
            // Splitting drops empty parts, so the trailing backslash of a prefix is harmless. For
            // example, "HKLM\Software\HP\X" maps to Root/reg/LocalMachine/software/hp/x, and any
            // hive other than hklm goes under home/.mono/registry/CurrentUser.
            string[] names = key.ToLowerInvariant().Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            string hive = names[0] == "hklm" ? Path.Combine(Root, "reg", "LocalMachine") : Path.Combine(Root, "home", ".mono", "registry", "CurrentUser");
            return Path.Combine(new[] { hive }.Concat(names.Skip(1)).ToArray());
        }

        /// <summary>
        /// This PC as an HP machine, as its BIOS key tells it.
        /// </summary>
        public void HpMachine()
        {
            const string bios = @"HKLM\HARDWARE\DESCRIPTION\System\BIOS";
            Set(bios, "SystemManufacturer", "HP");
            Set(bios, "SerialNumber", "5CG1234567");
            Set(bios, "SystemSKU", "1A2B3C4#ABA");
            Set(bios, "BaseBoardProduct", "8A1B");
        }

        public string WriteFile(string name, string text)
        {
            string path = Path.Combine(Root, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The printers that the detection stand-in finds.
        /// </summary>
        public void Detect(params object[] printers)
        {
            // Each call overwrites devices.json and points DEVICE_DETECTION_FILE at it.
            Environment["DEVICE_DETECTION_FILE"] = WriteFile("devices.json", new JavaScriptSerializer().Serialize(printers));
        }

        /// <summary>
        /// The folder of one printer's data files; it is removed again with this run.
        /// </summary>
        public string DeviceFolder(string serialNumber)
        {
            // The serial is lower-cased, and the folder sits at a fixed absolute path shared by
            // every run.
            string folder = DevicesFiles + serialNumber.ToLowerInvariant();
            Directory.CreateDirectory(folder);
            _deviceFolders.Add(folder);
            return folder;
        }

        public List<string> Start(params string[] args)
        {
            // Each argument is wrapped in double quotes so that spaces survive.
            ProcessStartInfo start = new ProcessStartInfo("mono", "RENROTOR.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = App,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The registry path and HOME point into Root, so the program reads the values that Set
            // wrote and the files under home.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "reg");
            start.EnvironmentVariables["HOME"] = Path.Combine(Root, "home");
            // MONO_IOMAP=all lets the program's Windows-style paths resolve regardless of case and
            // separator.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // These variables are removed before the Environment entries are applied, so a value
            // set in this test process, such as HPSFAppService, cannot reach the program.
            foreach (string name in new[] { "DEVICE_DETECTION_FILE", "SUDF_CATALOG_FILE", "HPSFAppService" })
                start.EnvironmentVariables.Remove(name);
            foreach (var pair in Environment)
                start.EnvironmentVariables[pair.Key] = pair.Value;

            using (Process program = Process.Start(start))
            {
                // Both pipes are read asynchronously, so a full pipe cannot block the child;
                // standard error is read but discarded.
                var output = program.StandardOutput.ReadToEndAsync();
                program.StandardError.ReadToEndAsync();
                // A program that hangs is killed after 90 seconds, and the run fails with a
                // timeout.
                if (!program.WaitForExit(90000))
                {
                    program.Kill();
                    throw new TimeoutException("RENROTOR.exe did not close");
                }
                // Exit code 0 is required even when the posted status reports an error.
                Assert.Equal(0, program.ExitCode);
                return output.Result.Split('\n').Where(line => line.Trim() != "").ToList();
            }
        }

        /// <summary>
        /// Starts the program, which must post exactly once, and returns that post.
        /// </summary>
        public Dictionary<string, object> Post(params string[] args)
        {
            // Assert.Single fails if the program printed no line or more than one.
            return Json(Assert.Single(Start(args)));
        }

        public static Dictionary<string, object> Json(string text)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        }

        public static Dictionary<string, object> Status(Dictionary<string, object> post)
        {
            // The cast throws if the post has no Status object.
            return (Dictionary<string, object>)post["Status"];
        }

        /// <summary>
        /// The posted devices by serial number, in the order they were posted.
        /// </summary>
        public static List<Dictionary<string, object>> Devices(Dictionary<string, object> post)
        {
            // JavaScriptSerializer returns JSON arrays as ArrayList and JSON objects as
            // Dictionary<string, object>.
            return ((ArrayList)post["Devices"]).Cast<Dictionary<string, object>>().ToList();
        }

        public static Dictionary<string, object> Device(Dictionary<string, object> post, string serialNumber)
        {
            // Serials are compared without regard to case because they are posted lower-case.
            return Devices(post).Single(d => string.Compare((string)d["Sn"], serialNumber, true) == 0);
        }

        public void Dispose()
        {
            // Device folders are deleted first because they lie outside Root; Directory.Delete on
            // Root then removes everything else.
            foreach (string folder in _deviceFolders)
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            Directory.Delete(Root, true);
        }
    }
}
