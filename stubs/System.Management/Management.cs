// Stand-in for System.Management (WMI), which Mono leaves unimplemented (NotImplementedException).
// It has only what WMI.cs calls: new ManagementObjectSearcher(query).Get(), enumerating the
// ManagementObject rows and reading their properties by name. Each "SELECT * FROM Win32_..." query is
// answered from what Linux tells through .NET and /proc; a property with no Linux counterpart is null,
// and a class with none (Win32_Printer, Win32_NTLogEvent, Win32_Service, ...) gives no rows.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A name that is not among the row's properties gives null in this stub, while
        /// System.Management's indexer throws a ManagementException for a property the class does
        /// not have.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                properties.TryGetValue(propertyName, out value);
                return value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    /// <summary>
    /// Only enumeration is offered here; the library's ManagementObjectCollection also has Count
    /// and Dispose, which this stub lacks.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        internal List<ManagementObject> rows = new List<ManagementObject>();

        public IEnumerator GetEnumerator()
        {
            return rows.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var result = new ManagementObjectCollection();
            // Only the class name after FROM is read. The select list and any WHERE clause are
            // ignored, so every row comes back with all its properties, whereas WMI returns only
            // the rows the WHERE clause matches.
            var m = Regex.Match(query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
            // A class name the switch does not know gives an empty collection, while WMI reports a
            // class that does not exist with a ManagementException (invalid class).
            switch (m.Groups[1].Value.ToLowerInvariant())
            {
                case "win32_process": Processes(result.rows); break;
                case "win32_operatingsystem": OperatingSystem(result.rows); break;
                case "win32_computersystem": ComputerSystem(result.rows); break;
                case "win32_processor": Processors(result.rows); break;
                case "win32_logicaldisk": LogicalDisks(result.rows); break;
                case "win32_networkadapter": NetworkAdapters(result.rows, false); break;
                case "win32_networkadapterconfiguration": NetworkAdapters(result.rows, true); break;
                case "win32_useraccount": UserAccounts(result.rows); break;
            }
            return result;
        }

        private static ManagementObject Row(params object[] nameValues)
        {
            var row = new ManagementObject();
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                row.properties[(string)nameValues[i]] = nameValues[i + 1];
            }
            return row;
        }

        private static string Read(string path)
        {
            try { return File.ReadAllText(path).Trim(); } catch (Exception) { return null; }
        }

        // "name: value" or "NAME=value" lines, as /proc/meminfo, /proc/<pid>/status and /etc/os-release have.
        private static Dictionary<string, string> Fields(string text, char separator)
        {
            var d = new Dictionary<string, string>();
            foreach (var line in (text ?? "").Split('\n'))
            {
                int i = line.IndexOf(separator);
                if (i > 0) { d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim().Trim('"'); }
            }
            return d;
        }

        private static string Get(Dictionary<string, string> d, string key)
        {
            string value;
            return d.TryGetValue(key, out value) ? value : null;
        }

        // A "NNN kB" value of /proc as kilobytes, as WMI's *Size and *Usage properties count them.
        private static ulong? Kb(Dictionary<string, string> d, string key)
        {
            var v = Get(d, key);
            return v == null ? (ulong?)null : ulong.Parse(v.Split(' ')[0]);
        }

        // Mount point -> (device, file system) from /proc/mounts; the last mount on a point wins.
        private static Dictionary<string, string[]> Mounts()
        {
            var d = new Dictionary<string, string[]>();
            foreach (var line in (Read("/proc/mounts") ?? "").Split('\n'))
            {
                var f = line.Split(' ');
                if (f.Length > 2) { d[f[1].Replace("\\040", " ")] = new[] { f[0], f[2] }; }
            }
            return d;
        }

        // One block of "name : value" lines per logical processor.
        private static List<Dictionary<string, string>> CpuInfo()
        {
            return Regex.Split(Read("/proc/cpuinfo") ?? "", @"\n\s*\n").Select(b => Fields(b, ':')).Where(d => d.Count > 0).ToList();
        }

        private static void Processes(List<ManagementObject> rows)
        {
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                var stat = int.TryParse(Path.GetFileName(dir), out pid) ? Read(dir + "/stat") : null;
                if (stat == null) { continue; }
                // /proc/<pid>/stat: pid (comm) state ppid ...; f[k - 3] is its field k.
                int open = stat.IndexOf('('), close = stat.LastIndexOf(')');
                var f = stat.Substring(close + 2).Split(' ');
                var status = Fields(Read(dir + "/status"), ':');
                rows.Add(Row(
                    "Description", stat.Substring(open + 1, close - open - 1),
                    "ProcessId", (uint)pid,
                    "ParentProcessId", uint.Parse(f[1]),
                    "VirtualSize", ulong.Parse(f[20]),
                    // Linux keeps no peak of committed memory; its peak resident size is the nearest.
                    "PeakPageFileUsage", Kb(status, "VmHWM"),
                    // Linux's own scheduling priority (20 is normal, lower runs first).
                    "Priority", int.Parse(f[15]),
                    "ThreadCount", uint.Parse(f[17])));
            }
        }

        private static string LibraryFolder()
        {
            var maps = Read("/proc/self/maps") ?? "";
            var m = Regex.Match(maps, @"(/\S*)/libc[.-]");
            return m.Success ? m.Groups[1].Value : null;
        }

        private static void OperatingSystem(List<ManagementObject> rows)
        {
            var release = Fields(Read("/etc/os-release"), '=');
            var mem = Fields(Read("/proc/meminfo"), ':');
            string[] root;
            Mounts().TryGetValue("/", out root);
            rows.Add(Row(
                "Caption", Get(release, "PRETTY_NAME"),
                "Version", Read("/proc/sys/kernel/osrelease"),
                "SystemDrive", "/",
                "SystemDirectory", LibraryFolder(),
                "TotalVisibleMemorySize", Kb(mem, "MemTotal"),
                "TotalVirtualMemorySize", Kb(mem, "MemTotal") + (Kb(mem, "SwapTotal") ?? 0),
                "SystemDevice", root == null ? null : root[0]));
        }

        private static void ComputerSystem(List<ManagementObject> rows)
        {
            var cpus = CpuInfo();
            var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            bool partOfDomain = domain != "" && domain != "(none)";
            rows.Add(Row(
                "Caption", Environment.MachineName,
                "CurrentTimeZone", (short)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes,
                "DNSHostName", Dns.GetHostName(),
                "Domain", partOfDomain ? domain : null,
                "DomainRole", (ushort)(partOfDomain ? 1 : 0),
                "Manufacturer", Read("/sys/class/dmi/id/sys_vendor"),
                "Model", Read("/sys/class/dmi/id/product_name"),
                "Name", Environment.MachineName,
                "NumberOfLogicalProcessors", (uint)cpus.Count,
                "NumberOfProcessors", (uint)Math.Max(1, cpus.Select(c => Get(c, "physical id")).Distinct().Count()),
                "PartOfDomain", partOfDomain,
                "SystemType", Read("/proc/sys/kernel/arch"),
                "TotalPhysicalMemory", Kb(Fields(Read("/proc/meminfo"), ':'), "MemTotal") * 1024,
                "UserName", Environment.UserName));
        }

        // One row per physical processor, as WMI gives.
        private static void Processors(List<ManagementObject> rows)
        {
            int n = 0;
            foreach (var c in CpuInfo().GroupBy(c => Get(c, "physical id")).Select(g => g.First()))
            {
                string family = Get(c, "cpu family"), model = Get(c, "model"), stepping = Get(c, "stepping"), mhz = Get(c, "cpu MHz");
                int m, s;
                bool known = int.TryParse(model, out m) & int.TryParse(stepping, out s);
                rows.Add(Row(
                    "Caption", Read("/proc/sys/kernel/arch") + " Family " + family + " Model " + model + " Stepping " + stepping,
                    "CurrentClockSpeed", mhz == null ? (uint?)null : (uint)double.Parse(mhz, Globalization.CultureInfo.InvariantCulture),
                    "DeviceID", "CPU" + n++,
                    "Family", family,
                    "Manufacturer", Get(c, "vendor_id"),
                    "Revision", known ? (ushort?)(m * 256 + s) : null,
                    "Stepping", stepping,
                    "Version", "Model " + model + ", Stepping " + stepping));
            }
        }

        private static readonly string[] DiskDescriptions = { "Unknown", "No Root Directory", "Removable Disk", "Local Fixed Disk", "Network Connection", "CD-ROM Disc", "RAM Disk" };

        private static void LogicalDisks(List<ManagementObject> rows)
        {
            var mounts = Mounts();
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                string[] mount;
                mounts.TryGetValue(d.Name, out mount);
                rows.Add(Row(
                    "DeviceID", d.Name,
                    "Description", DiskDescriptions[(int)d.DriveType],
                    "DriveType", (uint)d.DriveType,
                    "FileSystem", mount == null ? d.DriveFormat : mount[1],
                    "FreeSpace", (ulong)d.TotalFreeSpace,
                    "Size", (ulong)d.TotalSize,
                    "VolumeName", mount == null ? d.VolumeLabel : mount[0]));
            }
        }

        // Win32_NetworkAdapter, or its Win32_NetworkAdapterConfiguration, for each interface.
        private static void NetworkAdapters(List<ManagementObject> rows, bool configuration)
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                var ip = n.GetIPProperties();
                var mac = n.GetPhysicalAddress().GetAddressBytes();
                bool up = n.OperationalStatus == OperationalStatus.Up;
                var addresses = ip.UnicastAddresses.Select(a => a.Address.ToString()).ToArray();
                bool? dhcp = null;
                try { dhcp = ip.GetIPv4Properties().IsDhcpEnabled; } catch (Exception) { }
                rows.Add(configuration ? Row(
                    "Caption", n.Description,
                    "DHCPEnabled", dhcp,
                    "DNSDomain", ip.DnsSuffix == "" ? null : ip.DnsSuffix,
                    "DNSHostName", Dns.GetHostName(),
                    "IPAddress", addresses.Length == 0 ? null : addresses,
                    "IPEnabled", addresses.Length > 0) : Row(
                    "Caption", n.Description,
                    "DeviceID", Read("/sys/class/net/" + n.Name + "/ifindex"),
                    "AdapterType", n.NetworkInterfaceType.ToString(),
                    "Installed", true,
                    "MACAddress", mac.Length == 0 ? null : string.Join(":", mac.Select(b => b.ToString("X2"))),
                    "NetConnectionStatus", (ushort)(up ? 2 : 7),
                    "NetEnabled", up,
                    "PhysicalAdapter", Directory.Exists("/sys/class/net/" + n.Name + "/device"),
                    "ProductName", n.Description,
                    "Speed", (ulong)n.Speed));
            }
        }

        // The local accounts of /etc/passwd; a nologin or false shell is a disabled account.
        private static void UserAccounts(List<ManagementObject> rows)
        {
            foreach (var line in (Read("/etc/passwd") ?? "").Split('\n'))
            {
                var f = line.Split(':');
                if (f.Length < 7) { continue; }
                rows.Add(Row(
                    "Caption", Environment.MachineName + "\\" + f[0],
                    "Disabled", f[6].EndsWith("nologin") || f[6].EndsWith("false"),
                    "Domain", Environment.MachineName,
                    "FullName", f[4].Split(',')[0],
                    "Name", f[0],
                    "Status", "OK"));
            }
        }
    }
}
