// Stand-in for an Apple TV: the Companion link on its own port (HAP pair-setup with a printed PIN,
// pair-verify, then encrypted OPACK messages), keeping its power state and the app launched.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using RokuRemoteApp.Services.AppleTV;
using RokuRemoteApp.Services.AppleTV.Companion;
using Tlv = System.Collections.Generic.KeyValuePair<int, byte[]>;

namespace FakeTV;

public sealed class FakeAppleTV : FakeDevice
{
    private const int FieldBytes = 384;
    private const int HidSleep = 12;
    private const int HidWake = 13;
    private static readonly byte[] SetupUser = Encoding.UTF8.GetBytes("Pair-Setup");
    private static readonly Srp6GroupParameters Group = Srp6StandardGroups.rfc5054_3072;

    /// <summary>
    /// A new long-term signing key is made for each instance, so every fake answers with a
    /// different identity; a real Apple TV keeps the same long-term key across restarts.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _ltsk = new(new SecureRandom());
    /// <summary>
    /// Pairings are held only in memory, keyed by the controller's identifier, so they are lost
    /// with this object and a new instance starts with none; a real Apple TV keeps its paired
    /// controllers across restarts.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _pairings = new();
    private TcpListener? _listener;
    private int _port;
    private int _connections;

    /// <summary>A companionPort of 0 takes a free port; CompanionPort then gives the one bound.</summary>
    public FakeAppleTV(string ip, int companionPort, string friendlyName = "Living Room")
        : base(ip, "02:A7:" + string.Join(":", IPAddress.Parse(ip).GetAddressBytes().Select(b => b.ToString("X2"))), friendlyName)
    {
        _port = companionPort;
    }

    public override int CompanionPort => _port;
    /// <summary>The PIN it showed for the latest pair-setup; null until the first one.</summary>
    public string? Pin { get; private set; }
    /// <summary>Its pairing identifier, sent in pair-setup M6 and pair-verify M2.</summary>
    public string Identifier { get; } = Guid.NewGuid().ToString().ToUpperInvariant();
    /// <summary>Companion link connections accepted so far.</summary>
    public int Connections => _connections;

    public override Task StartAsync()
    {
        _listener = new TcpListener(IPAddress.Parse(Ip), _port);
        _listener.Start();
        _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync(_listener);
        return Task.CompletedTask;
    }

    public override ValueTask DisposeAsync()
    {
        _listener?.Stop();
        return ValueTask.CompletedTask;
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
            Interlocked.Increment(ref _connections);
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    /// <summary>Answers one connection's frames until the client hangs up.</summary>
    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var link = new Link(client.GetStream());
            try
            {
                for (bool open = true; open;)
                {
                    var header = new byte[4];
                    await link.Stream.ReadExactlyAsync(header);
                    var payload = new byte[(header[1] << 16) | (header[2] << 8) | header[3]];
                    await link.Stream.ReadExactlyAsync(payload);
                    open = header[0] switch
                    {
                        CompanionConnection.FramePairSetupStart or CompanionConnection.FramePairSetupNext => await PairSetupAsync(link, PairingTlv(payload)),
                        CompanionConnection.FramePairVerifyStart or CompanionConnection.FramePairVerifyNext => await PairVerifyAsync(link, PairingTlv(payload)),
                        CompanionConnection.FrameEncryptedOpack => await HandleMessageAsync(link, header, payload),
                        _ => true,
                    };
                }
            }
            catch (IOException)
            {
                // The client hung up, which it does after every command.
            }
            catch (Exception ex)
            {
                Print($"companion link failed: {ex.Message}");
            }
        }
    }

    /// <summary>Pair-setup M1/M3/M5 in, M2/M4/M6 out; false ends the connection.</summary>
    private async Task<bool> PairSetupAsync(Link link, Dictionary<int, byte[]> tlv)
    {
        switch (HAPTLVEncoder.GetState(tlv))
        {
            case HAPTLVEncoder.StateM1:
                // The PIN is drawn at random and is only printed and exposed through the Pin
                // property, so a test reads it from Pin; a real Apple TV displays it on the TV
                // screen for the user to type.
                string pin = Random.Shared.Next(10000).ToString("D4");
                link.Salt = RandomNumberGenerator.GetBytes(16);
                var verifier = new Srp6VerifierGenerator();
                verifier.Init(Group, new Sha512Digest());
                link.Srp = new Srp6Server();
                link.Srp.Init(Group, verifier.GenerateVerifier(link.Salt, SetupUser, Encoding.UTF8.GetBytes(pin)), new Sha512Digest(), new SecureRandom());
                link.B = HAPCrypto.Pad(link.Srp.GenerateServerCredentials().ToByteArray(), FieldBytes);
                await SendPairingAsync(link, CompanionConnection.FramePairSetupNext, new Tlv(HAPTLVEncoder.State, [HAPTLVEncoder.StateM2]),
                    new Tlv(HAPTLVEncoder.Salt, link.Salt), new Tlv(HAPTLVEncoder.PublicKey, link.B));
                // Shown once M2 is out, as the screen would show it.
                Pin = pin;
                Print($"pair-setup PIN {pin}");
                return true;

            case HAPTLVEncoder.StateM3:
                byte[] a = HAPCrypto.Pad(HAPCrypto.Require(tlv, HAPTLVEncoder.PublicKey, "M3 public key"), FieldBytes);
                link.K = HAPCrypto.Sha512(HAPCrypto.Pad(link.Srp!.CalculateSecret(new BigInteger(1, a)).ToByteArray(), FieldBytes));
                byte[] hxorg = HAPCrypto.Xor(HAPCrypto.Sha512(HAPCrypto.Pad(Group.N.ToByteArray(), FieldBytes)), HAPCrypto.Sha512([5]));
                byte[] m1 = HAPCrypto.Sha512(HAPCrypto.Concat(hxorg, HAPCrypto.Sha512(SetupUser), link.Salt!, a, link.B!, link.K));
                if (!CryptographicOperations.FixedTimeEquals(m1, HAPCrypto.Require(tlv, HAPTLVEncoder.Proof, "M3 proof")))
                {
                    Print("pair-setup: wrong PIN");
                    await SendPairingAsync(link, CompanionConnection.FramePairSetupNext, new Tlv(HAPTLVEncoder.State, [HAPTLVEncoder.StateM4]), new Tlv(HAPTLVEncoder.Error, [0x02]));
                    return false;
                }
                await SendPairingAsync(link, CompanionConnection.FramePairSetupNext, new Tlv(HAPTLVEncoder.State, [HAPTLVEncoder.StateM4]),
                    new Tlv(HAPTLVEncoder.Proof, HAPCrypto.Sha512(HAPCrypto.Concat(a, m1, link.K))));
                return true;

            case HAPTLVEncoder.StateM5:
                byte[] key = HAPCrypto.Hkdf(link.K!, "Pair-Setup-Encrypt-Salt", "Pair-Setup-Encrypt-Info", 32);
                var inner = HAPTLVEncoder.Decode(HAPCrypto.ChaCha20Decrypt(key, "PS-Msg05", HAPCrypto.Require(tlv, HAPTLVEncoder.EncryptedData, "M5 encrypted data")));
                byte[] id = HAPCrypto.Require(inner, HAPTLVEncoder.Identifier, "M5 identifier");
                byte[] ltpk = HAPCrypto.Require(inner, HAPTLVEncoder.PublicKey, "M5 public key");
                byte[] signed = HAPCrypto.Concat(HAPCrypto.Hkdf(link.K!, "Pair-Setup-Controller-Sign-Salt", "Pair-Setup-Controller-Sign-Info", 32), id, ltpk);
                if (!Verify(ltpk, signed, HAPCrypto.Require(inner, HAPTLVEncoder.Signature, "M5 signature")))
                {
                    await SendPairingAsync(link, CompanionConnection.FramePairSetupNext, new Tlv(HAPTLVEncoder.State, [HAPTLVEncoder.StateM6]), new Tlv(HAPTLVEncoder.Error, [0x02]));
                    return false;
                }
                _pairings[Encoding.UTF8.GetString(id)] = ltpk;
                byte[] atvId = Encoding.UTF8.GetBytes(Identifier);
                byte[] atvLtpk = _ltsk.GeneratePublicKey().GetEncoded();
                byte[] signature = Sign(HAPCrypto.Concat(HAPCrypto.Hkdf(link.K!, "Pair-Setup-Accessory-Sign-Salt", "Pair-Setup-Accessory-Sign-Info", 32), atvId, atvLtpk));
                byte[] m6 = HAPCrypto.ChaCha20Encrypt(key, "PS-Msg06", HAPTLVEncoder.Encode(
                    new Tlv(HAPTLVEncoder.Identifier, atvId), new Tlv(HAPTLVEncoder.PublicKey, atvLtpk), new Tlv(HAPTLVEncoder.Signature, signature)));
                await SendPairingAsync(link, CompanionConnection.FramePairSetupNext, new Tlv(HAPTLVEncoder.State, [HAPTLVEncoder.StateM6]), new Tlv(HAPTLVEncoder.EncryptedData, m6));
                Print($"paired with {Encoding.UTF8.GetString(id)}");
                return true;

            default:
                return false;
        }
    }

    /// <summary>Pair-verify M1/M3 in, M2/M4 out; sets the session keys. False ends the connection.</summary>
    private async Task<bool> PairVerifyAsync(Link link, Dictionary<int, byte[]> tlv)
    {
        if (HAPTLVEncoder.GetState(tlv) == HAPTLVEncoder.StateM1)
        {
            link.ClientPublic = HAPCrypto.Require(tlv, HAPTLVEncoder.PublicKey, "Verify M1 public key");
            var ephemeral = new X25519PrivateKeyParameters(new SecureRandom());
            link.ServerPublic = ephemeral.GeneratePublicKey().GetEncoded();
            var agreement = new X25519Agreement();
            agreement.Init(ephemeral);
            link.Shared = new byte[agreement.AgreementSize];
            agreement.CalculateAgreement(new X25519PublicKeyParameters(link.ClientPublic, 0), link.Shared, 0);
            byte[] atvId = Encoding.UTF8.GetBytes(Identifier);
            byte[] inner = HAPTLVEncoder.Encode(new Tlv(HAPTLVEncoder.Identifier, atvId),
                new Tlv(HAPTLVEncoder.Signature, Sign(HAPCrypto.Concat(link.ServerPublic, atvId, link.ClientPublic))));
            await SendPairingAsync(link, CompanionConnection.FramePairVerifyNext, new Tlv(HAPTLVEncoder.State, [HAPTLVEncoder.StateM2]),
                new Tlv(HAPTLVEncoder.PublicKey, link.ServerPublic), new Tlv(HAPTLVEncoder.EncryptedData, HAPCrypto.ChaCha20Encrypt(VerifyKey(link), "PV-Msg02", inner)));
            return true;
        }

        var m3 = HAPTLVEncoder.Decode(HAPCrypto.ChaCha20Decrypt(VerifyKey(link), "PV-Msg03", HAPCrypto.Require(tlv, HAPTLVEncoder.EncryptedData, "Verify M3 encrypted")));
        byte[] clientId = HAPCrypto.Require(m3, HAPTLVEncoder.Identifier, "Verify M3 identifier");
        bool known = _pairings.TryGetValue(Encoding.UTF8.GetString(clientId), out byte[]? ltpk);
        if (!known || !Verify(ltpk!, HAPCrypto.Concat(link.ClientPublic!, clientId, link.ServerPublic!), HAPCrypto.Require(m3, HAPTLVEncoder.Signature, "Verify M3 signature")))
        {
            Print("pair-verify: unknown client or bad signature");
            await SendPairingAsync(link, CompanionConnection.FramePairVerifyNext, new Tlv(HAPTLVEncoder.State, [HAPTLVEncoder.StateM4]), new Tlv(HAPTLVEncoder.Error, [0x02]));
            return false;
        }
        link.InputKey = HAPCrypto.Hkdf(link.Shared!, [], Encoding.UTF8.GetBytes("ClientEncrypt-main"), 32);
        link.OutputKey = HAPCrypto.Hkdf(link.Shared!, [], Encoding.UTF8.GetBytes("ServerEncrypt-main"), 32);
        await SendPairingAsync(link, CompanionConnection.FramePairVerifyNext, new Tlv(HAPTLVEncoder.State, [HAPTLVEncoder.StateM4]));
        return true;
    }

    /// <summary>One encrypted OPACK message: acts on it, and answers a request with a response carrying its _x.</summary>
    private async Task<bool> HandleMessageAsync(Link link, byte[] header, byte[] payload)
    {
        byte[] plain = HAPCrypto.ChaCha20Decrypt(link.InputKey!, Nonce(link.InCounter++), payload, header);
        var message = OPACKDecoder.DecodeDict(plain, link.Table);
        string command = Convert.ToString(message["_i"]) ?? string.Empty;
        var content = message.GetValueOrDefault("_c") as OrderedDictionary<string, object> ?? new();
        if (command == "_launchApp")
        {
            RunningApp = Convert.ToString(content["_bundleID"]);
            Print($"launched {RunningApp}");
        }
        else if (command == "_hidC")
        {
            int button = Convert.ToInt32(content["_hidC"]);
            // 1 = button down, 2 = up; the press counts on the up of the button held down.
            if (Convert.ToInt32(content["_hBtS"]) == 1) link.HeldButton = button;
            else if (link.HeldButton == button)
            {
                link.HeldButton = null;
                if (button == HidSleep) PowerOn = false;
                else if (button == HidWake) PowerOn = true;
                Print($"HID button {button}: power {(PowerOn ? "on" : "off")}");
            }
        }

        if (Convert.ToInt32(message["_t"]) == 2)
        {
            var reply = new OrderedDictionary<string, object>
            {
                ["_i"] = command,
                ["_t"] = 3,
                ["_c"] = new OrderedDictionary<string, object>(),
                ["_x"] = message["_x"],
            };
            byte[] replyPlain = OPACKEncoder.Encode(reply);
            byte[] replyHeader = CompanionConnection.BuildHeader(CompanionConnection.FrameEncryptedOpack, replyPlain.Length + 16);
            await link.Stream.WriteAsync(HAPCrypto.Concat(replyHeader,
                HAPCrypto.ChaCha20Encrypt(link.OutputKey!, Nonce(link.OutCounter++), replyPlain, replyHeader)));
        }
        return true;
    }

    private static Dictionary<int, byte[]> PairingTlv(byte[] payload) =>
        HAPTLVEncoder.Decode(HAPCrypto.RequireBytes(OPACKDecoder.DecodeDict(payload), "_pd"));

    private static Task SendPairingAsync(Link link, int frameType, params Tlv[] items)
    {
        byte[] payload = OPACKEncoder.Encode(new OrderedDictionary<string, object> { ["_pd"] = HAPTLVEncoder.Encode(items) });
        return link.Stream.WriteAsync(HAPCrypto.Concat(CompanionConnection.BuildHeader(frameType, payload.Length), payload)).AsTask();
    }

    private static byte[] VerifyKey(Link link) => HAPCrypto.Hkdf(link.Shared!, "Pair-Verify-Encrypt-Salt", "Pair-Verify-Encrypt-Info", 32);

    /// <summary>The counter's low four bytes, little-endian, in a 12-byte nonce.</summary>
    private static byte[] Nonce(long counter)
    {
        var nonce = new byte[12];
        BitConverter.TryWriteBytes(nonce.AsSpan(0, 4), (uint)counter);
        return nonce;
    }

    private byte[] Sign(byte[] data)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _ltsk);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    private static bool Verify(byte[] publicKey, byte[] data, byte[] signature)
    {
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(data, 0, data.Length);
        return verifier.VerifySignature(signature);
    }

    /// <summary>The state of one Companion link connection.</summary>
    private sealed class Link(NetworkStream stream)
    {
        public NetworkStream Stream { get; } = stream;
        public Srp6Server? Srp;
        public byte[]? Salt, B, K;
        public byte[]? ClientPublic, ServerPublic, Shared;
        public byte[]? InputKey, OutputKey;
        public long InCounter, OutCounter;
        public int? HeldButton;
        public List<object?> Table { get; } = new();
    }
}
