using System.Net.Security;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using RokuRemoteApp.Services.Model;

namespace RokuRemoteApp.Services.Samsung
{
    /// <summary>
    /// Samsung Tizen control over the TV's remote-control channel (secure WebSocket on 8002).
    /// Each command connects with the paired token, waits to be let in, sends, and disconnects.
    /// </summary>
    public class SamsungTVClient : ITVClient
    {
        private const int ResponseTimeoutMs = 10000;
        private const string AppName = "Lanbenor TV Remote";

        private readonly string _ip;
        private readonly string _token;
        private readonly string? _macAddress;

        public SamsungTVClient(TVDevice device)
        {
            _ip = device.Ip;
            _token = device.DevicePairingCertificate ?? string.Empty;
            _macAddress = device.MacAddress;
        }

        /// <summary>
        /// Launches the Samsung signage app: the list's single entry, whichever app is selected.
        /// </summary>
        public Task<DeviceResponse> LaunchAppAsync(DeviceRequest request)
        {
            var command = new JsonObject
            {
                ["method"] = "ms.channel.emit",
                ["params"] = new JsonObject
                {
                    ["event"] = "ed.apps.launch",
                    ["to"] = "host",
                    ["data"] = new JsonObject
                    {
                        ["appId"] = AppConstants.SamsungAppIds[0],
                        ["action_type"] = "DEEP_LINK"
                    }
                }
            };
            return SendAsync(request, command, "Successfully launched.", "Launch app failed: ");
        }

        public Task<DeviceResponse> TurnOffAsync(DeviceRequest request) =>
            SendAsync(request, PowerKey(), "Successfully powered off.", "Power off failed: ");

        /// <summary>
        /// Sends the power key, which switches the set off (a set that is off has no channel to
        /// receive it).
        /// </summary>
        public Task<DeviceResponse> TogglePowerAsync(DeviceRequest request) =>
            SendAsync(request, PowerKey(), "Successfully toggled power.", "Toggle power failed: ");

        public async Task<DeviceResponse> TurnOnAsync(DeviceRequest request)
        {
            if (string.IsNullOrEmpty(_macAddress))
                return new DeviceResponse(request, false, "Samsung TV requires a MAC address for power on. Add the MAC address in device settings.");

            try
            {
                NetworkUtils.SendWakeOnLan(_macAddress);
                await Task.Delay(5000).ConfigureAwait(false);
                return new DeviceResponse(request, true, "Successfully powered on.");
            }
            catch (Exception ex)
            {
                return new DeviceResponse(request, false, "Power on failed: " + ex.Message);
            }
        }

        private static JsonObject PowerKey() => new()
        {
            ["method"] = "ms.remote.control",
            ["params"] = new JsonObject
            {
                ["Cmd"] = "Click",
                ["DataOfCmd"] = "KEY_POWER",
                ["Option"] = "false",
                ["TypeOfRemote"] = "SendRemoteKey"
            }
        };

        private async Task<DeviceResponse> SendAsync(DeviceRequest request, JsonObject command, string success, string failure)
        {
            try
            {
                using var ws = await OpenChannelAsync(_ip, _token).ConfigureAwait(false);
                using var cts = new CancellationTokenSource(ResponseTimeoutMs);
                await AwaitConnectAsync(ws, cts.Token).ConfigureAwait(false);
                await ws.SendAsync(Encoding.UTF8.GetBytes(command.ToJsonString()), WebSocketMessageType.Text, true, cts.Token)
                        .ConfigureAwait(false);
                await CloseAsync(ws).ConfigureAwait(false);
                return new DeviceResponse(request, true, success);
            }
            catch (Exception ex)
            {
                return new DeviceResponse(request, false, failure + ex.Message);
            }
        }

        /// <summary>
        /// Opens the remote-control channel under the app's name; with a null token the TV asks its
        /// user to allow the remote.
        /// </summary>
        internal static async Task<ClientWebSocket> OpenChannelAsync(string ip, string? token)
        {
            var ws = new ClientWebSocket();
            // TVs use a self-signed TLS certificate, so bypass validation.
            ws.Options.RemoteCertificateValidationCallback = (object _, System.Security.Cryptography.X509Certificates.X509Certificate? _, System.Security.Cryptography.X509Certificates.X509Chain? _, SslPolicyErrors _) => true;

            var name = Convert.ToBase64String(Encoding.UTF8.GetBytes(AppName));
            var url = $"wss://{ip}:{AppConstants.SamsungSecurePort}/api/v2/channels/samsung.remote.control?name={Uri.EscapeDataString(name)}";
            if (token != null)
                url += "&token=" + Uri.EscapeDataString(token);

            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await ws.ConnectAsync(new Uri(url), cts.Token).ConfigureAwait(false);
                return ws;
            }
            catch
            {
                ws.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Reads events until the TV lets the remote in (<c>ms.channel.connect</c>) and returns that
        /// event's data; throws when the TV refuses it or closes the channel.
        /// </summary>
        internal static async Task<JsonNode?> AwaitConnectAsync(ClientWebSocket ws, CancellationToken token)
        {
            var buffer = new byte[8192];
            var sb = new StringBuilder();
            while (true)
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                        throw new Exception("The TV closed the connection.");
                    sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                while (!result.EndOfMessage);

                var message = JsonNode.Parse(sb.ToString());
                sb.Clear();
                switch (message?["event"]?.GetValue<string>())
                {
                    case "ms.channel.connect":
                        return message["data"];
                    case "ms.channel.unauthorized":
                        throw new Exception("The TV refused the remote.");
                }
            }
        }

        /// <summary>
        /// Closes the channel; a set that drops the connection itself (as on the power key) is not
        /// an error.
        /// </summary>
        internal static async Task CloseAsync(ClientWebSocket ws)
        {
            try
            {
                using var cts = new CancellationTokenSource(ResponseTimeoutMs);
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, cts.Token).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }
}
