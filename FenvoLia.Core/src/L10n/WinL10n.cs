/*
 * Looks up localized strings in an embedded JSON table keyed first by string key and then by
 * language code, loaded once on first use. The language comes from an explicit argument, else the
 * AsyncLocal override, the process-wide override, or CurrentUICulture. Every path is reduced to
 * one of the supported codes through an exact-match fast path, a bounded cache and a slow parser.
 * Get falls back to English, then Simplified Chinese, then the key itself.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Threading;

namespace FenvoLia.Core.L10n;

/// <summary>
/// L10n.Get(key) —— 内嵌 JSON 键表（FenvoLia.Core.L10n.WinL10n.json）。
/// 语言代码为 BCP-47：zh-Hans/zh-Hant/zh-HK/en/ja/ko 等，共 14 种（见 SupportedLanguages）。
/// </summary>
public static class WinL10n
{
    /// <summary>
    /// These are the codes the normalizer can return and the codes the table is looked up by.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedLanguages =
    [
        "zh-Hans", "zh-Hant", "zh-HK", "en", "ja", "ko", "de", "fr", "es", "pt-BR",
        "it", "ru", "id", "ar",
    ];

    /// <summary>
    /// Lazy defers the resource read until first access and by default runs LoadTable only once
    /// across threads.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>> Table =
        new(LoadTable);

    // 异步上下文级语言覆盖：不改系统 CurrentUICulture。
    private static readonly AsyncLocal<string?> OverrideSlot = new();

    // 进程级语言覆盖。
    // public setter 轻量归一化并存储；ResolveLanguage 的热路径只读内存字段。
    // ProcessDefaultOverride = null 恢复系统语言。AsyncLocal 的 LanguageOverride 优先级更高。
    private static volatile string? _processDefaultOverride;

    private const int MaxNormalizedTagCacheEntries = 256;
    // 缓存慢路径的归一化结果，避免每次都触发 ToLower / Split / 字符串匹配；
    // 上限防止任意输入把缓存撑爆，满后不再新增。
    private static readonly ConcurrentDictionary<string, string> NormalizedTagCache =
        new(StringComparer.Ordinal);

    /// <summary>进程级语言偏好覆盖；
    /// null、空白或 "system" 回退系统 CurrentUICulture，其余值归一化后存储。
    /// AsyncLocal 的请求级覆盖优先于这里。</summary>
    public static string? ProcessDefaultOverride
    {
        get => _processDefaultOverride;
        set
        {
            // "system" is matched case-insensitively. Any other value is normalized, so an unknown
            // tag such as "xx" stores "en", not null.
            var trimmed = string.IsNullOrWhiteSpace(value) || string.Equals(value, "system", StringComparison.OrdinalIgnoreCase)
                ? null
                : NormalizeLanguageTag(value);
            _processDefaultOverride = trimmed;
        }
    }

    /// <summary>归一化后语言码的本地语言名；未知语言回退 "English"。</summary>
    public static string NativeLanguageName(string code) => NormalizeLanguageTag(code) switch
    {
        "zh-Hans" => "简体中文",
        "zh-Hant" => "繁體中文（台灣）",
        "zh-HK" => "繁體中文（香港）",
        "en" => "English",
        "ja" => "日本語",
        "ko" => "한국어",
        "de" => "Deutsch",
        "fr" => "Français",
        "es" => "Español",
        "pt-BR" => "Português (Brasil)",
        "it" => "Italiano",
        "ru" => "Русский",
        "id" => "Bahasa Indonesia",
        "ar" => "العربية",
        _ => "English",
    };

    /// <summary>请求级语言覆盖（AsyncLocal，异步安全）。
    /// 原样存储，ResolveLanguage 读取时归一化；null 或空白回退进程级偏好 / 系统语言。</summary>
    public static string? LanguageOverride
    {
        get => OverrideSlot.Value;
        set => OverrideSlot.Value = value;
    }

    /// <summary>内置键表的全部 key（只读视图）。</summary>
    public static IReadOnlyCollection<string> AllKeys => [.. Table.Value.Keys];

    /// <summary>将 BCP-47 标签规范化到受支持的 14 种语言码；
    /// 空白输入与未知语言返回 "en"。
    /// 结果缓存：见 NormalizedTagCache。</summary>
    public static string NormalizeLanguageTag(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return "en";
        // fast-path: 已经规范的输入直接返回
        switch (tag)
        {
            case "zh-Hans":
            case "zh-Hant":
            case "zh-HK":
            case "pt-BR":
            case "en" or "ja" or "ko" or "de" or "fr" or "ar" or "es" or "it" or "ru" or "id":
                return tag;
        }
        // 命中既有规范化结果则直接返回（线程安全：ConcurrentDictionary）
        if (NormalizedTagCache.TryGetValue(tag, out var cached)) return cached;
        // 慢路径: 大小写/分隔符/区域后缀的完整映射
        var normalized = NormalizeLanguageTagSlow(tag);
        // 上限防 DoS：缓存满后不再新增
        if (NormalizedTagCache.Count < MaxNormalizedTagCacheEntries)
            NormalizedTagCache.TryAdd(tag, normalized);
        return normalized;
    }

    /// <summary>不命中 fast-path 时的规范化路径：基于 Split 的语义映射。
    /// 前置条件：tag 非空、非空白。</summary>
    private static string NormalizeLanguageTagSlow(string tag)
    {
        // Both '-' and '_' separate subtags; for example "zh_TW" splits into "zh" and "TW".
        var parts = tag.Trim().Split(['-', '_'], StringSplitOptions.RemoveEmptyEntries);
        // Input made only of separators, such as "--", leaves no parts.
        if (parts.Length == 0) return "en";
        var head = parts[0].ToLowerInvariant();
        if (head == "zh")
        {
            bool hasHans = false, hasHant = false, hasHK = false, hasTW = false;
            for (var i = 1; i < parts.Length; i++)
            {
                switch (parts[i].ToLowerInvariant())
                {
                    case "hans" or "chs":
                        hasHans = true;
                        break;
                    case "hant" or "cht":
                        hasHant = true;
                        break;
                    case "hk" or "mo":
                        hasHK = true;
                        break;
                    case "tw":
                        hasTW = true;
                        break;
                }
            }
            // Hans wins over any other subtag. "zh-Hant-HK" gives zh-HK, "zh-MO" gives zh-HK,
            // "zh-TW" gives zh-Hant, and "zh-CN" falls through to zh-Hans.
            if (hasHans) return "zh-Hans";
            if (hasHant) return hasHK ? "zh-HK" : "zh-Hant";
            if (hasHK) return "zh-HK";
            if (hasTW) return "zh-Hant";
            return "zh-Hans"; // 兜底
        }
        // Any Portuguese region, for example "pt-PT", maps to pt-BR.
        return head switch
        {
            "pt" => "pt-BR",
            "ja" or "ko" or "de" or "fr" or "es" or "en" or "it" or "id" or "ru" or "ar" => head,
            _ => "en",
        };
    }

    /// <summary>解析应用当前语言。
    /// 指定 culture 时直接按其名称归一化；否则依次取
    /// LanguageOverride（AsyncLocal，非空白时归一化）→
    /// ProcessDefaultOverride（进程级偏好，非 null 时）→
    /// CurrentUICulture 兜底。</summary>
    public static string ResolveLanguage(CultureInfo? culture = null)
    {
        if (culture is null)
        {
            // The async override is stored raw and normalized on each read, which leans on the tag
            // cache.
            var asyncLocalRaw = OverrideSlot.Value;
            if (!string.IsNullOrWhiteSpace(asyncLocalRaw))
                return NormalizeLanguageTag(asyncLocalRaw);
            var global = _processDefaultOverride;
            // The process override was normalized when it was set, so it is returned without more
            // work.
            if (global is not null) return global;
        }
        // The invariant culture has an empty Name, which resolves to "en".
        return NormalizeLanguageTag((culture ?? CultureInfo.CurrentUICulture).Name);
    }

    /// <summary>当前语言是否为 RTL（阿拉伯语）。</summary>
    public static bool IsRightToLeft(string? lang = null)
        => (string.IsNullOrWhiteSpace(lang) ? ResolveLanguage() : NormalizeLanguageTag(lang)) == "ar";

    public static string Get(string key, string? lang = null)
    {
        var l = string.IsNullOrWhiteSpace(lang) ? ResolveLanguage() : NormalizeLanguageTag(lang);
        if (Table.Value.TryGetValue(key, out var translations))
        {
            // Empty strings in the table count as missing and fall through to the next fallback.
            if (translations.TryGetValue(l, out var text) && !string.IsNullOrEmpty(text))
                return text;
            if (translations.TryGetValue("en", out var english) && !string.IsNullOrEmpty(english))
                return english;
            if (translations.TryGetValue("zh-Hans", out var schinese) && !string.IsNullOrEmpty(schinese))
                return schinese;
        }
        // Returning the key itself means an unknown key shows its name instead of throwing.
        return key;
    }

    /// <summary>
    /// The text comes from the resolved language, while numbers and dates use CurrentCulture. An
    /// argument count that does not fit the placeholders makes string.Format throw.
    /// </summary>
    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>以指定目标语言格式化，数字格式用 InvariantCulture
    /// （不受系统地区影响）。</summary>
    public static string FormatFor(string lang, string key, params object[] args)
        => string.Format(CultureInfo.InvariantCulture, Get(key, lang), args);

    /// <summary>指定语言的原始字符串（不回退）。</summary>
    public static bool TryGetRaw(string key, string lang, out string value)
    {
        // lang is not normalized here, so it must be an exact table code such as "zh-Hans".
        value = string.Empty;
        if (Table.Value.TryGetValue(key, out var translations)
            && translations.TryGetValue(lang, out var text) && !string.IsNullOrEmpty(text))
        {
            value = text; return true;
        }
        return false;
    }

    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> LoadTable()
    {
        const string manifestName = "FenvoLia.Core.L10n.WinL10n.json";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(manifestName)
                           ?? throw new InvalidOperationException($"Missing embedded localization resource: {manifestName}");
        // A JSON literal null yields an empty table instead of failing.
        var raw = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream) ?? [];
        // 外层 Dictionary 用 IReadOnlyDictionary 表面封死 set，防止下游误改；内层同上。
        var outer = new Dictionary<string, IReadOnlyDictionary<string, string>>(raw.Count, StringComparer.Ordinal);
        // Keys and language codes are compared ordinally, so lookups are case-sensitive.
        foreach (var (key, inner) in raw) outer[key] = inner;
        return outer;
    }
}
