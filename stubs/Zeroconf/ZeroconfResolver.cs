// Stand-in for the Zeroconf package, which is not served: the members DeviceDiscoveryService
// calls, doing a real mDNS browse. DNS messages are written and read by Makaretu.Dns.
using System.Net;
using System.Net.Sockets;
using Makaretu.Dns;

namespace Zeroconf;

public static class ZeroconfResolver
{
    /// <summary>
    /// Asks for the PTR records of the service type at the mDNS endpoint (the
    /// LANBENOR_MDNS_ENDPOINT setting, 224.0.0.251:5353 unless set), collects the answers for
    /// scanTime, asks again `retries` times after the delay, and gives one host per instance
    /// whose SRV and A records arrived.
    /// </summary>
    public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, TimeSpan scanTime = default,
        int retries = 2, int retryDelayMilliseconds = 2000, CancellationToken cancellationToken = default)
    {
        var endpoint = IPEndPoint.Parse(Environment.GetEnvironmentVariable("LANBENOR_MDNS_ENDPOINT") ?? "224.0.0.251:5353");
        var records = new List<ResourceRecord>();
        using var udp = new UdpClient(endpoint.AddressFamily);

        for (int attempt = 0; attempt <= retries; attempt++)
        {
            if (attempt > 0)
            {
                await Task.Delay(retryDelayMilliseconds, cancellationToken).ConfigureAwait(false);
            }

            var query = new Message();
            query.Questions.Add(new Question { Name = protocol, Type = DnsType.PTR });
            byte[] bytes = query.ToByteArray();
            await udp.SendAsync(bytes, bytes.Length, endpoint).ConfigureAwait(false);

            using var scan = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            scan.CancelAfter(scanTime);
            while (true)
            {
                UdpReceiveResult result;
                try
                {
                    result = await udp.ReceiveAsync(scan.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                try
                {
                    var answer = new Message();
                    answer.Read(result.Buffer);
                    if (answer.IsResponse)
                    {
                        records.AddRange(answer.Answers);
                        records.AddRange(answer.AdditionalRecords);
                    }
                }
                catch (Exception)
                {
                    // Not a DNS message: ignore it.
                }
            }
        }

        var hosts = new List<IZeroconfHost>();
        var serviceName = new DomainName(protocol);
        foreach (var instance in records.OfType<PTRRecord>().Where(r => r.Name == serviceName).Select(r => r.DomainName).Distinct())
        {
            var srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == instance);
            var address = srv == null ? null : records.OfType<ARecord>().FirstOrDefault(r => r.Name == srv.Target);
            if (srv == null || address == null)
            {
                continue;
            }

            hosts.Add(new ZeroconfHost(
                address.Address.ToString(),
                instance.Labels[0],
                new Dictionary<string, IService> { [protocol] = new Service(srv.Port) }));
        }
        return hosts;
    }

    private sealed record ZeroconfHost(string IPAddress, string DisplayName, IReadOnlyDictionary<string, IService> Services) : IZeroconfHost;

    private sealed record Service(int Port) : IService;
}

/// <summary>A host found by a browse.</summary>
public interface IZeroconfHost
{
    string IPAddress { get; }
    string DisplayName { get; }
    /// <summary>The services it offers, keyed by service type (e.g. _companion-link._tcp.local.).</summary>
    IReadOnlyDictionary<string, IService> Services { get; }
}

/// <summary>One service of a host.</summary>
public interface IService
{
    int Port { get; }
}
