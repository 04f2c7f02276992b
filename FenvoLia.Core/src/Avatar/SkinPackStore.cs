/*
 * Installs versioned skin packs from zip archives into Skins/<key>/v<version> under a data
 * directory, and keeps an installed.json index holding one record per skin.
 * DownloadAndInstallAsync streams an HTTPS download to a temporary zip and passes it to
 * InstallZip. InstallZip checks the zip's size and SHA-256, extracts it into a staging folder,
 * requires clips.json, moves the staging folder into place and then rewrites the index through
 * SaveRecord. LoadInstalled reads the index and drops records whose version folder is gone.
 * ClipsDirectoryForSkin uses it to find the newest installed folder that holds clips.json.
 */
using System.Net.Http;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenvoLia.Core.Avatar;

public sealed class SkinPackStore
{
    private readonly string _rootDir;
    private readonly string _indexPath;
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    public SkinPackStore(string dataDir)
    {
        _rootDir = Path.Combine(dataDir, "Skins");
        _indexPath = Path.Combine(_rootDir, "installed.json");
    }

    /// <summary>
    /// Maps an id to a folder-name key. It trims and lowercases the id, keeps a-z, 0-9, '_' and
    /// '-', turns '.' into '_' and drops every other character. For example, " My.Skin!" becomes
    /// "my_skin". An id with no kept characters yields an empty string, which InstallZip rejects.
    /// </summary>
    public static string SanitizeSkinKey(string skinId)
    {
        var trimmed = skinId.Trim().ToLowerInvariant();
        var sb = new StringBuilder(trimmed.Length);
        foreach (var ch in trimmed)
        {
            if (ch is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-')
                sb.Append(ch);
            else if (ch is '.')
                sb.Append('_');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Callers pass the raw id and it is sanitized here, so ids that differ only in dropped
    /// characters share a folder.
    /// </summary>
    public string PackVersionDir(string skinId, int version)
        => Path.Combine(_rootDir, SanitizeSkinKey(skinId), $"v{version}");

    public IReadOnlyList<InstalledSkinPack> LoadInstalled()
    {
        if (!File.Exists(_indexPath)) return [];
        try
        {
            var json = File.ReadAllText(_indexPath);
            var list = JsonSerializer.Deserialize<List<InstalledSkinPack>>(json, JsonOpts) ?? [];
            // Keeps only records whose version folder still exists, so folders deleted outside
            // this class drop out without the index being rewritten.
            return list.Where(item => Directory.Exists(PackVersionDir(item.SkinId, item.Version))).ToList();
        }
        catch (Exception)
        {
            // Any read or parse failure reads as an empty index, and a later SaveRecord then
            // writes a list holding only its own record.
            return [];
        }
    }

    public string? ClipsDirectoryForSkin(string? skinId)
    {
        if (string.IsNullOrWhiteSpace(skinId)) return null;
        // Ids match case-insensitively and the highest version wins. SaveRecord keeps one record
        // per id, so the ordering only matters for an index that holds duplicates.
        var item = LoadInstalled()
            .Where(x => string.Equals(x.SkinId, skinId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Version)
            .FirstOrDefault();
        if (item is null) return null;
        var dir = PackVersionDir(item.SkinId, item.Version);
        // Returns null rather than a folder that lacks clips.json.
        return File.Exists(Path.Combine(dir, "clips.json")) ? dir : null;
    }

    public InstalledSkinPack InstallZip(
        string skinId,
        int version,
        string zipPath,
        long expectedBytes,
        string expectedSha256,
        long? nowMs = null)
    {
        // Rejects ids that sanitize to nothing, such as "@!", since they would give no per-skin
        // folder.
        if (string.IsNullOrWhiteSpace(SanitizeSkinKey(skinId)))
            throw new ArgumentException("invalid_skin_id", nameof(skinId));
        if (version < 1) throw new ArgumentOutOfRangeException(nameof(version));
        if (!File.Exists(zipPath)) throw new FileNotFoundException("zip_missing", zipPath);
        // The hash is checked before anything is created, so an archive that fails the check
        // leaves the disk untouched.
        VerifyHash(zipPath, expectedBytes, expectedSha256);
        var packDir = PackVersionDir(skinId, version);
        // The random staging name keeps a half-extracted pack from ever appearing as v<version>.
        // Sitting under the same skin folder keeps it on the same volume, which Directory.Move
        // needs.
        var staging = Path.Combine(_rootDir, SanitizeSkinKey(skinId), $".staging-{Guid.NewGuid():N}");
        Directory.CreateDirectory(staging);
        try
        {
            // Extraction throws on an entry that escapes staging; the catch below then removes the
            // staging folder and rethrows.
            ExtractSafely(zipPath, staging);
            if (!File.Exists(Path.Combine(staging, "clips.json")))
                throw new InvalidDataException("clips_json_missing");
            // Directory.Move fails if the destination exists, so an existing install of this
            // version is deleted first.
            if (Directory.Exists(packDir)) Directory.Delete(packDir, recursive: true);
            Directory.Move(staging, packDir);
        }
        catch
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            throw;
        }
        // The record is saved only after the folder has moved into place. nowMs fixes the
        // timestamp when given; otherwise the current UTC Unix milliseconds are used.
        var record = new InstalledSkinPack(skinId, version, nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        SaveRecord(record);
        return record;
    }

    /// <summary>通过 HTTPS 下载到临时 zip，校验后经 InstallZip 安装；最终清理临时文件。</summary>
    public async Task<InstalledSkinPack> DownloadAndInstallAsync(
        RemoteSkinPackManifestEntry entry,
        HttpClient? http = null,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // Only absolute https URLs are accepted; anything else throws before a client is created
        // or a file is written.
        if (!Uri.TryCreate(entry.Url, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("invalid_pack_url", nameof(entry));
        // A client is created, and disposed, only when the caller passes none; a client passed in
        // by the caller is left open.
        using var ownedHttp = http is null ? new HttpClient { Timeout = TimeSpan.FromMinutes(5) } : null;
        var client = http ?? ownedHttp!;
        Directory.CreateDirectory(_rootDir);
        // The temp zip gets a random name under the Skins root and is deleted in finally, whether
        // the install succeeds, fails or is cancelled.
        var tmpZip = Path.Combine(_rootDir, $".dl-{Guid.NewGuid():N}.zip");
        try
        {
            // ResponseHeadersRead lets the body be copied in 64 KB chunks rather than buffered
            // whole in memory.
            using var resp = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            // The server's Content-Length is used when present, otherwise the manifest's byte
            // count. For example, 32768 of 131072 bytes reports 0.25, and the clamp holds a longer
            // body at 1.
            var total = resp.Content.Headers.ContentLength ?? entry.Bytes;
            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = File.Create(tmpZip))
            {
                var buf = new byte[65536];
                long copied = 0;
                int read;
                while ((read = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, read), ct);
                    copied += read;
                    if (total > 0)
                        progress?.Report(Math.Clamp((double)copied / total, 0, 1));
                }
            }
            // The using blocks close both streams before InstallZip reads the file. The zip is
            // verified against the manifest's size and hash, not the header length.
            return InstallZip(entry.SkinId, entry.Version, tmpZip, entry.Bytes, entry.Sha256);
        }
        finally
        {
            // Delete failures are swallowed so they cannot replace the install result or its
            // exception.
            if (File.Exists(tmpZip)) { try { File.Delete(tmpZip); } catch (Exception) { } }
        }
    }

    private static void VerifyHash(string path, long expectedBytes, string expectedSha256)
    {
        var fi = new FileInfo(path);
        // An expectedBytes of zero or less skips the size check; the hash is checked in every
        // case.
        if (expectedBytes > 0 && fi.Length != expectedBytes)
            throw new InvalidDataException($"size_mismatch:{fi.Length}!={expectedBytes}");
        using var fs = File.OpenRead(path);
        // Both sides are compared as lowercase hex, with the expected value trimmed, so case and
        // surrounding whitespace in the manifest don't matter.
        var hash = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        if (!string.Equals(hash, expectedSha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
            throw new InvalidDataException("sha256_mismatch");
    }

    private static void ExtractSafely(string zipPath, string destDir)
    {
        var fullDest = Path.GetFullPath(destDir);
        // The trailing separator makes the prefix check reject sibling folders whose names merely
        // start with the destination name.
        if (!fullDest.EndsWith(Path.DirectorySeparatorChar)) fullDest += Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            // Entries with an empty Name are directory entries. They are skipped, and folders are
            // created from the file paths instead.
            if (string.IsNullOrEmpty(entry.Name)) continue;
            var target = Path.GetFullPath(Path.Combine(fullDest, entry.FullName));
            // Entries such as ../x or absolute paths resolve outside the destination and fail the
            // whole extraction.
            if (!target.StartsWith(fullDest, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("zip_slip:" + entry.FullName);
            var parent = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);
            // Overwrite lets a later duplicate entry replace an earlier one.
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    private void SaveRecord(InstalledSkinPack record)
    {
        Directory.CreateDirectory(_rootDir);
        // Drops any record with the same id (case-insensitive), so installing a new version
        // replaces the old record. Records that LoadInstalled filtered out also vanish from the
        // file.
        var list = LoadInstalled().Where(x => !string.Equals(x.SkinId, record.SkinId, StringComparison.OrdinalIgnoreCase)).ToList();
        list.Add(record);
        // Writing to a random temp file and then moving it over the index means a failed write
        // leaves the existing index in place.
        var tmp = $"{_indexPath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(list, JsonOpts));
        File.Move(tmp, _indexPath, overwrite: true);
    }
}
