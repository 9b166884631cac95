// Stand-in for the local network of the fake TVs: answers SSDP M-SEARCH and mDNS questions for
// them, and hears Wake-on-LAN magic packets, each at the endpoint the app's setting points at.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Makaretu.Dns;

namespace FakeTV;

public sealed class FakeNetwork : IAsyncDisposable
{
    private const string CompanionLinkService = "_companion-link._tcp.local";

    private readonly List<FakeDevice> _devices = new();
    private readonly UdpClient _ssdp;
    private readonly UdpClient _wol;
    private readonly UdpClient _mdns;
    private readonly CancellationTokenSource _stop = new();

    private FakeNetwork(IPEndPoint ssdp, IPEndPoint wol, IPEndPoint mdns)
    {
        _ssdp = new UdpClient(ssdp);
        _wol = new UdpClient(wol);
        _mdns = new UdpClient(mdns);
    }

    public IPEndPoint SsdpEndpoint => (IPEndPoint)_ssdp.Client.LocalEndPoint!;
    public IPEndPoint WolEndpoint => (IPEndPoint)_wol.Client.LocalEndPoint!;
    public IPEndPoint MdnsEndpoint => (IPEndPoint)_mdns.Client.LocalEndPoint!;

    public IReadOnlyList<FakeDevice> Devices
    {
        get { lock (_devices) return _devices.ToList(); }
    }

    /// <summary>Binds the three listeners (port 0 picks a free one) and starts answering.</summary>
    public static Task<FakeNetwork> StartAsync(IPEndPoint ssdp, IPEndPoint wol, IPEndPoint mdns)
    {
        var network = new FakeNetwork(ssdp, wol, mdns);
        _ = network.ListenAsync(network._ssdp, network.AnswerSsdpAsync);
        _ = network.ListenAsync(network._wol, network.WakeAsync);
        _ = network.ListenAsync(network._mdns, network.AnswerMdnsAsync);
        return Task.FromResult(network);
    }

    /// <summary>Starts the fake and lists it in the network's answers.</summary>
    public async Task<T> AddAsync<T>(T device) where T : FakeDevice
    {
        await device.StartAsync();
        lock (_devices) _devices.Add(device);
        return device;
    }

    private async Task ListenAsync(UdpClient socket, Func<UdpReceiveResult, Task> handle)
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await handle(await socket.ReceiveAsync(_stop.Token));
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex) when (ex is SocketException or FormatException or IOException or ArgumentException)
            {
                // A malformed datagram or a vanished sender: wait for the next one.
            }
        }
    }

    private async Task AnswerSsdpAsync(UdpReceiveResult request)
    {
        // Real UPnP devices answer only searches whose ST matches them or is ssdp:all, after a
        // random delay of up to MX seconds. This stub answers every M-SEARCH at once, giving each
        // device the DIAL ST.
        if (!Encoding.UTF8.GetString(request.Buffer).StartsWith("M-SEARCH", StringComparison.Ordinal)) return;
        foreach (var device in Devices.Where(d => d.DescriptionLocation != null))
        {
            byte[] answer = Encoding.UTF8.GetBytes(
                "HTTP/1.1 200 OK\r\n" +
                "CACHE-CONTROL: max-age=1800\r\n" +
                "EXT:\r\n" +
                $"LOCATION: {device.DescriptionLocation}\r\n" +
                $"SERVER: {device.SsdpServer}\r\n" +
                "ST: urn:dial-multiscreen-org:service:dial:1\r\n" +
                $"USN: uuid:{device.Mac.Replace(":", "")}::urn:dial-multiscreen-org:service:dial:1\r\n\r\n");
            await _ssdp.SendAsync(answer, request.RemoteEndPoint);
        }
    }

    private Task WakeAsync(UdpReceiveResult packet)
    {
        byte[] data = packet.Buffer;
        // A magic packet is six 0xFF bytes then the MAC sixteen times, and network cards find it
        // anywhere in a frame. This stub needs exactly 102 bytes and reads only the first copy of
        // the MAC.
        if (data.Length != 102 || data.Take(6).Any(b => b != 0xFF)) return Task.CompletedTask;
        string mac = string.Join(":", data.Skip(6).Take(6).Select(b => b.ToString("X2")));
        foreach (var device in Devices.Where(d => string.Equals(d.Mac, mac, StringComparison.OrdinalIgnoreCase)))
        {
            device.PowerOn = true;
            Console.WriteLine($"[Wake-on-LAN] {device.Ip} ({mac}) powered on");
        }
        return Task.CompletedTask;
    }

    private async Task AnswerMdnsAsync(UdpReceiveResult packet)
    {
        var query = new Message();
        query.Read(packet.Buffer);
        var service = new DomainName(CompanionLinkService);
        if (!query.IsQuery || !query.Questions.Any(q => q.Name == service && q.Type is DnsType.PTR or DnsType.ANY)) return;

        var response = query.CreateResponse();
        foreach (var device in Devices.Where(d => d.CompanionPort > 0))
        {
            var instance = DomainName.Join(new DomainName(new[] { device.FriendlyName }), service);
            var target = new DomainName($"faketv-{device.Ip.Replace('.', '-')}.local");
            response.Answers.Add(new PTRRecord { Name = service, DomainName = instance });
            response.AdditionalRecords.Add(new SRVRecord { Name = instance, Target = target, Port = (ushort)device.CompanionPort });
            response.AdditionalRecords.Add(new ARecord { Name = target, Address = IPAddress.Parse(device.Ip) });
        }
        if (response.Answers.Count == 0) return;
        byte[] bytes = response.ToByteArray();
        await _mdns.SendAsync(bytes, bytes.Length, packet.RemoteEndPoint);
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _ssdp.Dispose();
        _wol.Dispose();
        _mdns.Dispose();
        foreach (var device in Devices)
        {
            await device.DisposeAsync();
        }
    }
}
