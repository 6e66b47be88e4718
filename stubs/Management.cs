// Stand-in for System.Management (WMI), whose Mono version throws NotImplementedException. A
// namespace such as root\CIMV2 is the file <machine>/wmi/root/CIMV2.mof, a list of
// "instance of Class { Prop = value; };" blocks (quoted strings, true/false, integers), and
// "SELECT * | a, b FROM Class [WHERE p = 'v' AND q = True]" is answered from its instances.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PCHealthLab.Stubs;

namespace System.Management
{
    public class ManagementScope
    {
        internal readonly string Path;
        public ManagementScope(string path) { Path = path; }
    }

    public class ObjectQuery
    {
        internal readonly string Text;
        public ObjectQuery(string query) { Text = query; }
    }

    /// <summary>
    /// Unlike this object, the real indexer throws ManagementException for a name the object does
    /// not carry, including a property left out of the SELECT list.
    /// </summary>
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // A property the instance lacks reads as null.
        public object this[string propertyName] => Properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> _objects;
        internal ManagementObjectCollection(List<ManagementBaseObject> objects) { _objects = objects; }
        public IEnumerator<ManagementBaseObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Instance = new Regex(@"instance\s+of\s+(?<class>\w+)\s*\{(?<body>(?:""(?:[^""\\]|\\.)*""|[^}""])*)\}\s*;", RegexOptions.IgnoreCase);
        private static readonly Regex Property = new Regex(@"(?<name>\w+)\s*=\s*(?<value>""(?:[^""\\]|\\.)*""|[^;]+?)\s*;");
        private static readonly Regex Term = new Regex(@"^\s*(?<name>\w+)\s*=\s*(?<value>.+?)\s*$");

        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            var select = Select.Match(_query.Text);
            // A malformed query throws InvalidOperationException here, whereas the real searcher
            // throws ManagementException.
            if (!select.Success) throw new InvalidOperationException("Invalid query: " + _query.Text);
            string props = select.Groups["props"].Value.Trim();
            var wanted = props == "*" ? null : props.Split(',').Select(p => p.Trim()).ToList();
            // Only name = value terms joined by AND are understood here. OR, LIKE and the other
            // comparisons that real WQL accepts make Get throw.
            var terms = select.Groups["where"].Success
                ? Regex.Split(select.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(t =>
                {
                    var term = Term.Match(t);
                    if (!term.Success) throw new InvalidOperationException("Invalid query: " + _query.Text);
                    return (name: term.Groups["name"].Value, value: Parse(term.Groups["value"].Value));
                }).ToList()
                : new List<(string name, object value)>();

            string file = Machine.File(Path.Combine("wmi", _scope.Path.Replace('\\', '/') + ".mof"));
            var results = new List<ManagementBaseObject>();
            foreach (Match instance in Instance.Matches(File.ReadAllText(file)))
            {
                if (!instance.Groups["class"].Value.Equals(select.Groups["class"].Value, StringComparison.OrdinalIgnoreCase)) continue;
                var all = new ManagementBaseObject();
                foreach (Match property in Property.Matches(instance.Groups["body"].Value))
                    all.Properties[property.Groups["name"].Value] = Parse(property.Groups["value"].Value);
                if (!terms.All(t => Same(all[t.name], t.value))) continue;

                var result = new ManagementBaseObject();
                foreach (var property in all.Properties.Where(p => wanted == null || wanted.Contains(p.Key, StringComparer.OrdinalIgnoreCase)))
                    result.Properties[property.Key] = property.Value;
                results.Add(result);
            }
            return new ManagementObjectCollection(results);
        }

        public void Dispose() { }

        // Values as WMI types them: strings, booleans, unsigned integers (signed when negative).
        private static object Parse(string text)
        {
            text = text.Trim();
            if (text.Length >= 2 && (text[0] == '"' || text[0] == '\'') && text[text.Length - 1] == text[0])
                return Regex.Replace(text.Substring(1, text.Length - 2), @"\\(.)", "$1");
            if (text.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (text.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            if (ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out ulong unsigned))
                return unsigned <= uint.MaxValue ? (object)(uint)unsigned : unsigned;
            if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long signed))
                return signed >= int.MinValue ? (object)(int)signed : signed;
            throw new InvalidOperationException("Unrecognised value: " + text);
        }

        // WQL compares strings without regard to case, and numbers by value.
        private static bool Same(object a, object b)
        {
            if (a is string s && b is string t) return s.Equals(t, StringComparison.OrdinalIgnoreCase);
            if (a is bool || b is bool || a is string || b is string || a == null || b == null) return Equals(a, b);
            return Convert.ToDecimal(a) == Convert.ToDecimal(b);
        }
    }
}
