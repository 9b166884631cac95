/*
 * Downloads an XML document from a caller-supplied URL and deserializes it into either a Root or a
 * DeviceInfo. Both methods share one static HttpClient with redirects off and a ten-second
 * timeout. Any non-2xx status, network error, timeout, cancellation or malformed XML yields null
 * instead of an exception, so callers must check for null.
 */
using System.Net.Http;
using System.Xml.Serialization;
using RokuRemoteApp.Services.Model;

namespace RokuRemoteApp.Services
{
    /// <summary>
    /// Fetches and deserializes device description and device-info XML endpoints.
    /// Not part of ITVClient.
    /// </summary>
    public class DeviceClient
    {
        private static readonly HttpClient Http = CreateClient();

        private static HttpClient CreateClient()
        {
            // With redirects off, a 3xx reply reaches the status check as non-success and the
            // method returns null.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
            };
            // A request taking longer than ten seconds throws a cancellation exception, which the
            // catch blocks turn into null.
            var c = new HttpClient(handler, disposeHandler: true)
            {
                Timeout = TimeSpan.FromSeconds(10),
            };
            return c;
        }

        public async Task<Root?> GetDeviceFriendlyInfo(string locationString, CancellationToken ct = default)
        {
            var location = locationString;
            // The catch also swallows cancellation requested through ct, so a cancelled call
            // returns null rather than throwing.
            try
            {
                using var resp = await Http.GetAsync(location, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;

                var xml = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var serializer = new XmlSerializer(typeof(Root));
                using var sr = new StringReader(xml);
                return serializer.Deserialize(sr) as Root;
            }
            catch (Exception) { return null; }
        }

        public async Task<DeviceInfo?> GetDeviceInfo(string locationString, CancellationToken ct = default)
        {
            var location = locationString;
            try
            {
                using var resp = await Http.GetAsync(location, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;

                var xml = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var serializer = new XmlSerializer(typeof(DeviceInfo));
                using var sr = new StringReader(xml);
                return serializer.Deserialize(sr) as DeviceInfo;
            }
            catch (Exception) { return null; }
        }
    }
}
