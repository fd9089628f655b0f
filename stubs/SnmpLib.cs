// Stand-in for the outside library SnmpLib (SNMP queries to a recording server). Plain stand-in:
// no SNMP is spoken. It holds only the members the project uses: SnmpMan.RunSnmp answers only for
// a loopback address, with this machine's own figures (memory in use %, CPU load %, root disk
// free/total in KB); any other address gives null, as when no agent answers. It never throws.
using System;
using System.Globalization;
using System.IO;
using System.Net;

namespace SnmpLib
{
    /// <summary>Figures of one machine.</summary>
    public class DeviceSnmpInfo
    {
        /// <summary>Memory in use, percent.</summary>
        public uint nMemory;
        /// <summary>Network bytes per second (not measured by the stand-in: 0).</summary>
        public uint nBPS;
        /// <summary>CPU load, percent.</summary>
        public uint nCPU;
        /// <summary>Root disk in use, percent.</summary>
        public uint nHDD;
        /// <summary>Root disk free space, KB.</summary>
        public uint nFreeSize;
        /// <summary>Root disk total size, KB.</summary>
        public uint nTotalSize;
    }

    public class SnmpMan
    {
        /// <summary>This machine's figures when ip is a loopback address; otherwise null.</summary>
        public DeviceSnmpInfo RunSnmp(string ip)
        {
            try
            {
                if (!IsLoopback(ip))
                    return null;

                DeviceSnmpInfo info = new DeviceSnmpInfo();
                info.nMemory = ReadMemoryPercent();
                info.nCPU = ReadCpuPercent();
                info.nBPS = 0;
                ReadRootDisk(info);
                return info;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool IsLoopback(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return false;

            string host = ip.Trim();
            Uri uri;
            if (host.Contains("://") && Uri.TryCreate(host, UriKind.Absolute, out uri))
                host = uri.Host;
            host = host.Trim('[', ']');

            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
                return true;

            IPAddress addr;
            if (!IPAddress.TryParse(host, out addr))
            {
                // "127.0.0.1:554" style: drop the port.
                int colon = host.LastIndexOf(':');
                if (colon <= 0 || host.IndexOf(':') != colon || !IPAddress.TryParse(host.Substring(0, colon), out addr))
                    return false;
            }
            return IPAddress.IsLoopback(addr);
        }

        private static uint Percent(double part, double whole)
        {
            if (whole <= 0)
                return 0;
            double p = part * 100.0 / whole;
            if (p < 0) p = 0;
            if (p > 100) p = 100;
            return (uint)Math.Round(p);
        }

        /// <summary>(MemTotal - MemAvailable) / MemTotal from /proc/meminfo; 0 when unreadable.</summary>
        private static uint ReadMemoryPercent()
        {
            try
            {
                if (!File.Exists("/proc/meminfo"))
                    return 0;

                double total = -1, available = -1, free = -1, buffers = 0, cached = 0;
                foreach (string line in File.ReadAllLines("/proc/meminfo"))
                {
                    string[] parts = line.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                        continue;
                    double value;
                    if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        continue;
                    switch (parts[0])
                    {
                        case "MemTotal": total = value; break;
                        case "MemAvailable": available = value; break;
                        case "MemFree": free = value; break;
                        case "Buffers": buffers = value; break;
                        case "Cached": cached = value; break;
                    }
                }
                if (total <= 0)
                    return 0;
                if (available < 0)
                    available = Math.Max(0, free) + buffers + cached;
                return Percent(total - available, total);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>1-minute load average over the processor count, from /proc/loadavg; 0 when unreadable.</summary>
        private static uint ReadCpuPercent()
        {
            try
            {
                if (!File.Exists("/proc/loadavg"))
                    return 0;

                string[] parts = File.ReadAllText("/proc/loadavg").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                double load;
                if (parts.Length == 0 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out load))
                    return 0;
                return Percent(load, Math.Max(1, Environment.ProcessorCount));
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>Root disk free/total in KB and in-use percent; zeros when unreadable.</summary>
        private static void ReadRootDisk(DeviceSnmpInfo info)
        {
            try
            {
                string root = "/";
                if (Path.DirectorySeparatorChar != '/' && !string.IsNullOrEmpty(Environment.SystemDirectory))
                    root = Path.GetPathRoot(Environment.SystemDirectory);

                DriveInfo drive = new DriveInfo(root);
                long total = drive.TotalSize / 1024;
                long free = drive.AvailableFreeSpace / 1024;

                info.nTotalSize = (uint)Math.Min(uint.MaxValue, Math.Max(0, total));
                info.nFreeSize = (uint)Math.Min(uint.MaxValue, Math.Max(0, free));
                info.nHDD = Percent(total - free, total);
            }
            catch (Exception)
            {
                info.nTotalSize = 0;
                info.nFreeSize = 0;
                info.nHDD = 0;
            }
        }
    }
}
