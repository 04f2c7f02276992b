/*
 * Maps each play kind to its variants, and each variant to a primary clip id, a fallback clip id
 * and an ending posture. WebPlayVariantPicker draws from Candidates, leaving out the variant it
 * last returned for that kind, and stores each draw per kind. For Swat, the combo variant is
 * weighted by how long the user has been idle. Clone and CopyFrom copy that per-kind record
 * between pickers.
 */
namespace FenvoLia.Core.Motion;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Web 技能的可随机变体。</summary>
public static class WebPlayVariantMeta
{
    /// <summary>
    /// Every listed kind has two or three variants, and any unlisted kind falls back to the two
    /// Push variants, so Pick always has at least two candidates.
    /// </summary>
    public static IReadOnlyList<WebPlayVariant> Candidates(WebPlayKind kind) => kind switch
    {
        WebPlayKind.Push => [WebPlayVariant.PushGlanceFirst, WebPlayVariant.PushHesitateThenPush],
        WebPlayKind.Swat => [WebPlayVariant.SwatSingle, WebPlayVariant.SwatCombo, WebPlayVariant.SwatThenSniff],
        WebPlayKind.ImageNap => [WebPlayVariant.ImageNapCozy, WebPlayVariant.ImageNapPeekEdge],
        WebPlayKind.Watch => [WebPlayVariant.WatchTrackAndSquint, WebPlayVariant.WatchTapScreen],
        WebPlayKind.Pounce => [WebPlayVariant.PounceHitLoaf, WebPlayVariant.PounceMissGroom],
        WebPlayKind.Tabs => [WebPlayVariant.TabsHopToActive, WebPlayVariant.TabsHopAndLook],
        WebPlayKind.GapNap => [WebPlayVariant.GapNapCurl, WebPlayVariant.GapNapLoafBreathe],
        WebPlayKind.Startle => [WebPlayVariant.StartleRecoil, WebPlayVariant.StartleGlanceBack],
        WebPlayKind.BlankWait => [WebPlayVariant.BlankWaitAlert, WebPlayVariant.BlankWaitYawn],
        WebPlayKind.InputWatch => [WebPlayVariant.InputWatchSit, WebPlayVariant.InputWatchPeek],
        WebPlayKind.Surf => [WebPlayVariant.SurfRideAndHop, WebPlayVariant.SurfSteadyBalance],
        WebPlayKind.CornerRub => [WebPlayVariant.CornerRubCheek, WebPlayVariant.CornerRubDouble],
        WebPlayKind.LinkTease => [WebPlayVariant.LinkTeaseTap, WebPlayVariant.LinkTeaseStare],
        WebPlayKind.ScrollTrack => [WebPlayVariant.ScrollTrackWatch, WebPlayVariant.ScrollTrackSwatStop],
        WebPlayKind.ImageSniff => [WebPlayVariant.ImageSniffAndSit, WebPlayVariant.ImageSniffAndRub],
        _ => [WebPlayVariant.PushGlanceFirst, WebPlayVariant.PushHesitateThenPush]
    };

    /// <summary>
    /// Several variants share a clip id (all three Swat variants give the same one), and unlisted
    /// values take the default arm.
    /// </summary>
    public static string PrimaryClipId(this WebPlayVariant v) => v switch
    {
        WebPlayVariant.PushGlanceFirst => "wpush",
        WebPlayVariant.PushHesitateThenPush => "wpush2",
        WebPlayVariant.SwatSingle or WebPlayVariant.SwatCombo or WebPlayVariant.SwatThenSniff => "wswat",
        WebPlayVariant.ImageNapCozy => "loaftwitch",
        WebPlayVariant.ImageNapPeekEdge => "wpeek",
        WebPlayVariant.WatchTrackAndSquint => "wwatch",
        WebPlayVariant.WatchTapScreen => "wp",
        WebPlayVariant.PounceHitLoaf or WebPlayVariant.PounceMissGroom => "wpounce",
        WebPlayVariant.TabsHopToActive or WebPlayVariant.TabsHopAndLook => "lookaround",
        WebPlayVariant.GapNapCurl => "loaftocurl",
        WebPlayVariant.GapNapLoafBreathe => "loaftwitch",
        WebPlayVariant.StartleRecoil or WebPlayVariant.StartleGlanceBack => "wstartle",
        WebPlayVariant.BlankWaitAlert => "lookaround",
        WebPlayVariant.BlankWaitYawn => "yawn",
        WebPlayVariant.InputWatchSit => "wwatch",
        WebPlayVariant.InputWatchPeek => "wpeek",
        WebPlayVariant.SurfRideAndHop or WebPlayVariant.SurfSteadyBalance => "lookaround",
        WebPlayVariant.CornerRubCheek or WebPlayVariant.CornerRubDouble => "wrub",
        WebPlayVariant.LinkTeaseTap => "wswat",
        WebPlayVariant.LinkTeaseStare => "po",
        WebPlayVariant.ScrollTrackWatch => "wwatch",
        WebPlayVariant.ScrollTrackSwatStop => "wswat",
        WebPlayVariant.ImageSniffAndSit => "lookaround",
        WebPlayVariant.ImageSniffAndRub => "wrub",
        _ => "lookaround"
    };

    /// <summary>
    /// This mapping is separate from PrimaryClipId; for some variants the two agree (GapNapCurl,
    /// BlankWaitYawn, both Tabs variants) and for others they differ.
    /// </summary>
    public static string FallbackClipId(this WebPlayVariant v) => v switch
    {
        WebPlayVariant.PushGlanceFirst or WebPlayVariant.PushHesitateThenPush => "po",
        WebPlayVariant.SwatSingle or WebPlayVariant.SwatCombo or WebPlayVariant.SwatThenSniff => "po",
        WebPlayVariant.ImageNapCozy or WebPlayVariant.ImageNapPeekEdge => "loaftwitch",
        WebPlayVariant.WatchTrackAndSquint => "slowblink",
        WebPlayVariant.WatchTapScreen => "wp",
        WebPlayVariant.PounceHitLoaf => "sittoloaf",
        WebPlayVariant.PounceMissGroom => "po",
        WebPlayVariant.TabsHopToActive or WebPlayVariant.TabsHopAndLook => "lookaround",
        WebPlayVariant.GapNapCurl => "loaftocurl",
        WebPlayVariant.GapNapLoafBreathe => "loaftwitch",
        WebPlayVariant.StartleRecoil or WebPlayVariant.StartleGlanceBack => "airplane",
        WebPlayVariant.BlankWaitAlert => "lookaround",
        WebPlayVariant.BlankWaitYawn => "yawn",
        WebPlayVariant.InputWatchSit => "slowblink",
        WebPlayVariant.InputWatchPeek => "loaftwitch",
        WebPlayVariant.SurfRideAndHop or WebPlayVariant.SurfSteadyBalance => "lookaround",
        WebPlayVariant.CornerRubCheek or WebPlayVariant.CornerRubDouble => "pat",
        WebPlayVariant.LinkTeaseTap or WebPlayVariant.LinkTeaseStare => "po",
        WebPlayVariant.ScrollTrackWatch => "lookaround",
        WebPlayVariant.ScrollTrackSwatStop => "po",
        WebPlayVariant.ImageSniffAndSit => "lookaround",
        WebPlayVariant.ImageSniffAndRub => "pat",
        _ => "slowblink"
    };

    /// <summary>
    /// Only five variants end in Loaf and only GapNapCurl ends in Curl; every other value,
    /// including unlisted ones, ends in Sit.
    /// </summary>
    public static PetBasePosture EndPosture(this WebPlayVariant v) => v switch
    {
        WebPlayVariant.ImageNapCozy or WebPlayVariant.ImageNapPeekEdge or WebPlayVariant.PounceHitLoaf
            or WebPlayVariant.GapNapLoafBreathe or WebPlayVariant.InputWatchPeek => PetBasePosture.Loaf,
        WebPlayVariant.GapNapCurl => PetBasePosture.Curl,
        _ => PetBasePosture.Sit
    };
}

/// <summary>避免同类型连续同一变体。</summary>
public sealed class WebPlayVariantPicker
{
    /// <summary>
    /// Holds the last variant returned per kind; a kind that was never picked has no entry, so its
    /// first pick is unfiltered.
    /// </summary>
    private readonly Dictionary<WebPlayKind, WebPlayVariant> _lastByKind = new();

    public WebPlayVariant Pick(WebPlayKind kind, double secondsSinceUserInput, Random rng)
    {
        var candidates = WebPlayVariantMeta.Candidates(kind);
        var hasLast = _lastByKind.TryGetValue(kind, out var last);
        // Removes the previous pick for this kind, so a two-variant kind strictly alternates:
        // after PushGlanceFirst the next Push pick is PushHesitateThenPush.
        var filtered = candidates.Count > 1 && hasLast
            ? candidates.Where(v => v != last).ToList()
            : candidates.ToList();

        WebPlayVariant pick;
        // The weighted branch runs only while SwatCombo is still allowed; right after a combo it
        // is filtered out, so the pick is uniform between SwatSingle and SwatThenSniff.
        if (kind == WebPlayKind.Swat && filtered.Contains(WebPlayVariant.SwatCombo))
        {
            // 30 or more idle seconds raises the combo chance from 0.4 to 0.78; with 45 s idle, a
            // roll of 0.6 picks the combo, while at 10 s the same roll goes to the other variants.
            var comboChance = secondsSinceUserInput >= 30 ? 0.78 : 0.4;
            if (rng.NextDouble() < comboChance)
                pick = WebPlayVariant.SwatCombo;
            else
            {
                // The non-combo Swat variants split the remaining probability evenly.
                var others = filtered.Where(v => v != WebPlayVariant.SwatCombo).ToList();
                pick = others.Count == 0 ? WebPlayVariant.SwatCombo : others[rng.Next(others.Count)];
            }
        }
        else
        {
            // Uniform draw; filtered is never empty, because each candidate list holds at least
            // two entries and at most one is removed.
            pick = filtered[rng.Next(filtered.Count)];
        }

        // Recorded after every pick, so the next call for this kind excludes it.
        _lastByKind[kind] = pick;
        return pick;
    }

    /// <summary>复制一个带有相同“上次变体”记录的 picker。</summary>
    public WebPlayVariantPicker Clone()
    {
        // Entries are copied one by one, so later picks on the copy leave this picker's record
        // unchanged.
        var copy = new WebPlayVariantPicker();
        foreach (var kvp in _lastByKind)
            copy._lastByKind[kvp.Key] = kvp.Value;
        return copy;
    }

    /// <summary>用另一个 picker 的记录替换当前状态。</summary>
    public void CopyFrom(WebPlayVariantPicker other)
    {
        // Clearing first drops any kind the other picker has no record for, so this picker ends up
        // matching it exactly.
        _lastByKind.Clear();
        foreach (var kvp in other._lastByKind)
            _lastByKind[kvp.Key] = kvp.Value;
    }
}
