using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using Serilog;

namespace ElveLor.Services
{
    public class SystemMonitor
    {
        public ExtendedSystemInfo GetExtendedSystemInfo()
        {
            var info = new ExtendedSystemInfo
            {
                OsName = RuntimeInformation.OSDescription,
                OsVersion = Environment.OSVersion.Version.ToString(),
                RamSize = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes
            };

            ReadWmi("SELECT Name FROM Win32_Processor", o => info.CpuModel ??= o["Name"]?.ToString()?.Trim());
            ReadWmi("SELECT Caption FROM Win32_OperatingSystem", o => info.OsName = o["Caption"]?.ToString()?.Trim() ?? info.OsName);
            ReadWmi("SELECT Manufacturer, Model, UserName FROM Win32_ComputerSystem", o =>
            {
                info.Manufacturer = o["Manufacturer"]?.ToString()?.Trim();
                info.Model = o["Model"]?.ToString()?.Trim();
                // Il servizio gira come SYSTEM: l'utente è quello collegato alla console
                info.LastUser = o["UserName"]?.ToString();
            });
            ReadWmi("SELECT SerialNumber FROM Win32_BIOS", o => info.SerialNumber = o["SerialNumber"]?.ToString()?.Trim());
            ReadWmi("SELECT SMBIOSMemoryType FROM Win32_PhysicalMemory", o =>
            {
                info.RamSlotsUsed++;
                info.RamType ??= MemoryTypeName(Convert.ToInt32(o["SMBIOSMemoryType"] ?? 0));
            });
            ReadWmi("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray", o => info.RamSlotsTotal += Convert.ToInt32(o["MemoryDevices"] ?? 0));
            ReadWmi("SELECT FriendlyName, MediaType, BusType FROM MSFT_PhysicalDisk", o =>
            {
                if (info.DiskModel != null) return;
                info.DiskModel = o["FriendlyName"]?.ToString()?.Trim();
                // BusType 17 = NVMe; MediaType 3 = HDD, 4 = SSD, 5 = SCM
                info.DiskType = Convert.ToInt32(o["BusType"] ?? 0) == 17 ? "NVMe" : Convert.ToInt32(o["MediaType"] ?? 0) switch
                {
                    3 => "HDD",
                    4 => "SSD",
                    5 => "SCM",
                    _ => null
                };
            }, @"\\.\root\Microsoft\Windows\Storage");

            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                info.OsDisplayVersion = (key?.GetValue("DisplayVersion") ?? key?.GetValue("ReleaseId"))?.ToString();
            }
            catch (Exception ex)
            {
                Log.Warning("Failed to read OS display version: {Msg}", ex.Message);
            }

            return info;
        }

        public async Task<double> GetCpuUsageAsync()
        {
            try
            {
                // Il primo campione vale sempre 0: il carico è la media sull'intervallo tra due letture
                using var counter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                counter.NextValue();
                await Task.Delay(1000);
                return Math.Round(counter.NextValue(), 1);
            }
            catch (Exception ex)
            {
                Log.Warning("Failed to read CPU usage: {Msg}", ex.Message);
                return 0;
            }
        }

        public Task<MemoryInfo> GetMemoryInfoAsync()
        {
            var info = new MemoryInfo { Total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes };
            ReadWmi("SELECT FreePhysicalMemory FROM Win32_OperatingSystem", o => info.Used = info.Total - Convert.ToInt64(o["FreePhysicalMemory"]) * 1024);
            if (info.Total > 0) info.UsagePercent = Math.Round(info.Used * 100.0 / info.Total, 1);
            return Task.FromResult(info);
        }

        public Task<DiskInfo> GetDiskInfoAsync()
        {
            var info = new DiskInfo();
            try
            {
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
                {
                    info.Total += drive.TotalSize;
                    info.Used += drive.TotalSize - drive.TotalFreeSpace;
                }
                if (info.Total > 0) info.UsagePercent = Math.Round(info.Used * 100.0 / info.Total, 1);
            }
            catch (Exception ex)
            {
                Log.Warning("Failed to read disk usage: {Msg}", ex.Message);
            }
            return Task.FromResult(info);
        }

        public Task<NetworkInfo> GetNetworkInfoAsync()
        {
            var info = new NetworkInfo();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    var stats = nic.GetIPStatistics();
                    info.ReceivedBytes += stats.BytesReceived;
                    info.TransmittedBytes += stats.BytesSent;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Failed to read network statistics: {Msg}", ex.Message);
            }
            return Task.FromResult(info);
        }

        private static void ReadWmi(string query, Action<ManagementObject> read, string scope = @"\\.\root\cimv2")
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(scope, query);
                foreach (ManagementObject obj in searcher.Get())
                {
                    read(obj);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("WMI query failed ({Query}): {Msg}", query, ex.Message);
            }
        }

        private static string? MemoryTypeName(int smbiosType) => smbiosType switch
        {
            20 => "DDR",
            21 => "DDR2",
            24 => "DDR3",
            26 => "DDR4",
            29 => "LPDDR3",
            30 => "LPDDR4",
            34 => "DDR5",
            35 => "LPDDR5",
            _ => null
        };
    }

    public class ExtendedSystemInfo
    {
        public string? CpuModel { get; set; }
        public long RamSize { get; set; }
        public string? RamType { get; set; }
        public string? DiskType { get; set; }
        public string? OsName { get; set; }
        public string? OsVersion { get; set; }
        public string? OsDisplayVersion { get; set; }
        public int RamSlotsTotal { get; set; }
        public int RamSlotsUsed { get; set; }
        public string? DiskModel { get; set; }
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public string? SerialNumber { get; set; }
        public string? LastUser { get; set; }
    }

    public class MemoryInfo
    {
        public long Total { get; set; }
        public long Used { get; set; }
        public double UsagePercent { get; set; }
    }

    public class DiskInfo
    {
        public long Total { get; set; }
        public long Used { get; set; }
        public double UsagePercent { get; set; }
    }

    public class NetworkInfo
    {
        public long ReceivedBytes { get; set; }
        public long TransmittedBytes { get; set; }
    }
}
