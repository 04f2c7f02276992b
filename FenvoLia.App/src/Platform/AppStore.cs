using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using FenvoLia.Core.Identity;
using FenvoLia.Core.Storage;
using ProtectedData = System.Security.Cryptography.ProtectedData;

namespace FenvoLia.App.Platform;

/// <summary>
/// This device's persistent identity: a random device id plus a device keypair, with the secret
/// sealed to the Windows data-protection scope of the current user. Persists across launches; the
/// identity exists from first install, not first pair. Stored under
/// <c>%LOCALAPPDATA%\SnugbyData</c> (formerly <c>Snugby</c>, migrated once — see
/// <see cref="LegacyDataMigration"/>); <see cref="Dir"/> is test-overridable so the integration
/// tests never touch real data.
/// </summary>
internal sealed class AppStore
{
    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// The default data folder name. Continuity — Win's existing user data lives here already;
    /// the shared (Core) default must not move an existing install's data.
    /// </summary>
    public static string DefaultDir { get; } = System.IO.Path.Combine(LocalAppData, "SnugbyData");

    /// <summary>The pre-rename folder, migrated from once on first launch (never overwrites).</summary>
    public static string LegacyDir { get; } = System.IO.Path.Combine(LocalAppData, "Snugby");

    public static string Dir { get; set; } = DefaultDir;

    /// <summary>
    /// One-time rename migration: copy <see cref="LegacyDir"/> into
    /// <see cref="Dir"/> iff that is still empty and the legacy folder has content.
    /// </summary>
    /// <remarks>
    /// Only runs when <see cref="Dir"/> is unchanged from <see cref="DefaultDir"/> — a test or caller
    /// that points the app at its own data folder must never have real data pulled (or pushed)
    /// behind its back. Outcome logged via <see cref="ProbeLog"/>; a <c>Failed</c> result falls back
    /// to the legacy folder when it exists.
    /// Call once, at startup, before <see cref="Load"/>.
    /// </remarks>
    public static void MigrateLegacyDataIfNeeded()
    {
        // The comparison ignores case because Windows paths are case-insensitive; an override that
        // differs only in case still counts as the default.
        if (!string.Equals(Dir, DefaultDir, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var outcome = LegacyDataMigration.MigrateIfNeeded(LegacyDir, DefaultDir);
        ProbeLog.Write($"data-dir migrate result={outcome.Result} copied={outcome.CopiedFiles} errors={outcome.Errors.Count}");
        // At most five errors are logged so a large failed copy doesn't flood the probe log; the
        // full count is already in the summary line.
        foreach (var err in outcome.Errors.Take(5))
        {
            ProbeLog.Write("data-dir migrate error: " + err);
        }

        // Failed leaves the legacy folder in place; keep reading from it so
        // identity + recovery phrase + stored contacts all still resolve.
        if (outcome.Result == LegacyDataMigration.MigrationResult.Failed && Directory.Exists(LegacyDir))
        {
            // Only the Failed outcome with the legacy folder still present redirects Dir; every
            // later path (device.json, device.key, standalone.key) then resolves under the legacy
            // folder for this process.
            Dir = LegacyDir;
        }
    }

    private static string DevicePath => Path.Combine(Dir, "device.json");
    private static string KeyPath => Path.Combine(Dir, "device.key");

    private static readonly byte[] Entropy = "snugby-device-key-v1"u8.ToArray();

    /// <summary>
    /// DPAPI entropy for the standalone identity-only keypair file — a DIFFERENT file from the
    /// paired <see cref="KeyPath"/> key, with its own entropy.
    /// </summary>
    private static readonly byte[] StandaloneEntropy = "snugby-standalone-identity-v1"u8.ToArray();
    private static string StandaloneKeyPath => Path.Combine(Dir, "standalone.key");

    public string DeviceId { get; }
    public string? Owner { get; private set; }
    public DeviceKey Key { get; private set; }
    public bool Paired => Owner is not null;
    public bool HasStandaloneIdentity => File.Exists(StandaloneKeyPath);

    private AppStore(string deviceId, string? owner, DeviceKey key)
    {
        DeviceId = deviceId;
        Owner = owner;
        Key = key;
    }

    public static AppStore Load()
    {
        // The folder must exist before Save or NewKey write into it.
        Directory.CreateDirectory(Dir);

        DeviceFile? file = null;
        if (File.Exists(DevicePath))
        {
            // A corrupt device.json is swallowed here and leaves file null, which Load treats the
            // same as a first launch.
            try { file = JsonSerializer.Deserialize<DeviceFile>(File.ReadAllText(DevicePath)); }
            catch (JsonException) { }
        }

        var key = LoadKey();
        // Any of a missing or unreadable key, an unparsable device.json or an empty id discards
        // both the id and the owner and mints a fresh unpaired identity, because an id without its
        // key (or a key without its id) can't be reused as a pair.
        var store = key is null || file is null || string.IsNullOrEmpty(file.DeviceId)
            ? new AppStore("win-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(), null, NewKey())
            : new AppStore(file.DeviceId, file.Owner, key);

        // Saving on every load writes a freshly minted id to disk at once, so the identity exists
        // from first launch even if the user never pairs.
        store.Save();
        return store;
    }

    /// <summary>Discard any key never trusted by a household. Safe before pairing because no household has seen the old key.</summary>
    public void RotateKeyIfUnpaired()
    {
        if (Paired)
        {
            return;
        }

        // NewKey overwrites device.key immediately, so the previous unpaired key is gone once this
        // returns.
        Key = NewKey();
    }

    public void SetOwner(string? owner)
    {
        Owner = owner;
        Save();
    }

    /// <summary>
    /// Loads the standalone identity-only keypair from <see cref="StandaloneKeyPath"/>, or
    /// <c>null</c> when none exists or the sealed bytes fail to unseal/parse — deliberately no
    /// fallback to <see cref="Key"/>/<see cref="KeyPath"/> here: this file is always distinct from
    /// the paired key.
    /// </summary>
    public MochiIdentity? TryLoadStandaloneIdentity()
    {
        if (!File.Exists(StandaloneKeyPath))
        {
            return null;
        }

        try
        {
            var sealedBytes = File.ReadAllBytes(StandaloneKeyPath);
            var opened = ProtectedData.Unprotect(sealedBytes, StandaloneEntropy, DataProtectionScope.CurrentUser);
            // The sealed payload is exactly 32 bytes of sign seed followed by 32 bytes of box
            // secret, so any other length is treated as no identity rather than a partial key.
            if (opened.Length != 64)
            {
                return null;
            }

            // The split mirrors the write order in GetOrCreateStandaloneIdentity: bytes 0..31 are
            // the sign seed and 32..63 the box secret.
            return new MochiIdentity(opened[..32], opened[32..]);
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (IOException)
        {
            // Unreadable file: treat as absent rather than bubbling up as an unhandled app exception.
            return null;
        }
    }

    /// <summary>
    /// Loads the standalone keypair, generating and sealing a new one on first call —
    /// idempotent: a later call returns the SAME persisted bytes, never regenerating.
    /// </summary>
    public MochiIdentity GetOrCreateStandaloneIdentity()
    {
        var existing = TryLoadStandaloneIdentity();
        if (existing is not null)
        {
            return existing;
        }

        Directory.CreateDirectory(Dir);
        var fresh = MochiIdentity.Generate();

        // Concatenate SignSeed ‖ BoxSecret as ONE sealed fixed file.
        var plain = new byte[64];
        Buffer.BlockCopy(fresh.SignSeed, 0, plain, 0, 32);
        Buffer.BlockCopy(fresh.BoxSecret, 0, plain, 32, 32);
        // Sealing uses CurrentUser scope with its own entropy, so this file only unseals for the
        // same Windows user and can't be opened with the device-key entropy.
        File.WriteAllBytes(StandaloneKeyPath, ProtectedData.Protect(plain, StandaloneEntropy, DataProtectionScope.CurrentUser));
        return fresh;
    }

    /// <summary>Deletes the sealed standalone keypair file, if present; best-effort. After this
    /// the next standalone launch mints a brand-new identity, while the paired key in
    /// <see cref="Key"/>/<see cref="KeyPath"/> is never read nor written here.</summary>
    public void DeleteStandaloneIdentity()
    {
        try
        {
            if (File.Exists(StandaloneKeyPath))
            {
                File.Delete(StandaloneKeyPath);
            }
        }
        catch (IOException)
        {
            // Best-effort: a stale sealed file only keeps an existing identity.
        }
    }

    private static DeviceKey? LoadKey()
    {
        if (!File.Exists(KeyPath))
        {
            return null;
        }

        try
        {
            var seed = ProtectedData.Unprotect(File.ReadAllBytes(KeyPath), Entropy, DataProtectionScope.CurrentUser);
            // A seed of any length other than 32 is treated like a missing key, which makes Load
            // mint a new device id.
            return seed.Length == 32 ? new DeviceKey(seed) : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private static DeviceKey NewKey()
    {
        var key = DeviceKey.Generate();
        File.WriteAllBytes(KeyPath, ProtectedData.Protect(key.Seed, Entropy, DataProtectionScope.CurrentUser));
        return key;
    }

    private void Save() =>
        File.WriteAllText(DevicePath, JsonSerializer.Serialize(new DeviceFile(DeviceId, Owner)));

    private sealed record DeviceFile(string DeviceId, string? Owner);
}

internal sealed record AppUpdateStatus(
    AppUpdateStateKind Kind,
    string? TargetVersion = null,
    string? Summary = null,
    string? DownloadUrl = null,
    string? ReleaseNotesUrl = null,
    bool ForceUpdate = false,
    int? DownloadPercent = null);
