/*
 * Checks LG webOS support end to end against a FakeWebOS set added to the shared TestNetwork. Each
 * test drives DeviceService or DeviceDiscoveryService, then checks what the fake recorded:
 * ClientKeys, RunningApp or PowerOn. Most tests first call PairedAsync, which stores the issued
 * key on the TVDevice so later calls carry it. xUnit runs the tests in the "network" collection
 * one at a time.
 */
using FakeTV;
using RokuRemoteApp.Services;
using RokuRemoteApp.Services.Model;
using Xunit;

namespace RokuRemoteApp.Tests;

/// <summary>The LG webOS jobs through DeviceService and discovery, against FakeWebOS.</summary>
[Collection("network")]
public class WebOSTests
{
    private readonly TestNetwork _net;

    public WebOSTests(TestNetwork net) => _net = net;

    /// <summary>
    /// Pairs in two steps, Pair then CompletePairing, and copies the returned key into
    /// DevicePairingCertificate with DevicePaired set. The launch-failure test shows that losing
    /// either of these makes a launch fail.
    /// </summary>
    private async Task<(FakeWebOS Tv, TVDevice Device, string Key)> PairedAsync(DeviceService service)
    {
        var tv = await _net.AddAsync(new FakeWebOS(_net.NextIp(), _net.NextMac()));
        var device = new TVDevice { Ip = tv.Ip, Name = tv.FriendlyName, DeviceType = DeviceType.WebOS, MacAddress = tv.Mac };
        await service.Pair(device);
        var key = await service.CompletePairing(device, "");
        device.DevicePairingCertificate = key;
        device.DevicePaired = true;
        return (tv, device, key);
    }

    [Fact]
    public async Task Discovery_ListsTheSetAsWebOS()
    {
        var tv = await _net.AddAsync(new FakeWebOS(_net.NextIp(), _net.NextMac()));

        // The stream is drained into a list, so the test waits until discovery ends before
        // asserting.
        var found = await new DeviceDiscoveryService().DiscoverStreamAsync(1000).ToListAsync();

        // Sets added by other tests may still be on the network, so only the entry with this set's
        // IP must be unique.
        var device = Assert.Single(found, d => d.Ip == tv.Ip);
        Assert.Equal(DeviceType.WebOS, device.DeviceType);
        Assert.Equal("[LG] webOS TV", device.Name);
    }

    [Fact]
    public async Task Pair_ReturnsTheClientKeyTheTVIssued()
    {
        Assert.Equal(PairingMode.Prompt, DeviceClientFactory.GetPairingMode(DeviceType.WebOS));

        var (tv, _, key) = await PairedAsync(new DeviceService());

        // ClientKeys holding exactly one entry equal to the returned key shows that one pairing
        // issued one key.
        Assert.Equal(key, Assert.Single(tv.ClientKeys));
    }

    [Fact]
    public async Task LaunchApp_WithStoredKey_RunsTheAppPackage()
    {
        var service = new DeviceService();
        var (tv, device, _) = await PairedAsync(service);

        var response = await service.LaunchApp(device, AppConstants.Lanbenor);

        Assert.True(response.Success, response.ResponseDetail);
        Assert.Equal(AppConstants.WebOsAppIds[AppConstants.Lanbenor], tv.RunningApp);
    }

    [Fact]
    public async Task LaunchApp_UnpairedOrUnknownKey_Fails()
    {
        var service = new DeviceService();
        var (tv, device, _) = await PairedAsync(service);

        // Covers two failures in turn: first the paired flag is cleared, then it is restored and
        // the key is swapped for one the set never issued. RunningApp stays null in both cases.
        device.DevicePaired = false;
        var unpaired = await service.LaunchApp(device, AppConstants.Lanbenor);
        device.DevicePaired = true;
        device.DevicePairingCertificate = "not-issued";
        var unknown = await service.LaunchApp(device, AppConstants.Lanbenor);

        Assert.False(unpaired.Success);
        Assert.False(unknown.Success);
        Assert.StartsWith("Launch app failed", unknown.ResponseDetail);
        Assert.Null(tv.RunningApp);
    }

    [Fact]
    public async Task TurnOffAndTogglePower_PowerTheSetOff()
    {
        var service = new DeviceService();
        var (tv, device, _) = await PairedAsync(service);

        // SingleAsync also asserts that one request yields exactly one response.
        var off = await service.StreamPowerOffResponses([new DeviceRequest(device)]).SingleAsync();
        Assert.True(off.Success, off.ResponseDetail);
        Assert.False(tv.PowerOn);

        // The set is switched back on so the toggle has a state to flip. From on, the toggle
        // should turn it off.
        tv.PowerOn = true;
        var toggled = await service.TogglePower(new DeviceRequest(device));
        Assert.True(toggled.Success, toggled.ResponseDetail);
        Assert.False(tv.PowerOn);
    }

    [Fact]
    public async Task TurnOn_WakesTheSetByMac_AndNeedsTheMac()
    {
        var service = new DeviceService();
        var (tv, device, _) = await PairedAsync(service);
        tv.PowerOn = false;

        var on = await service.StreamPowerOnResponses([new DeviceRequest(device)]).SingleAsync();
        Assert.True(on.Success, on.ResponseDetail);
        Assert.True(tv.PowerOn);

        // Waking needs the MAC, so without it the request fails with a message instead of reaching
        // the set.
        device.MacAddress = null;
        var noMac = await service.StreamPowerOnResponses([new DeviceRequest(device)]).SingleAsync();
        Assert.False(noMac.Success);
        Assert.Contains("requires a MAC address", noMac.ResponseDetail);
    }
}
