/*
 * Holds a Fire TV's address and DIAL port and sends one HTTP request at a time to that port over a
 * raw TCP connection, returning the reply text or null. Derived clients call SendDialRequestAsync
 * and judge the reply with IsSuccess, which looks only at the status line. The constructor rejects
 * a blank IP and replaces a non-positive port with DefaultDialPort.
 */
using RokuRemoteApp.Services.Model;
using System.Net.Sockets;
using System.Text;

namespace RokuRemoteApp.Services.FireTV;

/// <summary>
/// Minimal Fire TV HTTP client primitives over the DIAL application port (8009 by default).
/// </summary>
public abstract class FireTVClientBase
{
    protected const int DefaultDialPort = 8009;
    /// <summary>
    /// Limits a whole DIAL exchange, from connect through the first read, and derived code reuses
    /// it for its own waits and REST timeouts.
    /// </summary>
    protected const int TimeoutMs = 5000;

    protected readonly string ip;
    protected readonly int dialPort;

    protected FireTVClientBase(string ip, int dialPort)
    {
        if (string.IsNullOrWhiteSpace(ip))
        {
            throw new ArgumentException("IP address cannot be null or empty", nameof(ip));
        }
        this.ip = ip;
        // For example, the 0 passed by the token-only FireTVClient constructor becomes 8009.
        this.dialPort = dialPort > 0 ? dialPort : DefaultDialPort;
    }

    /// <summary>Sends an HTTP request over a raw TCP socket and returns the raw response text, or null on failure.</summary>
    protected async Task<string?> SendDialRequestAsync(string method, string path, string? body)
    {
        try
        {
            using TcpClient client = new();
            using CancellationTokenSource cts = new(TimeoutMs);
            await client.ConnectAsync(ip, dialPort, cts.Token);

            byte[] bodyBytes = body != null ? Encoding.UTF8.GetBytes(body) : Array.Empty<byte>();
            StringBuilder sb = new();
            sb.Append(method).Append(' ').Append(path).Append(" HTTP/1.1\r\n");
            sb.Append("Host: ").Append(ip).Append(':').Append(dialPort).Append("\r\n");
            if (bodyBytes.Length > 0)
            {
                sb.Append("Content-Type: application/json\r\n");
                sb.Append("Content-Length: ").Append(bodyBytes.Length).Append("\r\n");
            }
            else
            {
                sb.Append("Content-Length: 0\r\n");
            }
            // Connection: close asks the device to end the connection after replying, and the
            // blank line ends the header block.
            sb.Append("Connection: close\r\n\r\n");

            NetworkStream stream = client.GetStream();
            byte[] headerBytes = Encoding.UTF8.GetBytes(sb.ToString());
            await stream.WriteAsync(headerBytes, cts.Token);
            if (bodyBytes.Length > 0)
            {
                await stream.WriteAsync(bodyBytes, cts.Token);
            }
            await stream.FlushAsync(cts.Token);

            // The reply text is whatever the first read returns, at most 4096 bytes. A zero-byte
            // read, a timeout or any socket error gives null.
            byte[] buffer = new byte[4096];
            int read = await stream.ReadAsync(buffer, cts.Token);
            return read > 0 ? Encoding.UTF8.GetString(buffer, 0, read) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts 2xx and 3xx status lines under HTTP/1.0 or 1.1. For example, "HTTP/1.1 200 OK" and
    /// "HTTP/1.0 302 Found" pass, while "HTTP/1.1 404 Not Found" and null fail.
    /// </summary>
    protected static bool IsSuccess(string? response)
    {
        return response != null && (
            response.StartsWith("HTTP/1.1 2", StringComparison.Ordinal) ||
            response.StartsWith("HTTP/1.0 2", StringComparison.Ordinal) ||
            response.StartsWith("HTTP/1.1 3", StringComparison.Ordinal) ||
            response.StartsWith("HTTP/1.0 3", StringComparison.Ordinal));
    }
}
