/*
 * Models one fish event's progress as read from JSON and turns it into display text. Status flags
 * are derived from Kind, Status, Claimed and the day counts, alongside a date range label,
 * localized titles, status and reward strings, and a display order. FishEventFormatting reads only
 * the record's properties and derived flags, so both the status label and the sort order depend on
 * how IsActive, IsCompleted and the other predicates resolve. Localized text comes from WinL10n; a
 * blank language is routed to the formatting overloads that take no language.
 */
using System.Text.Json.Serialization;
using FenvoLia.Core.Desk;
using FenvoLia.Core.L10n;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenvoLia.Core.Fish;

/// <summary>Preset CDN event name keys + calendar date range + localized item names (iOS FishEventsView).</summary>
public sealed record FishEventProgress(
    string Id = "",
    string? Kind = null,
    string? Title = null,
    string? RewardItem = null,
    int? RewardFish = null,
    int? FallbackFish = null,
    int ProgressDays = 0,
    int TargetDays = 7,
    string? StartDay = null,
    string? EndDay = null,
    string? Status = null,
    bool Claimed = false)
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = Id;

    [JsonPropertyName("kind")]
    public string? Kind { get; init; } = Kind;

    [JsonPropertyName("title")]
    public string? Title { get; init; } = Title;

    [JsonPropertyName("rewardItem")]
    public string? RewardItem { get; init; } = RewardItem;

    [JsonPropertyName("rewardFish")]
    public int? RewardFish { get; init; } = RewardFish;

    [JsonPropertyName("fallbackFish")]
    public int? FallbackFish { get; init; } = FallbackFish;

    [JsonPropertyName("progressDays")]
    public int ProgressDays { get; init; } = ProgressDays;

    /// <summary>
    /// Defaults to 7 when the JSON omits it; a value of 0 or below turns off the day-count rule in
    /// IsCompleted.
    /// </summary>
    [JsonPropertyName("targetDays")]
    public int TargetDays { get; init; } = TargetDays;

    [JsonPropertyName("startDay")]
    public string? StartDay { get; init; } = StartDay;

    [JsonPropertyName("endDay")]
    public string? EndDay { get; init; } = EndDay;

    /// <summary>active | upcoming | expired | completed | unavailable</summary>
    [JsonPropertyName("status")]
    public string? Status { get; init; } = Status;

    [JsonPropertyName("claimed")]
    public bool Claimed { get; init; } = Claimed;

    public bool IsFestival =>
        string.Equals(Kind, "festival", StringComparison.OrdinalIgnoreCase);

    public bool IsNewbie =>
        string.Equals(Kind, "newbie", StringComparison.OrdinalIgnoreCase);

    public bool IsUnavailable =>
        string.Equals(Status, "unavailable", StringComparison.OrdinalIgnoreCase);

    public bool IsUpcoming =>
        string.Equals(Status, "upcoming", StringComparison.OrdinalIgnoreCase);

    public bool IsExpired =>
        string.Equals(Status, "expired", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any one of three signals is enough. For example, ProgressDays 7 with TargetDays 7 counts as
    /// completed even when Status says "active", and Claimed true does so regardless of the counts.
    /// </summary>
    public bool IsCompleted =>
        Claimed ||
        string.Equals(Status, "completed", StringComparison.OrdinalIgnoreCase) ||
        (TargetDays > 0 && ProgressDays >= TargetDays);

    public bool IsActive
    {
        get
        {
            // An explicit Status wins outright, so "completed", "expired" or an unrecognized value
            // all give false here. The derived check below only runs when Status is null or empty.
            if (!string.IsNullOrEmpty(Status))
                return string.Equals(Status, "active", StringComparison.OrdinalIgnoreCase);
            return !IsUnavailable && !IsUpcoming && !IsExpired && !IsCompleted;
        }
    }

    /// <summary>Calendar row for subtitle, e.g. "2026-12-03 – 2026-12-10".</summary>
    public string? DateRangeLabel
    {
        get
        {
            // Both ends are trimmed, so whitespace-only days count as missing. With only an end
            // day the label is just that day, and with neither it is null, letting callers hide
            // the row.
            string start = StartDay?.Trim() ?? "";
            string end = EndDay?.Trim() ?? "";
            if (start.Length > 0 && end.Length > 0) return $"{start} – {end}";
            if (start.Length > 0) return start;
            if (end.Length > 0) return end;
            return null;
        }
    }
}

/// <summary>iOS MochiMac/Swift: FishEventsView.localized*</summary>
public static class FishEventFormatting
{
    /// <summary>
    /// The switch is exact and case-sensitive on Id, and each known id is also its own localization
    /// key. Any other id uses the trimmed server title, or the default title key when the title is
    /// blank.
    /// </summary>
    public static string LocalizedTitle(FishEventProgress ev, string? lang = null) =>
        ev.Id switch
        {
            "event.xmas2026" => WinL10n.Get("event.xmas2026", lang),
            "event.cny2027" => WinL10n.Get("event.cny2027", lang),
            "event.newbie.toto" => WinL10n.Get("event.newbie.toto", lang),
            _ => string.IsNullOrWhiteSpace(ev.Title)
                ? WinL10n.Get("event.defaultTitle", lang)
                : ev.Title!.Trim(),
        };

    public static string LocalizedStatusLabel(FishEventProgress ev, string? lang = null)
    {
        // Check order sets priority: an event that is both expired and completed shows as expired,
        // and unavailable beats everything. Only events passing none of these get the progress
        // text, e.g. 3 of 7 days.
        if (ev.IsUnavailable)
            return WinL10n.Get("event.statusUnavailable", lang);
        if (ev.IsUpcoming)
            return WinL10n.Get("event.statusUpcoming", lang);
        if (ev.IsExpired)
            return WinL10n.Get("event.statusExpired", lang);
        if (ev.IsCompleted)
            return WinL10n.Get("event.statusCompleted", lang);
        return string.IsNullOrWhiteSpace(lang)
            ? WinL10n.Format(
                "event.statusProgress",
                ev.ProgressDays,
                ev.TargetDays)
            : WinL10n.FormatFor(
                lang,
                "event.statusProgress",
                ev.ProgressDays,
                ev.TargetDays);
    }

    public static string? LocalizedRewardSummary(FishEventProgress ev, string? lang = null)
    {
        // The property pattern is false for null, zero and negative counts, so those give no fish
        // part.
        bool hasFish = ev.RewardFish is > 0;
        string? item = string.IsNullOrWhiteSpace(ev.RewardItem)
            ? null
            : LocalizedItemName(ev.RewardItem!.Trim(), lang);
        // Both parts use the combined key, fish alone uses the fish-only key, and an item alone
        // returns the bare localized item name. When neither is present the result is null.
        if (hasFish && item != null)
        {
            return string.IsNullOrWhiteSpace(lang)
                ? WinL10n.Format(
                    "event.rewardFishAndItem",
                    ev.RewardFish!.Value, item)
                : WinL10n.FormatFor(
                    lang,
                    "event.rewardFishAndItem",
                    ev.RewardFish!.Value, item);
        }

        if (hasFish)
        {
            return string.IsNullOrWhiteSpace(lang)
                ? WinL10n.Format(
                    "event.rewardFishOnly",
                    ev.RewardFish!.Value)
                : WinL10n.FormatFor(
                    lang,
                    "event.rewardFishOnly",
                    ev.RewardFish!.Value);
        }

        return item;
    }

    /// <summary>iOS FishEventsView.localizedItemName(_ id)</summary>
    public static string LocalizedItemName(string itemId, string? lang = null)
    {
        string id = itemId.Trim();
        // These two character ids return fixed names without any localization lookup.
        if (string.Equals(id, "char.toto", StringComparison.OrdinalIgnoreCase))
            return "Toto";
        if (string.Equals(id, "char.11", StringComparison.OrdinalIgnoreCase))
            return "11";

        const string matPrefix = "furn.mac.";
        // The optional prefix is stripped but the rest keeps its original casing, and the key is
        // built from that suffix. For example, "furn.mac.tree_oak" gives suffix "tree_oak" and key
        // "cat.tree.tree_oak".
        string suffix = id.StartsWith(matPrefix, StringComparison.OrdinalIgnoreCase)
            ? id[matPrefix.Length..]
            : id;

        if (suffix.StartsWith("tree", StringComparison.OrdinalIgnoreCase))
            return WinL10n.Get("cat.tree." + suffix, lang);
        if (suffix.StartsWith("mat", StringComparison.OrdinalIgnoreCase))
            return WinL10n.Get("cat.mat." + suffix, lang);
        if (suffix.StartsWith("wand", StringComparison.OrdinalIgnoreCase))
            return WinL10n.Get("cat.wand." + suffix, lang);
        // Ids matching no category, and unknown to the accessory catalog, fall through to the
        // trimmed id itself.
        if (DesktopCatalog.FindAccessory(suffix) != null)
            return WinL10n.Get("cat.acc." + suffix, lang);
        return id;
    }

    /// <summary>Sort: active first, then by start date, then by id.</summary>
    public static IReadOnlyList<FishEventProgress> SortForDisplay(IEnumerable<FishEventProgress>? events)
    {
        // A null sequence yields an empty list, and ToList materializes the result so callers get
        // a stable snapshot.
        if (events == null)
            return Array.Empty<FishEventProgress>();
        // Descending on the bool puts active events first. A blank start day is replaced by a late
        // sentinel so undated events come after dated ones, and Id breaks remaining ties
        // ordinally.
        return events
            .OrderByDescending(e => e.IsActive)
            .ThenBy(e => string.IsNullOrWhiteSpace(e.StartDay) ? "9999-12-31" : e.StartDay, StringComparer.Ordinal)
            .ThenBy(e => e.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Non-expired festivals, sorted for display (iOS welcome page Festival card gate).</summary>
    public static IReadOnlyList<FishEventProgress> FestivalEventsForDisplay(
        IEnumerable<FishEventProgress>? events) =>
        events == null
            ? Array.Empty<FishEventProgress>()
            : SortForDisplay(events.Where(e => e.IsFestival && !e.IsExpired));
}
