/*
 * Decodes recursively from offset 0: Read advances one shared position by ref and appends each
 * multi-byte object to the table once it is finished, so nested items enter before their
 * container. A table passed in by the caller keeps its earlier entries, so references can reach
 * objects from previous calls.
 */
using System.Buffers.Binary;
using System.Text;

namespace RokuRemoteApp.Services.AppleTV.Companion;

/// <summary>
/// OPACK deserializer for Companion link messages. Dictionaries come back as
/// OrderedDictionary&lt;string, object&gt;, lists as List&lt;object&gt;, integers as long, floats
/// as double, byte strings as byte[]. Every decoded object that took more than one byte is
/// appended to the table, which back-references (0xA0-0xC4) index into.
/// </summary>
public static class OPACKDecoder
{
    private const byte End = 0x03;

    /// <summary>
    /// A fresh table per call, so references reach only this message.
    /// </summary>
    public static OrderedDictionary<string, object> DecodeDict(byte[] data) => DecodeDict(data, new List<object?>());

    public static OrderedDictionary<string, object> DecodeDict(byte[] data, List<object?> table) =>
        Decode(data, table) as OrderedDictionary<string, object>
            ?? throw new FormatException("OPACK payload is not a dictionary.");

    public static object? Decode(byte[] data, List<object?> table)
    {
        int pos = 0;
        return Read(data, ref pos, table);
    }

    private static object? Read(byte[] data, ref int pos, List<object?> table)
    {
        // Start is kept to measure the object's size and to report the offset of an unknown tag.
        int start = pos;
        byte tag = data[pos++];
        object? value;
        switch (tag)
        {
            case 0x01: return true;
            case 0x02: return false;
            case 0x04: return null;
            // For example 0x0A gives 2; this single-byte form is never added to the table.
            case >= 0x08 and <= 0x2F: return (long)(tag - 0x08);
            // Tag plus one byte is two bytes, so this value enters the table.
            case 0x30: value = (long)data[pos++]; break;
            case 0x31: value = (long)BinaryPrimitives.ReadUInt16LittleEndian(Take(data, ref pos, 2)); break;
            case 0x32: value = (long)BinaryPrimitives.ReadUInt32LittleEndian(Take(data, ref pos, 4)); break;
            case 0x33: value = BinaryPrimitives.ReadInt64LittleEndian(Take(data, ref pos, 8)); break;
            case 0x35: value = (double)BinaryPrimitives.ReadSingleLittleEndian(Take(data, ref pos, 4)); break;
            case 0x36: value = BinaryPrimitives.ReadDoubleLittleEndian(Take(data, ref pos, 8)); break;
            // The length is in the tag: 0x43 is followed by a 3-byte string.
            case >= 0x40 and <= 0x60:
                value = Encoding.UTF8.GetString(Take(data, ref pos, tag - 0x40));
                break;
            case >= 0x61 and <= 0x64:
                // Tags 0x61-0x64 give a 1-4 byte length, so 0x61 0x28 is followed by a 40-byte
                // string.
                int strLength = (int)ReadUnsigned(data, ref pos, tag - 0x60);
                value = Encoding.UTF8.GetString(Take(data, ref pos, strLength));
                break;
            case >= 0x70 and <= 0x90:
                value = Take(data, ref pos, tag - 0x70).ToArray();
                break;
            case >= 0x91 and <= 0x94:
                // Length widths are 1, 2, 4 or 8 bytes for 0x91-0x94.
                int dataLength = (int)ReadUnsigned(data, ref pos, 1 << (tag - 0x91));
                value = Take(data, ref pos, dataLength).ToArray();
                break;
            // References return an object already in the table and are not added again.
            case >= 0xA0 and <= 0xC0: return table[tag - 0xA0];
            // The index width is tag minus 0xC0, one to four bytes.
            case >= 0xC1 and <= 0xC4: return table[(int)ReadUnsigned(data, ref pos, tag - 0xC0)];
            case >= 0xD0 and <= 0xDF:
                var list = new List<object>();
                // 0xDF is the open form: items until the 0x03 terminator.
                for (int i = 0; tag == 0xDF ? data[pos] != End : i < tag - 0xD0; i++)
                    list.Add(Read(data, ref pos, table)!);
                // Steps past the 0x03 terminator the loop stopped on.
                if (tag == 0xDF) pos++;
                value = list;
                break;
            case >= 0xE0 and <= 0xEF:
                var dict = new OrderedDictionary<string, object>();
                for (int i = 0; tag == 0xEF ? data[pos] != End : i < tag - 0xE0; i++)
                {
                    string key = Read(data, ref pos, table) as string
                        ?? throw new FormatException("OPACK dictionary key is not a string.");
                    // A repeated key keeps its last value.
                    dict[key] = Read(data, ref pos, table)!;
                }
                if (tag == 0xEF) pos++;
                value = dict;
                break;
            default:
                throw new FormatException($"Unknown OPACK tag 0x{tag:X2} at offset {start}.");
        }
        // An empty string, list or dictionary takes one byte and is not added.
        if (pos - start > 1) table.Add(value);
        return value;
    }

    private static ReadOnlySpan<byte> Take(byte[] data, ref int pos, int count)
    {
        // AsSpan throws when count runs past the end of data.
        var span = data.AsSpan(pos, count);
        pos += count;
        return span;
    }

    private static long ReadUnsigned(byte[] data, ref int pos, int width)
    {
        long value = 0;
        // Little-endian: bytes 0x34 0x12 with width 2 give 0x1234.
        for (int i = 0; i < width; i++) value |= (long)data[pos++] << (8 * i);
        return value;
    }
}
