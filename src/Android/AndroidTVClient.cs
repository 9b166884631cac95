using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using RokuRemoteApp.Services.Model;

namespace RokuRemoteApp.Services.Android
{
    /// <summary>
    /// Controls a paired Android TV on its remote port with the stored PEM credential: each command
    /// opens a session, answers the TV's setup until remote_start gives its power state, and sends
    /// one message.
    /// </summary>
    public class AndroidTVClient : AndroidTVClientBase, ITVClient
    {
        private const int RemotePort = 6466;
        private const int SessionTimeoutMs = 10000;
        private const int Code1 = 622;
        private const int KeycodePower = 26;
        private const int DirectionShort = 3;

        private static readonly byte[] Configure = AndroidTVMessage.Encode((1, AndroidTVMessage.Encode(
            (1, Code1),
            (2, AndroidTVMessage.Encode((1, "Lanbenor"), (2, "Lanbenor"), (3, 1), (4, "1"), (5, "com.lanbenor.tvcontrol"), (6, "1.0.0"))))));
        private static readonly byte[] SetActive = AndroidTVMessage.Encode((2, AndroidTVMessage.Encode((1, Code1))));
        private static readonly byte[] PowerKey = AndroidTVMessage.Encode((10, AndroidTVMessage.Encode((1, KeycodePower), (2, DirectionShort))));

        public AndroidTVClient(string ip, string? clientCertificatePem)
            : base(ip, RemotePort, SslProtocols.Tls12, clientCertificatePem)
        {
        }

        /// <summary>Opens the launch URL of the request's app.</summary>
        public async Task<DeviceResponse> LaunchAppAsync(DeviceRequest request)
        {
            try
            {
                var link = AppConstants.Resolve(AppConstants.GoogleTvLaunchUrls, request.AppId);
                await SendCommandAsync(_ => AndroidTVMessage.Encode((90, AndroidTVMessage.Encode((1, link))))).ConfigureAwait(false);
                return new DeviceResponse(request, true, "Successfully launched.");
            }
            catch (Exception ex)
            {
                return new DeviceResponse(request, false, "Launch app failed: " + ex.Message);
            }
        }

        /// <summary>Presses the power key when the TV is off.</summary>
        public Task<DeviceResponse> TurnOnAsync(DeviceRequest request) =>
            PowerAsync(request, on => !on, "Successfully powered on.", "TV is already on.");

        /// <summary>Presses the power key when the TV is on.</summary>
        public Task<DeviceResponse> TurnOffAsync(DeviceRequest request) =>
            PowerAsync(request, on => on, "Successfully powered off.", "TV is already off.");

        /// <summary>Presses the power key.</summary>
        public Task<DeviceResponse> TogglePowerAsync(DeviceRequest request) =>
            PowerAsync(request, _ => true, "Successfully toggled power.", string.Empty);

        private async Task<DeviceResponse> PowerAsync(DeviceRequest request, Func<bool, bool> press, string pressed, string unchanged)
        {
            try
            {
                bool sent = await SendCommandAsync(on => press(on) ? PowerKey : null).ConfigureAwait(false);
                return new DeviceResponse(request, true, sent ? pressed : unchanged);
            }
            catch (Exception ex)
            {
                return new DeviceResponse(request, false, "Power command failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Connects, answers remote_configure, remote_set_active and pings until remote_start gives
        /// the power state, then sends what command makes of that state (nothing for null) and
        /// closes. Returns whether a message was sent.
        /// </summary>
        private async Task<bool> SendCommandAsync(Func<bool, byte[]?> command)
        {
            try
            {
                using var cts = new CancellationTokenSource(SessionTimeoutMs);
                var stream = await Task.Run(GetNetworkStream).ConfigureAwait(false);
                while (true)
                {
                    var message = AndroidTVMessage.Decode(await stream.ReadMessageAsync(cts.Token).ConfigureAwait(false));
                    byte[]? answer = null;
                    if (message.ContainsKey(1))
                        answer = Configure;
                    else if (message.ContainsKey(2))
                        answer = SetActive;
                    else if (message.ContainsKey(8))
                        answer = AndroidTVMessage.Encode((9, AndroidTVMessage.Encode((1, message.Inner(8).Number(1)))));
                    else if (message.ContainsKey(40))
                    {
                        answer = command(message.Inner(40).Number(1) != 0);
                        if (answer != null)
                            await stream.SendMessageAsync(answer, cts.Token).ConfigureAwait(false);
                        return answer != null;
                    }

                    if (answer != null)
                        await stream.SendMessageAsync(answer, cts.Token).ConfigureAwait(false);
                }
            }
            finally
            {
                Dispose();
            }
        }
    }

    /// <summary>
    /// Protobuf wire format of the Android TV messages without generated code: a message is a map
    /// from field number to a long (varint) or a byte array (length-delimited).
    /// </summary>
    internal static class AndroidTVMessage
    {
        /// <summary>
        /// Writes the fields in order: byte arrays (nested messages, bytes) and strings
        /// length-delimited, numbers and booleans as varints.
        /// </summary>
        public static byte[] Encode(params (int Field, object Value)[] fields)
        {
            var buffer = new MemoryStream();
            using (var output = new CodedOutputStream(buffer))
            {
                foreach (var (field, value) in fields)
                {
                    switch (value)
                    {
                        case byte[] bytes:
                            output.WriteTag(field, WireFormat.WireType.LengthDelimited);
                            output.WriteBytes(ByteString.CopyFrom(bytes));
                            break;
                        case string text:
                            output.WriteTag(field, WireFormat.WireType.LengthDelimited);
                            output.WriteString(text);
                            break;
                        default:
                            output.WriteTag(field, WireFormat.WireType.Varint);
                            output.WriteInt64(Convert.ToInt64(value));
                            break;
                    }
                }
            }
            return buffer.ToArray();
        }

        /// <summary>Reads the fields of a message; of a repeated field the last one is kept.</summary>
        public static Dictionary<int, object> Decode(byte[] message)
        {
            var fields = new Dictionary<int, object>();
            var input = new CodedInputStream(message);
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                int field = WireFormat.GetTagFieldNumber(tag);
                switch (WireFormat.GetTagWireType(tag))
                {
                    case WireFormat.WireType.Varint:
                        fields[field] = input.ReadInt64();
                        break;
                    case WireFormat.WireType.LengthDelimited:
                        fields[field] = input.ReadBytes().ToByteArray();
                        break;
                    default:
                        input.SkipLastField();
                        break;
                }
            }
            return fields;
        }

        /// <summary>A varint field; 0 when absent, as protobuf leaves out zero values.</summary>
        public static long Number(this Dictionary<int, object> message, int field) =>
            message.TryGetValue(field, out var value) && value is long number ? number : 0;

        /// <summary>A nested message; empty when absent.</summary>
        public static Dictionary<int, object> Inner(this Dictionary<int, object> message, int field) =>
            Decode(message.TryGetValue(field, out var value) && value is byte[] bytes ? bytes : []);
    }
}
