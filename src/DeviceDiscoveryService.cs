using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Zeroconf;
using RokuRemoteApp.Services.Model;
using RokuRemoteApp.Services.Samsung;

namespace RokuRemoteApp.Services
{
    /// <summary>
    /// Discovers TVs on the local network through SSDP (Roku / Fire TV / Android TV style DIAL
    /// devices) and mDNS (Apple TV Companion Link), streaming results as they arrive.
    /// </summary>
    public class DeviceDiscoveryService
    {
        // Companion Link (Apple TV / HomePod) service type.
        private const string CompanionLinkService = "_companion-link._tcp.local.";

        private readonly DeviceClient _client;
        private readonly object _seenLock = new object();

        public DeviceDiscoveryService() : base()
        {
            _client = new DeviceClient();
        }

        /// <summary>
        /// Classifies an SSDP/DIAL device from its friendly name, manufacturer, model,
        /// description and the SSDP response <c>SERVER</c> header.
        /// </summary>
        private static DeviceType Classify(Device info, string ssdpServer)
        {
            // A missing description or blank friendly name gives Unknown even when the SERVER
            // header alone would identify the device.
            if (info == null || string.IsNullOrWhiteSpace(info.FriendlyName))
            {
                return DeviceType.Unknown;
            }

            var name = info.FriendlyName.ToLowerInvariant();
            var manufacturer = (info.Manufacturer ?? string.Empty).ToLowerInvariant();
            var model = (info.ModelName ?? string.Empty).ToLowerInvariant();
            var description = (info.ModelDescription ?? string.Empty).ToLowerInvariant();
            var server = (ssdpServer ?? string.Empty).ToLowerInvariant();

            // Order matters: the first match wins, so a name containing both "roku" and "samsung"
            // is Roku, and any name containing "lg" or "android" is taken before Samsung is tried.
            if (name.Contains("roku") || manufacturer.Contains("roku"))
            {
                return DeviceType.Roku;
            }

            // The "quick_ssdp" SERVER token identifies Fire TV devices even when the name and
            // description say nothing.
            if (name.Contains("fire tv") || name.Contains("firetv") ||
                manufacturer.Contains("amazon") || description.Contains("fire") ||
                model.Contains("fire") || server.Contains("quick_ssdp"))
            {
                return DeviceType.FireTV;
            }

            if (name.Contains("google") || name.Contains("android") ||
                manufacturer.Contains("google") || manufacturer.Contains("android"))
            {
                return DeviceType.Google;
            }

            if (name.Contains("webos") || name.Contains("lg") ||
                manufacturer.Contains("lg") || model.Contains("webos") ||
                description.Contains("webos"))
            {
                return DeviceType.WebOS;
            }

            if (name.Contains("samsung") || manufacturer.Contains("samsung") ||
                model.Contains("samsung") || description.Contains("samsung") ||
                server.Contains("samsung") || name.Contains("tizen"))
            {
                return DeviceType.Samsung;
            }

            return DeviceType.Unknown;
        }

        /// <summary>
        /// Streams devices as they are discovered. SSDP and Apple TV Companion Link mDNS
        /// scans run concurrently and push results into a channel; the stream ends once both
        /// scans finish (or the inactivity timeout elapses in SSDP).
        /// </summary>
        public async IAsyncEnumerable<TVDevice> DiscoverStreamAsync(int inactivityTimeoutMs = 5000)
        {
            // Case-insensitive so the same host written in different case counts once.
            var seenHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Unbounded so the scanners never wait on a slow consumer.
            var channel = Channel.CreateUnbounded<TVDevice>();

            var ssdpTask = DiscoverSsdpAsync(channel.Writer, seenHosts, inactivityTimeoutMs);
            var appleTvTask = DiscoverAppleTVAsync(channel.Writer, seenHosts, inactivityTimeoutMs);

            // The writer is completed only after both scans end, success or fault; ReadAllAsync
            // below finishes only then, so dropping this continuation would leave the stream
            // waiting forever.
            _ = Task.WhenAll(ssdpTask, appleTvTask).ContinueWith(
                _ => channel.Writer.Complete(),
                CancellationToken.None);

            await foreach (var device in channel.Reader.ReadAllAsync())
            {
                yield return device;
            }
        }

        /// <summary>
        /// Both scanners share one set from different tasks, so every add goes through this lock;
        /// true means the address was new.
        /// </summary>
        private bool MarkSeen(HashSet<string> seenHosts, string ip)
        {
            lock (_seenLock)
            {
                return seenHosts.Add(ip);
            }
        }

        /// <summary>SSDP/DIAL scanner: Roku, Fire TV, Android TV.</summary>
        private async Task DiscoverSsdpAsync(ChannelWriter<TVDevice> writer, HashSet<string> seenHosts, int inactivityTimeoutMs)
        {
            // MX 3 lets devices delay their reply up to three seconds, which fits inside the
            // default five-second silence window.
            var ssdpRequest =
                "M-SEARCH * HTTP/1.1\r\n" +
                "Host: 239.255.255.250:1900\r\n" +
                "Man: \"ssdp:discover\"\r\n" +
                "ST: urn:dial-multiscreen-org:service:dial:1\r\n" +
                "MX: 3\r\n\r\n";

            var requestBytes = Encoding.UTF8.GetBytes(ssdpRequest);

            using var udp = new UdpClient();
            udp.EnableBroadcast = true;
            // We only need multicast leaving, never looping back.
            udp.MulticastLoopback = false;

            var multicastEP = IPEndPoint.Parse(Environment.GetEnvironmentVariable("LANBENOR_SSDP_ENDPOINT") ?? "239.255.255.250:1900");
            await udp.SendAsync(requestBytes, requestBytes.Length, multicastEP);

            while (true)
            {
                UdpReceiveResult result;
                try
                {
                    // A new deadline for every wait, so the timeout counts silence since the last
                    // reply was handled rather than total scan time; a chatty network keeps the
                    // loop alive.
                    using var cts = new CancellationTokenSource(inactivityTimeoutMs);
                    result = await udp.ReceiveAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // One datagram holds one reply; headers are matched case-insensitively and the
                // last LOCATION or SERVER line wins.
                var receivedString = Encoding.UTF8.GetString(result.Buffer);
                string? locationUrl = null;
                string? ssdpServer = null;

                foreach (var line in receivedString.Split("\r\n"))
                {
                    if (line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))
                    {
                        locationUrl = line.Substring("LOCATION:".Length).Trim();
                    }
                    else if (line.StartsWith("SERVER:", StringComparison.OrdinalIgnoreCase))
                    {
                        ssdpServer = line.Substring("SERVER:".Length).Trim();
                    }
                }

                if (locationUrl != null)
                {
                    TVDevice? device = null;
                    try
                    {
                        var uri = new Uri(locationUrl);
                        var host = uri.Host;
                        // The host is claimed before the description fetch, so a device answering
                        // several times, or already found over mDNS, is fetched once; a failed
                        // fetch still leaves the host marked and it is not retried.
                        if (!MarkSeen(seenHosts, host))
                        {
                            continue;
                        }

                        var info = (await _client.GetDeviceFriendlyInfo(locationUrl))?.Device;
                        // A description that can't be fetched or read is skipped.
                        if (info == null)
                        {
                            continue;
                        }

                        // A blank friendly name still yields a device named "Unknown Device";
                        // Classify then returns Unknown for it.
                        var friendlyName = string.IsNullOrWhiteSpace(info?.FriendlyName)
                            ? "Unknown Device"
                            : info!.FriendlyName;
                        var deviceType = Classify(info!, ssdpServer);

                        device = new TVDevice
                        {
                            Ip = host,
                            Name = friendlyName,
                            DeviceType = deviceType
                        };

                        // Enrich with MAC address and OS version for LG webOS and Samsung devices.
                        await EnrichSamsungAsync(device);
                    }
                    catch
                    {
                        // Skip devices with no description or a malformed response.
                    }

                    // Writing happens outside the try so only lookup failures are swallowed, not
                    // channel writes.
                    if (device != null)
                    {
                        await writer.WriteAsync(device);
                    }
                }
            }
        }

        /// <summary>
        /// Attempts a best-effort Samsung enrichment: queries the TV's REST API
        /// for MAC address and OS version, and upgrades the DeviceType to Samsung
        /// when the TV identifies as Tizen.
        /// </summary>
        private static async Task EnrichSamsungAsync(TVDevice device)
        {
            // Devices named for LG are probed as well, since the name check for "lg" runs before
            // the Samsung check and can catch a Samsung set.
            if (device.DeviceType is not (DeviceType.WebOS or DeviceType.Samsung))
            {
                return;
            }

            var samsung = new SamsungRestClient(device.Ip);
            var info = await samsung.GetDeviceInfoAsync().ConfigureAwait(false);
            if (info == null)
            {
                return;
            }

            // A set classified as WebOS by its name may be a Samsung; a Tizen answer upgrades it.
            if (device.DeviceType == DeviceType.WebOS)
            {
                // SSDP might not have identified this as Samsung; check the OS header.
                if (!info.Os.Contains("Tizen", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                device.DeviceType = DeviceType.Samsung;
            }

            // The REST answer overrides the SSDP name only when it is not blank.
            device.MacAddress = info.MacAddress;
            device.OsVersion = info.Os;
            if (!string.IsNullOrWhiteSpace(info.Name))
            {
                device.Name = info.Name;
            }
        }

        /// <summary>
        /// Apple TV / HomePod scanner via Bonjour / mDNS.
        /// Only <c>_companion-link._tcp.local.</c> is browsed.
        /// </summary>
        private async Task DiscoverAppleTVAsync(ChannelWriter<TVDevice> writer, HashSet<string> seenHosts, int inactivityTimeoutMs)
        {
            try
            {
                // This call returns all hosts at once after the timeout plus a retry, so Apple
                // devices appear at the end of the scan rather than one by one.
                var hosts = await ZeroconfResolver.ResolveAsync(
                    CompanionLinkService,
                    TimeSpan.FromMilliseconds(inactivityTimeoutMs),
                    retries: 1,
                    retryDelayMilliseconds: 2000).ConfigureAwait(false);

                foreach (var host in hosts)
                {
                    var device = ToAppleTV(host, seenHosts);
                    if (device != null)
                    {
                        await writer.WriteAsync(device);
                    }
                }
            }
            catch (Exception)
            {
                // Bonjour unavailable on the platform — skip quietly.
            }
        }

        /// <summary>
        /// Converts a browsed Bonjour host into an Apple TV device.
        /// Uses the host's <c>IPAddress</c>, strips link-local interface scope, and requires
        /// the Companion Link service record. Returns null when required data is missing or
        /// the host is a duplicate.
        /// </summary>
        private TVDevice? ToAppleTV(IZeroconfHost host, HashSet<string> seenHosts)
        {
            var ip = host.IPAddress;
            if (string.IsNullOrWhiteSpace(ip))
            {
                return null;
            }

            // Link-local addresses may carry an interface scope (e.g. "fe80::1%12"); strip it.
            var scope = ip.IndexOf('%');
            if (scope >= 0)
            {
                ip = ip.Substring(0, scope);
            }

            // Companion Link requires the port advertised by this device's own service record.
            if (!host.Services.TryGetValue(CompanionLinkService, out var service) || service.Port <= 0)
            {
                return null;
            }

            // De-duplicate across SSDP and across interfaces.
            if (!MarkSeen(seenHosts, ip))
            {
                return null;
            }

            // DisplayName falls back to "Apple TV" when blank.
            var name = string.IsNullOrWhiteSpace(host.DisplayName) ? "Apple TV" : host.DisplayName!;

            return new TVDevice
            {
                Ip = ip,
                Name = name,
                DeviceType = DeviceType.AppleTV,
                DialPort = service.Port
            };
        }
    }
}
