using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenvoLia.Core.Presence;

/// <summary>
/// The last reconciled presence (state and device list) kept on disk, so the pet's place survives a
/// restart before the relay answers. An empty path means no persistent cache: every call is a no-op.
/// </summary>
public static class PresenceLocalCache
{
    /// <summary>A snapshot older than 7 days is no longer a useful warm start and is ignored.</summary>
    public const long MaxAgeMs = 7L * 24 * 60 * 60 * 1000;

    public sealed record Snapshot(
        [property: JsonPropertyName("savedAt")] long SavedAt,
        [property: JsonPropertyName("state")] PetState State,
        [property: JsonPropertyName("devices")] IReadOnlyList<RegisteredDevice> Devices);

    private static readonly object Gate = new();

    /// <summary>The cached snapshot for this device, or null when absent, unreadable, stale or another pairing's.</summary>
    public static Snapshot? Load(string path, string deviceId, long nowMs)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            string text;
            lock (Gate)
            {
                if (!File.Exists(path)) return null;
                text = File.ReadAllText(path);
            }
            var snap = JsonSerializer.Deserialize<Snapshot>(text, PetState.Json);
            if (snap?.State is null || nowMs - snap.SavedAt > MaxAgeMs) return null;
            var devices = snap.Devices ?? Array.Empty<RegisteredDevice>();
            // A manifest that does not list this device was saved under another pairing.
            if (devices.Count > 0 && !devices.Any(d => d.DeviceId == deviceId)) return null;
            return snap with { Devices = devices };
        }
        catch (Exception) { return null; }
    }

    /// <summary>Writes the snapshot through a temp file, so a crash mid-write leaves the old file whole.</summary>
    public static void Save(string path, PetState state, IReadOnlyList<RegisteredDevice> devices, long nowMs)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            lock (Gate)
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(new Snapshot(nowMs, state, devices), PetState.Json));
                File.Move(tmp, path, overwrite: true);
            }
        }
        // Best effort: a failed write only costs the warm start.
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public static void Clear(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try { lock (Gate) { if (File.Exists(path)) File.Delete(path); } }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
