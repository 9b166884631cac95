/*
 * Tests DeviceService and discovery against FakeSamsung. The tests cover discovery details, token
 * pairing, app launch, power handling, and failures that come back as responses rather than
 * exceptions. PairedAsync pairs through the service with an empty PIN and stores the returned
 * token as the certificate. It also keeps the fake's MAC, so Wake-on-LAN power-on can work.
 */
using FakeTV;
using RokuRemoteApp.Services;
using RokuRemoteApp.Services.Model;
using Xunit;

namespace RokuRemoteApp.Tests;

[Collection("network")]
public class SamsungTests
{
    private readonly TestNetwork _net;
    private readonly DeviceService _service = new();

    public SamsungTests(TestNetwork net) => _net = net;

    /// <summary>A started fake and the device as the app stores it after pairing with it through DeviceService.</summary>
    private async Task<(FakeSamsung Tv, TVDevice Device)> PairedAsync()
    {
        var tv = await _net.AddAsync(new FakeSamsung(_net.NextIp(), _net.NextMac()));
        var device = new TVDevice { Ip = tv.Ip, DeviceType = DeviceType.Samsung, MacAddress = tv.Mac };
        await _service.Pair(device);
        // No PIN is entered, and the returned string is kept as the device's pairing certificate.
        device.DevicePairingCertificate = await _service.CompletePairing(device, "");
        device.DevicePaired = true;
        return (tv, device);
    }

    [Fact]
    public async Task Discovery_FindsSamsung_FillsRestDetails_AndTakesTizenNamedLgAsSamsung()
    {
        var samsung = await _net.AddAsync(new FakeSamsung(_net.NextIp(), _net.NextMac(), "[TV] Samsung Lounge"));
        // This fake's friendly name does not follow the other one's pattern, yet discovery must
        // still classify it as DeviceType.Samsung.
        var lgNamed = await _net.AddAsync(new FakeSamsung(_net.NextIp(), _net.NextMac(), "Hallway LG Wall"));

        var found = new List<TVDevice>();
        await foreach (var d in new DeviceDiscoveryService().DiscoverStreamAsync(1000)) found.Add(d);

        foreach (var tv in new[] { samsung, lgNamed })
        {
            var device = Assert.Single(found, d => d.Ip == tv.Ip);
            Assert.Equal(DeviceType.Samsung, device.DeviceType);
            Assert.Equal(tv.Mac, device.MacAddress);
            Assert.Equal("Tizen", device.OsVersion);
            Assert.Equal(tv.FriendlyName, device.Name);
        }
    }

    [Fact]
    public async Task Pair_ThenCompletePairing_ReturnsTokenTheUserAllowed()
    {
        var (tv, device) = await PairedAsync();

        // Assert.Single shows that pairing issued exactly one token, and the stored certificate is
        // that raw token.
        Assert.Equal(Assert.Single(tv.IssuedTokens), device.DevicePairingCertificate);
    }

    [Fact]
    public async Task LaunchApp_LaunchesTheSignageApp_WhicheverIsSelected()
    {
        var (tv, device) = await PairedAsync();

        var response = await _service.LaunchApp(device, AppConstants.Syvizo);

        Assert.True(response.Success, response.ResponseDetail);
        // Whichever AppConstants value is passed, the fake is expected to run the first entry of
        // SamsungAppIds.
        Assert.Equal(AppConstants.SamsungAppIds[0], tv.RunningApp);
    }

    [Fact]
    public async Task TurnOff_AndTogglePower_SendThePowerKey_TurnOn_WakesByWakeOnLan()
    {
        var (tv, device) = await PairedAsync();

        var off = await _service.StreamPowerOffResponses([new DeviceRequest(device)]).SingleAsync();
        Assert.True(off.Success, off.ResponseDetail);
        Assert.False(tv.PowerOn);

        var on = await _service.StreamPowerOnResponses([new DeviceRequest(device)]).SingleAsync();
        Assert.True(on.Success, on.ResponseDetail);
        Assert.True(tv.PowerOn);

        // After the wake the fake is on, so toggling must send it to sleep.
        var toggle = await _service.TogglePower(new DeviceRequest(device));
        Assert.True(toggle.Success, toggle.ResponseDetail);
        Assert.False(tv.PowerOn);
    }

    [Fact]
    public async Task Commands_FailAsResponses_OnUnknownToken_AndTurnOnWithoutMac()
    {
        var tv = await _net.AddAsync(new FakeSamsung(_net.NextIp(), _net.NextMac()));
        // The fake never issued this token and the device has no MacAddress. Launch and power-on
        // must therefore both fail, with the power-on failure naming the missing MAC address.
        var device = new TVDevice { Ip = tv.Ip, DeviceType = DeviceType.Samsung, DevicePaired = true, DevicePairingCertificate = "12345678" };

        var launch = await _service.LaunchApp(device, AppConstants.Lanbenor);
        var on = await _service.StreamPowerOnResponses([new DeviceRequest(device)]).SingleAsync();

        Assert.False(launch.Success);
        Assert.Null(tv.RunningApp);
        Assert.False(on.Success);
        Assert.Contains("MAC address", on.ResponseDetail);
    }
}
