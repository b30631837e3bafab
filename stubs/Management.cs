// Stand-in for WMI (System.Management), which Mono does not implement. Queries are answered from an
// XML repository file named by the environment variable WMI_REPOSITORY:
//   <Wmi><Instance Namespace="root\CIMV2" Class="Win32_DiskDrive"><Property Name="Model">...</Property></Instance></Wmi>
// A property with Type="Bytes" holds base64 and reads back as byte[]. The query form understood is
//   SELECT <* | name, ...> FROM <class> [WHERE <property> = "<value>"]
// A namespace that holds no instance is unknown, and Get() throws for it, as WMI does for an
// invalid namespace; with no repository every namespace is unknown.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                // A property that the instance lacks, or that the SELECT list left out, gives null
                // here, unlike System.Management, which throws a ManagementException.
                return _properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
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

        /// <summary>
        /// Does nothing here, unlike System.Management, which releases the underlying WMI objects.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex QueryPattern = new Regex(
            @"^\s*SELECT\s+(?<names>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s*=\s*[""'](?<value>[^""']*)[""'])?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _scope;
        private readonly string _query;

        public ManagementObjectSearcher(string scope, string queryString)
            : this(scope, queryString, null)
        {
        }

        /// <summary>
        /// The options argument is dropped, so its Timeout has no effect, unlike System.Management,
        /// which applies the options to the query.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString, EnumerationOptions options)
        {
            _scope = scope;
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match query = QueryPattern.Match(_query);
            if (!query.Success)
            {
                // A query this stub cannot parse throws ArgumentException, and an unknown
                // namespace below throws InvalidOperationException, where System.Management throws
                // ManagementException in both cases.
                throw new ArgumentException("Invalid query: " + _query);
            }
            List<XElement> instances = LoadRepository()
                .Where(i => string.Equals((string)i.Attribute("Namespace"), _scope, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (instances.Count == 0)
            {
                throw new InvalidOperationException("Invalid namespace: " + _scope);
            }

            string[] names = query.Groups["names"].Value.Split(',').Select(n => n.Trim()).ToArray();
            var result = new List<ManagementObject>();
            foreach (XElement instance in instances.Where(i => string.Equals((string)i.Attribute("Class"), query.Groups["class"].Value, StringComparison.OrdinalIgnoreCase)))
            {
                var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (XElement property in instance.Elements("Property"))
                {
                    properties[(string)property.Attribute("Name")] = (string)property.Attribute("Type") == "Bytes"
                        ? (object)Convert.FromBase64String(property.Value)
                        : property.Value;
                }
                if (query.Groups["property"].Success)
                {
                    object value;
                    if (!properties.TryGetValue(query.Groups["property"].Value, out value)
                        || !string.Equals(Convert.ToString(value), query.Groups["value"].Value, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }
                if (names[0] != "*")
                {
                    properties = properties.Where(p => names.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                        .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                }
                result.Add(new ManagementObject(properties));
            }
            return new ManagementObjectCollection(result);
        }

        private static IEnumerable<XElement> LoadRepository()
        {
            string path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return Enumerable.Empty<XElement>();
            }
            return XDocument.Load(path).Root.Elements("Instance");
        }

        public void Dispose()
        {
        }
    }
}
