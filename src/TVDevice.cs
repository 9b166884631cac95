using System.Text.Json.Serialization;

namespace RokuRemoteApp.Services
{
    /// <summary>
    /// A TV the app knows, persisted through AppSettings.Devices.
    /// </summary>
    public class TVDevice
    {
        public string Ip { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public DeviceType DeviceType { get; set; }
        /// <summary>Fire TV DIAL port, or the Apple TV Companion port.</summary>
        public int DialPort { get; set; }
        public string? MacAddress { get; set; }
        public string? OsVersion { get; set; }
        /// <summary>The credential that pairing returned.</summary>
        public string? DevicePairingCertificate { get; set; }
        public bool DevicePaired { get; set; }

        [JsonIgnore]
        public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Ip : Name;
    }
}
