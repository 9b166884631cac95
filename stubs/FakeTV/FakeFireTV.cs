// Stand-in for an Amazon Fire TV: the REST API over HTTPS on :8080 (self-signed), DIAL with its
// UPnP description on :8009, and the signage app's status port on :44144.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RokuRemoteApp.Services;

namespace FakeTV;

public sealed class FakeFireTV : FakeDevice
{
    private const int RestPort = 8080;
    private const int DialPort = 8009;
    private const int StatusPort = 44144;
    private const string ApiKey = "0987654321";
    private WebApplication? _app;

    public FakeFireTV(string ip, string mac) : base(ip, mac, "Fire TV")
    {
    }

    /// <summary>The PIN it last showed on screen; null until one is asked for.</summary>
    public string? ShownPin { get; private set; }
    /// <summary>The client tokens it issued for verified PINs.</summary>
    public HashSet<string> Tokens { get; } = new();
    /// <summary>App launch calls received, authorized or not.</summary>
    public int LaunchCount { get; private set; }

    public override string? DescriptionLocation => $"http://{Ip}:{DialPort}/dd.xml";

    public override async Task StartAsync()
    {
        _app = await FakeWeb.StartAsync(Ip, app =>
        {
            // Asleep, the REST server is down: connections are dropped until DIAL wakes it.
            app.Use(async (context, next) =>
            {
                if (context.Connection.LocalPort == RestPort && !PowerOn)
                {
                    context.Abort();
                    return;
                }
                await next(context);
            });

            app.MapPost("/v1/FireTV/pin/display", (HttpContext context) =>
            {
                if (!Authorized(context, false)) return Results.Unauthorized();
                ShownPin = Random.Shared.Next(10000).ToString("D4");
                Print($"PIN shown: {ShownPin}");
                return Results.Ok();
            }).RequireHost($"*:{RestPort}");
            app.MapPost("/v1/FireTV/pin/verify", async (HttpContext context) =>
            {
                if (!Authorized(context, false)) return Results.Unauthorized();
                var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
                if (ShownPin == null || (string?)body?["pin"] != ShownPin) return Results.BadRequest();
                var token = Guid.NewGuid().ToString("N");
                Tokens.Add(token);
                Print($"PIN verified, token {token}");
                return Results.Text(new JsonObject { ["description"] = token }.ToJsonString(), "application/json");
            }).RequireHost($"*:{RestPort}");
            app.MapPost("/v1/FireTV", (HttpContext context, string action) =>
            {
                if (!Authorized(context, true)) return Results.Unauthorized();
                if (action != "sleep") return Results.BadRequest();
                PowerOn = false;
                Print("sleep");
                return Results.Ok();
            }).RequireHost($"*:{RestPort}");
            app.MapPost("/v1/FireTV/app/{package}", (HttpContext context, string package) =>
            {
                LaunchCount++;
                if (!Authorized(context, true)) return Results.Unauthorized();
                RunningApp = package;
                Print($"launched {package}");
                return Results.Ok();
            }).RequireHost($"*:{RestPort}");

            // DIAL servers answer a launch with 201 and a LOCATION header naming the app instance.
            // This stub sends 201 without that header, and the launch also powers the set on.
            app.MapPost("/apps/FireTVRemote", () =>
            {
                PowerOn = true;
                Print("DIAL launch FireTVRemote");
                return Results.StatusCode(StatusCodes.Status201Created);
            }).RequireHost($"*:{DialPort}");
            app.MapGet("/apps/FireTVRemote", () => Results.Text(
                    $"<service xmlns=\"urn:dial-multiscreen-org:schemas:dial\"><name>FireTVRemote</name><state>{(PowerOn ? "running" : "stopped")}</state></service>", "text/xml"))
                .RequireHost($"*:{DialPort}");
            // DIAL requires an Application-URL header on the device description response; this
            // stub serves the XML without it.
            app.MapGet("/dd.xml", () => Results.Text(Description("Amazon", "AFTMM", "Amazon Fire TV"), "text/xml"))
                .RequireHost($"*:{DialPort}");

            app.MapGet("/", () => PowerOn && AppConstants.FireTvAppIds.Values.Contains(RunningApp)
                    ? Results.Text("OK")
                    : Results.NotFound())
                .RequireHost($"*:{StatusPort}");
        }, (RestPort, true), (DialPort, false), (StatusPort, false));
    }

    /// <summary>The API key the remote app sends, and for all but the PIN calls a token it issued.</summary>
    private bool Authorized(HttpContext context, bool needsToken) =>
        context.Request.Headers["X-Api-Key"] == ApiKey &&
        (!needsToken || Tokens.Contains(context.Request.Headers["X-Client-Token"].ToString()));

    public override async ValueTask DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }
}
