/*
 * Holds a 32-byte Ed25519 seed through BouncyCastle and derives its public key and a short key id.
 * Authorization signs one request payload per call and formats it into a header string.
 * DevicePairing builds and parses pairing links that carry a random 16-byte code and the public
 * key, both as base64url.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace FenvoLia.Core.Identity;

/// <summary>device identity —— Ed25519 设备密钥（v2 设备认证）。</summary>
public sealed class DeviceKey : IRequestSigner
{
    private readonly Ed25519PrivateKeyParameters _key;

    public byte[] Seed { get; }
    public byte[] Public { get; }
    /// <summary>公钥指纹：SHA-256(公钥) 的无 padding base64url 前 22 字符。</summary>
    public string KeyId { get; }

    public DeviceKey(byte[] seed)
    {
        // Ed25519 private seeds are exactly 32 bytes, so other lengths are rejected before the key
        // is built.
        if (seed.Length != 32) throw new ArgumentException("device key seed must be 32 bytes");
        Seed = seed;
        _key = new Ed25519PrivateKeyParameters(seed, 0);
        Public = _key.GeneratePublicKey().GetEncoded();
        // The SHA-256 digest is 32 bytes, which encodes to 43 base64url chars; only the first 22
        // are kept as the id.
        KeyId = B64Url.Encode(SHA256.HashData(Public)).Substring(0, 22);
    }

    /// <summary>以随机种子生成新密钥。</summary>
    public static DeviceKey Generate() => new(RandomNumberGenerator.GetBytes(32));

    /// <summary>逐请求签名头；载荷由 MochiIdentity.SigningPayload 生成。</summary>
    public string Authorization(string method, string pathAndQuery, long ms, ReadOnlySpan<byte> body)
    {
        var payload = MochiIdentity.SigningPayload(method, pathAndQuery, ms, body);
        // A new signer is created on each call, so no signing state carries over between requests.
        var signer = new Ed25519Signer();
        signer.Init(true, _key);
        signer.BlockUpdate(payload, 0, payload.Length);
        // The header holds five space-separated fields: scheme, version, key id, millisecond
        // timestamp and the 64-byte signature, which encodes to 86 chars.
        return $"Mochi-Dev v1 {KeyId} {ms} {B64Url.Encode(signer.GenerateSignature())}";
    }
}

/// <summary>设备配对链接 —— mochi-pair://v2/join?，携带本机公钥。</summary>
public static class DevicePairing
{
    public const string Prefix = "mochi-pair://v2/join?";

    public sealed record Link(string Code, string SignKey, string DeviceId, string Kind, string Name)
    {
        /// <summary>
        /// DeviceId and Name are percent-escaped. Code and SignKey are already URL-safe base64url,
        /// and Kind is inserted as is.
        /// </summary>
        public string Uri =>
            $"{Prefix}c={Code}&k={SignKey}&d={System.Uri.EscapeDataString(DeviceId)}&t={Kind}&n={System.Uri.EscapeDataString(Name)}";
    }

    /// <summary>
    /// 16 random bytes encode to 22 chars, which is the exact code length ParseUri accepts.
    /// </summary>
    public static Link NewLink(DeviceKey key, string deviceId, string name, string kind = "windows") =>
        new(B64Url.Encode(RandomNumberGenerator.GetBytes(16)), B64Url.Encode(key.Public), deviceId, kind, name);

    /// <summary>解析配对链接；非配对码或缺字段返回 null。</summary>
    public static Link? ParseUri(string uri)
    {
        if (!uri.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        // ParseQueryString percent-decodes the values, which reverses the escaping done in Uri.
        var q = System.Web.HttpUtility.ParseQueryString(uri[Prefix.Length..]);
        var c = q["c"]; var k = q["k"]; var d = q["d"]; var t = q["t"]; var n = q["n"];
        // All five fields must be present, and the code must be 22 chars to match NewLink output.
        if (c is not { Length: 22 } || k is null || d is null || t is null || n is null) return null;
        // The signing key must decode to a 32-byte Ed25519 public key; text that is not valid
        // base64 also yields null.
        try { if (B64Url.Decode(k).Length != 32) return null; }
        catch (FormatException) { return null; }
        return new Link(c, k, d, t, n);
    }
}
