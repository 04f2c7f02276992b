using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FenvoLia.Core.Identity;

namespace FenvoLia.Core.Avatar;

/// <summary>
/// Melrelio Windows Avatar pack store.
/// Layout: &lt;dataDir&gt;/Avatars/&lt;packId&gt;/v&lt;version&gt;/ (clips.json, spritesheet.png, frames/, thumb.png)
/// Index:  &lt;dataDir&gt;/Avatars/installed.json (array of packs installed locally)
/// </summary>
public sealed class AvatarPackStore
{
    private readonly string _rootDir;
    private readonly string _indexPath;

    public AvatarPackStore(string dataDir)
    {
        _rootDir = Path.Combine(dataDir, "Avatars");
        _indexPath = Path.Combine(_rootDir, "installed.json");
    }

    /// <summary>
    /// Extracts the packId from a skinId that starts with "custom." (e.g. "custom.water-slime").
    /// Valid chars: [A-Za-z0-9_-], length 1–32. Returns null for non-custom or invalid skinIds.
    /// </summary>
    public static string? PackIdFromSkinId(string skinId)
    {
        if (string.IsNullOrEmpty(skinId) || !skinId.StartsWith("custom.", StringComparison.Ordinal))
            return null;
        var candidate = skinId["custom.".Length..];
        // For example, "custom." alone gives an empty candidate and returns null, and so does a
        // 33-char id.
        if (candidate.Length < 1 || candidate.Length > 32) return null;
        foreach (var c in candidate)
        {
            var valid = c is >= 'A' and <= 'Z'
                     or >= 'a' and <= 'z'
                     or >= '0' and <= '9'
                     or '_' or '-';
            if (!valid) return null;
        }
        return candidate;
    }

    // ------------------------------------------------------------------
    // Public API
    // ------------------------------------------------------------------

    public IReadOnlyList<InstalledWindowsAvatar> LoadInstalled()
    {
        if (!File.Exists(_indexPath)) return Array.Empty<InstalledWindowsAvatar>();
        try
        {
            var list = JsonSerializer.Deserialize<List<InstalledWindowsAvatar>>(File.ReadAllText(_indexPath), JsonOpts)
                       ?? new List<InstalledWindowsAvatar>();
            // Drop records whose files have been removed off-disk.
            return list.Where(item => Directory.Exists(PackVersionDir(item.PackId, item.Version))).ToList();
        }
        catch { return Array.Empty<InstalledWindowsAvatar>(); }
    }

    /// <summary>
    /// Returns the clips directory for a given skinId, or null if not installed.
    /// skinId must start with "custom." and the referenced pack must be locally installed.
    /// </summary>
    public string? ClipsDirectoryForSkin(string skinId)
    {
        var packId = PackIdFromSkinId(skinId);
        if (packId is null) return null;
        var rec = LoadInstalled().FirstOrDefault(x => string.Equals(x.PackId, packId, StringComparison.Ordinal));
        if (rec is null) return null;
        var dir = PackVersionDir(rec.PackId, rec.Version);
        // clips.json at the root distinguishes a ready-to-play pack from extracted intermediates.
        return File.Exists(Path.Combine(dir, "clips.json")) ? dir : null;
    }

    /// <summary>
    /// For example, ("water-slime", 3) maps to &lt;dataDir&gt;/Avatars/water-slime/v3.
    /// </summary>
    public string PackVersionDir(string packId, int version)
        => Path.Combine(_rootDir, packId, $"v{version}");

    /// <summary>
    /// Verifies the size and sha256 of the zip file at <paramref name="zipPath"/>,
    /// extracts it safely into the staging directory, then atomically renames.
    /// </summary>
    public InstalledWindowsAvatar InstallZip(
        string packId, int version, string catName,
        string zipPath, long expectedBytes, string expectedSha256,
        long? nowMs = null)
    {
        // This reuses the skinId validator so packId is limited to 1–32 chars of [A-Za-z0-9_-].
        // packId becomes a path segment, so a value like ".." must never pass.
        if (PackIdFromSkinId("custom." + packId) is null)
            throw new ArgumentException("invalid_pack_id", nameof(packId));
        if (version < 1) throw new ArgumentOutOfRangeException(nameof(version));
        if (!File.Exists(zipPath)) throw new FileNotFoundException("zip_missing", zipPath);

        // The hash is checked before anything is unpacked, so an archive that fails the check
        // never reaches disk under Avatars.
        VerifyFileHash(zipPath, expectedBytes, expectedSha256);

        var dest = PackVersionDir(packId, version);
        // Staging sits beside the final v<version> folder under the same pack directory. This
        // keeps the Move below on one volume, and the Guid stops concurrent installs from
        // colliding.
        var staging = Path.Combine(_rootDir, packId, $".staging-{Guid.NewGuid():N}");
        Directory.CreateDirectory(staging);

        try
        {
            ExtractZipSafely(zipPath, staging);
            // Directory.Move fails when the target exists, so a reinstall of the same version must
            // remove the old folder first. Between these two lines the version is briefly absent.
            if (Directory.Exists(dest)) Directory.Delete(dest, recursive: true);
            Directory.Move(staging, dest);
        }
        catch
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            throw;
        }

        var rec = new InstalledWindowsAvatar(packId, version, catName,
            nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        SaveRecord(rec);
        return rec;
    }

    /// <summary>
    /// Fetches the list of packs from the server, installs any that need updating,
    /// and removes locally-installed packs no longer present on the server.
    /// Per-pack download/install failures are skipped so remaining packs still sync.
    /// </summary>
    public async Task<IReadOnlyList<InstalledWindowsAvatar>> SyncFromServerAsync(
        Uri relayBase,
        IRequestSigner signer,
        HttpClient? http = null,
        CancellationToken ct = default)
    {
        // The client is disposed only when it was created here. A caller-supplied HttpClient is
        // left open.
        using var ownedHttp = http is null ? new HttpClient { Timeout = TimeSpan.FromMinutes(5) } : null;
        var client = http ?? ownedHttp!;

        var remote = await SignedGetAsync<AvatarPackListResponse>(client, relayBase,
            "/v1/avatar/packs", signer, ct);
        // If the list request fails, nothing is removed. A server error or an offline client
        // leaves every local pack in place.
        if (remote is null) return LoadInstalled();

        var existing = LoadInstalled().ToDictionary(x => x.PackId, StringComparer.Ordinal);
        var serverIds = new HashSet<string>(remote.Packs.Select(p => p.PackId), StringComparer.Ordinal);

        // Remove packs no longer on the server.
        foreach (var packId in existing.Keys.Where(id => !serverIds.Contains(id)).ToList())
        {
            RemoveLocal(packId);
            existing.Remove(packId);
        }

        foreach (var pack in remote.Packs)
        {
            // Only Windows = "windows.zip" is relevant for Windows clients.
            if (pack.Files.FirstOrDefault(f => f.Name == "windows.zip") is null) continue;

            // Skip if already installed at the same or newer version.
            if (existing.TryGetValue(pack.PackId, out var local) && local.Version >= pack.Version)
                continue;

            // Each attempt gets its own temp file, and the finally deletes it whether the install
            // succeeded, failed or was skipped.
            var tmpFile = Path.Combine(Path.GetTempPath(), $"melrelio-avatar-{Guid.NewGuid():N}.zip");
            try
            {
                // Request a download ticket (signed POST).
                var ticket = await SignedPostAsync<AvatarDownloadTicketResponse>(
                    client, relayBase,
                    $"/v1/avatar/packs/{pack.PackId}/tickets",
                    new { name = "windows.zip" },
                    signer, ct);
                if (ticket is null) continue; // this pack isn't available; others still sync

                // Ticket endpoint is unsigned (ticket string is the credential).
                using var dlReq = new HttpRequestMessage(HttpMethod.Get,
                    new Uri(relayBase, $"/v1/avatar/download/{ticket.Ticket}"));
                using var dlResp = await client.SendAsync(dlReq,
                    HttpCompletionOption.ResponseHeadersRead, ct);
                dlResp.EnsureSuccessStatusCode();
                await using (var fs = File.Create(tmpFile))
                    await dlResp.Content.CopyToAsync(fs, ct);

                InstallZip(pack.PackId, pack.Version, pack.CatName,
                    tmpFile, ticket.Bytes, ticket.Sha256);
            }
            catch (OperationCanceledException) { throw; }
            catch { /* skip — avatar downloads are best-effort; other packs still sync */ }
            finally { if (File.Exists(tmpFile)) File.Delete(tmpFile); }
        }

        return LoadInstalled();
    }

    /// <summary>Removes a locally installed pack (disk + index) without touching the server.</summary>
    public void RemoveLocal(string packId)
    {
        var dir = Path.Combine(_rootDir, packId);
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        // This deletes every version folder of the pack, not only the recorded one, and then
        // rewrites the index without it.
        var list = LoadInstalled().Where(x => !string.Equals(x.PackId, packId, StringComparison.Ordinal)).ToList();
        WriteIndex(list);
    }

    public void ClearAll()
    {
        try
        {
            // This also removes installed.json, so LoadInstalled returns empty afterwards.
            // Failures are ignored.
            if (Directory.Exists(_rootDir)) Directory.Delete(_rootDir, recursive: true);
        }
        catch (Exception) { /* best-effort */ }
    }

    // ------------------------------------------------------------------
    // Static helpers
    // ------------------------------------------------------------------

    public static void VerifyFileHash(string path, long expectedBytes, string expectedSha256)
    {
        var info = new FileInfo(path);
        // The size is compared first, so a wrong-length download is rejected without being hashed.
        if (info.Length != expectedBytes)
            throw new InvalidDataException($"size_mismatch expected={expectedBytes} actual={info.Length}");
        using var stream = File.OpenRead(path);
        // The hash is lowercase hex, 64 chars for SHA-256, compared ordinally. An uppercase
        // expectedSha256 never matches.
        var actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        if (!string.Equals(actual, expectedSha256, StringComparison.Ordinal))
            throw new InvalidDataException("hash_mismatch expected=" + expectedSha256 + " actual=" + actual);
    }

    /// <summary>
    /// Extracts zipPath into destinationDir, rejecting any entry that would
    /// escape the destination directory via path traversal (Zip Slip).
    /// </summary>
    public static void ExtractZipSafely(string zipPath, string destinationDir)
    {
        var fullDest = Path.GetFullPath(destinationDir);
        // The trailing separator makes the prefix check below match only paths inside the
        // directory. Without it, a destination of "…/.staging-ab" would also accept
        // "…/.staging-abc/x".
        if (!fullDest.EndsWith(Path.DirectorySeparatorChar)) fullDest += Path.DirectorySeparatorChar;

        using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            // Entries whose full name ends in a separator have an empty Name. They create no file,
            // and their folders are made on demand below.
            if (string.IsNullOrEmpty(entry.Name)) continue; // directory entry
            var destPath = Path.GetFullPath(Path.Combine(fullDest, entry.FullName));
            // Path.GetFullPath has already collapsed ".." segments, so an entry like "../../x"
            // resolves outside fullDest and fails this ordinal prefix test.
            if (!destPath.StartsWith(fullDest, StringComparison.Ordinal))
                throw new InvalidDataException("zip_path_traversal: " + entry.FullName);

            var parent = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            // With overwrite on, a name that appears twice in the archive keeps the last entry's
            // contents.
            entry.ExtractToFile(destPath, overwrite: true);
        }
    }

    // ------------------------------------------------------------------
    // Private helpers
    // ------------------------------------------------------------------

    private void SaveRecord(InstalledWindowsAvatar record)
    {
        var list = LoadInstalled()
            .Where(x => !string.Equals(x.PackId, record.PackId, StringComparison.Ordinal))
            .ToList();
        // The latest install goes first, and any older record for the same pack is dropped, so
        // each PackId appears at most once.
        list.Insert(0, record);
        WriteIndex(list);
    }

    private void WriteIndex(List<InstalledWindowsAvatar> list)
    {
        Directory.CreateDirectory(_rootDir);
        var tmpIndex = _indexPath + ".tmp";
        File.WriteAllText(tmpIndex, JsonSerializer.Serialize(list, JsonOpts), Encoding.UTF8);
        // Writing to a temp file and then moving it over the index means a reader sees either the
        // old or the new full file, never a partial one.
        File.Move(tmpIndex, _indexPath, overwrite: true);
    }

    private static async Task<T?> SignedGetAsync<T>(
        HttpClient client, Uri relayBase, string path, IRequestSigner signer,
        CancellationToken ct) where T : class
    {
        var timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(relayBase, path));
        // Only the path is signed, with an empty body for GET. It must match the path sent in the
        // request exactly.
        req.Headers.TryAddWithoutValidation("Authorization",
            signer.Authorization("GET", path, timestampMs, []));
        using var resp = await client.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode) return null;
        var body = await resp.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize<T>(body, JsonOpts);
    }

    private static async Task<T?> SignedPostAsync<T>(
        HttpClient client, Uri relayBase, string path, object body,
        IRequestSigner signer, CancellationToken ct) where T : class
    {
        // The body is serialized once, so the signed bytes and the sent bytes are identical.
        // Serializing twice could sign different bytes than go out.
        var bodyBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, JsonOpts));
        var timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(relayBase, path))
        {
            Content = new ByteArrayContent(bodyBytes)
        };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        req.Headers.TryAddWithoutValidation("Authorization",
            signer.Authorization("POST", path, timestampMs, bodyBytes));
        using var resp = await client.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode) return null;
        var rbody = await resp.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize<T>(rbody, JsonOpts);
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}

/// <summary>
/// The server's skin pack manifest entry.
/// </summary>
public sealed record RemoteSkinPackManifestEntry(
    [property: JsonPropertyName("skinId")] string SkinId,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("bytes")] long Bytes,
    [property: JsonPropertyName("sha256")] string Sha256);

/// <summary>Locally installed skin pack record.</summary>
public sealed record InstalledSkinPack(
    [property: JsonPropertyName("skinId")] string SkinId,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("installedAtMs")] long InstalledAtMs);
