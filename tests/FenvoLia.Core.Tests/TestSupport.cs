/*
 * Shared test helpers. TempDir gives each test its own folder, StubHandler answers HTTP in-process
 * and records every request, and Signature rebuilds the signing payload to check a request's
 * Ed25519 signature.
 */
using System.Net;
using System.Text;

namespace FenvoLia.Core.Tests;

/// <summary>A fresh temp folder per test, removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates its own new subfolder under the temp directory when it is constructed.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("fenvolia-tests-").FullName;
    public string this[string relative] => System.IO.Path.Combine(Path, relative);
    /// <summary>
    /// An IOException during cleanup is swallowed so a locked file cannot fail the test; other
    /// exceptions still propagate.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, recursive: true); } catch (IOException) { } }
}

/// <summary>An in-process HTTP answerer: records each request (with its body) and replies from a function.</summary>
public sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, byte[] Body)> Seen { get; } = [];

    public static StubHandler Json(HttpStatusCode status, string json) =>
        new(_ => new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") });

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read while the request is live, and a request without content is recorded as
        // an empty array.
        var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(ct);
        Seen.Add((request, body));
        return reply(request);
    }
}

/// <summary>Checks a request signature header the way the relay does: rebuild the payload, verify with Ed25519.</summary>
public static class Signature
{
    public static bool Verifies(byte[] publicKey, string header, string method, string pathAndQuery, byte[] body)
    {
        // The header is split on spaces, and only the last two tokens are used: the timestamp in
        // milliseconds and the base64url signature.
        var parts = header.Split(' ');
        var ms = long.Parse(parts[^2]);
        var payload = FenvoLia.Core.Identity.MochiIdentity.SigningPayload(method, pathAndQuery, ms, body);
        var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        // Passing false sets the signer to verify mode, with the key read from offset 0.
        verifier.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(payload, 0, payload.Length);
        return verifier.VerifySignature(FenvoLia.Core.Identity.B64Url.Decode(parts[^1]));
    }

    /// <summary>
    /// If there are several Authorization values they are joined with commas; a single value comes
    /// back unchanged.
    /// </summary>
    public static string Header(HttpRequestMessage request) => string.Join(",", request.Headers.GetValues("Authorization"));
}
