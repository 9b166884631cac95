/*
 * Checks OPACKEncoder and OPACKDecoder against hand-written hex. The cases are one dictionary
 * holding every value kind, single values long enough to need other forms, references resolved
 * through a table shared across messages, and the open-ended container forms. Hex converts the
 * expected strings into the bytes the decoder takes.
 */
using RokuRemoteApp.Services.AppleTV.Companion;
using Xunit;

namespace RokuRemoteApp.Tests;

public class OpackTests
{
    // {i:39, j:40, k:70000, n:-1, s:"hi", b:[01 02], f:1.0, t:false, l:[true, {}]}, written out by hand.
    private const string Message = "E9" + "41692F" + "416A3028" + "416B3270110100" + "416E33FFFFFFFFFFFFFFFF"
        + "4173426869" + "4162720102" + "416636000000000000F03F" + "417402" + "416CD201E0";

    private static byte[] Hex(string hex) => Convert.FromHexString(hex);

    [Fact]
    public void Encode_WritesEachKindInItsShortOrLongForm()
    {
        var message = new OrderedDictionary<string, object>
        {
            ["i"] = 39, ["j"] = 40, ["k"] = 70000L, ["n"] = -1, ["s"] = "hi", ["b"] = new byte[] { 1, 2 },
            ["f"] = 1.0, ["t"] = false, ["l"] = new List<object> { true, new OrderedDictionary<string, object>() },
        };
        // OrderedDictionary keeps insertion order, so the keys are encoded in the same order as in
        // the hex constant.
        Assert.Equal(Message, Convert.ToHexString(OPACKEncoder.Encode(message)));

        // A 33-character string, 300 zero bytes and a 15-item list each get a leading form
        // different from the one their short counterparts take in Message.
        Assert.Equal("6121" + string.Concat(Enumerable.Repeat("61", 33)), Convert.ToHexString(OPACKEncoder.Encode(new string('a', 33))));
        Assert.Equal("922C01" + new string('0', 600), Convert.ToHexString(OPACKEncoder.Encode(new byte[300])));
        Assert.Equal("DF" + string.Concat(Enumerable.Repeat("08", 15)) + "03",
            Convert.ToHexString(OPACKEncoder.Encode(Enumerable.Repeat((object)0, 15).ToList())));
    }

    [Fact]
    public void DecodeDict_ReadsEachKind_IntegersAsLong()
    {
        var d = OPACKDecoder.DecodeDict(Hex(Message));
        Assert.Equal(new[] { "i", "j", "k", "n", "s", "b", "f", "t", "l" }, d.Keys);
        // Integers come back as long whatever width they were written in, so the expected values
        // use the L suffix.
        Assert.Equal(new object[] { 39L, 40L, 70000L, -1L, "hi" }, d.Values.Take(5));
        Assert.Equal(new byte[] { 1, 2 }, d["b"]);
        Assert.Equal(1.0, d["f"]);
        Assert.Equal(false, d["t"]);
        var list = Assert.IsType<List<object>>(d["l"]);
        Assert.Equal(true, list[0]);
        Assert.Empty(Assert.IsType<OrderedDictionary<string, object>>(list[1]));

        // {a:1000, b:"abc", c:[05 06]} with 2-byte int, 1-byte string length, 1-byte data length.
        var longForms = OPACKDecoder.DecodeDict(Hex("E3" + "416131E803" + "41626103616263" + "416391020506"));
        Assert.Equal(1000L, longForms["a"]);
        Assert.Equal("abc", longForms["b"]);
        Assert.Equal(new byte[] { 5, 6 }, longForms["c"]);
    }

    [Fact]
    public void Decode_ResolvesReferencesThroughTheTable_AcrossMessages()
    {
        var table = new List<object?>();
        // {a:"xyz", b:ref 1}: "a" is table[0], "xyz" table[1], "b" table[2].
        var first = OPACKDecoder.DecodeDict(Hex("E2" + "4161" + "4378797A" + "4162" + "A1"), table);
        Assert.Equal("xyz", first["b"]);

        // {ref 2: ref 1 by a 1-byte index}, read with the table the first message filled.
        var second = OPACKDecoder.DecodeDict(Hex("E1" + "A2" + "C101"), table);
        Assert.Equal("xyz", second["b"]);
    }

    [Fact]
    public void Decode_ReadsOpenForms_AndDecodeDictRejectsOtherRoots()
    {
        // {k: [1, 2]} with the 0xEF and 0xDF open forms, each ended by 0x03.
        var d = OPACKDecoder.DecodeDict(Hex("EF" + "416B" + "DF090A03" + "03"));
        Assert.Equal(new List<object> { 1L, 2L }, d["k"]);

        // DecodeDict refuses a root that is not a dictionary by throwing FormatException.
        Assert.Throws<FormatException>(() => OPACKDecoder.DecodeDict(Hex("D0")));
    }
}
