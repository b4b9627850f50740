// Stand-in for WMI (System.Management), which this machine lacks. It answers
// "SELECT <properties> FROM <class> [WHERE <property> = | != <value>]" from a folder of data named
// by the environment variable WMI_REPOSITORY: one tab-separated file <class>.tsv per WMI class,
// first row the property names, one instance a row. A header ending in [] marks a list-valued
// property, its items separated by ';'. An empty cell is a null value; a class with no file has
// no instances.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex QueryPattern = new Regex(
            @"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s*(?<operator>!=|=)\s*(?<value>.+?))?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var match = QueryPattern.Match(_query);
            if (!match.Success)
            {
                throw new ArgumentException("Invalid query: " + _query);
            }

            var selected = match.Groups["properties"].Value.Split(',').Select(p => p.Trim()).ToArray();
            var results = new List<ManagementBaseObject>();
            var file = Path.Combine(Environment.GetEnvironmentVariable("WMI_REPOSITORY") ?? "", match.Groups["class"].Value + ".tsv");
            if (!File.Exists(file))
            {
                return new ManagementObjectCollection(results);
            }

            var lines = File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToArray();
            var header = lines[0].Split('\t');
            foreach (var line in lines.Skip(1))
            {
                var cells = line.Split('\t');
                var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < header.Length; i++)
                {
                    var name = header[i].Trim();
                    var cell = i < cells.Length ? cells[i].Trim() : "";
                    var isList = name.EndsWith("[]");
                    name = isList ? name.Substring(0, name.Length - 2) : name;
                    properties[name] = cell.Length == 0 ? null : isList ? (object)cell.Split(';') : cell;
                }

                if (match.Groups["property"].Success && !Matches(properties, match))
                {
                    continue;
                }

                var instance = new ManagementObject();
                foreach (var property in properties.Where(p => selected.Contains("*") || selected.Contains(p.Key, StringComparer.OrdinalIgnoreCase)))
                {
                    instance.Properties[property.Key] = property.Value;
                }
                results.Add(instance);
            }

            return new ManagementObjectCollection(results);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Compares as WQL does: case-insensitive, and a null value matches neither = nor !=.
        /// </summary>
        private static bool Matches(Dictionary<string, object> properties, Match match)
        {
            object value;
            if (!properties.TryGetValue(match.Groups["property"].Value, out value) || value == null)
            {
                return false;
            }

            var equal = string.Equals(Convert.ToString(value), match.Groups["value"].Value.Trim('\'', '"'), StringComparison.OrdinalIgnoreCase);
            return match.Groups["operator"].Value == "=" ? equal : !equal;
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_objects);
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly List<ManagementBaseObject> _objects;
            private int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> objects)
            {
                _objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return _objects[_index]; }
            }

            public bool MoveNext()
            {
                _index++;
                return _index < _objects.Count;
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A property that the query did not select, or that has no value, reads as null.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                return Properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }
}
