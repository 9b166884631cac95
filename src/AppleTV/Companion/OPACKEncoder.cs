using System.Buffers.Binary;
using System.Collections;
using System.Text;

namespace RokuRemoteApp.Services.AppleTV.Companion;

/// <summary>
/// OPACK serializer for Companion link messages: dictionaries (key order kept), lists, strings,
/// byte arrays, integers, floating-point numbers, booleans and null. Objects are always written
/// out in full; no back-references are emitted.
/// </summary>
public static class OPACKEncoder
{
    public static byte[] Encode(object? value)
    {
        using var ms = new MemoryStream();
        Write(ms, value);
        return ms.ToArray();
    }

    private static void Write(MemoryStream ms, object? value)
    {
        switch (value)
        {
            case null: ms.WriteByte(0x04); break;
            case bool b: ms.WriteByte(b ? (byte)0x01 : (byte)0x02); break;
            case string s:
                byte[] utf8 = Encoding.UTF8.GetBytes(s);
                // Up to 32 bytes the length lives in the tag (0x40-0x60); longer strings carry a
                // 1-4 byte little-endian length after 0x61-0x64.
                if (utf8.Length <= 32) ms.WriteByte((byte)(0x40 + utf8.Length));
                else WriteLength(ms, utf8.Length, 0x61, [1, 2, 3, 4]);
                ms.Write(utf8);
                break;
            case byte[] data:
                // 0x70-0x90 inline length; 0x91-0x94 take a 1, 2, 4 or 8 byte length.
                if (data.Length <= 32) ms.WriteByte((byte)(0x70 + data.Length));
                else WriteLength(ms, data.Length, 0x91, [1, 2, 4, 8]);
                ms.Write(data);
                break;
            case float f:
                ms.WriteByte(0x35);
                Span<byte> f4 = stackalloc byte[4];
                BinaryPrimitives.WriteSingleLittleEndian(f4, f);
                ms.Write(f4);
                break;
            case double d:
                ms.WriteByte(0x36);
                Span<byte> f8 = stackalloc byte[8];
                BinaryPrimitives.WriteDoubleLittleEndian(f8, d);
                ms.Write(f8);
                break;
            case int or long or short or sbyte or byte or ushort or uint:
                WriteInteger(ms, Convert.ToInt64(value));
                break;
            case IEnumerable<KeyValuePair<string, object>> dict:
                var pairs = dict.ToList();
                // Up to 14 pairs the count lives in the tag (0xE0-0xEE); more use the open form
                // 0xEF ... 0x03.
                ms.WriteByte(pairs.Count < 15 ? (byte)(0xE0 + pairs.Count) : (byte)0xEF);
                foreach (var (key, item) in pairs) { Write(ms, key); Write(ms, item); }
                if (pairs.Count >= 15) ms.WriteByte(0x03);
                break;
            case IList list:
                ms.WriteByte(list.Count < 15 ? (byte)(0xD0 + list.Count) : (byte)0xDF);
                foreach (object? item in list) Write(ms, item);
                if (list.Count >= 15) ms.WriteByte(0x03);
                break;
            default:
                throw new NotSupportedException($"OPACK cannot encode {value.GetType().Name}.");
        }
    }

    /// <summary>0-39 fit in the tag (0x08-0x2F); others take 0x30-0x33 and 1, 2, 4 or 8 bytes.</summary>
    private static void WriteInteger(MemoryStream ms, long n)
    {
        if (n >= 0 && n <= 39) ms.WriteByte((byte)(0x08 + n));
        else if (n >= 0 && n <= byte.MaxValue) { ms.WriteByte(0x30); ms.WriteByte((byte)n); }
        else if (n >= 0 && n <= ushort.MaxValue) WriteLittleEndian(ms, 0x31, n, 2);
        else if (n >= 0 && n <= uint.MaxValue) WriteLittleEndian(ms, 0x32, n, 4);
        else WriteLittleEndian(ms, 0x33, n, 8);
    }

    /// <summary>Writes the first tag whose length width (in bytes) can hold the length.</summary>
    private static void WriteLength(MemoryStream ms, long length, byte firstTag, int[] widths)
    {
        int i = 0;
        while (i < widths.Length - 1 && length >= 1L << (8 * widths[i])) i++;
        WriteLittleEndian(ms, (byte)(firstTag + i), length, widths[i]);
    }

    private static void WriteLittleEndian(MemoryStream ms, byte tag, long value, int width)
    {
        ms.WriteByte(tag);
        for (int i = 0; i < width; i++) ms.WriteByte((byte)(value >> (8 * i)));
    }
}
