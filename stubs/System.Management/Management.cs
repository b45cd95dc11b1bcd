// Stand-in for WMI (the framework's System.Management, which throws under Mono): only the members
// BRIVAZA calls. "Select * from CLASS" is answered from a data file of Class.Property=Value lines
// (path in WMI_DATA, else wmi.txt in the working directory): one object for a class that has lines,
// none for a class without.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementScope
    {
        /// <summary>
        /// This stub ignores the scope path, and every query reads the same data file.
        /// </summary>
        public ManagementScope(string path)
        {
        }
    }

    public class ObjectQuery
    {
        public string QueryString;

        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(string query) : this(null, new ObjectQuery(query))
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Everything after the last " from " becomes the class name, including any where
            // clause, so a filtered query finds no lines in this stub, whereas WMI applies the
            // filter.
            string className = query.QueryString.Substring(query.QueryString.ToLowerInvariant().LastIndexOf(" from ") + 6).Trim();
            string file = Environment.GetEnvironmentVariable("WMI_DATA") ?? "wmi.txt";
            ManagementObject found = null;
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    int dot = line.IndexOf('.'), equals = line.IndexOf('=');
                    if (dot > 0 && equals > dot && string.Equals(line.Substring(0, dot).Trim(), className, StringComparison.OrdinalIgnoreCase))
                    {
                        found = found ?? new ManagementObject();
                        found.Properties.Add(line.Substring(dot + 1, equals - dot - 1).Trim(), line.Substring(equals + 1));
                    }
                }
            }
            return new ManagementObjectCollection(found == null ? new ManagementObject[0] : new[] { found });
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly IEnumerable<ManagementObject> objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        public PropertyData this[string propertyName]
        {
            // An unknown name gives a PropertyData whose Value is null in this stub, whereas
            // System.Management throws a ManagementException.
            get { return properties.ContainsKey(propertyName) ? properties[propertyName] : new PropertyData(); }
        }

        internal void Add(string name, string value)
        {
            properties[name] = new PropertyData { Value = value };
        }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }
}
