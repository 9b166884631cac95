/*
 * Exercises DeviceService and discovery against a FakeFireTV. The tests cover PIN pairing that
 * yields a token credential, app launch, power off, power on with and without a MAC address, and
 * toggling. They also cover the failures when the PIN or the token is missing. StartAsync builds
 * the stored TVDevice and can seed a token the fake accepts, along with its JSON credential. xUnit
 * creates a new instance per test, so the _service field is never shared between tests.
 */
using System.Text.Json.Nodes;
using FakeTV;
using RokuRemoteApp.Services;
using RokuRemoteApp.Services.Model;
using Xunit;

namespace RokuRemoteApp.Tests;

[Collection("network")]
public class FireTVTests
{
    private readonly TestNetwork _net;
    private readonly DeviceService _service = new();

    public FireTVTests(TestNetwork net) => _net = net;

    /// <summary>A started fake and the device as the app stores it once paired with a token the fake issued.</summary>
    private async Task<(FakeFireTV Tv, TVDevice Device)> StartAsync(bool withToken = true)
    {
        var tv = await _net.AddAsync(new FakeFireTV(_net.NextIp(), _net.NextMac()));
        string? credential = null;
        if (withToken)
        {
            tv.Tokens.Add("issued-token");
            credential = new JsonObject { ["token"] = "issued-token" }.ToJsonString();
        }
        return (tv, new TVDevice { Ip = tv.Ip, DeviceType = DeviceType.FireTV, DevicePaired = true, DevicePairingCertificate = credential });
    }

    [Fact]
    public async Task Pair_ShowsPin_ThenCompletesWithIssuedToken()
    {
        var (tv, _) = await StartAsync(withToken: false);
        var device = new TVDevice { Ip = tv.Ip, DeviceType = DeviceType.FireTV };

        await _service.Pair(device);
        // The fake shows its PIN only after Pair reaches it, so the test polls before reading it.
        await TestNetwork.Eventually(() => tv.ShownPin != null);
        string credential = await _service.CompletePairing(device, tv.ShownPin!);

        // The fake started with no tokens, so Assert.Single proves that pairing issued exactly
        // one. The credential must be that token wrapped as {"token":...}.
        Assert.Equal(new JsonObject { ["token"] = Assert.Single(tv.Tokens) }.ToJsonString(), credential);
    }

    [Fact]
    public async Task CompletePairing_RefusesEmptyPin_AndWrongPin()
    {
        var (tv, device) = await StartAsync(withToken: false);

        // ThrowsAsync matches the exact type, so these failures must be plain Exception. The blank
        // PIN consists only of whitespace.
        var empty = await Assert.ThrowsAsync<Exception>(() => _service.CompletePairing(device, "  "));
        Assert.StartsWith("Please enter the PIN", empty.Message);
        var wrong = await Assert.ThrowsAsync<Exception>(() => _service.CompletePairing(device, "12345"));
        Assert.StartsWith("Incorrect PIN", wrong.Message);
        // Neither refused attempt may leave a token behind.
        Assert.Empty(tv.Tokens);
    }

    [Fact]
    public async Task LaunchApp_RunsPackage_AndSendsNoSecondLaunchWhileItRuns()
    {
        var (tv, device) = await StartAsync();

        var first = await _service.LaunchApp(device, AppConstants.Syvizo);
        var second = await _service.LaunchApp(device, AppConstants.Syvizo);

        Assert.True(first.Success, first.ResponseDetail);
        Assert.True(second.Success, second.ResponseDetail);
        Assert.Equal(AppConstants.FireTvAppIds[AppConstants.Syvizo], tv.RunningApp);
        // A launch count of one means the second call succeeded without sending another launch,
        // since the package was already running.
        Assert.Equal(1, tv.LaunchCount);
    }

    [Fact]
    public async Task LaunchApp_WithoutToken_FailsWithoutCalling()
    {
        var (tv, device) = await StartAsync(withToken: false);

        var response = await _service.LaunchApp(device, AppConstants.Lanbenor);

        Assert.False(response.Success);
        Assert.Equal("Fire TV requires a paired token.", response.ResponseDetail);
        Assert.Equal(0, tv.LaunchCount);
    }

    [Fact]
    public async Task TurnOff_SleepsIt()
    {
        var (tv, device) = await StartAsync();

        var response = await _service.StreamPowerOffResponses([new DeviceRequest(device)]).SingleAsync();

        Assert.True(response.Success, response.ResponseDetail);
        Assert.False(tv.PowerOn);
    }

    [Fact]
    public async Task TurnOn_WithoutMac_WakesOverDial()
    {
        var (tv, device) = await StartAsync();
        // The fake is asleep before the call and no MacAddress is set, so only the DIAL path can
        // wake it.
        tv.PowerOn = false;

        var response = await _service.StreamPowerOnResponses([new DeviceRequest(device)]).SingleAsync();

        Assert.True(response.Success, response.ResponseDetail);
        Assert.True(tv.PowerOn);
    }

    [Fact]
    public async Task TurnOn_WithMac_WakesByWakeOnLan_ThenConfirmsOverDial()
    {
        var (tv, device) = await StartAsync();
        tv.PowerOn = false;
        // A MAC from NextMac belongs to no fake, so the magic packet wakes nothing. The call must
        // report failure with the fake still off.
        device.MacAddress = _net.NextMac();

        var unwoken = await _service.StreamPowerOnResponses([new DeviceRequest(device)]).SingleAsync();
        Assert.False(unwoken.Success);
        Assert.False(tv.PowerOn);

        device.MacAddress = tv.Mac;

        // The call is started without being awaited, so the power state can be watched while the
        // call is still waiting for confirmation.
        var turnOn = _service.StreamPowerOnResponses([new DeviceRequest(device)]).SingleAsync();
        // The DIAL confirmation comes only after 5 s, so waking before then is the magic packet's doing.
        await TestNetwork.Eventually(() => tv.PowerOn, 4000);
        var response = await turnOn;

        Assert.True(response.Success, response.ResponseDetail);
    }

    [Fact]
    public async Task TogglePower_SleepsItWhenAwake_AndWakesItWhenAsleep()
    {
        var (tv, device) = await StartAsync();

        var off = await _service.TogglePower(new DeviceRequest(device));
        Assert.True(off.Success, off.ResponseDetail);
        Assert.False(tv.PowerOn);

        var on = await _service.TogglePower(new DeviceRequest(device));
        Assert.True(on.Success, on.ResponseDetail);
        Assert.True(tv.PowerOn);
    }

    [Fact]
    public async Task Discovery_YieldsItAsFireTV()
    {
        var (tv, _) = await StartAsync(withToken: false);

        var found = new List<TVDevice>();
        await foreach (var device in new DeviceDiscoveryService().DiscoverStreamAsync(1000)) found.Add(device);

        Assert.Equal(DeviceType.FireTV, Assert.Single(found, d => d.Ip == tv.Ip).DeviceType);
    }
}
