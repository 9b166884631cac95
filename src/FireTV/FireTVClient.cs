/*
 * Controls a Fire TV over two channels: an HTTPS REST API on RestPort for pairing, key actions and
 * app launches, and the DIAL port from FireTVClientBase for waking the device and checking whether
 * its remote service is running. The methods that take a DeviceRequest wrap their work in
 * RunAsync, so exceptions come back as failed DeviceResponse objects instead of propagating.
 * Pairing runs DisplayPinAsync and then VerifyPinAsync, which returns the issued token. The
 * constructor reads a token from the "token" field of a JSON credential, and commands that need
 * the token fail early when it is empty. REST calls go through RestAsync, which, when a transport
 * error is thrown, wakes the REST server over DIAL and retries with growing delays.
 */
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using RokuRemoteApp.Services.Model;
using DeviceResponse = RokuRemoteApp.Services.Model.DeviceResponse;

namespace RokuRemoteApp.Services.FireTV;

/// <summary>
/// Fire TV client. Implements the unified <see cref="ITVClient"/> facade for brand-agnostic UI code paths.
/// Device control uses the native Fire TV HTTPS API.
/// </summary>
public class FireTVClient : FireTVClientBase, ITVClient
{
    /// <summary>
    /// One client is shared by every instance, so its handler and connections are reused. Its 10 s
    /// timeout is only an outer limit, because DoRestAsync cancels after TimeoutMs (5 s) and
    /// IsAppRunningAsync cancels after 3 s.
    /// </summary>
    private static readonly HttpClient Http = CreateTrustAllClient();

    private const int RestPort = 8080;
    /// <summary>
    /// Probed over plain HTTP by IsAppRunningAsync, where a trimmed body of exactly "OK" counts as
    /// running.
    /// </summary>
    private const int StatusPort = 44144;
    /// <summary>
    /// Sent as the X-Api-Key header on every REST request, whether or not a client token is
    /// present.
    /// </summary>
    private const string ApiKey = "0987654321";

    /// <summary>
    /// Client token taken from the credential JSON, or empty when the credential is missing or
    /// unreadable. While it is empty, LaunchAppAsync and TurnOffAsync return a failure without any
    /// network traffic.
    /// </summary>
    private readonly string _token;

    public FireTVClient(TVDevice device)
        : this(device.Ip, device.DialPort, device.DevicePairingCertificate, device.MacAddress)
    {
    }

    /// <summary>
    /// With dialPort 0 the base class falls back to 8009, and the null MAC sends TurnOnAsync down
    /// the DIAL wake path instead of Wake-on-LAN.
    /// </summary>
    public FireTVClient(string ip, string credential)
        : this(ip, 0, credential, null)
    {
    }

    public FireTVClient(string ip, int dialPort, string credential, string macAddress)
        : base(ip, dialPort)
    {
        _token = ParseToken(credential);
        // Normalised to empty so that TurnOnAsync can choose its wake path with one IsNullOrEmpty
        // check.
        MacAddress = macAddress ?? string.Empty;
    }

    private string MacAddress { get; }

    private static HttpClient CreateTrustAllClient()
    {
        HttpClient http = new(new HttpClientHandler
        {
            // The Fire TV REST API uses a self-signed certificate.
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true
        }, disposeHandler: true);
        http.Timeout = TimeSpan.FromSeconds(10);
        return http;
    }

    /// <summary>
    /// Converts any exception from action into a failed response. For example, an exception with
    /// message X becomes Success false with detail "Fire TV command failed: X".
    /// </summary>
    private static async Task<DeviceResponse> RunAsync(DeviceRequest request, Func<Task<DeviceResponse>> action)
    {
        try
        {
            return await action();
        }
        catch (Exception ex)
        {
            return new DeviceResponse(request, false, "Fire TV command failed: " + ex.Message);
        }
    }

    public Task<DeviceResponse> LaunchAppAsync(DeviceRequest request) => RunAsync(request, async () =>
    {
        if (string.IsNullOrEmpty(_token))
        {
            return new DeviceResponse(request, false, "Fire TV requires a paired token.");
        }
        // Maps request.AppId to a Fire TV package id through the AppConstants.FireTvAppIds table
        // before launching.
        string packageId = AppConstants.Resolve(AppConstants.FireTvAppIds, request.AppId);
        bool ok = await LaunchAppAsync(_token, packageId);
        return ok ? new DeviceResponse(request, true, "Successfully launched.") : new DeviceResponse(request, false, "Launch app command failed.");
    });

    public Task<DeviceResponse> TurnOffAsync(DeviceRequest request) => RunAsync(request, async () =>
    {
        if (string.IsNullOrEmpty(_token))
        {
            return new DeviceResponse(request, false, "Fire TV not paired, cannot send sleep command.");
        }
        bool ok = await SendKeyAsync(_token, "sleep");
        return ok ? new DeviceResponse(request, true, "Successfully powered off.") : new DeviceResponse(request, false, "Sleep command failed.");
    });

    public Task<DeviceResponse> TurnOnAsync(DeviceRequest request) => RunAsync(request, async () =>
    {
        // When a MAC address is set, only Wake-on-LAN is tried; if the later running check fails,
        // the method does not fall back to WakeAsync.
        if (!string.IsNullOrEmpty(MacAddress))
        {
            try
            {
                NetworkUtils.SendWakeOnLan(MacAddress);
                // Gives the TV TimeoutMs (5 s) to start before asking DIAL whether the remote
                // service reports running.
                await Task.Delay(TimeoutMs);
                bool woken = await IsAwakeAsync();
                return woken
                    ? new DeviceResponse(request, true, "Successfully powered on.")
                    : new DeviceResponse(request, false, "Power on failed. Check that Wake-on-LAN is enabled in your TV's network settings, or remove the MAC address to use the alternative wake method.");
            }
            catch
            {
                return new DeviceResponse(request, false, "Wake-on-LAN failed.");
            }
        }
        // Without a MAC address the wake is a DIAL POST. Any 2xx or 3xx status counts as success,
        // without waiting for the device to report running.
        bool ok = await WakeAsync();
        return ok ? new DeviceResponse(request, true, "Successfully powered on.") : new DeviceResponse(request, false, "Wake command failed.");
    });

    public Task<DeviceResponse> TogglePowerAsync(DeviceRequest request) => RunAsync(request, async () =>
    {
        // Awake means the DIAL app reports running, so a TV whose DIAL port does not answer is
        // treated as off and gets the wake path. Each branch runs its own RunAsync, so its failure
        // detail comes back unchanged.
        bool awake = await IsAwakeAsync();
        return awake ? await TurnOffAsync(request) : await TurnOnAsync(request);
    });

    /// <summary>Pairing step 1 — ask the TV to show a PIN on screen.</summary>
    public async Task<bool> DisplayPinAsync(string friendlyName)
    {
        JsonObject body = new()
        {
            ["friendlyName"] = friendlyName ?? "Remote"
        };
        // No client token is sent because pairing starts before one exists. Any 2xx reply, even an
        // empty one, counts as the PIN being shown.
        string? response = await RestAsync("POST", "/v1/FireTV/pin/display", null, body.ToJsonString());
        return response != null;
    }

    /// <summary>Pairing step 2 — verify the PIN, returns the newly issued client token.</summary>
    public async Task<string?> VerifyPinAsync(string pin)
    {
        JsonObject body = new()
        {
            ["pin"] = pin
        };
        string? response = await RestAsync("POST", "/v1/FireTV/pin/verify", null, body.ToJsonString());
        if (response == null)
        {
            return null;
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(response);
            // The token is read from the description field of the reply. A missing field, an
            // unparsable reply or a failed request all give null. An empty 2xx body arrives here
            // as "{}" and so also yields null.
            return doc.RootElement.TryGetProperty("description", out JsonElement description)
                ? description.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    private async Task<bool> SendKeyAsync(string token, string action)
    {
        // play and pause go to the media endpoint and every other action goes to the FireTV
        // endpoint; for example, "sleep" becomes POST /v1/FireTV?action=sleep.
        string path = action is "play" or "pause"
            ? $"/v1/media?action={action}"
            : $"/v1/FireTV?action={action}";
        string? response = await RestAsync("POST", path, token, null);
        return response != null;
    }

    private async Task<bool> LaunchAppAsync(string token, string packageId)
    {
        // For the three package ids in IsLanbenorApp, an app already answering OK on the status
        // port is reported as launched and no launch request is sent. For any other id the launch
        // request is always sent.
        if (IsLanbenorApp(packageId) && await IsAppRunningAsync())
        {
            return true;
        }
        string? response = await RestAsync("POST", $"/v1/FireTV/app/{packageId}", token, null);
        return response != null;
    }

    private static bool IsLanbenorApp(string packageId)
    {
        return packageId is "net.lanbenor.app" or "net.syvizo.app" or "net.vallaren.app";
    }

    /// <summary>
    /// Any failure reads as not running, including the 3 s timeout, a non-2xx status or a refused
    /// connection. LaunchAppAsync then sends the launch request.
    /// </summary>
    private async Task<bool> IsAppRunningAsync()
    {
        try
        {
            using CancellationTokenSource cts = new(3000);
            using HttpResponseMessage resp = await Http.GetAsync($"http://{ip}:{StatusPort}", cts.Token);
            if (!resp.IsSuccessStatusCode)
            {
                return false;
            }
            string body = await resp.Content.ReadAsStringAsync(cts.Token);
            return body.Trim() == "OK";
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> WakeAsync()
    {
        string? response = await SendDialRequestAsync("POST", "/apps/FireTVRemote", null);
        return response != null && IsSuccess(response);
    }

    private async Task<bool> IsAwakeAsync()
    {
        string? response = await SendDialRequestAsync("GET", "/apps/FireTVRemote", null);
        // Running means a 2xx or 3xx status line plus an exact running state element anywhere in
        // the text from the first DIAL read.
        return response != null && IsSuccess(response) && response.Contains("<state>running</state>", StringComparison.Ordinal);
    }

    /// <summary>
    /// For example, {"token":"abc"} yields abc. Empty input, invalid JSON, a root that is not an
    /// object, a missing token and a null or non-string token all give an empty string.
    /// </summary>
    private static string ParseToken(string credential)
    {
        if (string.IsNullOrEmpty(credential))
        {
            return string.Empty;
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(credential);
            return doc.RootElement.TryGetProperty("token", out JsonElement token)
                ? token.GetString() ?? string.Empty
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Only a thrown exception starts the retry path; a non-2xx status comes back from DoRestAsync
    /// as null and is returned at once. After the first throw, the method sends the DIAL wake and
    /// retries after 1000, 2000 and 3000 ms, stopping at the first attempt that does not throw,
    /// whose result may still be null.
    /// </summary>
    private async Task<string?> RestAsync(string method, string path, string? token, string? jsonBody)
    {
        string? result;
        try
        {
            result = await DoRestAsync(method, path, token, jsonBody);
        }
        catch
        {
            // wake REST server, then retry with backoff
            await SendDialRequestAsync("POST", "/apps/FireTVRemote", null);
            // Stays null if all three retries throw.
            result = null;
            foreach (int d in new int[] { 1000, 2000, 3000 })
            {
                await Task.Delay(d);
                try
                {
                    result = await DoRestAsync(method, path, token, jsonBody);
                    break;
                }
                catch
                {
                }
            }
        }
        return result;
    }

    private async Task<string?> DoRestAsync(string method, string path, string? token, string? jsonBody)
    {
        string url = $"https://{ip}:{RestPort}{path}";
        using HttpRequestMessage msg = new(new HttpMethod(method), url);
        // Each request closes its connection afterwards, and each attempt gets a fresh request id,
        // so retries from RestAsync carry different ids.
        msg.Headers.ConnectionClose = true;
        msg.Headers.TryAddWithoutValidation("X-Api-Key", ApiKey);
        msg.Headers.TryAddWithoutValidation("User-Agent", "okhttp/4.10.0");
        msg.Headers.TryAddWithoutValidation("X-Amzn-Request-Id", Guid.NewGuid().ToString());
        if (!string.IsNullOrEmpty(token))
        {
            msg.Headers.TryAddWithoutValidation("X-Client-Token", token);
        }
        // Only POST sends a body, as JSON text that is empty when jsonBody is null; other methods
        // send no content.
        if (method == "POST")
        {
            msg.Content = new StringContent(jsonBody ?? string.Empty, Encoding.UTF8, "application/json");
        }
        using CancellationTokenSource cts = new(TimeoutMs);
        using HttpResponseMessage resp = await Http.SendAsync(msg, cts.Token);
        // Any status outside 200–299 returns null instead of throwing, and RestAsync does not
        // retry that case.
        int code = (int)resp.StatusCode;
        if (code is >= 200 and < 300)
        {
            string body = await resp.Content.ReadAsStringAsync(cts.Token);
            // An empty 2xx body becomes "{}" for POST and "[]" otherwise, so callers can treat any
            // non-null result as success and null as failure.
            return body.Length == 0 ? (method == "POST" ? "{}" : "[]") : body;
        }
        return null;
    }
}
