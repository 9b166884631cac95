/*
 * Tests DeviceService and discovery against FakeRoku devices. Discovery must de-duplicate answers
 * and skip those whose description cannot be fetched. The tests also cover ECP app launch, power
 * toggling, and one streamed response per device. They check the failure texts for unreachable,
 * unpaired and untyped devices, and they check NetworkUtils.SendWakeOnLan. None of the Roku
 * devices here set DevicePaired, and launch and toggle still succeed on them.
 */
using FakeTV;
using RokuRemoteApp.Services;
using RokuRemoteApp.Services.Model;
using Xunit;

namespace RokuRemoteApp.Tests;

[Collection("network")]
public class RokuTests(TestNetwork net)
{
    /// <summary>An extra SSDP answer that points at a description location.</summary>
    private sealed class SsdpAnswer(string ip, string location) : FakeDevice(ip, "00:00:00:00:00:00", "")
    {
        public override string? DescriptionLocation => location;
        public override Task StartAsync() => Task.CompletedTask;
        public override ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private async Task<(FakeRoku Fake, TVDevice Device)> AddRokuAsync(string? mac = null)
    {
        var fake = await net.AddAsync(new FakeRoku(net.NextIp(), mac ?? net.NextMac(), "Lobby Roku"));
        return (fake, new TVDevice { Ip = fake.Ip, Name = fake.FriendlyName, DeviceType = DeviceType.Roku });
    }

    [Fact]
    public async Task Discovery_YieldsRokuOnce_AndSkipsAnUnfetchableDescription()
    {
        var (roku, _) = await AddRokuAsync();
        // A second SSDP answer at the same address and location makes the fake Roku answer twice.
        // Assert.Single below shows it is still reported only once.
        await net.AddAsync(new SsdpAnswer(roku.Ip, roku.DescriptionLocation!));
        string silent = net.NextIp();
        // Nothing serves this location, so fetching its description fails and discovery must leave
        // the address out.
        await net.AddAsync(new SsdpAnswer(silent, $"http://{silent}:8060/"));

        var found = new List<TVDevice>();
        await foreach (var device in new DeviceDiscoveryService().DiscoverStreamAsync(1000))
        {
            found.Add(device);
        }

        var only = Assert.Single(found, d => d.Ip == roku.Ip);
        Assert.Equal(DeviceType.Roku, only.DeviceType);
        Assert.Equal("Lobby Roku", only.Name);
        Assert.DoesNotContain(found, d => d.Ip == silent);
    }

    [Fact]
    public async Task LaunchApp_ReachesTheEcpLaunchPath()
    {
        var (roku, device) = await AddRokuAsync();

        var response = await new DeviceService().LaunchApp(device, AppConstants.Lanbenor);

        Assert.True(response.Success, response.ResponseDetail);
        Assert.Equal("37835", roku.RunningApp);
    }

    [Fact]
    public async Task TogglePower_ReadsDeviceInfoAndSendsTheOtherState()
    {
        var (roku, device) = await AddRokuAsync();
        var service = new DeviceService();

        // The fake starts powered on, so the first toggle must turn it off and the second must
        // turn it back on.
        Assert.True((await service.TogglePower(new DeviceRequest(device))).Success);
        Assert.False(roku.PowerOn);
        Assert.True((await service.TogglePower(new DeviceRequest(device))).Success);
        Assert.True(roku.PowerOn);
    }

    [Fact]
    public async Task Streams_GiveOneResponsePerDevice()
    {
        var (first, firstDevice) = await AddRokuAsync();
        var (second, secondDevice) = await AddRokuAsync();
        var requests = new List<DeviceRequest>
        {
            new(firstDevice, AppConstants.Vallaren),
            new(secondDevice, AppConstants.Vallaren),
        };
        var service = new DeviceService();

        Assert.Equal(2, await CountSuccesses(service.StreamPowerOffResponses(requests)));
        Assert.False(first.PowerOn || second.PowerOn);
        Assert.Equal(2, await CountSuccesses(service.StreamPowerOnResponses(requests)));
        Assert.True(first.PowerOn && second.PowerOn);
        Assert.Equal(2, await CountSuccesses(service.StreamLaunchApps(requests)));
        Assert.Equal(AppConstants.Vallaren, second.RunningApp);
    }

    /// <summary>
    /// Asserts that each response succeeded and returns how many came, so a count of two means one
    /// response per device.
    /// </summary>
    private static async Task<int> CountSuccesses(IAsyncEnumerable<DeviceResponse> responses)
    {
        int count = 0;
        await foreach (var response in responses)
        {
            Assert.True(response.Success, response.ResponseDetail);
            count++;
        }
        return count;
    }

    [Fact]
    public async Task DeviceService_RefusesWhatItCannotReach()
    {
        var service = new DeviceService();

        // These are three separate failure paths. The first is a Roku address with no fake behind
        // it. The second is a WebOS device never marked paired. The third is a device whose
        // DeviceType was left at its default.
        var unreachable = await service.LaunchApp(new TVDevice { Ip = net.NextIp(), DeviceType = DeviceType.Roku }, AppConstants.Lanbenor);
        var unpaired = await service.LaunchApp(new TVDevice { Ip = net.NextIp(), DeviceType = DeviceType.WebOS }, AppConstants.Lanbenor);
        var unknown = await service.LaunchApp(new TVDevice { Ip = net.NextIp() }, AppConstants.Lanbenor);

        Assert.Equal("Launch app failed.", unreachable.ResponseDetail);
        Assert.Equal("Cannot control device until it is paired.", unpaired.ResponseDetail);
        Assert.Equal("Unknown device type.", unknown.ResponseDetail);
    }

    [Fact]
    public async Task WakeOnLan_SendsTheMagicPacketToTheSetting()
    {
        var (roku, _) = await AddRokuAsync("AA:BB:CC:DD:EE:FF");
        roku.PowerOn = false;

        // The fake was created with the upper-case colon form, so waking it from lower-case dashes
        // shows the MAC text is accepted in either form. A MAC with only five octets is rejected.
        NetworkUtils.SendWakeOnLan("aa-bb-cc-dd-ee-ff");

        await TestNetwork.Eventually(() => roku.PowerOn);
        Assert.Throws<FormatException>(() => NetworkUtils.SendWakeOnLan("AA:BB:CC:DD:EE"));
    }
}
