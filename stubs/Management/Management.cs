// Stand-in for WMI (System.Management) answering from this host: "SELECT * FROM <class>" for
// Win32_bios, Win32_OperatingSystem and Win32_ComputerSystem gives one object each, read from
// /etc/machine-id, /etc/os-release, /proc and /sys/class/dmi/id; any other class gives none.
// Only the members the portal calls are here.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString ?? ""; }

        public ManagementObjectCollection Get()
        {
            var objects = new List<ManagementObject>();
            Match m = Regex.Match(query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
            // Only the class name after FROM is used: a WHERE clause or property list is ignored,
            // while WMI filters by them. An unknown class gives an empty collection here, whereas
            // WMI raises an invalid-class ManagementException when the results are enumerated.
            ManagementObject mo = m.Success ? HostInfo.Read(m.Groups[1].Value) : null;
            if (mo != null) objects.Add(mo);
            return new ManagementObjectCollection(objects);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public int Count { get { return objects.Count; } }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
    }

    public class ManagementObject
    {
        private readonly PropertyDataCollection properties = new PropertyDataCollection();

        internal void Add(string name, object value) { properties.Add(new PropertyData(name, value)); }

        // Names are case-insensitive, as in WMI; an unknown name gives null.
        public object this[string propertyName]
        {
            // System.Management instead throws ManagementException for a property the class does
            // not have.
            get { PropertyData p = properties.Find(propertyName); return p == null ? null : p.Value; }
        }

        public PropertyDataCollection Properties { get { return properties; } }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> list = new List<PropertyData>();

        internal void Add(PropertyData p) { list.Add(p); }

        internal PropertyData Find(string name)
        {
            return list.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public int Count { get { return list.Count; } }

        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    internal static class HostInfo
    {
        internal static ManagementObject Read(string className)
        {
            var mo = new ManagementObject();
            switch (className.ToLowerInvariant())
            {
                case "win32_bios":
                    mo.Add("SerialNumber", ReadFile("/etc/machine-id"));
                    mo.Add("Manufacturer", ReadFile("/sys/class/dmi/id/bios_vendor"));
                    mo.Add("Version", ReadFile("/sys/class/dmi/id/bios_version"));
                    mo.Add("ReleaseDate", ReadFile("/sys/class/dmi/id/bios_date"));
                    return mo;
                case "win32_operatingsystem":
                    string systemDir = Environment.SystemDirectory;
                    mo.Add("Name", OsRelease("PRETTY_NAME", "Linux"));
                    mo.Add("Version", ReadFile("/proc/sys/kernel/osrelease"));
                    mo.Add("Manufacturer", OsRelease("ID", "Linux"));
                    mo.Add("CSName", Environment.MachineName);
                    mo.Add("WindowsDirectory", string.IsNullOrEmpty(systemDir) ? "/" : systemDir);
                    return mo;
                case "win32_computersystem":
                    mo.Add("Manufacturer", ReadFile("/sys/class/dmi/id/sys_vendor"));
                    mo.Add("Model", ReadFile("/sys/class/dmi/id/product_name"));
                    mo.Add("SystemType", SystemType());
                    mo.Add("TotalPhysicalMemory", TotalMemory());
                    return mo;
                default:
                    return null;
            }
        }

        // The file's text trimmed, or "" when it cannot be read.
        private static string ReadFile(string path)
        {
            try { return File.ReadAllText(path).Trim(); }
            catch (Exception) { return ""; }
        }

        private static string OsRelease(string key, string fallback)
        {
            foreach (string line in ReadFile("/etc/os-release").Split('\n'))
            {
                if (line.StartsWith(key + "="))
                {
                    string value = line.Substring(key.Length + 1).Trim().Trim('"', '\'');
                    return value.Length > 0 ? value : fallback;
                }
            }
            return fallback;
        }

        private static string SystemType()
        {
            string machine = ReadFile("/proc/sys/kernel/arch");
            if (machine.Length == 0)
                machine = RuntimeInformation.OSArchitecture.ToString();
            switch (machine)
            {
                case "x86_64": case "X64": return "x64-based PC";
                case "aarch64": case "Arm64": return "ARM64-based PC";
                case "i386": case "i686": case "X86": return "X86-based PC";
                default: return machine;
            }
        }

        // Bytes, from MemTotal (kB) of /proc/meminfo; 0 when it cannot be read.
        private static ulong TotalMemory()
        {
            Match m = Regex.Match(ReadFile("/proc/meminfo"), @"^MemTotal:\s+(\d+)\s*kB", RegexOptions.Multiline);
            return m.Success ? ulong.Parse(m.Groups[1].Value) * 1024 : 0;
        }
    }
}
