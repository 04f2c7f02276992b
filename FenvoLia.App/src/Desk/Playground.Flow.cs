using System.Windows.Threading;
using FenvoLia.App.Platform;
using FenvoLia.Core.Motion;

namespace FenvoLia.App.Desk;

/// <summary>
/// The steps between the typing companion's events (arriving, switching, leaving, winding down
/// for an interrupt) and the follow-ups of a web play (word shots, naps, pounces).
/// </summary>
internal sealed partial class Playground
{
    /// <summary>The yard visit's end: back home to the tree (or the home corner), the desk kept busy until she is there.</summary>
    private void PlayHomeReturn()
    {
        ProbeLog.Write("play den: home");
        var epoch = _desk.Epoch;
        _desk.InSequence = true;
        _desk.GoHome(() => { if (_desk.Epoch == epoch) _desk.InSequence = false; });
    }

    // ---- typing: arriving --------------------------------------------------

    private void ComeOverForTyping(int comeEpoch) => BeginTypingCome(comeEpoch, () => ArriveForTyping(comeEpoch));

    private void WaitForTypingLanding(DispatcherTimer waitAir, int comeEpoch) =>
        ComeForTypingOnLanding(waitAir, comeEpoch, () => ArriveForTyping(comeEpoch));

    /// <summary>
    /// Settles in place for typing: props fade in below the feet (over the taskbar when the stage
    /// can cover it, else on a floor raised by their depth), then the companion hears she arrived.
    /// </summary>
    private void ArriveForTyping(int comeEpoch)
    {
        if (comeEpoch != _typingEpoch || !_typing.HoldsStage) return;
        _stage.StopMotion();
        _stage.Face(true);
        var work = Screens.At(_stage.FootX, Scale);
        bool onFloor = _perch is null && !_lineHopper.IsRowPerched && Math.Abs(_stage.FootY - work.Bottom) <= 14;
        bool overTaskbar = onFloor && _stage.CanCoverBottomTaskbar();
        if (onFloor && !overTaskbar && !_typingRaised)
        {
            _typingFloorRestoreY = _stage.FootY;
            _typingRaised = true;
            _stage.MoveFootSmooth(_stage.FootX, _stage.FootY - _stage.TypingPropsDepthDip(), 0.22);
        }
        _stage.SetTypingOverlay(overTaskbar, stageActive: true);
        _stage.EnsureRendering();
        ProbeLog.Write($"typing: arrived at {_stage.FootX:F0},{_stage.FootY:F0} persona={_activePersonaKey}");
        _stage.FadeTypingProps(true, MotionParams.TypingPropsFadeSeconds, () =>
        {
            if (comeEpoch != _typingEpoch) return;
            Handle(_typing.NotifyArrived(_clock.Elapsed.TotalSeconds));
        });
    }

    // ---- typing: switching and leaving -----------------------------------

    /// <summary>Plays the Keys/Mouse switch segment; the layered tail keeps running under a switch to Mouse when it can.</summary>
    private void PlayTypingPersonaSegment(string segment) =>
        PlayTypingSwitch(_typingEpoch, _typingLayeredActive && segment == "toMouse" && _stage.HasTypingNoTailReady("k4"), segment);

    /// <summary>Takes the paws off: from the mouse they go back to the keys first.</summary>
    private void PlayTypingLeave(int leaveEpoch, bool useNoTailRetract)
    {
        if (leaveEpoch != _typingEpoch) return;
        if (_typing.Mode == TypingMode.Mouse) LeaveTypingFromMouse(leaveEpoch, useNoTailRetract);
        else RetractTypingPaws(leaveEpoch, useNoTailRetract);
    }

    // ---- typing: winding down for an interrupt ---------------------------

    /// <summary>
    /// The graceful interrupt's motion has settled: paws still out are retracted (from the mouse
    /// through toKeys), props fade, and the stage is released. An airborne pet lands first.
    /// </summary>
    private void CompleteTypingInterrupt(int? exitFrame = null)
    {
        if (!_typingWrapping) return;
        int wrapEpoch = _typingEpoch;
        string why = "wrap-" + _typingWrapLevel;
        if (_stage.InAir)
        {
            var waitAir = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            waitAir.Tick += (_, _) => FinishTypingWrapOnLanding(waitAir, wrapEpoch, why);
            waitAir.Start();
            return;
        }
        bool pawsOut = _typing.Phase is TypingPhase.Keys or TypingPhase.Mouse or TypingPhase.Rest or TypingPhase.Switching
            || _stage.ClipId is { } clip && MainWindow.IsTypingClipId(clip);
        if (pawsOut) RetractForTypingWrap(wrapEpoch, why, _stage.CurrentPlayback(), _typing.Mode, exitFrame);
        else FinishTypingWrap(wrapEpoch, why);
    }

    /// <summary>A wrap while she is still settling in: the half-shown props fade quickly and the stage is released.</summary>
    private void FadeTypingPropsForWrap()
    {
        int wrapEpoch = _typingEpoch;
        string why = "wrap-" + _typingWrapLevel;
        _stage.FadeTypingProps(false, 0.15, () => FinishTypingWrap(wrapEpoch, why));
    }

    // ---- web play follow-ups -----------------------------------------------

    /// <summary>The requested web play's inputs, snapshotted on the UI thread before the scan runs off it.</summary>
    private sealed partial class RequestedPlayScan
    {
        public Playground owner = null!;
        public nint ownHwnd;
        public double scale;
        public WebGeoPoint petFoot;
        public double petSize;
        public WebGeoPoint cursorDip;
        public WebGeoPoint? lastClick;
        public double sinceClick;
        public double sinceInput;
        public double sinceTyping;
        public double scrollRead;
        public double scrollDelta;
        public double selStable;
        public WebPlayKind kind;
        public int gen;
        public Func<WebElementRect, bool>? largeImageFilter;
    }

    private WebPlayRun WebRun(WebPlayPlan plan, WebElementScanner.ScanResult scan, int gen) => new()
    {
        plan = plan, owner = this, scan = scan, gen = gen, facingRight = !plan.FacingLeft,
        primary = plan.Variant.PrimaryClipId(), fallback = plan.Variant.FallbackClipId(),
    };

    /// <summary>After rolling in: a long nap on the pictures.</summary>
    private void PerformWebImageCluster(WebPlayPlan plan, WebElementScanner.ScanResult scan, int gen)
    {
        if (_webPlayGen != gen) return;
        WebRun(plan, scan, gen).HoldLong();
    }

    /// <summary>Loafed by the input box: she watches it a while.</summary>
    private void RunWebWatchVideoSequence(WebPlayPlan plan, WebElementScanner.ScanResult scan, int gen)
    {
        if (_webPlayGen != gen) return;
        WebRun(plan, scan, gen).HoldWatch();
    }

    /// <summary>After the pounce: she shows off the words she caught, then grooms or waits.</summary>
    private void PresentStolenSelection(WebPlayPlan plan, WebElementScanner.ScanResult scan, int gen)
    {
        if (_webPlayGen != gen) return;
        if (WebWordSnippet(plan, scan) is { Length: > 0 } caught) _desk.Say(caught);
        WebRun(plan, scan, gen).AfterPounce();
    }

    /// <summary>The word she is about to knock off, said as it goes.</summary>
    private void ShowWebPlayPushAnswerToast(WebPlayPlan plan)
    {
        if (_webActiveScan is not { } scan || WebWordSnippet(plan, scan) is not { Length: > 0 } word) return;
        ProbeLog.Write($"webplay {plan.Kind.CommandName()}: \"{word}\"");
        _desk.Say(word);
    }

    /// <summary>
    /// Sends the word under the paw flying: <paramref name="ruleShift"/> starts the overlay effect on
    /// the word, and <paramref name="onComplete"/> runs once <paramref name="holdSeconds"/> have passed.
    /// </summary>
    private void StartWordShotSequence(string word, double holdSeconds, Func<WebPlayOverlay.WordShot, bool> ruleShift, Action onComplete)
    {
        if (_webActivePlan is not { } plan || _webActiveScan is not { } scan) return;
        var shot = new WebPlayOverlay.WordShot(scan.Scale, plan.TargetRect, plan.FacingLeft ? -1.0 : 1.0,
            plan.SecondaryRect is { } below ? Math.Max(36.0, below.Top - plan.TargetRect.Bottom) : 96.0,
            plan.WordRestoreDelaySeconds, plan.SwatCount);
        bool started = ruleShift(shot);
        ProbeLog.Write($"webplay word shot \"{word}\" {(started ? "started" : "refused")}");
        _webPlayInWaitingOrHolding = true;
        ScheduleWebTimer(holdSeconds, _webPlayGen, onComplete);
    }

    /// <summary>The part of the page text the target covers: the matching share of the text line under it.</summary>
    private static string WebWordSnippet(WebPlayPlan plan, WebElementScanner.ScanResult scan)
    {
        var t = plan.TargetRect;
        var line = scan.TextByRect
            .Where(kv => kv.Key.Left < t.Right && t.Left < kv.Key.Right && kv.Key.Top < t.Bottom && t.Top < kv.Key.Bottom)
            .OrderByDescending(kv => kv.Key.Width).FirstOrDefault();
        if (line.Value is not { Length: > 0 } text) return string.Empty;
        double width = Math.Max(1, line.Key.Width);
        int from = (int)(Math.Clamp((t.Left - line.Key.Left) / width, 0, 1) * text.Length);
        int to = (int)Math.Ceiling(Math.Clamp((t.Right - line.Key.Left) / width, 0, 1) * text.Length);
        return text[from..Math.Max(from, Math.Min(text.Length, to))].Trim();
    }
}
