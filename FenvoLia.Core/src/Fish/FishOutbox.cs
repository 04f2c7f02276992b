/*
 * Keeps unreported fish facts in a JSON file so they survive restarts until the caller removes
 * them. Each public operation rereads the whole file under a per-instance lock and drops facts
 * older than MaxAgeMs. When the contents change, it rewrites the file through a temporary copy.
 * Enqueue validates and deduplicates by Id before appending, PendingBatch hands out the first
 * facts in file order, and Remove deletes the ids the caller has finished with.
 */
using System.Text.Json;

namespace FenvoLia.Core.Fish;

/// <summary>本地小鱼干事实 outbox（JSON 文件持久化，幂等 id 去重）。</summary>
public sealed class FishOutbox
{
    /// <summary>保留期上限：超过 7 天未上报的事实丢弃。</summary>
    public const long MaxAgeMs = 604800000L;

    /// <summary>单批上限。</summary>
    public const int MaxBatchSize = 64;

    /// <summary>持久化条数上限（防无限增长）。</summary>
    public const int MaxStoredFacts = 512;

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly string _filePath;
    /// <summary>
    /// Serializes file access for this instance only; separate instances on the same path do not
    /// share it.
    /// </summary>
    private readonly object _gate = new();

    public FishOutbox(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>读取未确认事实（已剔除过期项）。</summary>
    public IReadOnlyList<FishFact> Load(long? nowMs = null)
    {
        var now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (_gate)
        {
            var list = ReadRaw();
            var pruned = PruneExpired(list, now);
            // The file is rewritten only when pruning removed something, so a plain read otherwise
            // does no write.
            if (pruned.Count != list.Count)
                WriteRaw(pruned);
            return pruned;
        }
    }

    /// <summary>加入 outbox；id 已存在则忽略（返回 false）。</summary>
    /// <param name="sleepStartHour">安静时段起 h（本地）。</param>
    /// <param name="sleepEndHour">安静时段结 h（不含）。</param>
    public bool Enqueue(FishFact fact, long? nowMs = null, int sleepStartHour = 22, int sleepEndHour = 8)
    {
        // These checks run before taking the lock, so rejected facts never touch the file.
        if (string.IsNullOrWhiteSpace(fact.Id)) return false;
        if (!FishRules.IsReportable(fact.K, fact.Src, fact.Dev)) return false;
        if (!FishRules.IsValidTimezoneOffset(fact.Tz)) return false;

        var now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (IsExpired(fact, now)) return false;
        // 不入队安静时段内的事实（跨午夜）。
        if (FishRules.IsInSleepHours(fact.At, fact.Tz, sleepStartHour, sleepEndHour)) return false;

        lock (_gate)
        {
            var list = PruneExpired(ReadRaw(), now);
            // A duplicate Id, compared ordinally, is rejected with the file left unchanged.
            if (list.Any(existing => existing.Id == fact.Id))
                return false;

            list.Add(fact);
            // Keeps the newest entries in insertion order: at 513 entries Skip(1) drops the first
            // stored fact.
            if (list.Count > MaxStoredFacts)
                list = list.Skip(list.Count - MaxStoredFacts).ToList();

            WriteRaw(list);
            return true;
        }
    }

    /// <summary>取出一批待上报（最多 <paramref name="limit"/> 条，满 64 即止）。</summary>
    public IReadOnlyList<FishFact> PendingBatch(int limit = MaxBatchSize, long? nowMs = null)
    {
        // A limit of 0 or below becomes 1, and anything above 64 becomes 64.
        var take = Math.Clamp(limit, 1, MaxBatchSize);
        var pending = Load(nowMs);
        return pending.Count <= take ? pending : pending.Take(take).ToList();
    }

    /// <summary>移除已收据或确认过期的事实。</summary>
    public void Remove(IEnumerable<string> ids, long? nowMs = null)
    {
        var idSet = new HashSet<string>(ids, StringComparer.Ordinal);
        // An empty id set returns before any file access.
        if (idSet.Count == 0) return;

        var now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (_gate)
        {
            // The file is rewritten even when no id matched, which also persists any expiry
            // pruning.
            var list = PruneExpired(ReadRaw(), now).Where(f => !idSet.Contains(f.Id)).ToList();
            WriteRaw(list);
        }
    }

    /// <summary>清空 outbox。</summary>
    public void Clear()
    {
        lock (_gate)
        {
            // Only the main file is deleted; a later ReadRaw then returns an empty list.
            if (File.Exists(_filePath))
                File.Delete(_filePath);
        }
    }

    private static bool IsExpired(FishFact fact, long nowMs) => nowMs - fact.At > MaxAgeMs;

    private static List<FishFact> PruneExpired(List<FishFact> list, long nowMs) =>
        list.Where(f => !IsExpired(f, nowMs)).ToList();

    private List<FishFact> ReadRaw()
    {
        if (!File.Exists(_filePath))
            return new List<FishFact>();

        // Only JSON errors are absorbed here, so I/O exceptions reach the caller; a file holding
        // JSON null also counts as empty.
        try
        {
            var text = File.ReadAllText(_filePath);
            // A corrupt file counts as empty; the next write replaces it and its
            // old contents are lost.
            return JsonSerializer.Deserialize<List<FishFact>>(text, Json) ?? new List<FishFact>();
        }
        catch (JsonException)
        {
            return new List<FishFact>();
        }
    }

    private void WriteRaw(List<FishFact> list)
    {
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // The full content lands in the temp file before the move replaces the target, so a write
        // that fails midway leaves the previous file in place.
        var tmp = _filePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(list, Json));
        File.Move(tmp, _filePath, overwrite: true);
    }
}
