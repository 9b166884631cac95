/*
 * Sends Roku External Control Protocol commands (power on, power off, app launch) to TVs over HTTP
 * and wraps each outcome in a DeviceResponse. Public methods take a DeviceRequest and call one of
 * three private senders, which POST to an ECP path through one shared static HttpClient. Any
 * exception is turned into a failed response instead of escaping. The Stream methods do the same
 * for a list, one device at a time, and TogglePowerAsync first reads device-info to choose which
 * power command to send.
 */
using RokuRemoteApp.Services.Model;
using System.Net.Http;

namespace RokuRemoteApp.Services.Roku;

public sealed class RokuClient : ITVClient
{
    /// <summary>
    /// Shared by every instance and call so connections are reused; its 10-second timeout surfaces
    /// as an exception that the callers' catch blocks turn into a failed response.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false // Roku doesn't redirect
        };
        return new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
    }
    /// <summary>
    /// ECP listens on port 8060; ip is inserted as given, so it must be a bare host with no scheme
    /// or port.
    /// </summary>
    private static string BaseUrl(string ip) => $"http://{ip}:8060";

    public async Task<DeviceResponse> TurnOnAsync(DeviceRequest request)
    {
        try
        {
            var resp = await PowerOnAsync(request.TVDevice.Ip);
            // Success here means only that an HTTP response arrived; a 4xx or 5xx status still
            // reaches this line because SendAsync does not throw on status codes.
            return new DeviceResponse(resp, request, true, "Power on success.");
        }
        catch
        {
            // The placeholder response has the default status of 200, so callers must read the
            // success flag rather than the status code.
            return new DeviceResponse(new HttpResponseMessage(), request, false, "Power on failed.");
        }
    }

    public async Task<DeviceResponse> TurnOffAsync(DeviceRequest request)
    {
        try
        {
            var resp = await PowerOffAsync(request.TVDevice.Ip);
            return new DeviceResponse(resp, request, true, "Power off success.");
        }
        catch
        {
            return new DeviceResponse(new HttpResponseMessage(), request, false, "Power off failed.");
        }
    }

    public async Task<DeviceResponse> TogglePowerAsync(DeviceRequest request)
    {
        var endpoint = $"{BaseUrl(request.TVDevice.Ip)}/query/device-info";

        var deviceData = await new DeviceClient().GetDeviceInfo(endpoint);

        // A null device-info result or a null PowerMode gives false, so the TV is treated as off
        // and sent PowerOn; any PowerMode containing "On" in any letter case counts as on.
        var isOn = deviceData?.PowerMode?.Contains("On", StringComparison.CurrentCultureIgnoreCase) == true;

        return await TogglePower(request, isOn);
    }

    public Task<DeviceResponse> LaunchAppAsync(DeviceRequest request) => LaunchApp(request);

    public async IAsyncEnumerable<DeviceResponse> StreamPowerOn(List<DeviceRequest> rokuLaunchRequests)
    {
        // Requests go out one after another, each awaited before its result is yielded, so a slow
        // or failing device delays the rest but never stops them; an empty list yields nothing.
        foreach (var deviceRequest in rokuLaunchRequests)
        {
            DeviceResponse deviceResponse;
            try
            {
                var resp = await PowerOnAsync(deviceRequest.TVDevice.Ip);
                deviceResponse = new DeviceResponse(resp, deviceRequest, true, "Power on success.");
            }
            catch
            {
                deviceResponse = new DeviceResponse(new HttpResponseMessage(), deviceRequest, false, "Power on failed.");
            }

            yield return deviceResponse;
        }
    }

    /// <summary>
    /// powerOn is the current state, not the target: true sends PowerOff and false sends PowerOn,
    /// and the failure message follows the same choice.
    /// </summary>
    public async Task<DeviceResponse> TogglePower(DeviceRequest deviceRequest, bool powerOn)
    {
        try
        {
            if (powerOn)
            {
                var resp = await PowerOffAsync(deviceRequest.TVDevice.Ip);
                return new DeviceResponse(resp, deviceRequest, true, "Power off success.");
            }
            else
            {
                var resp = await PowerOnAsync(deviceRequest.TVDevice.Ip);
                return new DeviceResponse(resp, deviceRequest, true, "Power on success.");
            }
        }
        catch
        {
            return new DeviceResponse(new HttpResponseMessage(), deviceRequest, false, powerOn ? "Power off failed." : "Power on failed.");
        }
    }

    // Roku ECP: POST /keypress/PowerOn
    private async Task<HttpResponseMessage> PowerOnAsync(string ip, CancellationToken ct = default)
    {
        var url = $"{BaseUrl(ip)}/keypress/PowerOn";
        // The request is disposed when the method returns, while the response is handed to the
        // caller undisposed.
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            // ECP keypress endpoints don’t need a body, but some debuggers expect empty content.
            Content = new StringContent(string.Empty)
        };
        return await Http.SendAsync(req, ct).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<DeviceResponse> StreamPowerOff(List<DeviceRequest> rokuLaunchRequests)
    {
        foreach (var deviceRequest in rokuLaunchRequests)
        {
            DeviceResponse deviceResponse;
            try
            {
                var resp = await PowerOffAsync(deviceRequest.TVDevice.Ip);
                deviceResponse = new DeviceResponse(resp, deviceRequest, true, "Power off success.");
            }
            catch
            {
                deviceResponse = new DeviceResponse(new HttpResponseMessage(), deviceRequest, false, "Power off failed.");
            }

            yield return deviceResponse;
        }
    }


    // Roku ECP: POST /keypress/PowerOff
    private async Task<HttpResponseMessage> PowerOffAsync(string ip, CancellationToken ct = default)
    {
        var url = $"{BaseUrl(ip)}/keypress/PowerOff";
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(string.Empty)
        };
        return await Http.SendAsync(req, ct).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<DeviceResponse> StreamLaunchApps(List<DeviceRequest> deviceRequests)
    {
        foreach (var deviceRequest in deviceRequests)
        {
            DeviceResponse launchResponse;
            try
            {
                // Binds to the private (ip, appId) overload, which sends the POST, not to the
                // public overload that takes a DeviceRequest.
                var resp = await LaunchAppAsync(deviceRequest.TVDevice.Ip, deviceRequest.AppId);
                launchResponse = new DeviceResponse(resp, deviceRequest, true, "Launch app success.");
            }
            catch
            {
                launchResponse = new DeviceResponse(new HttpResponseMessage(), deviceRequest, false, "Launch app failed.");
            }

            yield return launchResponse;
        }
    }

    public async Task<DeviceResponse> LaunchApp(DeviceRequest deviceRequest)
    {
        try
        {
            var resp = await LaunchAppAsync(deviceRequest.TVDevice.Ip, deviceRequest.AppId);
            return new DeviceResponse(resp, deviceRequest, true, "Launch app success.");
        }
        catch
        {
            return new DeviceResponse(new HttpResponseMessage(), deviceRequest, false, "Launch app failed.");
        }
    }
    // Roku ECP: POST /launch/<appId>
    private async Task<HttpResponseMessage> LaunchAppAsync(string ip, string appId, CancellationToken ct = default)
    {
        // appId goes into the path unescaped, so it must already be URL-safe.
        var url = $"{BaseUrl(ip)}/launch/{appId}";
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(string.Empty)
        };
        return await Http.SendAsync(req, ct).ConfigureAwait(false);
    }
}
