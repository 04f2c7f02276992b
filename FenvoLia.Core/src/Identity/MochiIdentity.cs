// The signing identity: Ed25519 signing key plus X25519 box key, via BouncyCastle.
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace FenvoLia.Core.Identity;

/// <summary>
/// Holds a 32-byte Ed25519 signing seed and a 32-byte X25519 box secret, derives both public keys
/// and a short Id from them, and signs request headers and merge tokens with the signing key.
/// </summary>
public sealed class MochiIdentity : IRequestSigner
{
    /// <summary>Domain separation prefix for request signatures (peer-contract-v1).</summary>
    private const string SigningPrefix = "mochi-friends-v1\n";

    /// <summary>
    /// Ed25519 key built once from the seed; every signature goes through SignInto with it.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _sign;

    public byte[] SignSeed { get; }
    public byte[] BoxSecret { get; }
    public byte[] SignPublic { get; }
    public byte[] BoxPublic { get; }
    public string Id { get; }

    public MochiIdentity(byte[] signSeed, byte[] boxSecret)
    {
        // Both secrets must be exactly 32 bytes; any other length throws before any key object is
        // built.
        if (signSeed.Length != 32 || boxSecret.Length != 32)
            throw new ArgumentException("identity keys must be 32 bytes");

        SignSeed = signSeed;
        BoxSecret = boxSecret;
        _sign = new Ed25519PrivateKeyParameters(signSeed, 0);
        SignPublic = _sign.GeneratePublicKey().GetEncoded();
        BoxPublic = new X25519PrivateKeyParameters(boxSecret, 0)
            .GeneratePublicKey().GetEncoded();
        Span<byte> idBytes = stackalloc byte[32];
        SHA256.HashData(SignPublic, idBytes);   // id = b64url(sha256(sign_public 32)), truncated
        // 44 chars is enough for the base64 form of 32 bytes, including padding.
        Span<char> idChars = stackalloc char[44];
        B64Url.EncodeToSpan(idBytes, idChars);
        Id = new string(idChars[..22]);         // first 22 chars
    }

    /// <summary>
    /// Each secret comes from the cryptographic random generator, so every call yields an unrelated
    /// identity.
    /// </summary>
    public static MochiIdentity Generate() => new(
        RandomNumberGenerator.GetBytes(32),
        RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Signs "mochi-merge-standalone-v1", Id, target owner and timestamp, joined by newlines; the
    /// prefix differs from the request-signing prefix, so one kind of signature cannot verify as
    /// the other.
    /// </summary>
    public string SignMergeStandalone(string targetOwnerId, long tsMs)
    {
        var m = Encoding.UTF8.GetBytes(
            $"mochi-merge-standalone-v1\n{Id}\n{targetOwnerId}\n{tsMs}");
        Span<byte> sig = stackalloc byte[Ed25519.SignatureSize];
        SignInto(m, sig);
        return B64Url.Encode(sig);
    }

    /// <summary>
    /// Signs an already-built message and returns the 64-byte Ed25519 signature.
    /// </summary>
    public byte[] Sign(byte[] message)
    {
        var sig = new byte[Ed25519.SignatureSize];
        SignInto(message, sig);
        return sig;
    }

    /// <summary>
    /// The null context selects plain Ed25519, with no context string and no prehash.
    /// </summary>
    private void SignInto(ReadOnlySpan<byte> message, Span<byte> signature)
        => _sign.Sign(Ed25519.Algorithm.Ed25519, null, message, signature);

    /// <summary>Request signature header: <c>Mochi v1 {Id} {ms} {sig}</c> over <see cref="SigningPayload"/>.</summary>
    public string Authorization(string method, string pathAndQuery, long ms, ReadOnlySpan<byte> body)
    {
        // The caller's ms goes both into the signed payload and into the header, so a verifier can
        // rebuild the same bytes.
        var payload = SigningPayload(method, pathAndQuery, ms, body);
        Span<byte> sig = stackalloc byte[Ed25519.SignatureSize];
        SignInto(payload, sig);
        return $"Mochi v1 {Id} {ms} {B64Url.Encode(sig)}";
    }

    /// <summary>The signed bytes: prefix, upper-cased method, path, ms and b64url(sha256(body)), newline-separated.</summary>
    public static byte[] SigningPayload(string method, string pathAndQuery, long ms, ReadOnlySpan<byte> body)
    {
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(body, hash);
        Span<char> hashChars = stackalloc char[44];
        var hashLen = B64Url.EncodeToSpan(hash, hashChars);
        var msChars = ms.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Upper bound on the payload size: three newlines follow the method, path and ms, and the
        // prefix already ends in one. For example, "get" to "/a" at ms 5 needs 17 + 3 + 2 + 1 +
        // hashLen + 3 bytes.
        var max = Encoding.UTF8.GetByteCount(SigningPrefix) + Encoding.UTF8.GetByteCount(method.ToUpperInvariant())
                  + Encoding.UTF8.GetByteCount(pathAndQuery) + msChars.Length + hashLen + 3;
        var buffer = new byte[max];
        var n = WriteSigningPayload(method, pathAndQuery, msChars, hashChars[..hashLen], buffer);
        // Returns only the bytes written, not the whole buffer.
        return buffer[..n];
    }

    private static int WriteSigningPayload(string method, string pathAndQuery,
        ReadOnlySpan<char> msChars, ReadOnlySpan<char> bodyHashB64, Span<byte> destination)
    {
        // Peer-contract-v1 committed payload: ASCII prefix + method + path + ms +
        // body hash, separated by newlines. The method is upper-cased.
        var w = Encoding.UTF8.GetBytes(SigningPrefix, destination);
        // Marks where the method starts, so the non-ASCII fallback can rewrite the whole method
        // from there, over any ASCII bytes already written.
        int ascii = w;
        for (int i = 0; i < method.Length; i++)
        {
            char ch = method[i];
            if (ch > 0x7F)
            {
                // Rare path: non-ASCII method — fall back to allocating upper.
                w = ascii + Encoding.UTF8.GetBytes(method.ToUpperInvariant().AsSpan(),
                    destination[ascii..]);
                break;
            }
            // ASCII lower-case letters drop by 32, e.g. 'p' (0x70) becomes 'P' (0x50); other ASCII
            // chars are copied unchanged.
            destination[w++] = (byte)(ch is >= 'a' and <= 'z' ? ch - 32 : ch);
        }
        destination[w++] = (byte)'\n';
        // The path and query are written verbatim, so a verifier must use exactly the same string.
        w += Encoding.UTF8.GetBytes(pathAndQuery, destination[w..]);
        destination[w++] = (byte)'\n';
        w += Encoding.UTF8.GetBytes(msChars, destination[w..]);
        destination[w++] = (byte)'\n';
        w += Encoding.UTF8.GetBytes(bodyHashB64, destination[w..]);
        return w;
    }
}
