/*
 * Runs xUnit tests that drive DeviceService against a FakeAndroidTV on the TestNetwork given to
 * the constructor, covering pairing with the code the fake shows, app launch, power commands and
 * discovery. Each test adds its own fake at a fresh IP and MAC, so no test reads another's set.
 * StartPairingAsync feeds PairedAsync, which gives the paired device most tests start from.
 * PowerAsync waits on the fake's count of ended remote sessions, so each power assertion reads
 * state only after the fake has finished handling that command.
 */
using FakeTV;
using RokuRemoteApp.Services;
using RokuRemoteApp.Services.Android;
using RokuRemoteApp.Services.Model;
using Xunit;

namespace RokuRemoteApp.Tests;

/// <summary>
/// xUnit never runs tests of the same collection in parallel.
/// </summary>
[Collection("network")]
public class AndroidTVTests
{
    private readonly TestNetwork _net;
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so this service carries no state from
    /// one test to the next.
    /// </summary>
    private readonly DeviceService _service = new();

    public AndroidTVTests(TestNetwork net) => _net = net;

    /// <summary>A started fake, its device as discovery gives it, and the code the fake shows once pairing is started.</summary>
    private async Task<(FakeAndroidTV Tv, TVDevice Device)> StartPairingAsync()
    {
        var tv = await _net.AddAsync(new FakeAndroidTV(_net.NextIp(), _net.NextMac()));
        // Only starts pairing: the code appears on the fake after the call returns, so the helper
        // waits until ShownCode is set before handing it on.
        var device = new TVDevice { Ip = tv.Ip, DeviceType = DeviceType.Google };
        await _service.Pair(device);
        await TestNetwork.Eventually(() => tv.ShownCode != null);
        return (tv, device);
    }

    /// <summary>A fake and the device as the app stores it after pairing with the shown code.</summary>
    private async Task<(FakeAndroidTV Tv, TVDevice Device)> PairedAsync()
    {
        var (tv, device) = await StartPairingAsync();
        // The credential CompletePairing returns goes into DevicePairingCertificate, and
        // DevicePaired is set, giving the stored state that LaunchApp and the power calls receive
        // in these tests.
        device.DevicePairingCertificate = await _service.CompletePairing(device, tv.ShownCode!);
        device.DevicePaired = true;
        return (tv, device);
    }

    /// <summary>Runs one power command and waits until the fake has handled its whole session.</summary>
    private static async Task PowerAsync(FakeAndroidTV tv, Func<Task<DeviceResponse>> command)
    {
        // The count is read before the command so the wait below needs a session that ended after
        // it; reading it afterwards could miss a session that had already ended.
        int ended = tv.RemoteSessionsEnded;
        var response = await command();
        // ResponseDetail is passed as the failure message, so a failed command shows its reason in
        // the test output.
        Assert.True(response.Success, response.ResponseDetail);
        await TestNetwork.Eventually(() => tv.RemoteSessionsEnded > ended);
    }

    [Fact]
    public async Task Pair_ThenCompleteWithShownCode_ReturnsCredential()
    {
        var (tv, device) = await StartPairingAsync();

        string credential = await _service.CompletePairing(device, tv.ShownCode!);

        // The credential is PEM text holding both a certificate and a private key, and the fake
        // counted exactly one pairing secret.
        Assert.Contains("BEGIN CERTIFICATE", credential);
        Assert.Contains("PRIVATE KEY", credential);
        Assert.Equal(1, tv.SecretsReceived);
    }

    [Fact]
    public async Task CompletePairing_WrongCode_IsRefusedBeforeAnythingIsSent()
    {
        var (tv, device) = await StartPairingAsync();
        // The first two digits no longer match the hash's first byte.
        string wrong = (Convert.ToByte(tv.ShownCode![..2], 16) ^ 0xFF).ToString("X2") + tv.ShownCode[2..];

        // For a shown code starting 3A, 0x3A ^ 0xFF = 0xC5, so the wrong code starts C5 and keeps
        // the rest. XOR with 0xFF flips every bit, so the two digits always change. ThrowsAnyAsync
        // accepts any exception type.
        await Assert.ThrowsAnyAsync<Exception>(() => _service.CompletePairing(device, wrong));

        Assert.Equal(0, tv.SecretsReceived);
    }

    [Fact]
    public async Task LaunchApp_OpensLaunchUrlOfSelectedApp()
    {
        var (tv, device) = await PairedAsync();

        var response = await _service.LaunchApp(device, AppConstants.Syvizo);

        Assert.True(response.Success, response.ResponseDetail);
        // The fake must end up running the launch URL that GoogleTvLaunchUrls maps the app to, not
        // the app constant itself; the wait allows for the fake handling it after the response.
        await TestNetwork.Eventually(() => tv.RunningApp == AppConstants.GoogleTvLaunchUrls[AppConstants.Syvizo]);
    }

    [Fact]
    public async Task Power_TurnOnAndOffPressOnlyWhenNeeded_ToggleAlways()
    {
        var (tv, device) = await PairedAsync();
        // One request, so each power stream yields exactly one response; SingleAsync throws on
        // none or more than one.
        List<DeviceRequest> requests = [new DeviceRequest(device)];

        await PowerAsync(tv, () => _service.StreamPowerOnResponses(requests).SingleAsync().AsTask());
        Assert.True(tv.PowerOn);
        await PowerAsync(tv, () => _service.StreamPowerOffResponses(requests).SingleAsync().AsTask());
        Assert.False(tv.PowerOn);
        // A second power-off on a set that is already off must leave it off, which a plain toggle
        // press would not.
        await PowerAsync(tv, () => _service.StreamPowerOffResponses(requests).SingleAsync().AsTask());
        Assert.False(tv.PowerOn);
        await PowerAsync(tv, () => _service.StreamPowerOnResponses(requests).SingleAsync().AsTask());
        Assert.True(tv.PowerOn);
        // TogglePower then flips the set from on to off.
        await PowerAsync(tv, () => _service.TogglePower(requests[0]));
        Assert.False(tv.PowerOn);
    }

    [Fact]
    public async Task LaunchApp_WithUnpairedCertificate_Fails()
    {
        var tv = await _net.AddAsync(new FakeAndroidTV(_net.NextIp(), _net.NextMac()));
        // DevicePaired is set, so this device differs from a paired one only in its certificate,
        // which was freshly made and never used in pairing with this fake.
        var device = new TVDevice
        {
            Ip = tv.Ip, DeviceType = DeviceType.Google, DevicePaired = true,
            DevicePairingCertificate = CertificateUtils.CreateClientCertificatePem(),
        };

        var response = await _service.LaunchApp(device, AppConstants.Lanbenor);

        Assert.False(response.Success);
        Assert.Null(tv.RunningApp);
    }

    [Fact]
    public async Task LaunchApp_WhenTheTVAnswersWithAnotherCertificate_Fails()
    {
        var (tv, device) = await PairedAsync();
        // The fake now answers with a certificate other than the one it had during pairing, so the
        // launch must fail and start no app.
        tv.Certificate = FakeWeb.CreateCertificate();

        var response = await _service.LaunchApp(device, AppConstants.Lanbenor);

        Assert.False(response.Success);
        Assert.Null(tv.RunningApp);
    }

    [Fact]
    public async Task Discovery_YieldsItAsGoogle()
    {
        var tv = await _net.AddAsync(new FakeAndroidTV(_net.NextIp(), _net.NextMac()));

        var found = new List<TVDevice>();
        // Collects everything the discovery stream yields until it ends. Other fakes on the
        // network may be found too, so the assertion looks for exactly one device at this fake's
        // IP.
        await foreach (var device in new DeviceDiscoveryService().DiscoverStreamAsync(1000)) found.Add(device);

        Assert.Equal(DeviceType.Google, Assert.Single(found, d => d.Ip == tv.Ip).DeviceType);
    }
}
