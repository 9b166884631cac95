using RokuRemoteApp.Services.AppleTV.Companion;
using RokuRemoteApp.Services.Model;

namespace RokuRemoteApp.Services.AppleTV;

/// <summary>
/// Apple TV control over the Companion Link protocol: pair-verify using the stored
/// long-term credentials, then drive HID commands and app launches. Each user action
/// connects, verifies, acts, and disconnects.
/// </summary>
public class AppleTVClient : ITVClient
{
    private const int ConnectTimeoutMs = 10000;

    /// <summary>Hold time between the down and up of a HID button.</summary>
    private const int HoldMs = 50;

    /// <summary>HID command values for the companion protocol.</summary>
    private const int HidSleep = 12;
    private const int HidWake = 13;

    private readonly TVDevice _device;

    public AppleTVClient(TVDevice device) => _device = device;

    /// <summary>
    /// Wake the device with a single press of the HID Wake button.
    /// </summary>
    public async Task<DeviceResponse> TurnOnAsync(DeviceRequest request)
    {
        try
        {
            // SendHidPress blocks on socket I/O and Thread.Sleep, so it runs on the thread pool
            // rather than on the caller's thread.
            await Task.Run(() => SendHidPress(HidWake)).ConfigureAwait(false);
            return new DeviceResponse(request, true, "Successfully powered on.");
        }
        catch (Exception ex)
        {
            return new DeviceResponse(request, false, "Power on failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Power the device off by pressing HID Sleep. Needs the Apple TV awake and reachable for the
    /// companion session.
    /// </summary>
    public async Task<DeviceResponse> TurnOffAsync(DeviceRequest request)
    {
        try
        {
            await Task.Run(() => SendHidPress(HidSleep)).ConfigureAwait(false);
            return new DeviceResponse(request, true, "Successfully powered off.");
        }
        catch (Exception ex)
        {
            return new DeviceResponse(request, false, "Power off failed: " + ex.Message);
        }
    }

    public Task<DeviceResponse> TogglePowerAsync(DeviceRequest request) => TurnOffAsync(request);

    /// <summary>Launch an app via the companion protocol's _launchApp event (bundle identifier).</summary>
    public async Task<DeviceResponse> LaunchAppAsync(DeviceRequest request)
    {
        var bundleId = AppConstants.Resolve(AppConstants.AppleTvAppIds, request.AppId);
        try
        {
            // The launch uses a full session of its own: connect, pair-verify, send one _launchApp
            // message, then dispose the connection.
            await Task.Run(() => WithSession(session => session.SendMessage("_launchApp", 2,
                new System.Collections.Generic.OrderedDictionary<string, object> { ["_bundleID"] = bundleId }))).ConfigureAwait(false);
            return new DeviceResponse(request, true, "Successfully launched.");
        }
        catch (Exception ex)
        {
            return new DeviceResponse(request, false, "Launch app failed: " + ex.Message);
        }
    }

    /// <summary>Press and release a HID button over the companion link (_hidC, _hBtS down=1/up=2).</summary>
    private void SendHidPress(int hidCommand)
    {
        WithSession(session =>
        {
            SendHidEvent(session, hidCommand, down: true);
            // Both events go over the same verified session, so the up always follows its down
            // after the hold.
            System.Threading.Thread.Sleep(HoldMs);
            SendHidEvent(session, hidCommand, down: false);
        });
    }

    private static void SendHidEvent(CompanionSession session, int hidCommand, bool down) =>
        session.SendMessage("_hidC", 2, new System.Collections.Generic.OrderedDictionary<string, object>
        {
            ["_hBtS"] = down ? 1 : 2,   // 1 = Down, 2 = Up
            ["_hidC"] = hidCommand,
        });

    /// <summary>
    /// Credentials are parsed before any socket is opened, so an unpaired device fails without
    /// network traffic. The using disposes the connection on return or on exception, and no session
    /// outlives one action.
    /// </summary>
    private void WithSession(Action<CompanionSession> action)
    {
        var credentials = HAPCredentials.FromJson(_device.DevicePairingCertificate);

        using var connection = new CompanionConnection();
        // CompanionPort throws here when the stored port is not positive, before any connect
        // attempt.
        connection.Connect(_device.Ip, CompanionPort, ConnectTimeoutMs);

        var keys = new CompanionVerifyEngine().Verify(connection, credentials);

        // The session needs the keys that pair-verify produced, so verification must finish first.
        var session = new CompanionSession(connection, keys);
        session.Start(credentials.Identifier);
        action(session);
    }

    /// <summary>The Companion Link port stored for this device.</summary>
    private int CompanionPort => _device.DialPort > 0 ? _device.DialPort
        : throw new InvalidOperationException("Apple TV Companion port is unknown — re-run discovery for this device.");
}
