/*
 * Tests the request-signing identities and the URL-safe Base64 helper. A device key rebuilt from
 * its seed matches the original and signs headers that verify. The account identity signs a
 * newline-joined payload of method, path with query, time and body hash. The Base64 codec round
 * trips without padding and also decodes the standard alphabet.
 */
using System.Security.Cryptography;
using System.Text;
using FenvoLia.Core.Identity;

namespace FenvoLia.Core.Tests;

public class IdentityTests
{
    private static readonly byte[] Body = Encoding.UTF8.GetBytes("{\"v\":1}");

    [Fact]
    public void DeviceKeyReloadedFromItsSeedIsTheSameKeyAndSignsVerifiableRequests()
    {
        var created = DeviceKey.Generate();
        // Only the seed is needed: rebuilding from it must give the same public key and key id.
        var loaded = new DeviceKey(created.Seed.ToArray());
        Assert.Equal(created.Public, loaded.Public);
        Assert.Equal(created.KeyId, loaded.KeyId);

        var header = loaded.Authorization("POST", "/v1/fish/report", 1_700_000_000_123, Body);
        Assert.StartsWith($"Mochi-Dev v1 {created.KeyId} 1700000000123 ", header);
        Assert.True(Signature.Verifies(created.Public, header, "POST", "/v1/fish/report", Body));
        // Appending one byte to the body breaks verification, so the body is covered by the
        // signature.
        Assert.False(Signature.Verifies(created.Public, header, "POST", "/v1/fish/report", [.. Body, 0x20]));
        // A 31-byte seed is refused.
        Assert.Throws<ArgumentException>(() => new DeviceKey(new byte[31]));
    }

    [Fact]
    public void MochiIdentitySignatureCoversTheDocumentedPayload()
    {
        var id = MochiIdentity.Generate();
        var header = id.Authorization("post", "/v1/store/stripe/checkout?x=1", 42, Body);
        Assert.StartsWith($"Mochi v1 {id.Id} 42 ", header);
        Assert.Equal(22, id.Id.Length);
        // Lower-case method is signed upper-cased, as the relay rebuilds it.
        Assert.True(Signature.Verifies(id.SignPublic, header, "POST", "/v1/store/stripe/checkout?x=1", Body));
        // The query string is part of the signed path: dropping "?x=1" fails.
        Assert.False(Signature.Verifies(id.SignPublic, header, "POST", "/v1/store/stripe/checkout", Body));

        // The payload is a version label, the upper-cased method, the path, the milliseconds and
        // the URL-safe Base64 SHA-256 of the body, joined by newlines.
        var expected = $"mochi-friends-v1\nPOST\n/p\n42\n{B64Url.Encode(SHA256.HashData(Body))}";
        Assert.Equal(expected, Encoding.UTF8.GetString(MochiIdentity.SigningPayload("post", "/p", 42, Body)));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(32)]
    [InlineData(250)] // past the 256-char stack buffer
    public void B64UrlRoundTripsWithoutPaddingOrUnsafeCharacters(int length)
    {
        var data = new byte[length];
        for (var i = 0; i < length; i++) data[i] = (byte)(i * 37 + 251);
        var text = B64Url.Encode(data);
        Assert.DoesNotContain('=', text);
        Assert.DoesNotContain('+', text);
        Assert.DoesNotContain('/', text);
        Assert.Equal(data, B64Url.Decode(text));
    }

    [Fact]
    public void B64UrlDecodeAcceptsTheStandardAlphabetAndRejectsImpossibleLengths()
    {
        // "+" and "/" from the standard alphabet decode too; 5 characters is an impossible length,
        // since the one leftover character carries fewer than 8 bits.
        Assert.Equal(new byte[] { 0xfb, 0xff }, B64Url.Decode("+/8"));
        Assert.Throws<FormatException>(() => B64Url.Decode("abcde"));
    }
}
