using System;

namespace ElveLor.Models
{
    // Body of POST /api/metrics: lower-case names as the server expects them.
    public class AgentMetrics
    {
        public string? deviceId { get; set; }
        public string? hostname { get; set; }
        public DateTime timestamp { get; set; }
        public double cpuUsage { get; set; }
        public long memoryTotal { get; set; }
        public long memoryUsed { get; set; }
        public double memoryUsage { get; set; }
        public long diskTotal { get; set; }
        public long diskUsed { get; set; }
        public double diskUsage { get; set; }
        public long networkRxBytes { get; set; }
        public long networkTxBytes { get; set; }
        public string? agentVersion { get; set; }
    }
}
