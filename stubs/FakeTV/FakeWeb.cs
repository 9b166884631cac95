// Stand-in plumbing: the HTTP, HTTPS and WebSocket servers of the fake TVs, on ASP.NET Core.
using System.Security.Cryptography.X509Certificates;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using RokuRemoteApp.Services.Android;

namespace FakeTV;

public static class FakeWeb
{
    private static readonly Lazy<X509Certificate2> _certificate = new(CreateCertificate);

    /// <summary>The self-signed certificate made at start, served on every HTTPS port.</summary>
    public static X509Certificate2 Certificate => _certificate.Value;

    /// <summary>A new self-signed RSA certificate with its private key, made as the app makes its own.</summary>
    public static X509Certificate2 CreateCertificate() =>
        CertificateUtils.LoadCertificateFromPEM(CertificateUtils.CreateClientCertificatePem());

    /// <summary>
    /// Starts a server on ip at the given ports (HTTPS with the self-signed certificate where
    /// Https is set), WebSockets on, with the routes that map adds.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string ip, Action<WebApplication> map, params (int Port, bool Https)[] ports)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            foreach (var (port, https) in ports)
            {
                kestrel.Listen(System.Net.IPAddress.Parse(ip), port, listen =>
                {
                    if (https) listen.UseHttps(Certificate);
                });
            }
        });
        var app = builder.Build();
        app.UseWebSockets();
        map(app);
        await app.StartAsync();
        return app;
    }

    /// <summary>Accepts WebSockets at the pattern and serves each; other requests get 400.</summary>
    public static IEndpointConventionBuilder MapWebSocket(this WebApplication app, string pattern, Func<WebSocket, HttpContext, Task> serve) =>
        app.Map(pattern, async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await serve(socket, context);
        });

    /// <summary>One whole message, or null once the peer closes.</summary>
    public static async Task<byte[]?> ReceiveMessageAsync(WebSocket socket, CancellationToken token)
    {
        var buffer = new byte[8192];
        using var text = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            text.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return text.ToArray();
    }
}
