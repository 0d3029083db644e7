namespace ElveLor.Models
{
    // Body of POST /api/devices: lower-case names as the server expects them.
    public class DeviceRegistration
    {
        public string? name { get; set; }
        public string? hostname { get; set; }
        public string? type { get; set; }
        public string? platform { get; set; }
        public string? clientId { get; set; }
        public string? ipAddress { get; set; }
        public string? macAddress { get; set; }
        public string? cpuModel { get; set; }
        public long ramSize { get; set; }
        public string? ramType { get; set; }
        public string? diskType { get; set; }
        public string? osName { get; set; }
        public string? osVersion { get; set; }
        public string? osDisplayVersion { get; set; }
        public int ramSlotsTotal { get; set; }
        public int ramSlotsUsed { get; set; }
        public string? diskModel { get; set; }
        public string? manufacturer { get; set; }
        public string? model { get; set; }
        public string? serialNumber { get; set; }
        public string? lastUser { get; set; }
        public string? agentVersion { get; set; }
    }
}
