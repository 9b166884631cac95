using System.Net;
using FakeTV;
using Xunit;

// Every test shares one fake network (SSDP, Wake-on-LAN and mDNS endpoints are process-wide
// settings), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RokuRemoteApp.Tests;

[CollectionDefinition("network")]
public class NetworkCollection : ICollectionFixture<TestNetwork>
{
}

/// <summary>
/// The fake network on loopback: its SSDP, Wake-on-LAN and mDNS endpoints are what the settings
/// point at, and each test adds its fakes at fresh loopback addresses.
/// </summary>
public sealed class TestNetwork : IAsyncLifetime
{
    private static readonly int Subnet = Random.Shared.Next(16, 250);
    private int _next = 1;

    public FakeNetwork Network { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var loopback = new IPEndPoint(IPAddress.Loopback, 0);
        Network = await FakeNetwork.StartAsync(loopback, loopback, loopback);
        Environment.SetEnvironmentVariable("LANBENOR_SSDP_ENDPOINT", Network.SsdpEndpoint.ToString());
        Environment.SetEnvironmentVariable("LANBENOR_WOL_ENDPOINT", Network.WolEndpoint.ToString());
        Environment.SetEnvironmentVariable("LANBENOR_MDNS_ENDPOINT", Network.MdnsEndpoint.ToString());
        var home = Directory.CreateTempSubdirectory("lanbenor-tests").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
    }

    public async Task DisposeAsync() => await Network.DisposeAsync();

    /// <summary>A loopback address no other test uses.</summary>
    public string NextIp()
    {
        int n = Interlocked.Increment(ref _next);
        return $"127.{Subnet}.{n / 250}.{n % 250 + 2}";
    }

    /// <summary>A MAC address no other test uses.</summary>
    public string NextMac()
    {
        int n = Interlocked.Increment(ref _next);
        return $"02:00:00:{Subnet:X2}:{n / 256:X2}:{n % 256:X2}";
    }

    /// <summary>Starts the fake and lists it in the network's answers.</summary>
    public Task<T> AddAsync<T>(T device) where T : FakeDevice => Network.AddAsync(device);

    /// <summary>Waits until the condition holds; fails after the timeout.</summary>
    public static async Task Eventually(Func<bool> condition, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Condition not met in time.");
            await Task.Delay(50);
        }
    }
}
