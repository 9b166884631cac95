// Stand-in for a Samsung Tizen TV: device info over REST on :8001, the remote-control channel over
// the secure WebSocket on :8002 (self-signed) with a user who allows every remote, and a UPnP
// description for SSDP answers.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FakeTV;

public sealed class FakeSamsung : FakeDevice
{
    private const int RestPort = 8001;
    private const int SecurePort = 8002;
    private readonly ConcurrentDictionary<string, bool> _tokens = new();
    private WebApplication? _app;

    public FakeSamsung(string ip, string mac, string friendlyName = "Samsung TV") : base(ip, mac, friendlyName)
    {
    }

    /// <summary>The tokens it issued when its user allowed a remote.</summary>
    public ICollection<string> IssuedTokens => _tokens.Keys;

    public override string? DescriptionLocation => $"http://{Ip}:{RestPort}/dmr.xml";
    public override string SsdpServer => "SHP, UPnP/1.0, Samsung UPnP SDK/1.0";

    public override async Task StartAsync()
    {
        _app = await FakeWeb.StartAsync(Ip, app =>
        {
            app.MapGet("/dmr.xml", () => Results.Text(Description("Samsung Electronics", "UE55TU8000", "Samsung DTV RCR"), "text/xml"))
                .RequireHost($"*:{RestPort}");
            // A real set's /api/v2/ answer carries more fields, such as its id. This stub gives
            // only OS, Wi-Fi MAC, name and type.
            app.MapGet("/api/v2/", () => Results.Text(new JsonObject
            {
                ["device"] = new JsonObject { ["OS"] = "Tizen", ["wifiMac"] = Mac, ["name"] = FriendlyName, ["type"] = "Samsung SmartTV" },
                ["name"] = FriendlyName,
                ["type"] = "Samsung SmartTV"
            }.ToJsonString(), "application/json")).RequireHost($"*:{RestPort}");
            app.MapWebSocket("/api/v2/channels/samsung.remote.control",
                (socket, context) => ServeAsync(socket, context.Request.Query, context.RequestAborted)).RequireHost($"*:{SecurePort}");
        }, (RestPort, false), (SecurePort, true));
    }

    /// <summary>Lets the remote in (or refuses it), then carries out its commands until it closes.</summary>
    private async Task ServeAsync(WebSocket socket, IQueryCollection query, CancellationToken token)
    {
        Task Send(string @event, JsonObject? data) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(new JsonObject { ["event"] = @event, ["data"] = data }.ToJsonString()),
                WebSocketMessageType.Text, true, token);

        var data = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["clients"] = new JsonArray() };
        if (!query.TryGetValue("token", out var given))
        {
            var name = Encoding.UTF8.GetString(Convert.FromBase64String(query["name"].ToString()));
            var issued = Random.Shared.Next(10000000, 100000000).ToString();
            _tokens[issued] = true;
            Print($"prompt: allow \"{name}\" to control this TV? the user allows, token {issued}");
            data["token"] = issued;
        }
        else if (!_tokens.ContainsKey(given.ToString()))
        {
            Print($"refused unknown token {given}");
            await Send("ms.channel.unauthorized", null);
            await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "unauthorized", token);
            return;
        }
        await Send("ms.channel.connect", data);

        while (socket.State == WebSocketState.Open)
        {
            var text = await FakeWeb.ReceiveMessageAsync(socket, token);
            if (text == null)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, token);
                return;
            }

            var message = JsonNode.Parse(text)!;
            var parameters = message["params"];
            // A real set acts on every key. Here only KEY_POWER and app-launch emits change state;
            // every other key or event is logged and otherwise ignored.
            if ((string?)message["method"] == "ms.remote.control" && (string?)parameters?["DataOfCmd"] == "KEY_POWER")
                PowerOn = !PowerOn;
            else if ((string?)message["method"] == "ms.channel.emit" && (string?)parameters?["event"] == "ed.apps.launch")
                RunningApp = (string?)parameters?["data"]?["appId"];
            Print($"command {message.ToJsonString()}");
        }
    }

    public override async ValueTask DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }
}
