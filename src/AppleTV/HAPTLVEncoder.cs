namespace RokuRemoteApp.Services.AppleTV;

/// <summary>
/// TLV8 encoding for HAP pair-setup / pair-verify: a sequence of (tag, length, value) records,
/// with values longer than 255 bytes split across consecutive same-tag items and reassembled
/// on decode.
/// </summary>
public static class HAPTLVEncoder
{
    public const int Method = 0x00;
    public const int Identifier = 0x01;
    public const int Salt = 0x02;
    public const int PublicKey = 0x03;
    public const int Proof = 0x04;
    public const int EncryptedData = 0x05;
    public const int State = 0x06;
    public const int Error = 0x07;
    public const int RetryDelay = 0x08;
    public const int Certificate = 0x09;
    public const int Signature = 0x0a;
    public const int Permissions = 0x0b;
    public const int FragmentData = 0x0c;
    public const int FragmentLast = 0x0d;
    public const int Separator = 0xff;   // also the max TLV item size

    public const byte StateM1 = 1;
    public const byte StateM2 = 2;
    public const byte StateM3 = 3;
    public const byte StateM4 = 4;
    public const byte StateM5 = 5;
    public const byte StateM6 = 6;

    /// <summary>Encode (tag, value) pairs in order; empty values are emitted as a bare tag+zero length.</summary>
    public static byte[] Encode(params IEnumerable<KeyValuePair<int, byte[]>> tlvs)
    {
        using var ms = new MemoryStream();
        foreach (var (tag, value) in tlvs)
        {
            // The chunk loop below would write nothing for an empty value, so the bare tag and
            // zero length are written here.
            if (value.Length == 0)
            {
                ms.WriteByte((byte)tag);
                ms.WriteByte(0);
                continue;
            }
            // A 300-byte value becomes items of 255 and 45 bytes under the same tag. An exact 510
            // bytes becomes two 255-byte items, with no trailing empty item.
            for (int start = 0; start < value.Length; start += Separator)
            {
                int len = Math.Min(Separator, value.Length - start);
                ms.WriteByte((byte)tag);
                ms.WriteByte((byte)len);
                ms.Write(value, start, len);
            }
        }
        return ms.ToArray();
    }

    public static byte[] EncodeState(byte state) => Encode([new KeyValuePair<int, byte[]>(State, [state])]);

    /// <summary>Decode TLV8 into a tag → value map, reassembling fragmented values.</summary>
    public static Dictionary<int, byte[]> Decode(byte[] data)
    {
        var result = new Dictionary<int, byte[]>();
        int offset = 0;
        // A single trailing byte cannot form a header and is ignored.
        while (offset + 2 <= data.Length)
        {
            int tag = data[offset++];
            int length = data[offset++];
            if (offset + length > data.Length) break;   // malformed tail: keep what we have
            var chunk = new byte[length];
            Array.Copy(data, offset, chunk, 0, length);
            offset += length;
            // Any repeat of a tag is appended, not only adjacent ones. Two separate items with the
            // same tag therefore merge into one value, and item order is lost.
            if (result.TryGetValue(tag, out var prev))
            {
                var joined = new byte[prev.Length + chunk.Length];
                Array.Copy(prev, 0, joined, 0, prev.Length);
                Array.Copy(chunk, 0, joined, prev.Length, chunk.Length);
                result[tag] = joined;
            }
            else
            {
                result[tag] = chunk;
            }
        }
        return result;
    }

    /// <summary>
    /// A missing or empty State item gives -1, which matches no StateM value.
    /// </summary>
    public static int GetState(IReadOnlyDictionary<int, byte[]> tlvs) =>
        tlvs.TryGetValue(State, out var v) && v.Length > 0 ? v[0] : -1;
}
