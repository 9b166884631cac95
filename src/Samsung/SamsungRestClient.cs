using System.Text.Json;

namespace RokuRemoteApp.Services.Samsung
{
    /// <summary>What a Samsung set reports about itself on its REST port.</summary>
    public record SamsungDeviceInfo(string Os, string? MacAddress, string? Name);

    /// <summary>
    /// Reads the device information a Samsung Tizen set serves at <c>http://{ip}:8001/api/v2/</c>.
    /// </summary>
    public class SamsungRestClient
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

        private readonly string _ip;

        public SamsungRestClient(string ip)
        {
            _ip = ip;
        }

        /// <summary>
        /// Returns the set's OS, Wi-Fi MAC and name, or null when it does not answer as a Samsung
        /// set (an LG set has nothing on this port).
        /// </summary>
        public async Task<SamsungDeviceInfo?> GetDeviceInfoAsync()
        {
            try
            {
                var json = await Http.GetStringAsync($"http://{_ip}:{AppConstants.SamsungRestPort}/api/v2/").ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var device = root.GetProperty("device");
                return new SamsungDeviceInfo(
                    device.GetProperty("OS").GetString() ?? string.Empty,
                    device.TryGetProperty("wifiMac", out var mac) ? mac.GetString() : null,
                    root.TryGetProperty("name", out var name) ? name.GetString() : null);
            }
            catch
            {
                return null;
            }
        }
    }
}
