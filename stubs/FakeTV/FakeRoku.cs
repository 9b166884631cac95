// Stand-in for a Roku TV: ECP over HTTP on :8060, keeping its power state and the app launched.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FakeTV;

public sealed class FakeRoku : FakeDevice
{
    private const int EcpPort = 8060;
    private WebApplication? _app;

    public FakeRoku(string ip, string mac, string friendlyName = "Roku TV") : base(ip, mac, friendlyName)
    {
    }

    public override string? DescriptionLocation => $"http://{Ip}:{EcpPort}/";

    public override async Task StartAsync()
    {
        _app = await FakeWeb.StartAsync(Ip, app =>
        {
            app.MapGet("/", () => Results.Text(Description("Roku", "Roku TV", "Roku Streaming Player Network Media"), "text/xml"));
            // A real Roku's device-info lists many more fields; this stub gives only the name,
            // Wi-Fi MAC and power mode.
            app.MapGet("/query/device-info", () => Results.Text(
                $"""
                <?xml version="1.0" encoding="UTF-8" ?>
                <device-info>
                  <friendly-device-name>{FriendlyName}</friendly-device-name>
                  <wifi-mac>{Mac.ToLowerInvariant()}</wifi-mac>
                  <power-mode>{(PowerOn ? "PowerOn" : "DisplayOff")}</power-mode>
                </device-info>
                """, "text/xml"));
            app.MapPost("/keypress/{key}", (string key) =>
            {
                if (key == "PowerOn") PowerOn = true;
                else if (key == "PowerOff") PowerOn = false;
                Print($"keypress {key}");
                return Results.Ok();
            });
            app.MapPost("/launch/{appId}", (string appId) =>
            {
                RunningApp = appId;
                Print($"launched {appId}");
                return Results.Ok();
            });
        }, (EcpPort, false));
    }

    public override async ValueTask DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }
}
