// Stand-in for an Android / Google TV: the pairing (:6467) and remote (:6466) protocols over TLS
// with its own self-signed certificate, asking for the client's, and DIAL with its UPnP
// description on :8008.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RokuRemoteApp.Services;
using RokuRemoteApp.Services.Android;

namespace FakeTV;

public sealed class FakeAndroidTV : FakeDevice
{
    private const int PairingPort = 6467;
    private const int RemotePort = 6466;
    private const int DialPort = 8008;
    private const int StatusOk = 200;
    private const int StatusBadSecret = 402;

    private readonly ConcurrentDictionary<string, bool> _paired = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly List<TcpListener> _listeners = new();
    private WebApplication? _app;

    public FakeAndroidTV(string ip, string mac) : base(ip, mac, "Android TV")
    {
    }

    /// <summary>The certificate it answers with, its own self-signed one unless a test sets another's.</summary>
    public X509Certificate2 Certificate { get; set; } = FakeWeb.CreateCertificate();
    /// <summary>The six-hex-digit code it last showed on screen; null until pairing asks for one.</summary>
    public string? ShownCode { get; private set; }
    /// <summary>Pairing secrets received, right or wrong.</summary>
    public int SecretsReceived { get; private set; }
    /// <summary>Remote connections that ended, each after all its messages were handled.</summary>
    public int RemoteSessionsEnded { get; private set; }

    public override string? DescriptionLocation => $"http://{Ip}:{DialPort}/ssdp/device-desc.xml";

    public override async Task StartAsync()
    {
        Listen(PairingPort, PairAsync);
        Listen(RemotePort, RemoteAsync);
        _app = await FakeWeb.StartAsync(Ip, app =>
            app.MapGet("/ssdp/device-desc.xml", () => Results.Text(Description("Google", "Android TV", "Android TV"), "text/xml")),
            (DialPort, false));
    }

    /// <summary>Accepts TLS connections on the port, each asked for a client certificate and run by session.</summary>
    private void Listen(int port, Func<SslStream, X509Certificate2, Task> session)
    {
        var listener = new TcpListener(IPAddress.Parse(Ip), port);
        listener.Start();
        _listeners.Add(listener);
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(_stop.Token);
                _ = Task.Run(async () =>
                {
                    using var tcp = client;
                    using var ssl = new SslStream(tcp.GetStream());
                    try
                    {
                        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                        {
                            ServerCertificate = Certificate,
                            ClientCertificateRequired = true,
                            EnabledSslProtocols = SslProtocols.Tls12,
                            RemoteCertificateValidationCallback = (_, _, _, _) => true,
                        }, _stop.Token);
                        await session(ssl, X509CertificateLoader.LoadCertificate(ssl.RemoteCertificate!.GetRawCertData()));
                    }
                    catch
                    {
                        // The client left or broke the protocol: the connection closes.
                    }
                });
            }
        });
    }

    /// <summary>
    /// Pairing: acks the request, the options and the configuration, then shows a code made from
    /// both certificates; the secret it expects is the hash the code's first byte comes from.
    /// </summary>
    private async Task PairAsync(SslStream ssl, X509Certificate2 client)
    {
        byte[]? expected = null;
        while (true)
        {
            var message = AndroidTVMessage.Decode(await ssl.ReadMessageAsync(_stop.Token));
            if (message.ContainsKey(10))
                await SendPairingAsync(ssl, StatusOk, 11, []);
            else if (message.ContainsKey(20))
                await SendPairingAsync(ssl, StatusOk, 20, AndroidTVMessage.Encode(
                    (1, AndroidTVMessage.Encode((1, 3), (2, 6))), (3, 1)));
            else if (message.ContainsKey(30))
            {
                var clientKey = client.GetRSAPublicKey()!.ExportParameters(false);
                var serverKey = Certificate.GetRSAPublicKey()!.ExportParameters(false);
                var nonce = RandomNumberGenerator.GetBytes(2);
                expected = SHA256.HashData([.. clientKey.Modulus!, .. clientKey.Exponent!, .. serverKey.Modulus!, .. serverKey.Exponent!, .. nonce]);
                ShownCode = Convert.ToHexString([expected[0], .. nonce]);
                Print($"code shown: {ShownCode}");
                await SendPairingAsync(ssl, StatusOk, 31, []);
            }
            else if (message.ContainsKey(40))
            {
                SecretsReceived++;
                var secret = message.Inner(40).TryGetValue(1, out var value) ? (byte[])value : [];
                bool right = expected != null && secret.AsSpan().SequenceEqual(expected);
                if (right)
                {
                    _paired[client.Thumbprint] = true;
                    Print($"paired {client.Thumbprint}");
                }
                await SendPairingAsync(ssl, right ? StatusOk : StatusBadSecret, 41, []);
            }
        }
    }

    private Task SendPairingAsync(SslStream ssl, int status, int field, byte[] message) =>
        ssl.SendMessageAsync(AndroidTVMessage.Encode((1, 2), (2, status), (field, message)), _stop.Token);

    /// <summary>
    /// Remote: a paired certificate only; sends remote_configure, remote_set_active and a ping,
    /// each answered, then remote_start with its power state, and takes keys and app links.
    /// </summary>
    private async Task RemoteAsync(SslStream ssl, X509Certificate2 client)
    {
        try
        {
            if (!_paired.ContainsKey(client.Thumbprint))
            {
                Print($"refused unpaired {client.Thumbprint}");
                return;
            }

            await ssl.SendMessageAsync(AndroidTVMessage.Encode((1, AndroidTVMessage.Encode((1, 622), (2, AndroidTVMessage.Encode(
                (1, "FakeAndroidTV"), (2, "Google"), (3, 1), (4, "1"), (5, "com.google.android.tvremote"), (6, "1.0")))))), _stop.Token);
            if ((await ExpectAsync(ssl, 1)).Number(1) != 622) return;
            await ssl.SendMessageAsync(AndroidTVMessage.Encode((2, AndroidTVMessage.Encode((1, 622)))), _stop.Token);
            if ((await ExpectAsync(ssl, 2)).Number(1) != 622) return;
            long ping = Random.Shared.Next(1, int.MaxValue);
            await ssl.SendMessageAsync(AndroidTVMessage.Encode((8, AndroidTVMessage.Encode((1, ping)))), _stop.Token);
            if ((await ExpectAsync(ssl, 9)).Number(1) != ping) return;
            await ssl.SendMessageAsync(AndroidTVMessage.Encode((40, AndroidTVMessage.Encode((1, PowerOn)))), _stop.Token);

            while (true)
            {
                var message = AndroidTVMessage.Decode(await ssl.ReadMessageAsync(_stop.Token));
                if (message.ContainsKey(10) && message.Inner(10).Number(1) == 26)
                {
                    PowerOn = !PowerOn;
                    Print($"KEYCODE_POWER: {(PowerOn ? "on" : "off")}");
                }
                else if (message.ContainsKey(90))
                {
                    RunningApp = Encoding.UTF8.GetString((byte[])message.Inner(90)[1]);
                    Print($"opened {RunningApp}");
                }
            }
        }
        finally
        {
            RemoteSessionsEnded++;
        }
    }

    /// <summary>Reads the next message, which must hold the field; returns that field's message.</summary>
    private async Task<Dictionary<int, object>> ExpectAsync(SslStream ssl, int field)
    {
        var message = AndroidTVMessage.Decode(await ssl.ReadMessageAsync(_stop.Token));
        return message.ContainsKey(field) ? message.Inner(field) : throw new InvalidDataException($"expected field {field}");
    }

    public override async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        foreach (var listener in _listeners) listener.Stop();
        if (_app != null) await _app.DisposeAsync();
    }
}
