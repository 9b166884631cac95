/*
 * Runs Pair-Verify on an open Companion connection, using the long-term keys stored at pairing,
 * and returns the send and receive keys that CompanionSession uses for its encrypted traffic. A
 * fresh X25519 key pair is made on each call, so each verification yields a new shared secret and
 * new session keys. The exchange is strictly sequential: send M1, read and authenticate M2, send
 * the encrypted M3, then read M4. A missing field, wrong state or failed signature throws before
 * any keys are derived.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace RokuRemoteApp.Services.AppleTV.Companion
{
    /// <summary>
    /// Companion Pair-Verify as HAP's four-message handshake: a fresh X25519 pair, our Ed25519
    /// signature over (our public key || our identifier || Apple TV's public key), and the
    /// two session keys derived from the shared secret.
    /// </summary>
    public sealed class CompanionVerifyEngine
    {
        /// <summary>Send / receive keys of a verified link.</summary>
        public sealed class SessionKeys
        {
            /// <summary>
            /// Keeps the arrays it is given as they are; no copy is made.
            /// </summary>
            public SessionKeys(byte[] outputKey, byte[] inputKey)
            {
                OutputKey = outputKey;
                InputKey = inputKey;
            }

            public byte[] OutputKey { get; }
            public byte[] InputKey { get; }
        }

        /// <summary>
        /// Verify M1 → Apple TV M2 (signature check) → our M3 → Apple TV M4. Returns the
        /// ClientEncrypt-main / ServerEncrypt-main keys derived from the X25519 shared secret.
        /// </summary>
        public SessionKeys Verify(CompanionConnection connection, HAPCredentials credentials)
        {
            var generator = new X25519KeyPairGenerator();
            generator.Init(new X25519KeyGenerationParameters(new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            var clientPrivate = (X25519PrivateKeyParameters)pair.Private;
            byte[] clientPublic = ((X25519PublicKeyParameters)pair.Public).GetEncoded();

            byte[] m1Tlv = HAPTLVEncoder.Encode(
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.State, new byte[] { HAPTLVEncoder.StateM1 }),
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.PublicKey, clientPublic));

            // M1 is OPACK in a frame of type 5, with _auTy 4 next to the TLV.
            var m1Content = new OrderedDictionary<string, object>
            {
                ["_pd"] = m1Tlv,
                ["_auTy"] = 4,
            };
            connection.SendFrame(5, OPACKEncoder.Encode(m1Content));

            // ReceiveTlv takes whatever frame arrives next, without checking its type.
            Dictionary<int, byte[]> m2 = ReceiveTlv(connection);
            HAPCrypto.CheckState(m2, HAPTLVEncoder.StateM2, "Verify M2");
            byte[] atvPublic = HAPCrypto.Require(m2, HAPTLVEncoder.PublicKey, "Verify M2 public key");
            byte[] encrypted = HAPCrypto.Require(m2, HAPTLVEncoder.EncryptedData, "Verify M2 encrypted");

            var agreement = new X25519Agreement();
            agreement.Init(clientPrivate);
            // An X25519 agreement yields 32 bytes.
            byte[] shared = new byte[agreement.AgreementSize];
            agreement.CalculateAgreement(new X25519PublicKeyParameters(atvPublic, 0), shared, 0);

            // This key protects only the M2 and M3 inner payloads, with the nonces PV-Msg02 and
            // PV-Msg03. The session keys come separately from the same shared secret.
            byte[] sessionKey = HAPCrypto.Hkdf(shared, "Pair-Verify-Encrypt-Salt", "Pair-Verify-Encrypt-Info", 32);

            // Decrypt M2's inner TLV and check Apple TV's signature with its stored long-term key.
            Dictionary<int, byte[]> m2Inner = HAPTLVEncoder.Decode(HAPCrypto.ChaCha20Decrypt(sessionKey, "PV-Msg02", encrypted));
            byte[] atvId = HAPCrypto.Require(m2Inner, HAPTLVEncoder.Identifier, "Verify M2 identifier");
            byte[] atvSignature = HAPCrypto.Require(m2Inner, HAPTLVEncoder.Signature, "Verify M2 signature");

            // Apple TV signs its key, then its identifier, then our key, which mirrors our M3
            // order. The check uses the AtvLtpk saved at pairing rather than any key from M2, so
            // only the paired device's signature passes.
            byte[] atvInfo = HAPCrypto.Concat(atvPublic, atvId, clientPublic);
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(credentials.AtvLtpk, 0));
            verifier.BlockUpdate(atvInfo, 0, atvInfo.Length);
            if (!verifier.VerifySignature(atvSignature))
                throw new Exception("Apple TV Verify M2 signature check failed — possible MitM attack.");

            // Our M3: {_pd: TLV8([M3, encrypted(identifier, signature)])}.
            byte[] clientId = System.Text.Encoding.UTF8.GetBytes(credentials.Identifier);
            // Our signature covers our key, our identifier, then Apple TV's key, signed with the
            // stored long-term secret key.
            byte[] clientInfo = HAPCrypto.Concat(clientPublic, clientId, atvPublic);
            var signer = new Ed25519Signer();
            signer.Init(true, new Ed25519PrivateKeyParameters(credentials.Ltsk, 0));
            signer.BlockUpdate(clientInfo, 0, clientInfo.Length);

            byte[] m3Inner = HAPTLVEncoder.Encode(
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.Identifier, clientId),
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.Signature, signer.GenerateSignature()));
            byte[] m3Encrypted = HAPCrypto.ChaCha20Encrypt(sessionKey, "PV-Msg03", m3Inner);
            byte[] m3Tlv = HAPTLVEncoder.Encode(
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.State, new byte[] { HAPTLVEncoder.StateM3 }),
                new KeyValuePair<int, byte[]>(HAPTLVEncoder.EncryptedData, m3Encrypted));

            var m3Content = new OrderedDictionary<string, object>
            {
                ["_pd"] = m3Tlv,
            };
            // M3 goes out in a frame of type 6 and only after M2's signature has been checked.
            connection.SendFrame(6, OPACKEncoder.Encode(m3Content));

            // Only M4's state is checked; no other field is read.
            HAPCrypto.CheckState(ReceiveTlv(connection), HAPTLVEncoder.StateM4, "Verify M4");

            // Both keys come from the same shared secret with an empty salt and differ only by
            // info string. ClientEncrypt-main becomes OutputKey and ServerEncrypt-main becomes
            // InputKey, so swapping them would leave each side decrypting with the wrong key.
            return new SessionKeys(
                HAPCrypto.Hkdf(shared, Array.Empty<byte>(), System.Text.Encoding.UTF8.GetBytes("ClientEncrypt-main"), 32),
                HAPCrypto.Hkdf(shared, Array.Empty<byte>(), System.Text.Encoding.UTF8.GetBytes("ServerEncrypt-main"), 32));
        }

        private static Dictionary<int, byte[]> ReceiveTlv(CompanionConnection connection)
        {
            CompanionConnection.Frame frame = connection.ReceiveFrame();
            OrderedDictionary<string, object> content = OPACKDecoder.DecodeDict(frame.Payload);
            // The pairing TLV is expected under _pd in the frame's OPACK payload.
            return HAPTLVEncoder.Decode(HAPCrypto.RequireBytes(content, "_pd"));
        }
    }
}
