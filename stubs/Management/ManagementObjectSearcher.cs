// Stand-in for WMI (System.Management), which Mono lacks. It answers the two queries the program
// makes: Win32_Process by ProcessId, with the CommandLine that /proc/<id>/cmdline holds, and
// Win32_Printer by Name LIKE, from the keys under HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers
// (Name is the key's name, PortName its Port value).
using Microsoft.Win32;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Parses each query with one regular expression, fills property bags for the matching
    /// processes or printers, and returns them in a collection that enumerates a plain list.
    /// </summary>
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get
            {
                if (!_properties.ContainsKey(propertyName))
                    throw new ManagementException("Not found: " + propertyName);
                return _properties[propertyName];
            }
            internal set { _properties[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)\s+WHERE\s+(\w+)\s*(=|LIKE)\s*(.+?)\s*$", RegexOptions.IgnoreCase);
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // A query without a WHERE clause is refused here, while WMI returns every instance of
            // the class.
            Match match = Query.Match(_query);
            if (!match.Success)
                throw new ManagementException("Invalid query");
            string className = match.Groups[1].Value;
            string property = match.Groups[2].Value;
            // The operator in group 3 is ignored, so Name = 'x' is also matched as a LIKE pattern
            // with % and _ as wildcards, unlike WMI, where = compares exactly.
            string value = match.Groups[4].Value;

            if (string.Compare(className, "Win32_Process", true) == 0 && string.Compare(property, "ProcessId", true) == 0)
                return new ManagementObjectCollection(Processes(value));
            if (string.Compare(className, "Win32_Printer", true) == 0 && string.Compare(property, "Name", true) == 0)
                return new ManagementObjectCollection(Printers(Literal(value)));
            throw new ManagementException("Invalid class");
        }

        private static List<ManagementObject> Processes(string processId)
        {
            var found = new List<ManagementObject>();
            int id = int.Parse(processId);
            string file = "/proc/" + id + "/cmdline";
            if (File.Exists(file))
            {
                ManagementObject process = new ManagementObject();
                process["ProcessId"] = id;
                process["CommandLine"] = File.ReadAllText(file).TrimEnd('\0').Replace('\0', ' ');
                found.Add(process);
            }
            return found;
        }

        /// <summary>
        /// WQL LIKE: % is any text, _ any one character, and case is ignored.
        /// </summary>
        private static List<ManagementObject> Printers(string pattern)
        {
            var found = new List<ManagementObject>();
            Regex like = new Regex("^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            using (RegistryKey printers = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers"))
            {
                if (printers == null)
                    return found;
                foreach (string name in printers.GetSubKeyNames())
                {
                    if (!like.IsMatch(name))
                        continue;
                    using (RegistryKey printer = printers.OpenSubKey(name))
                    {
                        ManagementObject item = new ManagementObject();
                        item["Name"] = name;
                        item["PortName"] = printer.GetValue("Port", "");
                        found.Add(item);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// A quoted WQL string, with its backslash escapes undone.
        /// </summary>
        private static string Literal(string quoted)
        {
            return Regex.Replace(quoted.Substring(1, quoted.Length - 2), @"\\(.)", "$1");
        }

        public void Dispose()
        {
        }
    }
}
