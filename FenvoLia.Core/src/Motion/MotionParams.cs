/*
 * Holds the pet's motion tuning values as read-only static double properties, grouped by
 * behaviour. Each getter passes a string key and a literal default to the private Read, and Read
 * returns that default, so every property yields the literal written at its own call site. The
 * nested Defaults class repeats each literal as a public const. Callers therefore have a runtime
 * getter and a compile-time constant for the same number. Lengths are mostly stated in bodies, and
 * the worked figures in these comments convert them at the 104 pt default size. Suffixes such as
 * Pt, Dip, Deg, Seconds, Minutes and Hz name the other units. No state is held, so the properties
 * can be read in any order.
 */
namespace FenvoLia.Core.Motion;

/// 動きのパラメータ参照点。落下の終端速度まで値で定義する。
public static class MotionParams
{
    /// <summary>
    /// Every property passes its own key and built-in default through here. The literal at each
    /// call site must match the same-named constant in Defaults, because the two copies are kept
    /// separately.
    /// </summary>
    private static double Read(string addr, double defaultValue)
    {
        // Returns defaultValue exactly as passed, so the result comes from the caller's literal.
        // For example, Read("petSizePt", 104) yields 104. Nothing is read or written besides the
        // argument, so two calls with the same arguments always give the same number. This means
        // no property here changes value while the program runs.
        return defaultValue;
    }

    // ── サイズと体格 ──

    public static double PetSizePt
    {
        // The point figures worked out in this file's comments take one body as this 104 pt. A
        // different size changes those figures in proportion. For example, 1.8 bodies would be 216
        // pt at a 120 pt size instead of about 187 pt.
        get { return Read("petSizePt", 104); }
    }

    // ── 足場とジャンプの上限 ──

    public static double MaxLeapRiseBodies
    {
        // With the 104 pt size, a rise of 1.8 bodies is about 187 pt.
        get { return Read("maxLeapRiseBodies", 1.8); }
    }

    /// <summary>
    /// This is the sideways reach for an upward leap, in bodies. 1.8 × 104 is about 187 pt.
    /// </summary>
    public static double MaxLeapUpDXBodies
    {
        // This has the same 1.8 as MaxLeapRiseBodies, so by default the sideways reach for an
        // upward leap equals the rise limit. Each value still has its own key and literal and can
        // be changed alone.
        get { return Read("maxLeapUpDXBodies", 1.8); }
    }

    /// <summary>
    /// A downward leap may reach wider than an upward one: 2.2 bodies is about 229 pt, against 1.8
    /// bodies for going up.
    /// </summary>
    public static double MaxLeapDownDXBodies
    {
        // The ratio 2.2 / 1.8 is about 1.22, so the downward reach is about 22% wider than the
        // upward one. At a 120 pt size this reach would be 264 pt.
        get { return Read("maxLeapDownDXBodies", 2.2); }
    }

    /// <summary>
    /// These two form a min/max pair. Keep the min at or below the max, here 1.5 to 3.0 seconds.
    /// </summary>
    public static double GroundReturnPauseMinSeconds
    {
        // By default the window is 1.5 s wide. If a value is drawn evenly between this min and the
        // max below, it averages 2.25 s.
        get { return Read("groundReturnPauseMinSeconds", 1.5); }
    }

    /// <summary>
    /// Defaults.GroundReturnPauseMaxSeconds carries the same 3.0. Raising the min above it here
    /// would also need the max raised to keep the pair ordered.
    /// </summary>
    public static double GroundReturnPauseMaxSeconds
    {
        get { return Read("groundReturnPauseMaxSeconds", 3.0); }
    }

    // ── 視線追従 ──

    public static double GazeTurnDeadZoneBodies
    {
        // 0.45 bodies is about 47 pt at the default size.
        get { return Read("gazeTurnDeadZoneBodies", 0.45); }
    }

    // ── 撫で ──

    public static double HeadPatHalfWidthBodies
    {
        // This is measured to each side, so the full pat width is twice the value. At 0.3 bodies
        // that is about 62 pt in total.
        get { return Read("headPatHalfWidthBodies", 0.3); }
    }

    /// <summary>
    /// 0.55 bodies is about 57 pt at the default size, a little under twice the 0.3-body half-width
    /// above.
    /// </summary>
    public static double HeadPatMinHeightBodies
    {
        get { return Read("headPatMinHeightBodies", 0.55); }
    }

    // ── ドラッグ ──

    /// カーソル下の握り位置を体真上から下へこの比率（対象寸法）だけ下げる。
    public static double ScruffGripBelowPointerBodies
    {
        // 0.6 bodies is about 62 pt at the default size. The same 0.6 appears in
        // NearEdgeStopBesideBodies, SettleStrollEndMarginBodies, CursorPlayKeepClearBodies and
        // LedgeReachBodies. Each is read under its own key, so changing one does not move the
        // others.
        get { return Read("scruffGripBelowPointerBodies", 0.6); }
    }

    /// <summary>
    /// This is in points, not bodies, so it does not scale with the pet size.
    /// </summary>
    public static double DragThresholdPt
    {
        // At the 104 pt default size, 8 pt is about 0.077 of a body. A pet twice as large would
        // keep the same 8 pt, which would then be a smaller share of its body.
        get { return Read("dragThresholdPt", 8); }
    }


    // ── 歩き（端まで歩き渡る間隔） ──

    public static double WalkAverageRate
    {
        // Unlike its neighbours, the name carries no unit suffix. The literal 2 is written as an
        // integer but is passed to Read as a double.
        get { return Read("walkAverageRate", 2); }
    }

    public static double WalkTravelGain
    {
        // At 1.0 a gain leaves whatever it multiplies unchanged. For example, 1.5 would scale that
        // quantity by half again.
        get { return Read("walkTravelGain", 1.0); }
    }

    // ── 端から外れ続ける ──

    public static double NearEdgeOuterGapBodies
    {
        // 1.2 bodies is about 125 pt at the default size, twice the 0.6 bodies of
        // NearEdgeStopBesideBodies.
        get { return Read("nearEdgeOuterGapBodies", 1.2); }
    }

    public static double NearEdgeStopBesideBodies
    {
        // 0.6 bodies is about 62 pt, exactly half of the 1.2-body outer gap above.
        get { return Read("nearEdgeStopBesideBodies", 0.6); }
    }

    public static double EdgeOffscreenBodies
    {
        // 1.0 body is exactly PetSizePt, so this distance follows the pet size one to one: 104 pt
        // by default.
        get { return Read("edgeOffscreenBodies", 1.0); }
    }

    // ── 立ち止まり ──

    public static double SettleMinSeconds
    {
        // The settle window is 3 to 8 s, which is 5 s wide with a midpoint of 5.5 s. Every Min and
        // Max pair in this class has its min at or below its max by default.
        get { return Read("settleMinSeconds", 3); }
    }

    public static double SettleMaxSeconds
    {
        get { return Read("settleMaxSeconds", 8); }
    }

    /// <summary>
    /// These are counts held as double, 2 to 3 by default. Any code that needs a whole number has
    /// to round them.
    /// </summary>
    public static double SettleStrollSegmentsMin
    {
        get { return Read("settleStrollSegmentsMin", 2); }
    }

    /// <summary>
    /// Math.Round in .NET rounds halves to even by default. So if a value drawn between 2 and 3 is
    /// rounded that way, 2.5 becomes 2 rather than 3.
    /// </summary>
    public static double SettleStrollSegmentsMax
    {
        get { return Read("settleStrollSegmentsMax", 3); }
    }

    /// <summary>
    /// 1.2 to 4 bodies is about 125 to 416 pt at the default size.
    /// </summary>
    public static double SettleStrollSegmentMinBodies
    {
        get { return Read("settleStrollSegmentMinBodies", 1.2); }
    }

    public static double SettleStrollSegmentMaxBodies
    {
        // 4 bodies is about 416 pt, more than three times the 1.2-body minimum segment.
        get { return Read("settleStrollSegmentMaxBodies", 4); }
    }

    public static double SettleStrollEndMarginBodies
    {
        // 0.6 bodies is about 62 pt. If this margin is kept at both ends of a span, it totals 1.2
        // bodies, the same figure as SettleStrollMinSpanBodies.
        get { return Read("settleStrollEndMarginBodies", 0.6); }
    }

    public static double SettleStrollMinSpanBodies
    {
        // 1.2 bodies is about 125 pt, the same number as SettleStrollSegmentMinBodies but read
        // under a separate key.
        get { return Read("settleStrollMinSpanBodies", 1.2); }
    }

    // ── 寝る ──

    public static double SleepWindowAfterSeconds
    {
        // 90 s is one and a half minutes. The quiet value below is 60 s, so the two differ by 30
        // s.
        get { return Read("sleepWindowAfterSeconds", 90); }
    }

    public static double SleepWindowQuietSeconds
    {
        get { return Read("sleepWindowQuietSeconds", 60); }
    }

    public static double SleepTreeQuietMinSeconds
    {
        // The range is 45 to 90 s, so its upper end equals SleepWindowAfterSeconds. A change to
        // one does not carry to the other.
        get { return Read("sleepTreeQuietMinSeconds", 45); }
    }

    public static double SleepTreeQuietMaxSeconds
    {
        get { return Read("sleepTreeQuietMaxSeconds", 90); }
    }

    /// <summary>
    /// This is a probability in the range 0 to 1. With 0.15, about three times in twenty.
    /// </summary>
    public static double SleepDirectChance
    {
        get { return Read("sleepDirectChance", 0.15); }
    }

    public static double SleepYawnToCurlSeconds
    {
        // 3 s is five times IdleSitReturnSeconds, which is 0.6 s.
        get { return Read("sleepYawnToCurlSeconds", 3); }
    }

    // ── 待機の生気 ──

    public static double IdleBreathAwakeScale
    {
        // This is a scale, not a time: 0.022 is 2.2%. Taken as a fraction of the 104 pt default
        // size, it would be about 2.3 pt.
        get { return Read("idleBreathAwakeScale", 0.022); }
    }

    public static double IdleBreathAsleepScale
    {
        // 0.025 is about 14% above the 0.022 awake scale.
        get { return Read("idleBreathAsleepScale", 0.025); }
    }

    public static double IdleBlinkMinSeconds
    {
        // The blink range is 2.5 to 6 s, a 3.5 s span.
        get { return Read("idleBlinkMinSeconds", 2.5); }
    }

    public static double IdleBlinkMaxSeconds
    {
        get { return Read("idleBlinkMaxSeconds", 6); }
    }

    public static double IdleMicroMinSeconds
    {
        // The range of 8 to 20 s starts above the 6 s top of the blink range, so the two ranges do
        // not overlap.
        get { return Read("idleMicroMinSeconds", 8); }
    }

    public static double IdleMicroMaxSeconds
    {
        get { return Read("idleMicroMaxSeconds", 20); }
    }

    public static double IdleSitReturnSeconds
    {
        get { return Read("idleSitReturnSeconds", 0.6); }
    }


    // ── カーソルで遊ぶ ──

    public static double CursorPlayIntervalMinMinutes
    {
        // These are minutes, not seconds: 10 to 18 minutes is 600 to 1080 s. Code that works in
        // seconds has to multiply by 60.
        get { return Read("cursorPlayIntervalMinMinutes", 10); }
    }

    public static double CursorPlayIntervalMaxMinutes
    {
        get { return Read("cursorPlayIntervalMaxMinutes", 18); }
    }

    public static double CursorPlayChance
    {
        // This is a probability from 0 to 1. At 0.5 the two outcomes have even odds.
        get { return Read("cursorPlayChance", 0.5); }
    }

    public static double CursorPlayStillMinSeconds
    {
        get { return Read("cursorPlayStillMinSeconds", 3); }
    }

    public static double CursorPlayStillMaxSeconds
    {
        get { return Read("cursorPlayStillMaxSeconds", 5); }
    }

    /// <summary>
    /// These speeds are in bodies per second. 1 body/s is 104 pt/s and 8 bodies/s is 832 pt/s.
    /// </summary>
    public static double CursorPlaySlowBodiesPerSecond
    {
        get { return Read("cursorPlaySlowBodiesPerSecond", 1); }
    }

    public static double CursorPlayFastBodiesPerSecond
    {
        // 8 is eight times the slow rate of 1 body per second.
        get { return Read("cursorPlayFastBodiesPerSecond", 8); }
    }

    /// <summary>
    /// This step count is held as double, 2 to 3 by default.
    /// </summary>
    public static double CursorPlayChaseStepsMin
    {
        get { return Read("cursorPlayChaseStepsMin", 2); }
    }

    public static double CursorPlayChaseStepsMax
    {
        get { return Read("cursorPlayChaseStepsMax", 3); }
    }

    public static double CursorPlayStareMinSeconds
    {
        // The range is 1.5 to 3 s. Its 3 s top equals CursorPlayStillMinSeconds.
        get { return Read("cursorPlayStareMinSeconds", 1.5); }
    }

    public static double CursorPlayStareMaxSeconds
    {
        get { return Read("cursorPlayStareMaxSeconds", 3); }
    }

    public static double CursorPlayKeepClearBodies
    {
        // 0.6 bodies is about 62 pt at the default size.
        get { return Read("cursorPlayKeepClearBodies", 0.6); }
    }


    /// <summary>
    /// 1.65 bodies is about 172 pt, a little under MaxLeapRiseBodies at 1.8.
    /// </summary>
    public static double JumpSmallMaxRiseBodies
    {
        get { return Read("jumpSmallMaxRiseBodies", 1.65); }
    }

    /// <summary>
    /// Apex heights are in bodies. 0.10 is about 10 pt and 0.14 is about 15 pt.
    /// </summary>
    public static double JumpSmallApexBodies
    {
        get { return Read("jumpSmallApexBodies", 0.10); }
    }

    public static double JumpSmallAirMinSeconds
    {
        // The small jump's air time is 0.35 to 0.45 s, a 0.1 s window. The big jump's 0.38 to 0.58
        // s window below overlaps it from 0.38 to 0.45 s.
        get { return Read("jumpSmallAirMinSeconds", 0.35); }
    }

    public static double JumpSmallAirMaxSeconds
    {
        get { return Read("jumpSmallAirMaxSeconds", 0.45); }
    }

    public static double JumpBigApexBodies
    {
        // 0.14 is 1.4 times the small apex of 0.10.
        get { return Read("jumpBigApexBodies", 0.14); }
    }

    public static double JumpBigAirMinSeconds
    {
        get { return Read("jumpBigAirMinSeconds", 0.38); }
    }

    public static double JumpBigAirMaxSeconds
    {
        get { return Read("jumpBigAirMaxSeconds", 0.58); }
    }

    /// <summary>
    /// 1.25 bodies is 130 pt at the default size.
    /// </summary>
    public static double JumpStepDownMaxDropBodies
    {
        get { return Read("jumpStepDownMaxDropBodies", 1.25); }
    }

    public static double JumpStepDownAirMaxSeconds
    {
        // 0.40 s lies inside the small-jump air range of 0.35 to 0.45 s.
        get { return Read("jumpStepDownAirMaxSeconds", 0.40); }
    }

    /// 溜め時に沈む骨盤の下方移動を対象寸法比で上限。
    public static double JumpCrouchMaxScale
    {
        // 0.08 of the 104 pt default size is about 8.3 pt.
        get { return Read("jumpCrouchMaxScale", 0.08); }
    }

    public static double JumpBigLookMinSeconds
    {
        // The range is 1.0 to 3.0 s, so its top is three times its floor.
        get { return Read("jumpBigLookMinSeconds", 1.0); }
    }

    public static double JumpBigLookMaxSeconds
    {
        get { return Read("jumpBigLookMaxSeconds", 3.0); }
    }

    /// <summary>
    /// This is a probability, 0.10 by default.
    /// </summary>
    public static double JumpBigGiveUpChance
    {
        get { return Read("jumpBigGiveUpChance", 0.10); }
    }

    public static double JumpSmallPauseMinSeconds
    {
        // The range is 0.20 to 0.60 s, also a factor of three.
        get { return Read("jumpSmallPauseMinSeconds", 0.20); }
    }

    public static double JumpSmallPauseMaxSeconds
    {
        get { return Read("jumpSmallPauseMaxSeconds", 0.60); }
    }

    public static double JumpAnticipationMinSeconds
    {
        // The top of 0.8 s is longer than any air-time maximum above, the largest of which is the
        // big jump's 0.58 s.
        get { return Read("jumpAnticipationMinSeconds", 0.3); }
    }

    public static double JumpAnticipationMaxSeconds
    {
        get { return Read("jumpAnticipationMaxSeconds", 0.8); }
    }


    public static double LandSettleMinSeconds
    {
        // The range is 0.4 to 1.2 s, another factor of three.
        get { return Read("landSettleMinSeconds", 0.4); }
    }

    public static double LandSettleMaxSeconds
    {
        get { return Read("landSettleMaxSeconds", 1.2); }
    }

    /// カーソル位置がこの距離を超えてずれたら着地を歩行系へ差し替える
    public static double LandAnticipateBodies
    {
        // 0.45 bodies is about 47 pt at the default size, the same number as
        // GazeTurnDeadZoneBodies.
        get { return Read("landAnticipateBodies", 0.45); }
    }


    public static double StepStoneGapMinSeconds
    {
        // The range is 0.5 to 2.0 s, a factor of four.
        get { return Read("stepStoneGapMinSeconds", 0.5); }
    }

    public static double StepStoneGapMaxSeconds
    {
        get { return Read("stepStoneGapMaxSeconds", 2.0); }
    }


    /// <summary>
    /// These are unitless factors rather than seconds. The pair runs from 0.5 to 2.0, a range that
    /// brackets 1.0.
    /// </summary>
    public static double DwellJitterMinFactor
    {
        get { return Read("dwellJitterMinFactor", 0.5); }
    }

    public static double DwellJitterMaxFactor
    {
        // Because 0.5 × 2.0 is 1, the two bounds are reciprocals. Applied to a 4 s dwell, they
        // give 2 s and 8 s.
        get { return Read("dwellJitterMaxFactor", 2.0); }
    }


    public static double JumpWindowLookMinSeconds
    {
        // The range is 0.6 to 1.2 s, shorter than the 1.0 to 3.0 s JumpBigLook range.
        get { return Read("jumpWindowLookMinSeconds", 0.6); }
    }

    public static double JumpWindowLookMaxSeconds
    {
        get { return Read("jumpWindowLookMaxSeconds", 1.2); }
    }

    /// <summary>
    /// 0.6 bodies is about 62 pt at the default size.
    /// </summary>
    public static double LedgeReachBodies
    {
        get { return Read("ledgeReachBodies", 0.6); }
    }


    // ── タイピングフロー ──

    public static double TypingNeedSeconds
    {
        // This is 1.5 s, and TypingNeedMinKeys is 6. If both have to hold together, that is an
        // average of 4 keys per second.
        get { return Read("typingNeedSeconds", 1.5); }
    }

    /// <summary>
    /// This is a key count held as double, 6 by default.
    /// </summary>
    public static double TypingNeedMinKeys
    {
        get { return Read("typingNeedMinKeys", 6); }
    }

    public static double TypingGapSeconds
    {
        get { return Read("typingGapSeconds", 4); }
    }

    /// <summary>
    /// Both of these default to 0. The first is in minutes and the second in seconds.
    /// </summary>
    public static double TypingCooldownMinutes
    {
        get { return Read("typingCooldownMinutes", 0); }
    }

    public static double TypingNaturalCooldownSeconds
    {
        get { return Read("typingNaturalCooldownSeconds", 0); }
    }

    public static double TypingLeaveAfterSeconds
    {
        // This is 30 s, while TypingLeaveTimeoutSeconds below is 45 s, 15 s longer.
        get { return Read("typingLeaveAfterSeconds", 30); }
    }

    public static double TypingPropsFadeSeconds
    {
        get { return Read("typingPropsFadeSeconds", 0.25); }
    }

    public static double TypingMouseRunSeconds
    {
        // The 0.45 s run and the 0.5 s gap below sum to 0.95 s.
        get { return Read("typingMouseRunSeconds", 0.45); }
    }

    public static double TypingMouseRunGapSeconds
    {
        get { return Read("typingMouseRunGapSeconds", 0.5); }
    }

    /// <summary>
    /// Settings with the Dip suffix are in device-independent pixels, not points or bodies. They do
    /// not scale with the pet size.
    /// </summary>
    public static double TypingMouseSwitchDistanceDip
    {
        get { return Read("typingMouseSwitchDistanceDip", 48); }
    }

    public static double TypingModeMinSeconds
    {
        get { return Read("typingModeMinSeconds", 0.6); }
    }

    /// <summary>
    /// This is a key count held as double, 4 by default.
    /// </summary>
    public static double TypingBackKeys
    {
        get { return Read("typingBackKeys", 4); }
    }

    public static double TypingBackWindowSeconds
    {
        // If TypingBackKeys and this window are used together, 4 keys within 3 s works out to
        // about 1.33 keys per second.
        get { return Read("typingBackWindowSeconds", 3); }
    }

    public static double TypingBackMouseIdleSeconds
    {
        // 3.5 s is half a second longer than the 3 s back window.
        get { return Read("typingBackMouseIdleSeconds", 3.5); }
    }

    public static double TypingPushGapSeconds
    {
        get { return Read("typingPushGapSeconds", 0.4); }
    }

    public static double TypingReminderGapSeconds
    {
        get { return Read("typingReminderGapSeconds", 5); }
    }

    public static double TypingReminderMaxMinutes
    {
        // The reminder cap is in minutes while the gap above is in seconds: 30 minutes is 1800 s.
        // With a 5 s gap, that span holds at most 360 gaps.
        get { return Read("typingReminderMaxMinutes", 30); }
    }

    public static double TypingMoveDeadzoneDip
    {
        // 2 DIP is a twenty-fourth of the 48 DIP switch distance. Like that value, it does not
        // scale with the pet size.
        get { return Read("typingMoveDeadzoneDip", 2); }
    }

    public static double TypingApproachTimeoutSeconds
    {
        // The four timeouts here are 40, 3, 45 and 1 s, and each is read under its own key.
        get { return Read("typingApproachTimeoutSeconds", 40); }
    }

    public static double TypingSwitchTimeoutSeconds
    {
        get { return Read("typingSwitchTimeoutSeconds", 3); }
    }

    public static double TypingLeaveTimeoutSeconds
    {
        get { return Read("typingLeaveTimeoutSeconds", 45); }
    }

    public static double TypingPawTimeoutSeconds
    {
        get { return Read("typingPawTimeoutSeconds", 1); }
    }

    public static double TypingWakeChance
    {
        // This is a probability. At 0.5 the two outcomes have even odds.
        get { return Read("typingWakeChance", 0.5); }
    }

    public static double TypingSleepRerollGapSeconds
    {
        get { return Read("typingSleepRerollGapSeconds", 3); }
    }

    /// <summary>
    /// These rates are in hertz. 4 Hz is a 0.25 s period and 60 Hz is about 16.7 ms.
    /// </summary>
    public static double TypingWatchHz
    {
        get { return Read("typingWatchHz", 4); }
    }

    public static double TypingActiveHz
    {
        // 60 Hz is fifteen times the 4 Hz watch rate.
        get { return Read("typingActiveHz", 60); }
    }

    /// <summary>
    /// This is an amount per key, with no unit of time.
    /// </summary>
    public static double TypingIntensityPerKey
    {
        get { return Read("typingIntensityPerKey", 0.65); }
    }

    public static double TypingIntensityDecaySeconds
    {
        get { return Read("typingIntensityDecaySeconds", 0.2); }
    }

    /// <summary>
    /// The loop rate ranges from 0.9 to 2.5. Keep the min below the max.
    /// </summary>
    public static double TypingLoopMinRate
    {
        get { return Read("typingLoopMinRate", 0.9); }
    }

    public static double TypingLoopMaxRate
    {
        // 2.5 over 0.9 gives a ratio of about 2.8 between the fastest and slowest loop rates.
        get { return Read("typingLoopMaxRate", 2.5); }
    }

    /// <summary>
    /// This is a half-life in seconds. At 0.045 s, about 0.09 s brings a change to three quarters
    /// of its way.
    /// </summary>
    public static double TypingRateSmoothHalfLifeSeconds
    {
        get { return Read("typingRateSmoothHalfLifeSeconds", 0.045); }
    }

    public static double TypingQuietAfterSeconds
    {
        // This is 60 s, the same number as SleepWindowQuietSeconds but read under its own key.
        get { return Read("typingQuietAfterSeconds", 60); }
    }

    /// <summary>
    /// This is a flag carried as double, where 1 is the default. Reading code has to compare the
    /// value rather than treat it as a bool.
    /// </summary>
    public static double TypingLayersEnabled
    {
        get { return Read("typingLayersEnabled", 1); }
    }

    /// <summary>
    /// These three rates run 0.9 for typing, 0.35 for pause and 0.25 for idle.
    /// </summary>
    public static double TypingTailTypingRate
    {
        get { return Read("typingTailTypingRate", 0.9); }
    }

    public static double TypingTailPauseRate
    {
        get { return Read("typingTailPauseRate", 0.35); }
    }

    public static double TypingTailIdleRate
    {
        get { return Read("typingTailIdleRate", 0.25); }
    }

    public static double TypingTailDampingTauSeconds
    {
        // Under the usual e^(−t/τ) form, a 0.25 s tau leaves about 37% after 0.25 s and about 2%
        // after 1 s.
        get { return Read("typingTailDampingTauSeconds", 0.25); }
    }

    public static double TypingTailPauseRampSeconds
    {
        get { return Read("typingTailPauseRampSeconds", 1.2); }
    }

    public static double TypingTailIdleAfterSeconds
    {
        // 8 s before idle compares with the 1.2 s pause ramp above, so it is more than six times
        // as long.
        get { return Read("typingTailIdleAfterSeconds", 8); }
    }

    public static double TypingTailBurstRate
    {
        // A burst rate of 2 is more than double the 0.9 typing rate.
        get { return Read("typingTailBurstRate", 2); }
    }

    public static double TypingTailBurstDurationSeconds
    {
        get { return Read("typingTailBurstDurationSeconds", 0.35); }
    }

    public static double TypingTailBurstCooldownSeconds
    {
        // The 0.35 s burst is 17.5% of this 2 s cooldown.
        get { return Read("typingTailBurstCooldownSeconds", 2); }
    }

    /// <summary>
    /// This is a key rate in keys per second, 7 by default.
    /// </summary>
    public static double TypingTailBurstKeysPerSecond
    {
        get { return Read("typingTailBurstKeysPerSecond", 7); }
    }

    public static double TypingTailMicroRate
    {
        // 1.6 sits between the 0.9 typing rate and the burst rate of 2.
        get { return Read("typingTailMicroRate", 1.6); }
    }

    public static double TypingTailMicroDurationSeconds
    {
        get { return Read("typingTailMicroDurationSeconds", 0.4); }
    }

    public static double TypingHeadDriftRate
    {
        get { return Read("typingHeadDriftRate", 0.42); }
    }

    public static double TypingHeadGlanceCooldownSeconds
    {
        get { return Read("typingHeadGlanceCooldownSeconds", 6); }
    }

    public static double TypingHeadHalfLidWakeSeconds
    {
        get { return Read("typingHeadHalfLidWakeSeconds", 0.2); }
    }

    public static double TypingBlinkFastTypingScale
    {
        get { return Read("typingBlinkFastTypingScale", 1.5); }
    }

    /// <summary>
    /// This is a probability, 0.2 by default.
    /// </summary>
    public static double TypingBlinkDoubleChance
    {
        get { return Read("typingBlinkDoubleChance", 0.2); }
    }

    public static double TypingBlinkDurationSeconds
    {
        get { return Read("typingBlinkDurationSeconds", 0.34); }
    }

    public static double InterruptWaitMaxSeconds
    {
        // The wait and rewind caps both default to 0.3 s but are separate keys.
        get { return Read("interruptWaitMaxSeconds", 0.3); }
    }

    public static double InterruptRewindMaxSeconds
    {
        get { return Read("interruptRewindMaxSeconds", 0.3); }
    }

    /// <summary>
    /// These are rate multipliers, not durations.
    /// </summary>
    public static double InterruptFastForwardMaxRate
    {
        get { return Read("interruptFastForwardMaxRate", 2.5); }
    }

    public static double InterruptNoticeSeconds
    {
        get { return Read("interruptNoticeSeconds", 0.15); }
    }

    public static double InterruptRetractRate
    {
        // 2.3 is a rate multiplier like the 2.5 fast-forward cap, a little lower.
        get { return Read("interruptRetractRate", 2.3); }
    }

    /// <summary>
    /// Standing up and sitting down share the same default of 1.85. They can be changed
    /// independently.
    /// </summary>
    public static double PostureStandUpRate
    {
        get { return Read("postureStandUpRate", 1.85); }
    }

    public static double PostureSitDownRate
    {
        get { return Read("postureSitDownRate", 1.85); }
    }

    public static double PostureTransitionGraceSeconds
    {
        get { return Read("postureTransitionGraceSeconds", 0.25); }
    }

    public static double WalkLandingMaxSeconds
    {
        get { return Read("walkLandingMaxSeconds", 0.2); }
    }

    public static double HeadphoneProbeTimeoutSeconds
    {
        get { return Read("headphoneProbeTimeoutSeconds", 2); }
    }

    public static double HeadphoneReadyDowngradeGraceSeconds
    {
        get { return Read("headphoneReadyDowngradeGraceSeconds", 1.5); }
    }

    public static double HeadphoneRouteChangeDebounceSeconds
    {
        // The three headphone times step down: 2 s, then 1.5 s, then 0.5 s.
        get { return Read("headphoneRouteChangeDebounceSeconds", 0.5); }
    }

    /// <summary>
    /// The chances in this group are probabilities from 0 to 1.
    /// </summary>
    public static double UiHopNearbyChance
    {
        get { return Read("uiHopNearbyChance", 0.35); }
    }

    public static double UiHopNearbyCooldownSeconds
    {
        // 90 s is one and a half minutes, the same number as SleepWindowAfterSeconds.
        get { return Read("uiHopNearbyCooldownSeconds", 90); }
    }

    public static double UiHopStopChance
    {
        get { return Read("uiHopStopChance", 0.35); }
    }

    public static double UiHopRestDozeChance
    {
        get { return Read("uiHopRestDozeChance", 0.4); }
    }

    public static double UiHopRestMinSeconds
    {
        get { return Read("uiHopRestMinSeconds", 20); }
    }

    /// <summary>
    /// The rest range spans 20 to 180 seconds, a factor of nine.
    /// </summary>
    public static double UiHopRestMaxSeconds
    {
        get { return Read("uiHopRestMaxSeconds", 180); }
    }

    public static double UiHopRowWalkChance
    {
        get { return Read("uiHopRowWalkChance", 0.25); }
    }

    public static double UiHopDownChance
    {
        get { return Read("uiHopDownChance", 0.5); }
    }

    /// <summary>
    /// 2.2 bodies is about 229 pt, equal to MaxLeapDownDXBodies as a number.
    /// </summary>
    public static double UiHopDownMaxRiseBodies
    {
        get { return Read("uiHopDownMaxRiseBodies", 2.2); }
    }

    // ── 前面ウインドウの読書行為 ──

    public static double WatchWritingPauseSeconds
    {
        // This is a 20 s pause. The 300 s cooldown below is fifteen times as long.
        get { return Read("watchWritingPauseSeconds", 20); }
    }

    public static double WatchWritingCooldownSeconds
    {
        // These are in seconds, so 300 s is 5 minutes and 600 s is 10 minutes.
        get { return Read("watchWritingCooldownSeconds", 300); }
    }

    // ── 連れて行って・ウインドウ追従 ──

    public static double FollowWindowDwellSeconds
    {
        // The dwell is 60 s against a 600 s cooldown below, which is 10 minutes or ten times the
        // dwell.
        get { return Read("followWindowDwellSeconds", 60); }
    }

    public static double FollowWindowCooldownSeconds
    {
        get { return Read("followWindowCooldownSeconds", 600); }
    }

    // ── 遊びのあとの間 ──

    /// <summary>Quiet spell after a desktop play module (progress ride, taskbar patrol) before idle life resumes.</summary>
    public static double CooldownSeconds
    {
        get { return Read("cooldownSeconds", 30); }
    }

    /// <summary>Share (0..1) of the den visit's glance that leads toward the grass; 0 keeps it off.</summary>
    public static double VisitInstantAnimationProgress
    {
        get { return Read("visitInstantAnimationProgress", 0); }
    }

    // ── Web の好奇遊び ──

    public static double WebPlayStareMinSeconds
    {
        // The range is 0.4 to 1.2 s, a factor of three.
        get { return Read("webPlayStareMinSeconds", 0.4); }
    }

    public static double WebPlayStareMaxSeconds
    {
        get { return Read("webPlayStareMaxSeconds", 1.2); }
    }

    public static double WebPlayGlobalCooldownSeconds
    {
        // This is 45 s global against 120 s repeat. The per-action cooldowns below run from 18 s
        // up to 150 s.
        get { return Read("webPlayGlobalCooldownSeconds", 45); }
    }

    public static double WebPlayRepeatCooldownSeconds
    {
        get { return Read("webPlayRepeatCooldownSeconds", 120); }
    }

    /// <summary>
    /// This is a multiplier on the weights that follow.
    /// </summary>
    public static double WebPlayAutonomousWeight
    {
        get { return Read("webPlayAutonomousWeight", 1.0); }
    }

    /// <summary>
    /// This is also a multiplier, 2.5 by default.
    /// </summary>
    public static double WebPlayDevWeightBoost
    {
        get { return Read("webPlayDevWeightBoost", 2.5); }
    }

    public static double WebPlayWordRestoreMinSeconds
    {
        // The range is 2 to 4 s, so the max is twice the min.
        get { return Read("webPlayWordRestoreMinSeconds", 2); }
    }

    public static double WebPlayWordRestoreMaxSeconds
    {
        get { return Read("webPlayWordRestoreMaxSeconds", 4); }
    }

    public static double WebPlayImageNapMinSeconds
    {
        // The range is 20 to 180 s, the same bounds as the UiHopRest pair.
        get { return Read("webPlayImageNapMinSeconds", 20); }
    }

    public static double WebPlayImageNapMaxSeconds
    {
        get { return Read("webPlayImageNapMaxSeconds", 180); }
    }

    public static double WebPlayPounceHoldSeconds
    {
        // 0.4 s equals WebPlayStareMinSeconds but is read under its own key.
        get { return Read("webPlayPounceHoldSeconds", 0.4); }
    }

    public static double WebPlayGapNapReadSeconds
    {
        get { return Read("webPlayGapNapReadSeconds", 60); }
    }

    /// <summary>
    /// 2 bodies is 208 pt at the default size.
    /// </summary>
    public static double WebPlayStartleRadiusBodies
    {
        get { return Read("webPlayStartleRadiusBodies", 2); }
    }

    /// <summary>
    /// These are relative weights. The fifteen of them add up to 15.45, so they are not fractions
    /// of 1.
    /// </summary>
    public static double WebPlayWeightPush
    {
        get { return Read("webPlayWeightPush", 1.35); }
    }

    public static double WebPlayWeightSwat
    {
        get { return Read("webPlayWeightSwat", 1.3); }
    }

    public static double WebPlayWeightImageNap
    {
        get { return Read("webPlayWeightImageNap", 1.25); }
    }

    public static double WebPlayWeightWatch
    {
        get { return Read("webPlayWeightWatch", 1.2); }
    }

    public static double WebPlayWeightPounce
    {
        // Pounce has the largest weight, 1.45. If all fifteen actions compete in proportion to
        // weight, it gets 1.45 / 15.45, about 9.4%.
        get { return Read("webPlayWeightPounce", 1.45); }
    }

    public static double WebPlayWeightTabs
    {
        get { return Read("webPlayWeightTabs", 0.9); }
    }

    public static double WebPlayWeightGapNap
    {
        get { return Read("webPlayWeightGapNap", 0.85); }
    }

    public static double WebPlayWeightStartle
    {
        get { return Read("webPlayWeightStartle", 1.15); }
    }

    public static double WebPlayWeightBlankWait
    {
        // BlankWait is the smallest weight at 0.7. Under the same proportional draw, that is about
        // 4.5% of 15.45.
        get { return Read("webPlayWeightBlankWait", 0.7); }
    }

    public static double WebPlayWeightInputWatch
    {
        get { return Read("webPlayWeightInputWatch", 0.85); }
    }

    public static double WebPlayWeightSurf
    {
        get { return Read("webPlayWeightSurf", 1.1); }
    }

    public static double WebPlayWeightCornerRub
    {
        get { return Read("webPlayWeightCornerRub", 0.95); }
    }

    public static double WebPlayWeightLinkTease
    {
        get { return Read("webPlayWeightLinkTease", 0.8); }
    }

    public static double WebPlayWeightScrollTrack
    {
        get { return Read("webPlayWeightScrollTrack", 0.75); }
    }

    public static double WebPlayWeightImageSniff
    {
        get { return Read("webPlayWeightImageSniff", 0.85); }
    }

    /// <summary>
    /// Each per-action cooldown is in seconds. These are set beside the global 45 s and the repeat
    /// 120 s.
    /// </summary>
    public static double WebPlayCooldownPush
    {
        get { return Read("webPlayCooldownPush", 55); }
    }

    public static double WebPlayCooldownSwat
    {
        get { return Read("webPlayCooldownSwat", 45); }
    }

    public static double WebPlayCooldownImageNap
    {
        get { return Read("webPlayCooldownImageNap", 120); }
    }

    public static double WebPlayCooldownWatch
    {
        get { return Read("webPlayCooldownWatch", 110); }
    }

    public static double WebPlayCooldownPounce
    {
        get { return Read("webPlayCooldownPounce", 35); }
    }

    public static double WebPlayCooldownTabs
    {
        get { return Read("webPlayCooldownTabs", 95); }
    }

    public static double WebPlayCooldownGapNap
    {
        // 150 s is the longest per-action cooldown and is longer than the 120 s repeat cooldown.
        get { return Read("webPlayCooldownGapNap", 150); }
    }

    public static double WebPlayCooldownStartle
    {
        // At 22 s this is among the shortest cooldowns; only Surf, at 18 s, is shorter.
        get { return Read("webPlayCooldownStartle", 22); }
    }

    public static double WebPlayCooldownBlankWait
    {
        get { return Read("webPlayCooldownBlankWait", 90); }
    }

    public static double WebPlayCooldownInputWatch
    {
        get { return Read("webPlayCooldownInputWatch", 65); }
    }

    public static double WebPlayCooldownSurf
    {
        get { return Read("webPlayCooldownSurf", 18); }
    }

    public static double WebPlayCooldownCornerRub
    {
        get { return Read("webPlayCooldownCornerRub", 70); }
    }

    public static double WebPlayCooldownLinkTease
    {
        get { return Read("webPlayCooldownLinkTease", 45); }
    }

    public static double WebPlayCooldownScrollTrack
    {
        get { return Read("webPlayCooldownScrollTrack", 65); }
    }

    public static double WebPlayCooldownImageSniff
    {
        get { return Read("webPlayCooldownImageSniff", 80); }
    }

    public static double BoxWiggleQuietMinSeconds
    {
        // The quiet range is 2 to 12 s, a factor of six.
        get { return Read("boxWiggleQuietMinSeconds", 2); }
    }

    public static double BoxWiggleQuietMaxSeconds
    {
        get { return Read("boxWiggleQuietMaxSeconds", 12); }
    }

    /// <summary>
    /// These are relative weights. The six add up to 10.75.
    /// </summary>
    public static double BoxWiggleWeightGentleRock
    {
        // If the six weights are drawn in proportion, GentleRock's 3.2 is about 29.8% of 10.75.
        get { return Read("boxWiggleWeightGentleRock", 3.2); }
    }

    public static double BoxWiggleWeightKickLift
    {
        get { return Read("boxWiggleWeightKickLift", 2.2); }
    }

    public static double BoxWiggleWeightScoot
    {
        get { return Read("boxWiggleWeightScoot", 1.6); }
    }

    public static double BoxWiggleWeightScratchBurst
    {
        get { return Read("boxWiggleWeightScratchBurst", 2); }
    }

    public static double BoxWiggleWeightBigShift
    {
        // BigShift at 0.65 is the smallest weight, about 6% of 10.75.
        get { return Read("boxWiggleWeightBigShift", 0.65); }
    }

    public static double BoxWiggleWeightLongQuiet
    {
        get { return Read("boxWiggleWeightLongQuiet", 1.1); }
    }

    /// <summary>
    /// Tilt angles are in degrees, not radians.
    /// </summary>
    public static double BoxWiggleGentleTiltMinDeg
    {
        get { return Read("boxWiggleGentleTiltMinDeg", 1); }
    }

    public static double BoxWiggleGentleTiltMaxDeg
    {
        get { return Read("boxWiggleGentleTiltMaxDeg", 3); }
    }

    /// <summary>
    /// Lift and scoot distances are in points and do not scale with the pet size.
    /// </summary>
    public static double BoxWiggleKickLiftMinPt
    {
        get { return Read("boxWiggleKickLiftMinPt", 2); }
    }

    public static double BoxWiggleKickLiftMaxPt
    {
        get { return Read("boxWiggleKickLiftMaxPt", 6); }
    }

    public static double BoxWiggleScootMinPt
    {
        get { return Read("boxWiggleScootMinPt", 2); }
    }

    public static double BoxWiggleScootMaxPt
    {
        // The range is 2 to 10 pt. At the default 104 pt size, 10 pt is under a tenth of a body.
        get { return Read("boxWiggleScootMaxPt", 10); }
    }

    public static double BoxWiggleScratchDurationMinSeconds
    {
        // The range is 0.4 to 1.2 s, a factor of three.
        get { return Read("boxWiggleScratchDurationMinSeconds", 0.4); }
    }

    public static double BoxWiggleScratchDurationMaxSeconds
    {
        get { return Read("boxWiggleScratchDurationMaxSeconds", 1.2); }
    }

    public static double BoxWiggleBigTiltMinDeg
    {
        // 4 to 7 degrees starts above the 3-degree top of the gentle range, so the two tilt ranges
        // do not overlap.
        get { return Read("boxWiggleBigTiltMinDeg", 4); }
    }

    public static double BoxWiggleBigTiltMaxDeg
    {
        get { return Read("boxWiggleBigTiltMaxDeg", 7); }
    }

    public static double BoxWiggleExitStopSeconds
    {
        get { return Read("boxWiggleExitStopSeconds", 0.35); }
    }

    /// <summary>
    /// This is a multiplier on an interval. Applied to the 2–12 s quiet range, it gives 4.8–28.8 s.
    /// </summary>
    public static double BoxWiggleQuietModeIntervalScale
    {
        get { return Read("boxWiggleQuietModeIntervalScale", 2.4); }
    }

    /// <summary>
    /// This holds a second copy of every default from the properties above. When a default changes,
    /// update both places or the two sets will drift apart.
    /// </summary>
    public static class Defaults
    {
        /// <summary>
        /// Each constant equals the literal its property passes to Read. Being const, every value
        /// is a compile-time constant. Code in another assembly that reads Defaults.X gets the
        /// number built in when that code is compiled, so a change here reaches it only after it is
        /// rebuilt. The properties above, by contrast, call Read at each access.
        /// </summary>
        public const double PetSizePt = 104;
        public const double MaxLeapRiseBodies = 1.8;
        public const double MaxLeapUpDXBodies = 1.8;
        public const double MaxLeapDownDXBodies = 2.2;
        public const double GroundReturnPauseMinSeconds = 1.5;
        public const double GroundReturnPauseMaxSeconds = 3.0;
        public const double GazeTurnDeadZoneBodies = 0.45;
        public const double HeadPatHalfWidthBodies = 0.3;
        public const double HeadPatMinHeightBodies = 0.55;
        public const double ScruffGripBelowPointerBodies = 0.6;
        /// <summary>
        /// The drag threshold is in points, so this 8 is not a body count.
        /// </summary>
        public const double DragThresholdPt = 8;
        public const double WalkAverageRate = 2;
        public const double WalkTravelGain = 1.0;
        public const double NearEdgeOuterGapBodies = 1.2;
        public const double NearEdgeStopBesideBodies = 0.6;
        public const double EdgeOffscreenBodies = 1.0;
        public const double SettleMinSeconds = 3;
        public const double SettleMaxSeconds = 8;
        public const double SettleStrollSegmentsMin = 2;
        public const double SettleStrollSegmentsMax = 3;
        public const double SettleStrollSegmentMinBodies = 1.2;
        public const double SettleStrollSegmentMaxBodies = 4;
        public const double SettleStrollEndMarginBodies = 0.6;
        public const double SettleStrollMinSpanBodies = 1.2;
        public const double SleepWindowAfterSeconds = 90;
        public const double SleepWindowQuietSeconds = 60;
        public const double SleepTreeQuietMinSeconds = 45;
        public const double SleepTreeQuietMaxSeconds = 90;
        public const double SleepDirectChance = 0.15;
        public const double SleepYawnToCurlSeconds = 3;
        public const double IdleBreathAwakeScale = 0.022;
        public const double IdleBreathAsleepScale = 0.025;
        public const double IdleBlinkMinSeconds = 2.5;
        public const double IdleBlinkMaxSeconds = 6;
        public const double IdleMicroMinSeconds = 8;
        public const double IdleMicroMaxSeconds = 20;
        public const double IdleSitReturnSeconds = 0.6;
        public const double CursorPlayIntervalMinMinutes = 10;
        public const double CursorPlayIntervalMaxMinutes = 18;
        public const double CursorPlayChance = 0.5;
        public const double CursorPlayStillMinSeconds = 3;
        public const double CursorPlayStillMaxSeconds = 5;
        public const double CursorPlaySlowBodiesPerSecond = 1;
        public const double CursorPlayFastBodiesPerSecond = 8;
        public const double CursorPlayChaseStepsMin = 2;
        public const double CursorPlayChaseStepsMax = 3;
        public const double CursorPlayStareMinSeconds = 1.5;
        public const double CursorPlayStareMaxSeconds = 3;
        public const double CursorPlayKeepClearBodies = 0.6;
        public const double JumpSmallMaxRiseBodies = 1.65;
        public const double JumpSmallApexBodies = 0.10;
        public const double JumpSmallAirMinSeconds = 0.35;
        public const double JumpSmallAirMaxSeconds = 0.45;
        public const double JumpBigApexBodies = 0.14;
        public const double JumpBigAirMinSeconds = 0.38;
        public const double JumpBigAirMaxSeconds = 0.58;
        public const double JumpStepDownMaxDropBodies = 1.25;
        public const double JumpStepDownAirMaxSeconds = 0.40;
        public const double JumpCrouchMaxScale = 0.08;
        public const double JumpBigLookMinSeconds = 1.0;
        public const double JumpBigLookMaxSeconds = 3.0;
        public const double JumpBigGiveUpChance = 0.10;
        public const double JumpSmallPauseMinSeconds = 0.20;
        public const double JumpSmallPauseMaxSeconds = 0.60;
        public const double JumpAnticipationMinSeconds = 0.3;
        public const double JumpAnticipationMaxSeconds = 0.8;
        public const double LandSettleMinSeconds = 0.4;
        public const double LandSettleMaxSeconds = 1.2;
        public const double LandAnticipateBodies = 0.45;
        public const double StepStoneGapMinSeconds = 0.5;
        public const double StepStoneGapMaxSeconds = 2.0;
        public const double DwellJitterMinFactor = 0.5;
        public const double DwellJitterMaxFactor = 2.0;
        public const double JumpWindowLookMinSeconds = 0.6;
        public const double JumpWindowLookMaxSeconds = 1.2;
        public const double LedgeReachBodies = 0.6;
        public const double TypingNeedSeconds = 1.5;
        public const double TypingNeedMinKeys = 6;
        public const double TypingGapSeconds = 4;
        /// <summary>
        /// Both typing cooldown constants are 0. The first is in minutes and the second in seconds,
        /// the same as their properties.
        /// </summary>
        public const double TypingCooldownMinutes = 0;
        public const double TypingNaturalCooldownSeconds = 0;
        public const double TypingLeaveAfterSeconds = 30;
        public const double TypingPropsFadeSeconds = 0.25;
        public const double TypingMouseRunSeconds = 0.45;
        public const double TypingMouseRunGapSeconds = 0.5;
        public const double TypingMouseSwitchDistanceDip = 48;
        public const double TypingModeMinSeconds = 0.6;
        public const double TypingBackKeys = 4;
        public const double TypingBackWindowSeconds = 3;
        public const double TypingBackMouseIdleSeconds = 3.5;
        public const double TypingPushGapSeconds = 0.4;
        public const double TypingReminderGapSeconds = 5;
        public const double TypingReminderMaxMinutes = 30;
        public const double TypingMoveDeadzoneDip = 2;
        public const double TypingApproachTimeoutSeconds = 40;
        public const double TypingSwitchTimeoutSeconds = 3;
        public const double TypingLeaveTimeoutSeconds = 45;
        public const double TypingPawTimeoutSeconds = 1;
        public const double TypingWakeChance = 0.5;
        public const double TypingSleepRerollGapSeconds = 3;
        public const double TypingWatchHz = 4;
        public const double TypingActiveHz = 60;
        public const double TypingIntensityPerKey = 0.65;
        public const double TypingIntensityDecaySeconds = 0.2;
        public const double TypingLoopMinRate = 0.9;
        public const double TypingLoopMaxRate = 2.5;
        public const double TypingRateSmoothHalfLifeSeconds = 0.045;
        public const double TypingQuietAfterSeconds = 60;
        /// <summary>
        /// This flag is 1 as a double here too, so a check against it compares numbers rather than
        /// testing a bool.
        /// </summary>
        public const double TypingLayersEnabled = 1;
        public const double TypingTailTypingRate = 0.9;
        public const double TypingTailPauseRate = 0.35;
        public const double TypingTailIdleRate = 0.25;
        public const double TypingTailDampingTauSeconds = 0.25;
        public const double TypingTailPauseRampSeconds = 1.2;
        public const double TypingTailIdleAfterSeconds = 8;
        public const double TypingTailBurstRate = 2;
        public const double TypingTailBurstDurationSeconds = 0.35;
        public const double TypingTailBurstCooldownSeconds = 2;
        public const double TypingTailBurstKeysPerSecond = 7;
        public const double TypingTailMicroRate = 1.6;
        public const double TypingTailMicroDurationSeconds = 0.4;
        public const double TypingHeadDriftRate = 0.42;
        public const double TypingHeadGlanceCooldownSeconds = 6;
        public const double TypingHeadHalfLidWakeSeconds = 0.2;
        public const double TypingBlinkFastTypingScale = 1.5;
        public const double TypingBlinkDoubleChance = 0.2;
        public const double TypingBlinkDurationSeconds = 0.34;
        public const double InterruptWaitMaxSeconds = 0.3;
        public const double InterruptRewindMaxSeconds = 0.3;
        public const double InterruptFastForwardMaxRate = 2.5;
        public const double InterruptNoticeSeconds = 0.15;
        public const double InterruptRetractRate = 2.3;
        public const double PostureStandUpRate = 1.85;
        public const double PostureSitDownRate = 1.85;
        public const double PostureTransitionGraceSeconds = 0.25;
        public const double WalkLandingMaxSeconds = 0.2;
        public const double HeadphoneProbeTimeoutSeconds = 2;
        public const double HeadphoneReadyDowngradeGraceSeconds = 1.5;
        public const double HeadphoneRouteChangeDebounceSeconds = 0.5;
        public const double UiHopNearbyChance = 0.35;
        public const double UiHopNearbyCooldownSeconds = 90;
        public const double UiHopStopChance = 0.35;
        public const double UiHopRestDozeChance = 0.4;
        public const double UiHopRestMinSeconds = 20;
        public const double UiHopRestMaxSeconds = 180;
        public const double UiHopRowWalkChance = 0.25;
        public const double UiHopDownChance = 0.5;
        public const double UiHopDownMaxRiseBodies = 2.2;
        public const double WatchWritingPauseSeconds = 20;
        public const double WatchWritingCooldownSeconds = 300;
        public const double FollowWindowDwellSeconds = 60;
        public const double FollowWindowCooldownSeconds = 600;
        /// <summary>
        /// Unlike its neighbours, this name has no group prefix. Its property is read under the
        /// plain key cooldownSeconds.
        /// </summary>
        public const double CooldownSeconds = 30;
        public const double VisitInstantAnimationProgress = 0;
        public const double WebPlayStareMinSeconds = 0.4;
        public const double WebPlayStareMaxSeconds = 1.2;
        public const double WebPlayGlobalCooldownSeconds = 45;
        public const double WebPlayRepeatCooldownSeconds = 120;
        public const double WebPlayAutonomousWeight = 1.0;
        public const double WebPlayDevWeightBoost = 2.5;
        public const double WebPlayWordRestoreMinSeconds = 2;
        public const double WebPlayWordRestoreMaxSeconds = 4;
        public const double WebPlayImageNapMinSeconds = 20;
        public const double WebPlayImageNapMaxSeconds = 180;
        public const double WebPlayPounceHoldSeconds = 0.4;
        public const double WebPlayGapNapReadSeconds = 60;
        public const double WebPlayStartleRadiusBodies = 2;
        /// <summary>
        /// The fifteen WebPlayWeight constants here add up to 15.45, the same total as the
        /// properties.
        /// </summary>
        public const double WebPlayWeightPush = 1.35;
        public const double WebPlayWeightSwat = 1.3;
        public const double WebPlayWeightImageNap = 1.25;
        public const double WebPlayWeightWatch = 1.2;
        public const double WebPlayWeightPounce = 1.45;
        public const double WebPlayWeightTabs = 0.9;
        public const double WebPlayWeightGapNap = 0.85;
        public const double WebPlayWeightStartle = 1.15;
        public const double WebPlayWeightBlankWait = 0.7;
        public const double WebPlayWeightInputWatch = 0.85;
        public const double WebPlayWeightSurf = 1.1;
        public const double WebPlayWeightCornerRub = 0.95;
        public const double WebPlayWeightLinkTease = 0.8;
        public const double WebPlayWeightScrollTrack = 0.75;
        public const double WebPlayWeightImageSniff = 0.85;
        public const double WebPlayCooldownPush = 55;
        public const double WebPlayCooldownSwat = 45;
        public const double WebPlayCooldownImageNap = 120;
        public const double WebPlayCooldownWatch = 110;
        public const double WebPlayCooldownPounce = 35;
        public const double WebPlayCooldownTabs = 95;
        public const double WebPlayCooldownGapNap = 150;
        public const double WebPlayCooldownStartle = 22;
        public const double WebPlayCooldownBlankWait = 90;
        public const double WebPlayCooldownInputWatch = 65;
        public const double WebPlayCooldownSurf = 18;
        public const double WebPlayCooldownCornerRub = 70;
        public const double WebPlayCooldownLinkTease = 45;
        public const double WebPlayCooldownScrollTrack = 65;
        public const double WebPlayCooldownImageSniff = 80;
        public const double BoxWiggleQuietMinSeconds = 2;
        public const double BoxWiggleQuietMaxSeconds = 12;
        /// <summary>
        /// These six weights add up to 10.75, the same total as their properties.
        /// </summary>
        public const double BoxWiggleWeightGentleRock = 3.2;
        public const double BoxWiggleWeightKickLift = 2.2;
        public const double BoxWiggleWeightScoot = 1.6;
        public const double BoxWiggleWeightScratchBurst = 2;
        public const double BoxWiggleWeightBigShift = 0.65;
        public const double BoxWiggleWeightLongQuiet = 1.1;
        public const double BoxWiggleGentleTiltMinDeg = 1;
        public const double BoxWiggleGentleTiltMaxDeg = 3;
        public const double BoxWiggleKickLiftMinPt = 2;
        public const double BoxWiggleKickLiftMaxPt = 6;
        public const double BoxWiggleScootMinPt = 2;
        public const double BoxWiggleScootMaxPt = 10;
        public const double BoxWiggleScratchDurationMinSeconds = 0.4;
        public const double BoxWiggleScratchDurationMaxSeconds = 1.2;
        public const double BoxWiggleBigTiltMinDeg = 4;
        public const double BoxWiggleBigTiltMaxDeg = 7;
        public const double BoxWiggleExitStopSeconds = 0.35;
        /// <summary>
        /// 2.4 × 12 s is 28.8 s, the top of the scaled quiet range.
        /// </summary>
        public const double BoxWiggleQuietModeIntervalScale = 2.4;
    }

}
