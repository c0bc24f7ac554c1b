// Replaces WMI's System.Management (ManagementObjectSearcher), whose Mono build throws
// NotImplementedException. A small stand-in written from this program's one caller
// (Globals.getWMInfo): "select * from Win32_OperatingSystem" answered from this host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString ?? "";
        }

        public ManagementObjectCollection Get()
        {
            var items = new List<ManagementObject>();
            // WMI parses and runs the query. Here the query only has to name Win32_OperatingSystem
            // somewhere, and any other query gives an empty collection.
            if (query.IndexOf("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                items.Add(OperatingSystemObject());
            }
            return new ManagementObjectCollection(items);
        }

        private static ManagementObject OperatingSystemObject()
        {
            var mo = new ManagementObject();
            // Only these three properties are set, while a real Win32_OperatingSystem object
            // carries many more.
            mo.Properties["Caption"] = OsPrettyName();
            mo.Properties["SerialNumber"] = DeviceId.HostFacts.MachineId();
            mo.Properties["OSArchitecture"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            return mo;
        }

        // PRETTY_NAME from os-release, e.g. Debian GNU/Linux 12 (bookworm).
        private static string OsPrettyName()
        {
            foreach (var path in new[] { "/etc/os-release", "/usr/lib/os-release" })
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    foreach (var line in File.ReadAllLines(path))
                    {
                        if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                            return line.Substring("PRETTY_NAME=".Length).Trim().Trim('"', '\'');
                    }
                }
                catch (Exception)
                {
                }
            }
            return Environment.OSVersion.ToString();
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator<ManagementObject> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ManagementObject
    {
        internal readonly Dictionary<string, object> Properties =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get
            {
                object value;
                // A missing property throws ArgumentException here, where System.Management throws
                // ManagementException.
                if (!Properties.TryGetValue(propertyName, out value))
                    throw new ArgumentException("Not found: " + propertyName, nameof(propertyName));
                return value;
            }
        }
    }
}
