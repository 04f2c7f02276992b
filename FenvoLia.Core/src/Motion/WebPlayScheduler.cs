/*
 * Decides which web play runs next. Readiness comes from two timestamps: one per kind and one for
 * any play. RecordPlayed updates both. PickNextAutonomous first tries Startle, Pounce and Surf in
 * that fixed order and takes the first one with a plan. Otherwise it plans every other ready kind
 * against a cloned variant picker and draws one by weight. Only the winner's picker state is then
 * copied back.
 */
namespace FenvoLia.Core.Motion;

/// <summary>网页诱惑的节奏器：只负责冷却、轮换和启动小猫给出的回合预算。</summary>
public sealed class WebPlayScheduler
{
    /// <summary>
    /// A kind with no entry reads as -1e9, so it passes its own cooldown on the first check.
    /// </summary>
    private readonly Dictionary<WebPlayKind, double> _lastByKind = new();
    public WebPlayVariantPicker VariantPicker { get; } = new();
    /// <summary>
    /// Starts far in the past so that the global cooldown never blocks the first play.
    /// </summary>
    public double LastAnyPlayAt { get; private set; } = -1e9;

    public bool IsReady(WebPlayKind kind, double now, WebPlayConfig config, bool isDevBoost = false)
    {
        // Dev boost divides every cooldown by DevWeightBoost (floored at 1); for example, a boost
        // of 4 turns a 20 s cooldown into 5 s.
        var boost = isDevBoost ? 1.0 / Math.Max(1, config.DevWeightBoost) : 1.0;
        var excludesGlobalCooldown = kind is WebPlayKind.Pounce or WebPlayKind.Startle or WebPlayKind.Surf;
        if (!excludesGlobalCooldown && now - LastAnyPlayAt < config.GlobalCooldownSeconds * boost) return false;
        var last = _lastByKind.TryGetValue(kind, out var value) ? value : -1e9;
        var cooldown = config.CooldownFor(kind);
        // Kinds under the global cooldown also wait the longer of their own cooldown and 0.45 ×
        // RepeatCooldownSeconds since their last run; the three priority kinds use only their own
        // cooldown.
        var repeatCooldown = excludesGlobalCooldown ? cooldown : config.RepeatCooldownSeconds * 0.45;
        var requiredCooldown = Math.Max(cooldown, repeatCooldown) * boost;
        return now - last >= requiredCooldown;
    }

    public void RecordPlayed(WebPlayKind kind, double now)
    {
        LastAnyPlayAt = now;
        _lastByKind[kind] = now;
    }

    public WebPlayPlan? PickNextAutonomous(WebPageSnapshot snapshot, double now, WebPlayConfig config,
        Random rng, bool isDevBoost = false)
    {
        if (snapshot.IsBlockedByPrivacyOrFocus || snapshot.IsSecureInputFocused) return null;

        // 惊吓、扑选区和冲浪只要冷却就绪且有目标，就优先于加权抽取。
        foreach (var applauseKind in new[] { WebPlayKind.Startle, WebPlayKind.Pounce, WebPlayKind.Surf })
        {
            if (!IsReady(applauseKind, now, config, isDevBoost)) continue;
            var applaudedPlan = WebElementTargetPicker.Plan(applauseKind, snapshot, config, VariantPicker, rng,
                isManualTrigger: false);
            if (applaudedPlan == null) continue;
            // The timestamp is recorded only once a plan exists, so a kind without a target leaves
            // its cooldown untouched.
            RecordPlayed(applauseKind, now);
            return applaudedPlan;
        }

        var kinds = new[] { WebPlayKind.Push, WebPlayKind.Swat, WebPlayKind.ImageNap, WebPlayKind.Watch, WebPlayKind.Tabs,
            WebPlayKind.GapNap, WebPlayKind.BlankWait, WebPlayKind.InputWatch, WebPlayKind.CornerRub,
            WebPlayKind.LinkTease, WebPlayKind.ScrollTrack, WebPlayKind.ImageSniff };
        var ready = new List<(WebPlayPlan Plan, WebPlayVariantPicker Picker, double Weight)>();
        // AutonomousWeight is floored at 0.01. This multiplier scales every candidate equally, so
        // it never changes their relative odds.
        var weightMultiplier = Math.Max(0.01, config.AutonomousWeight) * (isDevBoost ? Math.Max(1, config.DevWeightBoost) : 1.0);
        foreach (var kind in kinds)
        {
            if (!IsReady(kind, now, config, isDevBoost)) continue;
            // Each candidate plans against its own clone, so a kind that loses the draw doesn't
            // advance the shared variant rotation.
            var picker = VariantPicker.Clone();
            var plan = WebElementTargetPicker.Plan(kind, snapshot, config, picker, rng, isManualTrigger: false);
            if (plan == null) continue;
            ready.Add((plan, picker, config.WeightFor(kind) * weightMultiplier));
        }
        if (ready.Count == 0) return null;

        var total = ready.Sum(r => r.Weight);
        var pick = rng.NextDouble() * total;
        // The last entry is the fallback in case rounding leaves pick slightly above zero after
        // every subtraction. Example: with weights 1 and 3 and a draw of 2.5, the first entry
        // leaves 1.5 and the second goes below zero, so the second is chosen.
        var chosen = ready[^1];
        foreach (var item in ready)
        {
            pick -= item.Weight;
            if (pick <= 0)
            {
                chosen = item;
                break;
            }
        }
        VariantPicker.CopyFrom(chosen.Picker);
        RecordPlayed(chosen.Plan.Kind, now);
        return chosen.Plan;
    }
}
