/*
 * Carries companion-link frames over one TCP socket: Connect opens it with a bounded wait,
 * SendFrame prefixes each payload with the 4-byte header and writes it in one call, and
 * ReceiveFrame reads that header and then exactly the declared number of payload bytes. Reads
 * block until data arrives or the socket receive timeout expires, 20 seconds by default and
 * adjustable through SetReadTimeout. Sending or receiving before Connect throws, and Dispose
 * returns the object to that unconnected state.
 */
using System.Net.Sockets;

namespace RokuRemoteApp.Services.AppleTV.Companion;

/// <summary>
/// Framed TCP transport for companion link: a 4-byte header (type byte +
/// 24-bit payload length) followed by the payload. Frame types:
/// 03/04 = pair-setup start/next, 05/06 = pair-verify start/next,
/// 07 = unencrypted OPACK, 08 = encrypted OPACK.
/// </summary>
public sealed class CompanionConnection : IDisposable
{
    public const int ReadTimeoutMs = 20000;

    public const int FramePairSetupStart = 3;
    public const int FramePairSetupNext = 4;
    public const int FramePairVerifyStart = 5;
    public const int FramePairVerifyNext = 6;
    public const int FrameUnencryptedOpack = 7;
    public const int FrameEncryptedOpack = 8;

    private System.Net.Sockets.TcpClient? _socket;
    private NetworkStream? _stream;

    public void Connect(string ip, int port, int timeoutMs)
    {
        _socket = new System.Net.Sockets.TcpClient();
        // Waiting on BeginConnect's handle bounds the connect time; on timeout the socket is
        // closed and nulled so that Dispose has nothing left to release.
        var async = _socket.BeginConnect(ip, port, null, null);
        if (!async.AsyncWaitHandle.WaitOne(timeoutMs))
        {
            _socket.Close(); _socket = null;
            throw new TimeoutException($"Timed out connecting to {ip}:{port} after {timeoutMs}ms.");
        }
        _socket.EndConnect(async);
        _socket.ReceiveTimeout = ReadTimeoutMs;
        _stream = _socket.GetStream();
    }

    /// <summary>Change the socket read deadline.</summary>
    public void SetReadTimeout(int timeoutMs)
    {
        if (_socket != null) _socket.ReceiveTimeout = timeoutMs;
    }

    public void SendFrame(int frameType, byte[] payload)
    {
        if (_stream == null) throw new InvalidOperationException("Not connected.");
        var frame = new byte[4 + payload.Length];
        BuildHeader(frameType, payload.Length).CopyTo(frame, 0);
        payload.CopyTo(frame, 4);
        _stream.Write(frame, 0, frame.Length);
        _stream.Flush();
    }

    public Frame ReceiveFrame()
    {
        var header = ReadExact(4);
        int type = header[0];
        // Example: header bytes 08 00 01 2C give type 8 (encrypted OPACK) and length 0x012C = 300,
        // so 300 payload bytes follow; the largest length is 16,777,215.
        int length = (header[1] << 16) | (header[2] << 8) | header[3];
        var payload = length > 0 ? ReadExact(length) : Array.Empty<byte>();
        return new Frame(type, payload);
    }

    /// <summary>Pack the 4-byte frame header: type byte + 24-bit big-endian payload length.</summary>
    public static byte[] BuildHeader(int frameType, int payloadLength) =>
        [(byte)frameType, (byte)((payloadLength >> 16) & 0xff), (byte)((payloadLength >> 8) & 0xff), (byte)(payloadLength & 0xff)];

    public void Dispose()
    {
        _stream?.Dispose();
        _socket?.Dispose();
        _stream = null;
        _socket = null;
    }

    private byte[] ReadExact(int count)
    {
        if (_stream == null) throw new InvalidOperationException("Not connected.");
        var buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            // Read can return fewer bytes than asked for, so the loop keeps reading into the
            // remaining space; a return of 0 means the peer closed the connection mid-frame.
            int n = _stream.Read(buffer, read, count - read);
            if (n <= 0) throw new IOException($"Connection closed after {read}/{count} bytes.");
            read += n;
        }
        return buffer;
    }

    public readonly struct Frame
    {
        public Frame(int type, byte[] payload) { Type = type; Payload = payload; }
        public int Type { get; }
        public byte[] Payload { get; }
    }
}
