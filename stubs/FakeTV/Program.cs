// Stand-in for the TVs, as a program: one fake per platform on loopback addresses, answering on
// the SSDP, Wake-on-LAN and mDNS endpoints the app's settings name (loopback unless set).
using System.Net;
using FakeTV;

static IPEndPoint Endpoint(string variable, string fallback) =>
    IPEndPoint.Parse(Environment.GetEnvironmentVariable(variable) ?? fallback);

await using var network = await FakeNetwork.StartAsync(
    Endpoint("LANBENOR_SSDP_ENDPOINT", "127.0.0.1:1900"),
    Endpoint("LANBENOR_WOL_ENDPOINT", "127.0.0.1:9009"),
    Endpoint("LANBENOR_MDNS_ENDPOINT", "127.0.0.1:5353"));

await network.AddAsync(new FakeRoku("127.0.0.2", "02:00:00:00:00:02"));
await network.AddAsync(new FakeFireTV("127.0.0.3", "02:00:00:00:00:03"));
await network.AddAsync(new FakeWebOS("127.0.0.4", "02:00:00:00:00:04"));
await network.AddAsync(new FakeSamsung("127.0.0.5", "02:00:00:00:00:05"));
await network.AddAsync(new FakeAndroidTV("127.0.0.6", "02:00:00:00:00:06"));
await network.AddAsync(new FakeAppleTV("127.0.0.7", 49153, "Living Room"));

Console.WriteLine($"Fake TVs on 127.0.0.2-7. SSDP {network.SsdpEndpoint}, Wake-on-LAN {network.WolEndpoint}, mDNS {network.MdnsEndpoint}. Ctrl+C stops.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
