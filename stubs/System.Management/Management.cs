// Stand-in for WMI (System.Management), which Mono does not implement: only the members that the TDCS
// code calls. The instances of each WMI class come from the data file wmi.txt in STUBS_DIR, one
// "[ClassName]" section an instance; the namespace of a path or query is not looked at, only its class.
// A value is a string, "{a,b}" a uint16 array, and an empty value is null, as WMI gives unset properties.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using StandIn;

namespace System.Management
{
    public enum ManagementStatus
    {
        NotFound = -2147217406,
        InvalidClass = -2147217392
    }

    public class ManagementException : SystemException
    {
        public ManagementException(ManagementStatus errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ManagementStatus ErrorCode { get; }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, string> _values;

        internal PropertyDataCollection(Dictionary<string, string> values)
        {
            _values = values;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                if (!_values.TryGetValue(propertyName, out var text))
                {
                    throw new ManagementException(ManagementStatus.NotFound, "Not found");
                }
                return new PropertyData(Convert(text));
            }
        }

        private static object Convert(string text)
        {
            if (text.Length == 0)
            {
                return null;
            }
            if (text.StartsWith("{") && text.EndsWith("}"))
            {
                return text.Substring(1, text.Length - 2)
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => ushort.Parse(v.Trim(), CultureInfo.InvariantCulture)).ToArray();
            }
            return text;
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(Dictionary<string, string> values)
        {
            Properties = new PropertyDataCollection(values);
        }

        public PropertyDataCollection Properties { get; }

        public object this[string propertyName] => Properties[propertyName].Value;

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, string> values) : base(values)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(string className)
        {
            _objects = StubData.Read("wmi.txt")
                .Where(s => string.Equals(s.Key, className, StringComparison.OrdinalIgnoreCase))
                .Select(s => new ManagementObject(s.Value)).ToList();
        }

        public List<ManagementObject>.Enumerator GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }

        public void Connect()
        {
        }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string _className;

        /// <param name="path">"Class" or "namespace:Class".</param>
        public ManagementClass(string path)
        {
            _className = path.Substring(path.LastIndexOf(':') + 1);
        }

        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(_className);

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectSearcher(string scope, string queryString) : this(queryString)
        {
            Scope = new ManagementScope(scope);
        }

        public ManagementScope Scope { get; set; }

        /// <summary>Runs a "SELECT * FROM Class" query.</summary>
        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(_query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ManagementException(ManagementStatus.InvalidClass, "Invalid query");
            }
            return new ManagementObjectCollection(match.Groups[1].Value);
        }

        public void Dispose()
        {
        }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>Converts a DMTF date time (yyyyMMddHHmmss.ffffff+UUU, UUU the UTC offset in minutes) to local time.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            var local = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            var offset = TimeSpan.FromMinutes(int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture));
            return new DateTimeOffset(local, offset).LocalDateTime;
        }
    }
}
