using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace RokuRemoteApp.Services.AppleTV;

/// <summary>
/// Shared crypto/byte helpers for the HAP pair-setup and pair-verify flows: SHA-512,
/// HKDF-SHA512 and ChaCha20-Poly1305 via BouncyCastle, plus small byte utilities used by the
/// secret-derivation maths (padding/XOR) and the TLV8 responses (Require, etc.).
/// </summary>
internal static class HAPCrypto
{
    public static byte[] Sha512(byte[] data)
    {
        var digest = new Sha512Digest();
        digest.BlockUpdate(data, 0, data.Length);
        var result = new byte[64];
        digest.DoFinal(result, 0);
        return result;
    }

    public static byte[] Hkdf(byte[] ikm, byte[]? salt, byte[] info, int length)
    {
        // With a null salt, HKDF uses a salt of 64 zero bytes, the hash length. The length must be
        // at most 255 × 64 = 16320 bytes.
        var gen = new HkdfBytesGenerator(new Sha512Digest());
        gen.Init(new HkdfParameters(ikm, salt, info));
        var output = new byte[length];
        gen.GenerateBytes(output, 0, length);
        return output;
    }

    public static byte[] Hkdf(byte[] ikm, string salt, string info, int length) =>
        Hkdf(ikm, Encoding.UTF8.GetBytes(salt), Encoding.UTF8.GetBytes(info), length);

    /// <summary>
    /// HAP ChaCha20-Poly1305 with a 12-byte nonce made by right-aligning the ASCII nonce
    /// name, e.g. "PS-Msg05" → 00 00 00 00 50 53 2d 4d 73 67 30 35.
    /// </summary>
    public static byte[] ChaCha20Encrypt(byte[] key, string nonce, byte[] plaintext)
    {
        var cipher = new ChaCha20Poly1305();
        // The tag is 128 bits, so the output is the plaintext plus 16 bytes.
        cipher.Init(true, new AeadParameters(new KeyParameter(key), 128, RightAlign12(Encoding.UTF8.GetBytes(nonce))));
        var output = new byte[cipher.GetOutputSize(plaintext.Length)];
        int n = cipher.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
        cipher.DoFinal(output, n);
        return output;
    }

    public static byte[] ChaCha20Decrypt(byte[] key, string nonce, byte[] ciphertext)
    {
        var cipher = new ChaCha20Poly1305();
        cipher.Init(false, new AeadParameters(new KeyParameter(key), 128, RightAlign12(Encoding.UTF8.GetBytes(nonce))));
        var output = new byte[cipher.GetOutputSize(ciphertext.Length)];
        int n = cipher.ProcessBytes(ciphertext, 0, ciphertext.Length, output, 0);
        // DoFinal checks the Poly1305 tag and throws InvalidCipherTextException on a mismatch. The
        // output is 16 bytes shorter than the ciphertext.
        cipher.DoFinal(output, n);
        return output;
    }

    /// <summary>
    /// ChaCha20-Poly1305 with an explicit nonce and optional additional authenticated data.
    /// </summary>
    public static byte[] ChaCha20Encrypt(byte[] key, byte[] nonce, byte[] plaintext, byte[]? aad)
    {
        var cipher = new ChaCha20Poly1305();
        // The caller supplies a 12-byte nonce. The AAD must be identical on encrypt and decrypt,
        // or the tag check fails.
        var p = new AeadParameters(new KeyParameter(key), 128, nonce, aad);
        cipher.Init(true, p);
        var output = new byte[cipher.GetOutputSize(plaintext.Length)];
        int n = cipher.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
        cipher.DoFinal(output, n);
        return output;
    }

    public static byte[] ChaCha20Decrypt(byte[] key, byte[] nonce, byte[] ciphertext, byte[]? aad)
    {
        var cipher = new ChaCha20Poly1305();
        var p = new AeadParameters(new KeyParameter(key), 128, nonce, aad);
        cipher.Init(false, p);
        var output = new byte[cipher.GetOutputSize(ciphertext.Length)];
        int n = cipher.ProcessBytes(ciphertext, 0, ciphertext.Length, output, 0);
        cipher.DoFinal(output, n);
        return output;
    }

    /// <summary>Right-align bytes in a 12-byte buffer (used for ChaCha20-Poly1305 nonces).</summary>
    public static byte[] RightAlign12(byte[] nonce)
    {
        var padded = new byte[12];
        // A nonce longer than 12 bytes keeps only its last 12. A shorter one is zero-filled on the
        // left, so the 8-byte "PV-Msg02" occupies offsets 4 to 11.
        int srcStart = Math.Max(0, nonce.Length - 12);
        int dstStart = 12 - Math.Min(nonce.Length, 12);
        Array.Copy(nonce, srcStart, padded, dstStart, nonce.Length - srcStart);
        return padded;
    }

    /// <summary>Left-pad (or trim) a value to targetLength bytes.</summary>
    public static byte[] Pad(byte[] bytes, int targetLength)
    {
        // BigInteger adds a leading zero byte when the high bit is set — strip it first.
        if (bytes.Length > targetLength && bytes[0] == 0)
        {
            // Only one leading zero is stripped, and only when the input is longer than the
            // target.
            var trimmed = new byte[bytes.Length - 1];
            Array.Copy(bytes, 1, trimmed, 0, trimmed.Length);
            bytes = trimmed;
        }
        // This returns the input array itself rather than a copy.
        if (bytes.Length == targetLength) return bytes;
        var result = new byte[targetLength];
        // A value still longer than the target keeps its low-order (rightmost) bytes. A shorter
        // value is zero-padded on the left, so 383 bytes padded to 384 gains one leading zero.
        int srcOffset = Math.Max(0, bytes.Length - targetLength);
        int dstOffset = Math.Max(0, targetLength - bytes.Length);
        Array.Copy(bytes, srcOffset, result, dstOffset, bytes.Length - srcOffset);
        return result;
    }

    public static byte[] Xor(byte[] a, byte[] b)
    {
        // The result length follows a. b must be at least as long, or the loop throws
        // IndexOutOfRangeException.
        var result = new byte[a.Length];
        for (int i = 0; i < a.Length; i++) result[i] = (byte)(a[i] ^ b[i]);
        return result;
    }

    /// <summary>Concatenate byte arrays.</summary>
    public static byte[] Concat(params byte[][] parts)
    {
        int total = 0;
        foreach (var p in parts) total += p.Length;
        var result = new byte[total];
        int offset = 0;
        foreach (var p in parts) { Array.Copy(p, 0, result, offset, p.Length); offset += p.Length; }
        return result;
    }

    /// <summary>A required TLV from a decoded TLV8 item set.</summary>
    public static byte[] Require(IReadOnlyDictionary<int, byte[]> tlvs, int tag, string name) =>
        tlvs.TryGetValue(tag, out var v) ? v : throw new InvalidOperationException($"{name} missing from TLV");

    /// <summary>A required byte-array value from a decoded dictionary.</summary>
    public static byte[] RequireBytes(IReadOnlyDictionary<string, object> dict, string key) =>
        dict.TryGetValue(key, out var v) && v is byte[] bytes
            ? bytes
            : throw new InvalidOperationException($"Expected bytes at '{key}'");

    /// <summary>Check the TLV8 state, and surface a non-zero error tag as a readable failure.</summary>
    public static void CheckState(IReadOnlyDictionary<int, byte[]> tlvs, int expected, string context)
    {
        int state = HAPTLVEncoder.GetState(tlvs);
        if (state != expected)
            throw new InvalidOperationException($"Expected {context} (state={expected}) got {state}");
        if (tlvs.TryGetValue(HAPTLVEncoder.Error, out var err) && err.Length > 0)
        {
            // Only the first byte of the Error item is read.
            var code = err[0];
            // 0x02 = Authentication error, reported when the entered PIN was wrong.
            throw new InvalidOperationException(code == 0x02
                ? "Incorrect PIN — please try again."
                : $"{context} error: {code}");
        }
    }
}
