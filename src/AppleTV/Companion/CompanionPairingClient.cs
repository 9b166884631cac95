using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace RokuRemoteApp.Services.AppleTV.Companion
{
    /// <summary>
    /// Pair-Setup client for the Apple TV Companion protocol — the HAP Pair-Setup exchange,
    /// with the messages travelling inside OPACK frames over the Companion link:
    ///  <list type="number">
    ///   <item><description>M1: pair-setup start + pair method; M2: salt + server public key.</description></item>
    ///   <item><description>M3: client proof (A, M1); M4: server proof (M2).</description></item>
    ///   <item><description>M5: encrypted Ed25519 identity; M6: Apple TV identity.</description></item>
    ///  </list>
    /// Pairing is a two-phase dance: <see cref="InitiatePairingAsync"/> connects and runs
    /// M1/M2 (during which Apple TV shows a 4-digit PIN), then
    /// <see cref="CompletePairingAsync"/> finishes M3–M6 once the user has entered that PIN.
    /// M1 is sent as an OPACK frame of type 0x03 whose payload carries the pairing TLV as a
    /// raw byte string; the later messages use frame type 0x04.
    /// </summary>
    public sealed class CompanionPairingClient : TVPairingClient, IDisposable
    {
        /// <summary>
        /// Bounds the TCP connect only; later reads use whatever timeout the connection applies.
        /// </summary>
        private const int ConnectTimeoutMs = 15_000;
        private const string Identity = "Pair-Setup"; // SRP-6a identity I.
        /// <summary>
        /// Byte length of the 3072-bit modulus (3072 / 8 = 384); A, B, N and S are left-padded to
        /// this width before hashing so leading zero bytes don't change the digests.
        /// </summary>
        private const int FieldBytes = 384;

        // RFC 5054 3072-bit SRP group, generator 5.
        private static readonly BigInteger N = new(
            "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74" +
            "020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F1437" +
            "4FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
            "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF05" +
            "98DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB" +
            "9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
            "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF695581718" +
            "3995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33" +
            "A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7" +
            "ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864" +
            "D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E2" +
            "08E24FA074E5AB3143DB5BFCE0FD108E4B82D120A93AD2CAFFFFFFFFFFFFFFFF",
            16);
        /// <summary>
        /// Must match the single byte 5 hashed as H(g) in SendM3; changing one without the other
        /// breaks the proof.
        /// </summary>
        private static readonly BigInteger G = BigInteger.ValueOf(5);

        private readonly string _ip;
        private readonly int _companionPort;
        private CompanionConnection? _connection;

        // SRP state created in M3, consumed in M4.
        private Srp6Client? _srpClient;
        private BigInteger? _srpA;
        private BigInteger? _srpB;
        private byte[]? _srpSalt;
        private byte[]? _srpK;
        private byte[]? _srpM1;

        // Client long-term identity, created in M5.
        private Ed25519PrivateKeyParameters? _ltsk;
        private Ed25519PublicKeyParameters? _ltpk;
        private string? _clientId;

        public CompanionPairingClient(string ip, int companionPort)
        {
            _ip = ip;
            _companionPort = companionPort;
        }

        /// <summary>
        /// Phase 1: open the Companion connection and run Pair-Setup M1/M2. Returns once Apple
        /// TV is showing its PIN; every failure is wrapped with a user-facing reason.
        /// </summary>
        public Task InitiatePairingAsync() => Task.Run(() =>
        {
            try
            {
                // A phase 1 that was never completed is closed first; the new connection is stored
                // before Connect so the catch below can close a half-open connection.
                CloseConnection();
                _connection = new CompanionConnection();
                _connection.Connect(_ip, _companionPort, ConnectTimeoutMs);
                SendM1();
                ReceiveM2();
            }
            catch (Exception ex)
            {
                // Closes before rethrowing so a failed phase 1 leaves _connection null and
                // CompletePairingAsync refuses to run on it.
                CloseConnection();
                throw new Exception("Could not connect to Apple TV: " + ex.Message, ex);
            }
        });

        /// <summary>
        /// Phase 2: run Pair-Setup M3–M6 with the PIN shown on Apple TV and return the credentials
        /// JSON. The connection is always closed afterwards, whatever the outcome.
        /// </summary>
        public Task<string> CompletePairingAsync(string confirmationCode) => Task.Run(() =>
        {
            // Also true after a completed or failed phase 2, since the finally clears the
            // connection; each pairing needs a fresh InitiatePairingAsync.
            if (_connection == null)
                throw new InvalidOperationException("No active pairing session — call InitiatePairingAsync first.");

            // A null or whitespace-only code becomes empty and is rejected before any SRP work is
            // done.
            string pin = confirmationCode?.Trim() ?? string.Empty;
            if (pin.Length == 0) throw new Exception("Please enter the PIN shown on your Apple TV.");

            try
            {
                SendM3(pin);
                ReceiveM4();
                SendM5();
                HAPCredentials credentials = ReceiveM6();
                return credentials.ToJson();
            }
            finally
            {
                // Runs even on a wrong PIN, so a retry has to start again from
                // InitiatePairingAsync and get a new PIN and M2.
                CloseConnection();
            }
        });

        // --- Pair-Setup messages ---------------------------------------------

        private void SendM1()
        {
            byte[] tlv = HAPTLVEncoder.Encode(
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.Method, new byte[] { 0 }),
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.State, new byte[] { 1 }));

            // Frame type 3 is used only for M1; every later Pair-Setup message goes out as type 4.
            SendPairingFrame(3, tlv);
        }

        /// <summary>
        /// Reads frames until one yields the Pair-Setup M2 TLV (state 2). Apple TV may answer
        /// with other frames first, so this matches on content rather than on frame type.
        /// </summary>
        private void ReceiveM2()
        {
            Dictionary<int, byte[]>? m2 = null;
            // At most five frames are examined; frames without a _pd byte string or with a state
            // other than 2 are skipped, and decode errors count as skips too.
            for (int attempt = 0; attempt < 5 && m2 == null; attempt++)
            {
                CompanionConnection.Frame frame = _connection!.ReceiveFrame();
                try
                {
                    IDictionary<string, object?> content = OPACKDecoder.DecodeDict(frame.Payload);
                    if (!content.TryGetValue("_pd", out object? tlvBytes)
                        || tlvBytes is not byte[] tlv)
                        continue;

                    Dictionary<int, byte[]> decoded = HAPTLVEncoder.Decode(tlv);
                    if (HAPTLVEncoder.GetState(decoded) != HAPTLVEncoder.StateM2) continue;
                    m2 = decoded;
                }
                catch (Exception)
                {
                    // not an M2 — keep looking for a bounded number of frames
                }
            }

            if (m2 == null)
                throw new Exception("Did not receive a valid Pair-Setup M2 from the Apple TV.");

            // Redundant after the filter above, but it raises the TLV's own error if the server
            // put an error code in M2.
            HAPCrypto.CheckState(m2, HAPTLVEncoder.StateM2, "M2");
            _srpSalt = HAPCrypto.Require(m2, HAPTLVEncoder.Salt, "M2 salt");
            byte[] bBytes = HAPCrypto.Require(m2, HAPTLVEncoder.PublicKey, "M2 public key");
            // Sign 1 makes B non-negative even when its first byte has the high bit set.
            _srpB = new BigInteger(1, bBytes);
        }

        /// <summary>M3: the PIN-derived client proof, SRP-6a via BouncyCastle.</summary>
        private void SendM3(string pin)
        {
            _srpClient = new Srp6Client();
            // SHA-512 has to match the hashes used by hand below, or K and M1 won't agree with the
            // server.
            _srpClient.Init(N, G, new Sha512Digest(), new SecureRandom());
            _srpA = _srpClient.GenerateClientCredentials(_srpSalt!, System.Text.Encoding.UTF8.GetBytes(Identity), System.Text.Encoding.UTF8.GetBytes(pin));
            var s = _srpClient.CalculateSecret(_srpB!);
            // K = H(pad(S)); the padded form is needed because BigInteger.ToByteArray drops
            // leading zeros and may add a sign byte.
            _srpK = HAPCrypto.Sha512(HAPCrypto.Pad(s.ToByteArray(), FieldBytes));

            // Pad must produce exactly 384 bytes from both shorter and sign-extended arrays for A
            // and B to hash the way the server hashes them.
            byte[] aPub = HAPCrypto.Pad(_srpA.ToByteArray(), FieldBytes);
            byte[] bPub = HAPCrypto.Pad(_srpB!.ToByteArray(), FieldBytes);
            byte[] hN = HAPCrypto.Sha512(HAPCrypto.Pad(N.ToByteArray(), FieldBytes));
            byte[] hG = HAPCrypto.Sha512(new byte[] { 5 });
            byte[] hxorg = HAPCrypto.Xor(hN, hG);
            byte[] hI = HAPCrypto.Sha512(System.Text.Encoding.UTF8.GetBytes(Identity));

            // M1 = H(H(N) xor H(g) | H(I) | s | A | B | K); changing the order or any field makes
            // the server reject the proof as if the PIN were wrong.
            var m1Digest = new Sha512Digest();
            m1Digest.BlockUpdate(hxorg, 0, hxorg.Length);
            m1Digest.BlockUpdate(hI, 0, hI.Length);
            m1Digest.BlockUpdate(_srpSalt!, 0, _srpSalt!.Length);
            m1Digest.BlockUpdate(aPub, 0, aPub.Length);
            m1Digest.BlockUpdate(bPub, 0, bPub.Length);
            m1Digest.BlockUpdate(_srpK!, 0, _srpK!.Length);
            // 64 bytes is the SHA-512 output length.
            _srpM1 = new byte[64];
            m1Digest.DoFinal(_srpM1, 0);

            byte[] tlv = HAPTLVEncoder.Encode(
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.State, new byte[] { HAPTLVEncoder.StateM3 }),
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.PublicKey, aPub),
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.Proof, _srpM1));

            SendPairingFrame(4, tlv);
        }

        private void ReceiveM4()
        {
            Dictionary<int, byte[]> tlv = ReceivePairingTlv();
            HAPCrypto.CheckState(tlv, HAPTLVEncoder.StateM4, "M4");
            byte[] serverProof = HAPCrypto.Require(tlv, HAPTLVEncoder.Proof, "M4 server proof");

            // A is re-padded the same way as in SendM3 so the expected M2 = H(A | M1 | K) matches
            // the server's.
            byte[] aPub = HAPCrypto.Pad(_srpA!.ToByteArray(), FieldBytes);
            var digest = new Sha512Digest();
            digest.BlockUpdate(aPub, 0, aPub.Length);
            digest.BlockUpdate(_srpM1!, 0, _srpM1!.Length);
            digest.BlockUpdate(_srpK!, 0, _srpK!.Length);
            var expected = new byte[64];
            digest.DoFinal(expected, 0);
            // The comparison is constant-time; FixedTimeEquals also returns false on a length
            // mismatch, so a short proof is rejected.
            if (!FixedTimeEquals(expected, serverProof))
                throw new Exception("M4 server proof mismatch — possible MitM attack.");
        }

        /// <summary>M5: our long-term Ed25519 identity, encrypted with the session-derived key.</summary>
        private void SendM5()
        {
            var generator = new Ed25519KeyPairGenerator();
            generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            _ltsk = (Ed25519PrivateKeyParameters)pair.Private;
            _ltpk = (Ed25519PublicKeyParameters)pair.Public;
            // A random GUID becomes the pairing identifier; Pair-Verify later has to sign with
            // exactly this string, which is stored in the credentials.
            _clientId = Guid.NewGuid().ToString();

            // Signed data is HKDF(K) | identifier | LTPK, in that order, each key derived from K
            // under its own salt/info label pair.
            byte[] controllerSignSalt = HAPCrypto.Hkdf(_srpK!, "Pair-Setup-Controller-Sign-Salt", "Pair-Setup-Controller-Sign-Info", 32);
            byte[] identifier = System.Text.Encoding.UTF8.GetBytes(_clientId);
            byte[] ltpkBytes = _ltpk.GetEncoded();

            byte[] sigInput = HAPCrypto.Concat(controllerSignSalt, identifier, ltpkBytes);
            var signer = new Ed25519Signer();
            signer.Init(true, _ltsk);
            signer.BlockUpdate(sigInput, 0, sigInput.Length);
            byte[] signature = signer.GenerateSignature();

            byte[] innerTlv = HAPTLVEncoder.Encode(
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.Identifier, identifier),
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.PublicKey, ltpkBytes),
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.Signature, signature));

            // M5 and M6 share this key and differ only by nonce label, so the labels must stay
            // distinct.
            byte[] key = HAPCrypto.Hkdf(_srpK!, "Pair-Setup-Encrypt-Salt", "Pair-Setup-Encrypt-Info", 32);
            byte[] encrypted = HAPCrypto.ChaCha20Encrypt(key, "PS-Msg05", innerTlv);

            byte[] m5 = HAPTLVEncoder.Encode(
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.State, new byte[] { HAPTLVEncoder.StateM5 }),
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.EncryptedData, encrypted));

            SendPairingFrame(4, m5);
        }

        private HAPCredentials ReceiveM6()
        {
            Dictionary<int, byte[]> m6 = ReceivePairingTlv();
            HAPCrypto.CheckState(m6, HAPTLVEncoder.StateM6, "M6");

            byte[] key = HAPCrypto.Hkdf(_srpK!, "Pair-Setup-Encrypt-Salt", "Pair-Setup-Encrypt-Info", 32);
            // ChaCha20Decrypt is expected to throw if authentication fails, before any inner field
            // is trusted.
            byte[] innerPlain = HAPCrypto.ChaCha20Decrypt(key, "PS-Msg06", HAPCrypto.Require(m6, HAPTLVEncoder.EncryptedData, "M6 encrypted data"));
            Dictionary<int, byte[]> inner = HAPTLVEncoder.Decode(innerPlain);

            byte[] atvId = HAPCrypto.Require(inner, HAPTLVEncoder.Identifier, "M6 Apple TV identifier");
            byte[] atvLtpk = HAPCrypto.Require(inner, HAPTLVEncoder.PublicKey, "M6 Apple TV public key");
            byte[] atvSign = HAPCrypto.Require(inner, HAPTLVEncoder.Signature, "M6 Apple TV signature");

            byte[] accessorySignSalt = HAPCrypto.Hkdf(_srpK!, "Pair-Setup-Accessory-Sign-Salt", "Pair-Setup-Accessory-Sign-Info", 32);
            byte[] sigInput = HAPCrypto.Concat(accessorySignSalt, atvId, atvLtpk);
            var verifier = new Ed25519Signer();
            // The signature is checked against the key carried in this same message; the stored
            // AtvLtpk is what later verifies are pinned to.
            verifier.Init(false, new Ed25519PublicKeyParameters(atvLtpk, 0));
            verifier.BlockUpdate(sigInput, 0, sigInput.Length);
            if (!verifier.VerifySignature(atvSign))
                throw new Exception("Apple TV M6 signature verification failed.");

            string atvIdString = System.Text.Encoding.UTF8.GetString(atvId);
            // Our private key is stored here; the credentials JSON must be treated as secret.
            return new HAPCredentials(_clientId!, _ltsk!.GetEncoded(), _ltpk!.GetEncoded(), atvLtpk, atvIdString);
        }

        // --- frame plumbing ---------------------------------------------------

        /// <summary>Sends a pairing TLV as OPACK {_pd: tlv, _pwTy: 1} in a frame of the given type.</summary>
        private void SendPairingFrame(int frameType, byte[] tlv)
        {
            // Key order is preserved on the wire; _pwTy 1 goes with the Pair-Setup requests.
            var content = new OrderedDictionary<string, object> { ["_pd"] = tlv, ["_pwTy"] = 1 };
            _connection!.SendFrame(frameType, OPACKEncoder.Encode(content));
        }

        /// <summary>Reads one frame and returns the pairing TLV it carries under "_pd".</summary>
        private Dictionary<int, byte[]> ReceivePairingTlv()
        {
            CompanionConnection.Frame frame = _connection!.ReceiveFrame();
            OrderedDictionary<string, object> content = OPACKDecoder.DecodeDict(frame.Payload);
            // Unlike ReceiveM2 this takes the next frame as-is, so any unrelated frame arriving
            // between M3 and M6 fails pairing.
            byte[] tlv = HAPCrypto.RequireBytes(content, "_pd");
            return HAPTLVEncoder.Decode(tlv);
        }

        private static bool FixedTimeEquals(byte[] a, byte[] b) =>
            System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(a, b);

        private void CloseConnection()
        {
            _connection?.Dispose();
            _connection = null;
        }

        public void Dispose() => CloseConnection();
    }
}
