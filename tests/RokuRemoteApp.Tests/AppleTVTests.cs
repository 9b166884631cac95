/*
 * Drives DeviceService and DeviceDiscoveryService against a FakeAppleTV on the shared loopback
 * network. The tests cover discovery, PIN pairing, app launch, power off and on, and refusal when
 * no credentials are stored. Each test adds its own fake through the helpers, which build the
 * TVDevice the way the app would store it. Paired tests go through the same Pair then
 * CompletePairing sequence as the app before they send commands. State changes on the fake are
 * polled with TestNetwork.Eventually because they can land after the service call returns.
 */
using FakeTV;
using RokuRemoteApp.Services;
using RokuRemoteApp.Services.AppleTV;
using RokuRemoteApp.Services.Model;
using Xunit;

namespace RokuRemoteApp.Tests;

[Collection("network")]
public class AppleTVTests(TestNetwork net)
{
    private async Task<(FakeAppleTV Fake, TVDevice Device)> AddAppleTVAsync()
    {
        string ip = net.NextIp();
        // mDNS instances are named after the friendly name, so each fake gets its own.
        var fake = await net.AddAsync(new FakeAppleTV(ip, 49153, "Apple TV " + ip.Replace('.', '-')));
        return (fake, new TVDevice { Ip = ip, Name = fake.FriendlyName, DeviceType = DeviceType.AppleTV, DialPort = fake.CompanionPort });
    }

    /// <summary>Pair then CompletePairing with the PIN the fake shows, as the app's pairing screen does.</summary>
    private static async Task<string> PairAsync(FakeAppleTV fake, TVDevice device, Func<string, string> enteredPin)
    {
        // Pair and CompletePairing run on one service instance. enteredPin maps the PIN the fake
        // displays to the text the user would type.
        var service = new DeviceService();
        await service.Pair(device);
        return await service.CompletePairing(device, enteredPin(fake.Pin!));
    }

    private async Task<(FakeAppleTV Fake, TVDevice Device)> AddPairedAppleTVAsync()
    {
        var (fake, device) = await AddAppleTVAsync();
        // The string CompletePairing returns is stored as the pairing certificate, which
        // HAPCredentials.FromJson later reads back.
        device.DevicePairingCertificate = await PairAsync(fake, device, pin => pin);
        device.DevicePaired = true;
        return (fake, device);
    }

    [Fact]
    public async Task Discovery_YieldsAppleTV_WithItsCompanionPort()
    {
        var (fake, _) = await AddAppleTVAsync();

        var found = new List<TVDevice>();
        await foreach (var device in new DeviceDiscoveryService().DiscoverStreamAsync(1000))
        {
            found.Add(device);
        }

        var only = Assert.Single(found, d => d.Ip == fake.Ip);
        Assert.Equal(DeviceType.AppleTV, only.DeviceType);
        Assert.Equal(fake.CompanionPort, only.DialPort);
        Assert.Equal(fake.FriendlyName, only.Name);
    }

    [Fact]
    public async Task Pair_WithTheShownPin_ReturnsCredentialsForThisAppleTV()
    {
        var (fake, device) = await AddPairedAppleTVAsync();

        var credentials = HAPCredentials.FromJson(device.DevicePairingCertificate);
        Assert.Equal(fake.Identifier, credentials.AtvIdentifier);
    }

    [Fact]
    public async Task Pair_WithAWrongPin_ReportsIncorrectPin()
    {
        var (fake, device) = await AddAppleTVAsync();

        // The mapping always enters a PIN other than the shown one: "0000" becomes "1111", and
        // anything else becomes "0000". ThrowsAnyAsync accepts any exception subtype.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => PairAsync(fake, device, pin => pin == "0000" ? "1111" : "0000"));

        Assert.Contains("Incorrect PIN", error.Message);
    }

    [Fact]
    public async Task LaunchApp_LaunchesTheBundleOverAVerifiedSession()
    {
        var (fake, device) = await AddPairedAppleTVAsync();

        var response = await new DeviceService().LaunchApp(device, AppConstants.Lanbenor);

        Assert.True(response.Success, response.ResponseDetail);
        await TestNetwork.Eventually(() => fake.RunningApp == AppConstants.AppleTvAppIds[AppConstants.Lanbenor]);
    }

    [Fact]
    public async Task TurnOff_SleepsIt_AndTurnOn_WakesIt()
    {
        var (fake, device) = await AddPairedAppleTVAsync();
        var service = new DeviceService();
        var requests = new List<DeviceRequest> { new(device, AppConstants.Lanbenor) };

        await foreach (var off in service.StreamPowerOffResponses(requests))
        {
            Assert.True(off.Success, off.ResponseDetail);
        }
        await TestNetwork.Eventually(() => !fake.PowerOn);

        await foreach (var on in service.StreamPowerOnResponses(requests))
        {
            Assert.True(on.Success, on.ResponseDetail);
        }
        await TestNetwork.Eventually(() => fake.PowerOn);
    }

    [Fact]
    public async Task Commands_WithoutCredentials_FailWithoutConnecting()
    {
        var (fake, device) = await AddAppleTVAsync();
        // The device is marked paired but has no pairing certificate, so each command must fail on
        // the missing credentials. A connection count of zero shows that none of them reached the
        // fake.
        device.DevicePaired = true;
        var service = new DeviceService();

        var launch = await service.LaunchApp(device, AppConstants.Lanbenor);
        var toggle = await service.TogglePower(new DeviceRequest(device, AppConstants.Lanbenor));
        var on = await service.StreamPowerOnResponses([new DeviceRequest(device, AppConstants.Lanbenor)]).SingleAsync();

        Assert.False(launch.Success);
        Assert.False(toggle.Success);
        Assert.False(on.Success);
        Assert.Equal(0, fake.Connections);
    }
}
