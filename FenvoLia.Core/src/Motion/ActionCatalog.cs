/*
 * Parses the action library JSON into ordered categories of actions and regroups those actions for
 * display. Parse is the entry point. GroupBy then works on the parsed Categories after an optional
 * device filter: it either keeps the category order or flattens All and buckets by one attribute.
 * Dimensions holds the same five labels that GroupBy's branches test.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenvoLia.Core.Motion;

/// <summary>动作库里的一个分类（名称 + 其下全部动作）。</summary>
public sealed record CatalogCategory(string Name, IReadOnlyList<CatalogAction> Actions);

/// <summary>
/// 动作库主表（动作库.json）C# 侧只读解析。
/// 反序列化约定：驼峰命名；写出时忽略 null。
/// </summary>
public sealed record ActionCatalog(IReadOnlyList<CatalogCategory> Categories)
{
    /// <summary>
    /// The camelCase policy maps JSON keys such as "categories" onto the PascalCase record
    /// properties. The null-ignoring rule applies only when writing, so it has no effect on Parse.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>解析 json 原文；结果为 null → 空目录（浏览器显示空表）。</summary>
    public static ActionCatalog Parse(string json)
        => JsonSerializer.Deserialize<ActionCatalog>(json, Json) ?? new ActionCatalog(Array.Empty<CatalogCategory>());

    /// <summary>全部动作（按分类顺序依次展开）。</summary>
    public IEnumerable<CatalogAction> All => Categories.SelectMany(c => c.Actions);

    /// <summary>状态维度 5 个分组。</summary>
    public static readonly IReadOnlyList<string> Dimensions = new[] { "分类", "地点", "功能", "谁触发", "版本" };

    /// <summary>顶部 3 个设备 tab（动作跨设备共用一份目录，选 tab 只是过滤）。</summary>
    public static readonly IReadOnlyList<string> DeviceTabs = new[] { "电脑", "iPhone", "手表" };

    /// <summary>按状态维度分组；device 非空则先按设备 tab 过滤。按分类分组时丢掉过滤后为空的分类；其余维度兜底打底（地点/功能/谁触发未标 → 「未标」）。</summary>
    public IReadOnlyList<(string Key, IReadOnlyList<CatalogAction> Items)> GroupBy(string dimension, string? device = null)
    {
        // A null device keeps every action; otherwise an action survives only when its On
        // collection contains the device string.
        bool Match(CatalogAction a) => device is null || a.On.Contains(device);
        // This branch keeps the category order from the JSON and drops any category left with no
        // actions, so an empty category disappears even without a device filter.
        if (dimension == "分类")
            return Categories.Select(c => (c.Name, (IReadOnlyList<CatalogAction>)c.Actions.Where(Match).ToList()))
                             .Where(g => g.Item2.Count > 0).ToList();
        // Groups come out in the order each key first occurs. A null Place, Function or Trigger
        // falls into the fallback key. A null Editions counts as present in every edition. An
        // unrecognised dimension yields one catch-all group, or no groups when nothing matched.
        return All.Where(Match)
            .GroupBy(a => dimension switch
            {
                "地点" => a.Place ?? "未标",
                "功能" => a.Function ?? "未标",
                "谁触发" => a.Trigger ?? "未标",
                "版本" => a.Editions is { StoreMac: false } ? "App Store 版 Mac 没有" : "各版都有",
                _ => "全部",
            })
            .Select(g => (g.Key, (IReadOnlyList<CatalogAction>)g.ToList()))
            .ToList();
    }
}
