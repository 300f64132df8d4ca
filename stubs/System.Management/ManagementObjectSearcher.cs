// Stand-in for .NET's System.Management (WMI): runs a WQL query against the "WMI" part of the host data file
// named by NETHEALTH_HOST_DATA (namespace -> class -> instances), re-read on every query.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    /// <summary>
    /// Answers a query from the WMI part of the host data instead of from WMI: only a SELECT of all
    /// or listed properties from one class, with at most one equality test in WHERE, is accepted,
    /// and the scope serves only as the namespace key in that data. Each Get rereads the file and
    /// builds new rows, copying each matching instance's selected properties, with names matched
    /// ignoring case and JSON numbers turned into long or double.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        // SELECT * | A,B FROM Class [WHERE Prop = number | 'string' | "string" | TRUE | FALSE]
        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+(?<select>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)" +
            @"(\s+WHERE\s+(?<prop>\w+)\s*=\s*(?<value>'[^']*'|""[^""]*""|[-+]?\d+(\.\d+)?|TRUE|FALSE))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private readonly string scope;
        private readonly string queryString;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            this.queryString = queryString;
        }

        /// <summary>The instances that match the query; a query of another form throws.</summary>
        public ManagementObjectCollection Get()
        {
            Match query = Wql.Match(queryString ?? string.Empty);
            if (!query.Success)
            {
                throw new FormatException("Invalid query: " + queryString);
            }
            string select = query.Groups["select"].Value;
            var rows = new List<ManagementObject>();
            foreach (object item in ReadInstances(scope, query.Groups["class"].Value))
            {
                var instance = item as Dictionary<string, object>;
                if (instance == null)
                {
                    continue;
                }
                if (query.Groups["prop"].Success && !Matches(Find(instance, query.Groups["prop"].Value), query.Groups["value"].Value))
                {
                    continue;
                }
                var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, object> property in instance)
                {
                    if (select == "*" || Array.Exists(select.Split(','), name => string.Equals(name.Trim(), property.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        properties[property.Key] = Normalize(property.Value);
                    }
                }
                rows.Add(new ManagementObject(properties));
            }
            return new ManagementObjectCollection(rows);
        }

        public void Dispose()
        {
        }

        // The class's instances in the host data; a missing or unreadable file, namespace or class gives none.
        private static object[] ReadInstances(string wmiNamespace, string className)
        {
            string path = Environment.GetEnvironmentVariable("NETHEALTH_HOST_DATA");
            if (string.IsNullOrEmpty(path))
            {
                return new object[0];
            }
            object hostData;
            try
            {
                hostData = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(path));
            }
            catch (Exception)
            {
                return new object[0];
            }
            return Find(Find(Find(hostData, "WMI"), wmiNamespace), className) as object[] ?? new object[0];
        }

        // Member of a JSON object by name, ignoring case as WMI does; null when absent.
        private static object Find(object jsonObject, string name)
        {
            var members = jsonObject as Dictionary<string, object>;
            if (members != null)
            {
                foreach (KeyValuePair<string, object> member in members)
                {
                    if (string.Equals(member.Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return member.Value;
                    }
                }
            }
            return null;
        }

        private static bool Matches(object value, string literal)
        {
            if (value == null)
            {
                return false;
            }
            string text = literal[0] == '\'' || literal[0] == '"' ? literal.Substring(1, literal.Length - 2) : literal;
            decimal number;
            if ((value is int || value is long || value is decimal)
                && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture) == number;
            }
            return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), text, StringComparison.OrdinalIgnoreCase);
        }

        // JSON integers as long, other numbers as double, arrays element by element, objects as embedded objects.
        private static object Normalize(object value)
        {
            if (value is int)
            {
                return (long)(int)value;
            }
            if (value is decimal)
            {
                return (double)(decimal)value;
            }
            var array = value as object[];
            if (array != null)
            {
                return Array.ConvertAll(array, Normalize);
            }
            var members = value as Dictionary<string, object>;
            if (members != null)
            {
                var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, object> member in members)
                {
                    properties[member.Key] = Normalize(member.Value);
                }
                return new ManagementBaseObject(properties);
            }
            return value;
        }
    }
}
