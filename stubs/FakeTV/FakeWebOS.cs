// Stand-in for an LG webOS TV: SSAP over the secure WebSocket on :3001 (self-signed), a user who
// accepts every pairing prompt, and a UPnP description for SSDP answers.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FakeTV;

public sealed class FakeWebOS : FakeDevice
{
    private const int SecurePort = 3001;
    private const int DescriptionPort = 1400;
    private readonly ConcurrentDictionary<string, bool> _clientKeys = new();
    private WebApplication? _app;

    public FakeWebOS(string ip, string mac) : base(ip, mac, "[LG] webOS TV")
    {
    }

    /// <summary>The client-keys it issued on accepted pairing prompts.</summary>
    public ICollection<string> ClientKeys => _clientKeys.Keys;

    public override string? DescriptionLocation => $"http://{Ip}:{DescriptionPort}/description.xml";
    public override string SsdpServer => "WebOS/6.0 UPnP/1.0 webOSTV/1.0";

    public override async Task StartAsync()
    {
        _app = await FakeWeb.StartAsync(Ip, app =>
        {
            app.MapGet("/description.xml", () => Results.Text(Description("LG Electronics", "LG Smart TV", "LG webOS TV"), "text/xml"))
                .RequireHost($"*:{DescriptionPort}");
            app.MapWebSocket("/", (socket, context) => ServeAsync(socket, context.RequestAborted)).RequireHost($"*:{SecurePort}");
        }, (SecurePort, true), (DescriptionPort, false));
    }

    /// <summary>Answers the SSAP messages of one connection until it closes.</summary>
    private async Task ServeAsync(WebSocket socket, CancellationToken token)
    {
        while (socket.State == WebSocketState.Open)
        {
            var text = await FakeWeb.ReceiveMessageAsync(socket, token);
            if (text == null) return;

            var message = JsonNode.Parse(text)!.AsObject();
            var id = (string?)message["id"];
            var payload = message["payload"] as JsonObject;
            Task Send(string type, JsonNode body) =>
                socket.SendAsync(Encoding.UTF8.GetBytes(new JsonObject { ["type"] = type, ["id"] = id, [type == "error" ? "error" : "payload"] = body }.ToJsonString()),
                    WebSocketMessageType.Text, true, token);

            // Only register and request messages are answered. A real set also handles other
            // types, such as subscribe, which get no reply here.
            switch ((string?)message["type"])
            {
                case "register":
                    var key = (string?)payload?["client-key"];
                    if (string.IsNullOrEmpty(key))
                    {
                        // A real set sends this PROMPT response and waits for the user before
                        // sending registered; here registered follows at once.
                        await Send("response", new JsonObject { ["pairingType"] = "PROMPT", ["returnValue"] = true });
                        key = Guid.NewGuid().ToString("N");
                        _clientKeys[key] = true;
                        Print($"pairing prompt shown; the user accepts, client-key {key}");
                    }
                    else if (!_clientKeys.ContainsKey(key))
                    {
                        await Send("error", "403 invalid client-key");
                        break;
                    }
                    await Send("registered", new JsonObject { ["client-key"] = key });
                    break;
                case "request":
                    var uri = (string?)message["uri"];
                    if (uri == "ssap://system.launcher/launch") RunningApp = (string?)payload?["id"];
                    else if (uri == "ssap://system/turnOff") PowerOn = false;
                    Print($"request {uri} {payload?.ToJsonString()}");
                    // Every request URI gets returnValue true, even ones a real set would reject
                    // as unknown.
                    await Send("response", new JsonObject { ["returnValue"] = true });
                    break;
            }
        }
    }

    public override async ValueTask DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }
}
