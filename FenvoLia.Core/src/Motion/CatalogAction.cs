namespace FenvoLia.Core.Motion;

/// <summary>动作库里的一个动作（动作库.json 的一行）。</summary>
public sealed record CatalogAction(
    string Id,
    string Name,
    IReadOnlyList<string> On,
    string? Scene = null,
    string? When = null,
    string? Place = null,
    string? Function = null,
    string? Trigger = null,
    string? Clip = null,
    string? Page = null,
    string? Win = null,
    string? Manual = null,
    CatalogEditions? Editions = null);

/// <summary>Which builds carry the action; <c>StoreMac</c> false means the App Store Mac build lacks it.</summary>
public sealed record CatalogEditions(bool StoreMac = true);
