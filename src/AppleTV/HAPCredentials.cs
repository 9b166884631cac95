using System.Text.Json;
using System.Text.Json.Nodes;

namespace RokuRemoteApp.Services.AppleTV;

/// <summary>
/// Long-term HAP credentials for an Apple TV, persisted as a JSON object with the client id,
/// own LTSK, own LTPK, device LTPK (hex encoded) and the device id.
/// </summary>
public sealed class HAPCredentials
{
    public HAPCredentials(string identifier, byte[] ltsk, byte[] ltpk, byte[] atvLtpk, string atvIdentifier)
    {
        Identifier = identifier;
        Ltsk = ltsk;
        Ltpk = ltpk;
        AtvLtpk = atvLtpk;
        AtvIdentifier = atvIdentifier;
    }

    public string Identifier { get; }       // our pairing id
    public byte[] Ltsk { get; }             // 32-byte ed25519 seed
    public byte[] Ltpk { get; }             // 32-byte ed25519 public key
    public byte[] AtvLtpk { get; }          // 32-byte ed25519 public key of the Apple TV
    public string AtvIdentifier { get; }    // the Apple TV's pairing identifier

    /// <summary>
    /// Keys are written as lowercase hex. Convert.FromHexString accepts either case, so FromJson
    /// restores the same bytes.
    /// </summary>
    public string ToJson() => new JsonObject
    {
        ["identifier"] = Identifier,
        ["ltsk"] = Convert.ToHexString(Ltsk).ToLowerInvariant(),
        ["ltpk"] = Convert.ToHexString(Ltpk).ToLowerInvariant(),
        ["atv_ltpk"] = Convert.ToHexString(AtvLtpk).ToLowerInvariant(),
        ["atv_id"] = AtvIdentifier,
    }.ToJsonString();

    public static HAPCredentials FromJson(string? json)
    {
        // Null, empty or whitespace means the device has not been paired. This check runs before
        // parsing, so that case does not surface as a JSON parse error.
        if (string.IsNullOrWhiteSpace(json)) throw new InvalidOperationException("Apple TV is not paired.");
        // JSON object form (our own persisted format).
        {
            // Parse returns null only for the literal null. Malformed text throws JsonException
            // instead of this message.
            var root = JsonNode.Parse(json) ?? throw new InvalidOperationException("Apple TV credentials are not valid JSON.");
            return new HAPCredentials(
                identifier: RequireString(root, "identifier"),
                ltsk: Convert.FromHexString(RequireString(root, "ltsk")),
                ltpk: Convert.FromHexString(RequireString(root, "ltpk")),
                atvLtpk: Convert.FromHexString(RequireString(root, "atv_ltpk")),
                atvIdentifier: RequireString(root, "atv_id"));
        }
    }

    /// <summary>
    /// A missing key or a JSON null throws this message. A non-string value makes GetValue throw
    /// its own exception.
    /// </summary>
    private static string RequireString(JsonNode root, string key) =>
        root[key]?.GetValue<string>() ?? throw new InvalidOperationException($"Apple TV credentials missing '{key}'.");
}
