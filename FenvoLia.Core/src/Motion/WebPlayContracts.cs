/*
 * Holds tuning values and the per-play plan record. WebPlayConfig resolves a weight and cooldown
 * per kind, using its optional override maps when they hold a usable entry and the kind's built-in
 * defaults otherwise.
 */
using System.Collections.Generic;

namespace FenvoLia.Core.Motion;

public sealed record WebPlayConfig(
    double StareMinSeconds = 0.4, double StareMaxSeconds = 1.2,
    double GlobalCooldownSeconds = 45, double RepeatCooldownSeconds = 120,
    double AutonomousWeight = 1.0, double DevWeightBoost = 2.5,
    double WordRestoreMinSeconds = 2, double WordRestoreMaxSeconds = 4,
    double ImageNapMinSeconds = 20, double ImageNapMaxSeconds = 180,
    double PounceHoldSeconds = 0.4, double GapNapReadSeconds = 60,
    double StartleRadiusBodies = 2.0,
    IReadOnlyDictionary<WebPlayKind, double>? WeightOverrides = null,
    IReadOnlyDictionary<WebPlayKind, double>? CooldownOverrides = null)
{
    public static WebPlayConfig Default { get; } = new();

    /// <summary>
    /// An override counts only if finite and above zero, so an entry of 0 or NaN falls back to the
    /// kind's base weight.
    /// </summary>
    public double WeightFor(WebPlayKind kind) =>
        WeightOverrides is not null && WeightOverrides.TryGetValue(kind, out var w) && double.IsFinite(w) && w > 0
            ? w : kind.BaseAutonomousWeight();

    /// <summary>
    /// Unlike weights, a zero cooldown override is kept; negative or non-finite entries fall back
    /// to the kind's default seconds.
    /// </summary>
    public double CooldownFor(WebPlayKind kind) =>
        CooldownOverrides is not null && CooldownOverrides.TryGetValue(kind, out var c) && double.IsFinite(c) && c >= 0
            ? c : kind.DefaultCooldownSeconds();
}

/// <summary>
/// Unset optional fields mean one swat, no hold, no secondary rect or waypoints, and a 3-second
/// word restore delay.
/// </summary>
public sealed record WebPlayPlan(
    WebPlayKind Kind, WebPlayVariant Variant,
    WebElementRect TargetRect, WebGeoPoint PerchFoot, bool FacingLeft,
    double StareSeconds, bool GlanceAtUserAfter,
    double HoldSeconds = 0,
    WebElementRect? SecondaryRect = null,
    IReadOnlyList<WebElementRect>? HopWaypoints = null,
    int SwatCount = 1,
    double WordRestoreDelaySeconds = 3);
