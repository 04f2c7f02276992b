using System.Collections.Generic;
using FenvoLia.App.Platform;
using FenvoLia.Core.Avatar;
using FenvoLia.Core.Fish;

namespace FenvoLia.App.Desk;

/// <summary>
/// The data the Chrome paints from, distilled down so no control holds business logic.
///
/// The whole Chrome is a pure function of this record: paint time flows one way
/// (state → view), so every test can drive rendering by constructing one of these
/// instead of wiring a platform service. It also keeps <see cref="TrayController"/>
/// free of any reminders / license / fish-state dependencies.
/// </summary>
internal sealed record DenSnapshot(
    bool IsPaired,
    bool IsOnPc,
    string PlaceLabel,
    string AwayPlaceLabel,
    string ActiveSkinId,
    bool IsPro,
    bool FollowYouEnabled,
    bool PassThroughMode,
    bool MetricsEnabled,
    bool IsHidden,
    bool RemindersPaused,
    string NextReminderLine,
    (int Stands, int Stretches, int Water) Today,
    FishDisplayState Fish,
    string DeviceSummary,
    string BuildStamp,
    int SedentaryMinutes = 0,
    int SedentaryThreshold = 50,
    // Daily Stand goal (Free+, default 12). Lets "round finished" mean reaching the
    // current goal instead of just once — so lowering it lets you close the rings early.
    int StandGoal = 12,
    IReadOnlyList<string>? OwnedItems = null,
    int TodayWaterMl = 0,
    int DrinkGoalMl = 2000,
    bool SedentaryEnabled = true,
    int SleepStartMinute = 23 * 60,
    int SleepEndMinute = 5 * 60,
    IReadOnlyList<InstalledWindowsAvatar>? CustomAvatars = null,
    // Look preview override (see MainViewModel.PreviewSkinId): when set, the STAGE
    // paints THIS skin while `ActiveSkinId` stays the equipped one, so the owned
    // gate, the cost display and the Equip button are untouched. Null = paint the
    // equipped skin (the normal case).
    string? StageEffectiveSkinId = null,
    // Whether per-user launch at login is on. It lives in the registry, which the
    // test runner can't fake any more than it can the Desktop — so it rides the
    // snapshot like every other ambient bit the painter reads. Defaulted so test
    // fixtures that don't care can leave it off.
    bool AutoStartEnabled = false,
    // Whether there's a new release to go fetch, and how it's going (see
    // AppUpdateStatus). Rides the snapshot for the same reason as AutoStartEnabled:
    // the painter can't reach the platform layer, and tests need to drive it.
    AppUpdateStatus? UpdateStatus = null,
    // In "stretch at the pin" mode, true while the nag is up but Mochi is still
    // walking over (IsNaggingStretch && !HasArrived): the settled signal is held
    // off until she arrives and settles, so the pose only lands AT the
    // destination. Rides the snapshot exactly like UpdateStatus so the painter
    // stays pure of MainViewModel (false in every test fixture that doesn't
    // exercise the deferral).
    bool IsAwaitingStretchArrival = false,
    /// <summary>Fish catalog for the gallery (see MainViewModel.FishCatalog).
    /// Rides the snapshot because the painter can't reach FishCountService.</summary>
    IReadOnlyList<FishCatalogItem>? FishCatalog = null,
    /// <summary>Near-cap nudge: a Free user whose level collection is capped — more
    /// catches would go straight to the trash — gets one quiet hint in the
    /// popover, mentioning Pro only here and at the dot's Locked item (never as a
    /// Free-on-Free tease). Set only for Free, the only tier with a cap at all.</summary>
    bool ShowFreeNearCapHint = false,
    // Live festival progress (Pro): each active event's name + catches-this-event /
    // goal, read straight off FishCountService.EventProgress at snapshot time. The
    // panel paints EXACTLY these — no second source of counts.
    IReadOnlyList<FishEventProgress>? FestivalEvents = null,
    // A manual wand summon is on the clock (Pro) — paints the Summon Fish
    // item's "summoning…" label, the tray dot, and the cooldown-refusal button.
    bool IsManualWandActive = false);
