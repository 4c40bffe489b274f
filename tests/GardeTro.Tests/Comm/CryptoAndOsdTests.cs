/*
 * Checks that TextCrypto's output decrypts only with the same factor, and that OSD layouts are
 * read from MSP payloads in four-byte records.
 */
using GardeTro.Comm;
using Xunit;

namespace GardeTro.Tests.Comm;

public class CryptoAndOsdTests
{
    [Fact]
    public void TextCrypto_RoundTrips_AndRefusesAWrongFactor()
    {
        var secret = TextCrypto.Encrypt("{\"userId\":\"42\"}", "factor-A");

        Assert.Equal("{\"userId\":\"42\"}", TextCrypto.Decrypt(secret, "factor-A"));
        // A different factor yields null rather than an exception or garbled text.
        Assert.Null(TextCrypto.Decrypt(secret, "factor-B"));
    }

    [Fact]
    public void OsdLayout_IsReadFromAnMspPayload()
    {
        // Two records: item 1 at (3, 4) and item 15 at (5, 3); a trailing partial record voids all.
        byte[] payload = [0x01, 0x00, 3, 4, 0x0F, 0x00, 5, 3];

        var elements = OsdElement.ParseFromMspPayload(payload);

        Assert.Equal(2, elements.Count);
        // The item id comes from the first two bytes, low byte first (0x0F, 0x00 gives 15), then X
        // and Y.
        Assert.Equal((1, 3, 4), (elements[0].ItemId, elements[0].X, elements[0].Y));
        Assert.Equal((15, 5, 3), (elements[1].ItemId, elements[1].X, elements[1].Y));
        Assert.Equal(OsdElement.ElementMap[15].DisplayName, elements[1].DisplayName);
        Assert.Empty(OsdElement.ParseFromMspPayload([0x01, 0x00, 3]));
    }
}
