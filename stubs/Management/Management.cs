// Stand-in for System.Management (WMI), which is Windows-only: it answers "SELECT ... FROM Class"
// queries from wmi.ini, shipped beside this assembly in the program's folder. Only the members that the client calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            Match match = Regex.Match(queryString, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ArgumentException("Unsupported query: " + queryString, "queryString");
            }

            Properties = match.Groups[1].Value.Trim() == "*" ? null : match.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
            ClassName = match.Groups[2].Value;
        }

        /// <summary>The selected property names, or null for all of them.</summary>
        internal string[] Properties { get; }

        internal string ClassName { get; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, string> _properties;

        internal ManagementObject(Dictionary<string, string> properties)
        {
            _properties = properties;
        }

        /// <summary>Binds the object; the data file is read whole by the searcher already.</summary>
        public void Get()
        {
        }

        public object this[string propertyName]
        {
            get
            {
                string value;
                // A property name that isn't in the data gives null here, whereas
                // System.Management throws a ManagementException; values are always strings here,
                // not typed WMI values.
                return _properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly SelectQuery _query;

        public ManagementObjectSearcher(SelectQuery query)
        {
            _query = query;
        }

        /// <summary>
        /// Returns a plain list built from wmi.ini, whereas System.Management returns a
        /// ManagementObjectCollection; a class that names no section gives an empty list here.
        /// </summary>
        public IEnumerable<ManagementObject> Get()
        {
            string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.ini");
            var objects = new List<ManagementObject>();
            Dictionary<string, string> current = null;

            foreach (string raw in File.ReadAllLines(dataFile))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = null;
                    if (string.Equals(line.Substring(1, line.Length - 2), _query.ClassName, StringComparison.OrdinalIgnoreCase))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        objects.Add(new ManagementObject(current));
                    }
                }
                else if (current != null && line.Contains("=") && !line.StartsWith(";"))
                {
                    string name = line.Substring(0, line.IndexOf('=')).Trim();
                    if (_query.Properties == null || _query.Properties.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        current[name] = line.Substring(line.IndexOf('=') + 1).Trim();
                    }
                }
            }

            return objects;
        }

        public void Dispose()
        {
        }
    }
}
