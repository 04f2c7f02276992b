/*
 * Defines an immutable scoring fact that serializes under short JSON keys. Its factory builds a
 * Windows idle-break stand fact with a new GUID, the Unix time in milliseconds and a normalized
 * offset.
 */
using System.Text.Json.Serialization;

namespace FenvoLia.Core.Fish;

/// <summary>
/// 唤鱼一条原始得分凭证（algorithm §8.1）.
/// 不可变、可规范化序列化（JSON 短键）。
/// </summary>
public sealed record FishFact(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("k")] string K,
    [property: JsonPropertyName("src")] string Src,
    [property: JsonPropertyName("dev")] string Dev,
    [property: JsonPropertyName("at")] long At,
    [property: JsonPropertyName("tz")] int Tz)
{
    /// <summary>生成一条 Windows 端空闲休息（idleBreak）立姿 fact；不传时间则取当前时间。</summary>
    public static FishFact CreateWindowsIdleBreak(DateTimeOffset? at = null)
    {
        var atTime = at ?? DateTimeOffset.Now;
        // The offset is snapped to a 15-minute step, so Tz can differ from the real offset. A raw
        // 20 000 s is stored as 19 800.
        var tz = FishRules.NormalizeTimezoneOffset((int)atTime.Offset.TotalSeconds);
        return new FishFact(
            Id: Guid.NewGuid().ToString("D"),
            K: FishRules.KindStand,
            Src: FishRules.SourceIdleBreak,
            Dev: FishRules.DeviceWindows,
            At: atTime.ToUnixTimeMilliseconds(),
            Tz: tz);
    }
}
