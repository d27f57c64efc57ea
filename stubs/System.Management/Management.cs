// Stand-in for WMI (Windows Management Instrumentation), which does not exist off Windows.
// It answers "SELECT <properties>|* FROM <class> [WHERE <property> = '<value>']" from a plain-text
// repository named by the environment variable WMI_REPOSITORY: one instance a line, the class
// name followed by ";Property=value" pairs; blank lines and lines starting with # are skipped.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        internal List<string[]> Instances;

        public ManagementScope(string path, ConnectionOptions options)
        {
        }

        // Reads the repository again on each call, so an edit shows at the next query.
        public void Connect()
        {
            string file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (file == null)
            {
                throw new InvalidOperationException("WMI_REPOSITORY is not set");
            }
            Instances = File.ReadAllLines(file)
                .Where(line => line.Trim() != "" && !line.StartsWith("#"))
                .Select(line => line.Split(';'))
                .ToList();
        }
    }

    public class WqlObjectQuery
    {
        public string QueryString;

        public WqlObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    // The stand-in holds no WMI resources, so its Dispose methods have nothing to release.
    public class ManagementObjectSearcher : IDisposable
    {
        static readonly StringComparer names = StringComparer.OrdinalIgnoreCase;
        static readonly Regex wql = new Regex(
            @"^\s*SELECT\s+(?<select>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>\w+)\s*=\s*'(?<value>[^']*)')?\s*$",
            RegexOptions.IgnoreCase);

        private ManagementScope scope;
        private WqlObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, WqlObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match m = wql.Match(query.QueryString);
            if (!m.Success)
            {
                throw new ArgumentException("WQL query not understood: " + query.QueryString);
            }
            string className = m.Groups["class"].Value;

            // Each instance of the class as its (property, value) pairs in the file's order.
            var instances = scope.Instances
                .Where(parts => names.Equals(parts[0], className))
                .Select(parts => parts.Skip(1).Select(pair => pair.Split(new[] { '=' }, 2)).ToList())
                .ToList();
            if (instances.Count == 0)
            {
                throw new ArgumentException("Class not found: " + className);
            }

            string select = m.Groups["select"].Value.Trim();
            string[] selected = select == "*" ? null : select.Split(',').Select(p => p.Trim()).ToArray();
            Group where = m.Groups["where"];
            foreach (string property in (selected ?? new string[0]).Concat(where.Success ? new[] { where.Value } : new string[0]))
            {
                if (!instances.Any(pairs => pairs.Any(pair => names.Equals(pair[0], property))))
                {
                    throw new ArgumentException("Property " + property + " not found on class " + className);
                }
            }

            var result = new ManagementObjectCollection();
            foreach (var pairs in instances)
            {
                if (where.Success && ValueOf(pairs, where.Value) != m.Groups["value"].Value)
                {
                    continue;
                }
                var properties = (selected ?? pairs.Select(pair => pair[0]))
                    .Select(property => ValueOf(pairs, property))
                    .Select(value => new PropertyData { Value = value == "" ? null : value });
                result.Add(new ManagementObject { Properties = properties.ToList() });
            }
            return result;
        }

        public void Dispose()
        {
        }

        private static string ValueOf(List<string[]> pairs, string property)
        {
            var pair = pairs.FirstOrDefault(p => names.Equals(p[0], property));
            return pair == null ? null : pair[1];
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        public List<PropertyData> Properties;

        public void Dispose()
        {
        }
    }

    public class PropertyData
    {
        public object Value;
    }
}
