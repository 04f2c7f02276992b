/*
 * Coordinates a desktop pet's behaviour around its stage window. The constructor subscribes to the
 * stage's away, idle, tick, tap, pick, drop and visual events, and Attach wires in a presence
 * controller whose state, event and reminder callbacks are moved onto the WPF dispatcher. OnTick
 * drives full-screen dodging, follow-you, reminder nudges, tree naps and idle animations, while a
 * separate poll decides when the pet, speech slip and furniture become click-through ghosts.
 * Multi-step motions are chains of stage callbacks that capture Epoch and stop once it has
 * changed, so Reset, CancelAutonomous and Wake cancel them by bumping it. _transit, _leaving,
 * _runningNudge and _resumeNudge together make up InSystemSequence, which blocks most user actions
 * while an edge walk or nudge runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FenvoLia.App.Platform;
using FenvoLia.Core.Desk;
using FenvoLia.Core.Idle;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Motion;
using FenvoLia.Core.Presence;
using FenvoLia.Core.Reminders;
using static FenvoLia.Core.Motion.InterruptLevel;

namespace FenvoLia.App.Desk;

// Presence, follow-you, reminders, furniture and lifecycle logic.

internal sealed class DeskCompanion : IPetStageHost
{
    /// <summary>
    /// The stage window that draws the pet; all motion, visibility, foot position and
    /// activity-tracker state are read from and sent to it.
    /// </summary>
    private readonly MainWindow _stage;
    /// <summary>
    /// Fallback speech channel, used when the matching toast callback is null or the pet cannot
    /// react itself.
    /// </summary>
    private readonly Action<string> _balloon;
    private readonly Action<string>? _sedentaryToast;
    private readonly Action<string>? _drinkToast;
    private readonly Action<SoundCueKind>? _playSound;
    /// <summary>
    /// Both paths are empty strings when no data directory is given, and every load and save checks
    /// for that and then does nothing.
    /// </summary>
    private readonly string _tallyPath, _plannerPath;
    private PresenceController? _controller;
    /// <summary>
    /// _locked mirrors the desktop lock, _quiet the last Win32 quiet-time reading, _leaving is true
    /// while a LeaveAsync call is awaited, and _sequence is true while a multi-step motion owns the
    /// pet and blocks idle behaviour.
    /// </summary>
    private bool _locked, _quiet, _leaving, _sequence;
    /// <summary>
    /// Which edge journey is in progress; any value other than None makes InSystemSequence true and
    /// changes what a pick does.
    /// </summary>
    private Transit _transit;
    /// <summary>
    /// The completion callback from PetLeaving, kept so a pick during the walk-out can still hand
    /// the pet over if the controller refuses to cancel.
    /// </summary>
    private Action? _leaveAfter;
    /// <summary>
    /// Set to "remind", "bedtime" or "deviceAway" while a nudge walks the pet off; a pick only
    /// resumes the first two.
    /// </summary>
    private string? _nudgeReason;
    /// <summary>
    /// Nudge reason saved by a mid-nudge pick; OnLanded consumes it and restarts the walk to the
    /// edge.
    /// </summary>
    private string? _resumeNudge;
    /// <summary>
    /// True from the start of a stretch or bedtime nudge until its final step clears it.
    /// </summary>
    private bool _runningNudge;
    private DispatcherTimer? _nap;
    private DispatcherTimer? _curlSoon;
    private DispatcherTimer? _devPickTimer;
    private DispatcherTimer? _pendingStretchTimeout;
    private DispatcherTimer? _pendingStretchSettle;
    /// <summary>
    /// Set when a manual stretch waits for the pet to arrive; the timeout, the settle timer and the
    /// StateChanged handler all check it before acting.
    /// </summary>
    private bool _pendingStretchAfterArrival;
    /// <summary>
    /// True when the settle delay ran while the controller still reported Incoming; the
    /// StateChanged handler then runs the stretch once the pet is here.
    /// </summary>
    private bool _pendingStretchWaitingServerHere;
    /// <summary>
    /// When the pet was first seen settled on the tree top; null means the tree-nap timer is not
    /// armed.
    /// </summary>
    private DateTime? _onTopSince;
    /// <summary>
    /// True from the start of FallAsleep until the curl is complete, when Asleep takes over.
    /// </summary>
    private bool _dozing;
    /// <summary>
    /// Random quiet-time threshold drawn each time the tree-nap timer is armed.
    /// </summary>
    private double _treeQuiet;
    /// <summary>
    /// Whether ghost pass-through is on; it also picks the wider exit pad and turns off brush
    /// sampling.
    /// </summary>
    private bool _ghostActive;

    /// <summary>
    /// Field initializers such as _hold and _ghostPoll run before this body, so both timers exist
    /// when their Tick handlers are attached here.
    /// </summary>
    public DeskCompanion(MainWindow stage, Action<string> balloon, string? dataDir = null, Action<string>? sedentaryToast = null, Action<string>? drinkToast = null, Action<SoundCueKind>? playSound = null)
    {
        _stage = stage; _balloon = balloon; _sedentaryToast = sedentaryToast;
        _drinkToast = drinkToast; _playSound = playSound;
        _tallyPath = string.IsNullOrWhiteSpace(dataDir) ? "" : Path.Combine(dataDir, "health-tally.json");
        _plannerPath = string.IsNullOrWhiteSpace(dataDir) ? "" : Path.Combine(dataDir, "reminder-prefs.json");
        if (!string.IsNullOrWhiteSpace(_tallyPath))
        {
            // Loads the saved tally against the current UTC time in milliseconds.
            Tally.Load(_tallyPath, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        if (!string.IsNullOrWhiteSpace(_plannerPath))
        {
            Planner.Load(_plannerPath, DateTime.Now);
        }

        _stage.AwayChanged += OnAwayChanged;
        _stage.IdleEventRaised += OnIdleEvent;
        _stage.Ticked += OnTick;
        _stage.PetTapped += OnTapped;
        _stage.PetDropped += OnDropped;
        _stage.PetPicked += OnPicked;
        _stage.CanPick = CanPick;
        _stage.StageVisualChanged += SyncTreeTopRimFront;
        // Every 3 s while running, the hold timer calls OnHoldTickAsync; exceptions are logged,
        // not thrown into the dispatcher.
        _hold.Tick += (_, _) => SafeFireAndForget(OnHoldTickAsync(), "HoldTick");
        _stage.SedentaryMinutes = Planner.SedentaryMinutes;
        // The stage calls this delegate to ask the planner whether sedentary tracking is
        // suppressed right now.
        _stage.SuppressSedentary = () => Planner.SuppressSedentary(DateTime.Now);
        _ghostPoll.Tick += (_, _) => PollBehindWindowGhostPassThrough();
        // The ghost poll starts at once at 50 ms and keeps running, adjusting its own interval
        // from 50 to 500 ms.
        _ghostPoll.Start();
    }

    /// <summary>
    /// Callers drop the returned task, so awaiting inside a try is what makes a fault appear in the
    /// probe log instead of going unobserved.
    /// </summary>
    private static async Task SafeFireAndForget(Task task, string tag)
    {
        try { await task; }
        catch (Exception ex) { ProbeLog.Write(tag + " error " + ex.Message); }
    }

    /// <summary>
    /// Keeps the server-side leave alive while the pet is still walking out on stage; once the
    /// transit ends or the controller stops reporting LeavingOnStage, the timer stops itself.
    /// </summary>
    private async Task OnHoldTickAsync()
    {
        if (_transit != Transit.CalledAway || _controller?.LeavingOnStage != true)
        {
            _hold.Stop();
            return;
        }
        await _controller.HoldAsync();
    }
    public bool Asleep { get; private set; }

    /// <summary>A stretch was requested while the pet was away; it runs once she has arrived.</summary>
    public bool IsAwaitingStretchArrival => _pendingStretchAfterArrival;
    /// <summary>
    /// Counts the doze phase too, so actions that check Sleeping also wake a pet that is still
    /// curling up.
    /// </summary>
    public bool Sleeping => Asleep || _dozing;

    public bool PassThroughMode { get; set; }
    public bool PassThroughHintShown { get; set; }
    public event Action? PassThroughHintDismissed;
    private Furniture? _furniture;
    /// <summary>
    /// Each assignment installs the ball-brush suppression predicate on the new furniture; the
    /// predicate reads stage, lock and wand state when it is called, not when it is set.
    /// </summary>
    public Furniture? Furniture
    {
        get => _furniture;
        set
        {
            _furniture = value;
            if (_furniture != null)
            {
                _furniture.SuppressBallBrush = () => _stage.HiddenByAny || _locked || (IsWandActive?.Invoke() ?? false);
            }
        }
    }

    /// <summary>True while the pet is perched on an external window.</summary>
    public Func<bool>? PerchedOnWindow { get; set; }

    /// <summary>True when the cursor (in dip) is interacting with a perched window; ghosting is held off then.</summary>
    public Func<Point, bool>? IsInteractingWithPerchedWindow { get; set; }

    /// <summary>True while a perched window is being dragged; ghosting is held off then.</summary>
    public Func<bool>? IsPerchedWindowDragging { get; set; }

    public Func<bool>? IsWandActive { get; set; }

    public event Action? Changed;
    public event Action? StretchWindowRequested;

    public Func<bool>? IsStretchWindowOpen { get; set; }

    public event Action? IdleBreakStandDetected;
    public bool IsLocked => _locked;

    private readonly PaperSlip _slip = new();
    private readonly AwayFollow _away = new();
    private readonly ComputerFollowGate _followGate = new();
    private readonly Random _rng = new();
    /// <summary>
    /// The first idle-life beat comes 25 s after construction and the first micro idle after 10 s;
    /// later times are rescheduled at random.
    /// </summary>
    private DateTime _nextIdleLife = DateTime.Now.AddSeconds(25);
    private DateTime _nextMicroIdle = DateTime.Now.AddSeconds(10);
    public DateTime LastTouched { get; private set; } = DateTime.Now;
    /// <summary>
    /// Period of the leave heartbeat sent by OnHoldTickAsync.
    /// </summary>
    private readonly DispatcherTimer _hold = new() { Interval = TimeSpan.FromMilliseconds(3000) };
    /// <summary>
    /// Starts at 50 ms; SetGhostPollIntervalMs slows it to 150, 250 or 500 ms when there is nothing
    /// to track.
    /// </summary>
    private readonly DispatcherTimer _ghostPoll = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly ExternalDragPassThroughTracker _externalDragTracker = new();
    public NudgePlanner Planner { get; } = new();
    public TodayTally Tally { get; } = new();
    /// <summary>
    /// Tick count at which the cursor first left the ghost band, or 0 when no exit debounce is
    /// running.
    /// </summary>
    private long _ghostLeaveStartedMs;
    /// <summary>
    /// The next three fields cache the last window-behind test for HasAppWindowBehindCached.
    /// </summary>
    private long _lastBehindCheckMs;
    private Point _lastBehindCursorDip;
    private bool _lastBehindHasWindow;

    [StructLayout(LayoutKind.Sequential)]
    private struct Win32Point
    {
        public int X;
        public int Y;
    }

    private enum Transit
    {
        None,
        Entering,
        CalledAway,
        Nudge,
    }

    /// <summary>
    /// Returns the cursor in physical screen pixels; the poll divides by the display scale to get
    /// DIPs.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Win32Point pt);

    /// <summary>
    /// The high bit (0x8000) of the result is set while the key is down, which is the only bit
    /// tested here.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Win32 virtual-key codes for the left mouse button, Shift and Control.
    /// </summary>
    private const int VkLButton = 1;
    private const int VkShift = 0x10;
    private const int VkControl = 0x11;

    // Hysteresis/debounce so a cursor wandering at the edge of the pet/furniture band does not flicker the ghost.
    private const double GhostOpacity = 0.08;
    /// <summary>
    /// Example: with the ghost off the cursor must come within 18 DIPs of a target to turn it on,
    /// and with it on it must move more than 30 DIPs away before the exit path runs.
    /// </summary>
    private const double GhostEnterPadDip = 18;
    private const double GhostExitPadDip = 30;
    /// <summary>
    /// Walking speed handed to SettleIn.Plan to size stroll legs against its time budget.
    /// </summary>
    private const double WalkDipPerSec = 60.5;
    /// <summary>
    /// Delay before a ghost held by Ctrl, pass-through mode or a drag release is dropped after the
    /// cursor leaves the band.
    /// </summary>
    private const long GhostExitDebounceMs = 120;

    /// <summary>
    /// Saves are skipped when the constructor got no data directory.
    /// </summary>
    public void PersistTally() { if (!string.IsNullOrWhiteSpace(_tallyPath)) Tally.Save(_tallyPath, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); }
    public void PersistPlanner() { if (!string.IsNullOrWhiteSpace(_plannerPath)) Planner.Save(_plannerPath); }
    /// <summary>
    /// Applies the local preferences, pushes the new sedentary minutes to the stage, saves and
    /// raises Changed, then returns what the planner built for syncing elsewhere.
    /// </summary>
    public SyncedReminderPreferences UpdateReminderSettings(bool sedentaryEnabled, int sedentaryMinutes, int sleepStartMinute, int sleepEndMinute, int drinkGoalMl)
    {
        var remote = Planner.ApplyLocalPreferences(sedentaryEnabled, sedentaryMinutes, sleepStartMinute, sleepEndMinute, drinkGoalMl, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _stage.SedentaryMinutes = Planner.SedentaryMinutes;
        PersistPlanner(); Changed?.Invoke(); return remote;
    }
    public void PauseRemindersFor(TimeSpan span) { Planner.PauseFor(span, DateTime.Now); PersistPlanner(); Changed?.Invoke(); }
    public void PauseRemindersUntilTomorrow() { Planner.PauseUntilTomorrow(DateTime.Now); PersistPlanner(); Changed?.Invoke(); }
    public void ResumeReminders() { Planner.Resume(); PersistPlanner(); Changed?.Invoke(); }

    /// <summary>
    /// Assigns Interval only when the whole-millisecond value differs, so calling this on every
    /// poll leaves a matching timer alone.
    /// </summary>
    private void SetGhostPollIntervalMs(int ms)
    {
        if ((int)_ghostPoll.Interval.TotalMilliseconds != ms)
            _ghostPoll.Interval = TimeSpan.FromMilliseconds(ms);
    }
    /// <summary>
    /// Runs on every ghost-poll tick. Hidden, locked, cursor-read failure, stage interaction,
    /// perched-window drag and perched-window interaction each turn the ghost off and slow the
    /// poll. Otherwise it checks whether the cursor is near the pet, slip or furniture and whether
    /// Ctrl, a drag release or pass-through mode asks for see-through, applies or drops the ghost,
    /// and when not ghosted samples the tree ball brush.
    /// </summary>
    private void PollBehindWindowGhostPassThrough()
    {
        if (_stage.HiddenByAny || _locked)
        {
            SetGhostPollIntervalMs(500);
            _externalDragTracker.Reset();
            Furniture?.ResetBallBrushTracking();
            ApplyGhostPassThrough(false);
            return;
        }
        // Monotonic milliseconds used for the exit debounce and the behind-window cache.
        var now = Environment.TickCount64;
        // Pressing the pet, dragging furniture, an open tree card or an active wand all need the
        // windows clickable, so the ghost is dropped.
        bool stageInteracting = _stage.PointerPressed || Furniture?.IsDraggingFurniture == true || Furniture?.IsTreeCardOpen == true || (IsWandActive?.Invoke() ?? false);
        Win32Point rawPt;
        // The local function reads rawPt, which GetCursorPos fills below; it is only called after
        // that succeeds.
        bool OverStage(double padDip) => OverWindow(_stage, _stage.VisiblePetBoundsDip(), rawPt.X, rawPt.Y, padDip) || OverWindow(_slip, _slip.VisibleBoundsDip(), rawPt.X, rawPt.Y, padDip) || (Furniture?.IsCursorOverAnyWindow(rawPt.X, rawPt.Y, padDip) ?? false);
        if (!GetCursorPos(out rawPt))
        {
            SetGhostPollIntervalMs(250);
            _externalDragTracker.Reset();
            _ghostLeaveStartedMs = 0;
            Furniture?.ResetBallBrushTracking();
            ApplyGhostPassThrough(false);
            return;
        }
        if (stageInteracting)
        {
            SetGhostPollIntervalMs(150);
            _externalDragTracker.Reset();
            _ghostLeaveStartedMs = 0;
            Furniture?.ResetBallBrushTracking();
            ApplyGhostPassThrough(false);
            return;
        }

        // No pass-through while a perched window is being dragged.
        if (IsPerchedWindowDragging?.Invoke() == true)
        {
            SetGhostPollIntervalMs(250);
            _externalDragTracker.Reset();
            _ghostLeaveStartedMs = 0;
            if (_ghostActive) ApplyGhostPassThrough(false);
            return;
        }
        // Reads live key state, because the cursor may be over another application's window and
        // this process gets no input events then.
        bool rawMouseDown = (GetAsyncKeyState(VkLButton) & 0x8000) != 0;
        bool ctrlDown = (GetAsyncKeyState(VkControl) & 0x8000) != 0;
        bool shiftDown = (GetAsyncKeyState(VkShift) & 0x8000) != 0;
        // Ctrl alone forces the ghost on; Ctrl with Shift does not count as a bring-through.
        bool ctrlBringDown = ctrlDown && !shiftDown;
        // Scale is floored at 0.5 so the division into DIPs cannot blow up on a zero or tiny
        // scale.
        var scale = Math.Max(0.5, Scale);
        var cursorDip = new Point(rawPt.X / scale, rawPt.Y / scale);

        // Interacting with a perched window: never ghost, and leave any ghost already active.
        bool isInteractingWithPerched = IsInteractingWithPerchedWindow?.Invoke(cursorDip) == true;
        if (isInteractingWithPerched && !ctrlBringDown)
        {
            SetGhostPollIntervalMs(250);
            _externalDragTracker.Reset();
            _ghostLeaveStartedMs = 0;
            if (_ghostActive) ApplyGhostPassThrough(false);
            return;
        }

        // Hysteresis: the exit pad applies only while the ghost is already active.
        var ghostPad = _ghostActive ? GhostExitPadDip : GhostEnterPadDip;
        // A 250-DIP band around the targets counts as a request, so the poll speeds up to 50 ms as
        // the cursor nears the pet before the 18-DIP enter test can pass.
        bool requested = _ghostActive || rawMouseDown || ctrlBringDown || PassThroughMode || OverStage(250);
        SetGhostPollIntervalMs(requested ? 50 : 250);
        if (!requested)
        {
            _externalDragTracker.Reset();
            return;
        }
        bool onStageForEnter = OverStage(GhostEnterPadDip);
        // The tracker reports whether a left-button drag from elsewhere has just been released
        // over the stage, which is one of the triggers for ghosting.
        bool releaseTransition = _externalDragTracker.Update(rawMouseDown, false, cursorDip.X, cursorDip.Y, onStageForEnter, isInteractingWithPerched);

        // When the ghost is off the enter-pad result above is reused; when it is on, the band is
        // tested again with the 30-DIP exit pad.
        if (ghostPad == GhostEnterPadDip ? onStageForEnter : OverStage(ghostPad))
        {
            // A release or pass-through mode ghosts only if an application window of at least 40
            // by 40 DIPs lies under the cursor; Ctrl ghosts without that check.
            if (ctrlBringDown || ((releaseTransition || (PassThroughMode && !isInteractingWithPerched)) && HasAppWindowBehindCached(cursorDip, scale, now)))
            {
                _ghostLeaveStartedMs = 0;
                ApplyGhostPassThrough(true, rawPt, ghostPad);
                return;
            }
            // Shows the one-time pass-through hint when a window lies behind the pet and nothing
            // else is going on, then sets the flag so it is never shown again.
            if (!PassThroughHintShown && !PassThroughMode && !rawMouseDown && !isInteractingWithPerched && _stage.PetShown && HasAppWindowBehindCached(cursorDip, scale, now))
            {
                PassThroughHintShown = true;
                PassThroughHintDismissed?.Invoke();
                _slip.Say(WinL10n.Get("desk.passThroughHint", null), _stage.PetBounds, Area);
            }
        }
        // Reached only when the branch above did not re-apply the ghost. Example with Ctrl held:
        // the cursor leaves at tick 1000, this poll stamps 1000, and a poll at 1120 or later drops
        // the ghost, unless a return to the band resets the stamp to 0 first.
        if (_ghostActive)
        {
            if (isInteractingWithPerched && !ctrlBringDown)
            {
                _ghostLeaveStartedMs = 0;
                ApplyGhostPassThrough(false);
            }
            else if (!ctrlBringDown && !releaseTransition && !PassThroughMode)
            {
                _ghostLeaveStartedMs = 0;
                ApplyGhostPassThrough(false);
            }
            else if (_ghostLeaveStartedMs == 0) _ghostLeaveStartedMs = now;
            else if (now - _ghostLeaveStartedMs >= GhostExitDebounceMs)
            {
                _ghostLeaveStartedMs = 0;
                ApplyGhostPassThrough(false);
            }
        }
        // Brush sampling runs only with the ghost off, since a ghosted stage takes no input.
        if (!_ghostActive)
            SampleTreeBallBrush(rawPt);
    }

    /// <summary>
    /// Sends the physical cursor position to the furniture with a flag for whether it is over the
    /// pet's core. The core is the visible pet box inset 8 DIPs on every side; for a 100 by 100 box
    /// at (0,0) that is (8,8,84,84). Boxes of 16 DIPs or less in either direction never count as
    /// over the pet.
    /// </summary>
    private void SampleTreeBallBrush(Win32Point rawPt)
    {
        var f = Furniture;
        if (f is null) return;
        bool overVisiblePet = false;
        if (_stage.VisiblePetBoundsDip() is { } pet && pet.Width > 16 && pet.Height > 16)
        {
            var scale = Math.Max(0.5, Screens.Scale(_stage));
            var cursorDip = new Point(rawPt.X / scale, rawPt.Y / scale);
            var petCore = new Rect(pet.Left + 8, pet.Top + 8, pet.Width - 16, pet.Height - 16);
            overVisiblePet = petCore.Contains(cursorDip);
        }
        f.SampleBallBrushAtScreenPhys(rawPt.X, rawPt.Y, overVisiblePet);
    }

    /// <summary>
    /// Reuses the last answer when the previous enumeration was under 60 ms ago and the cursor has
    /// moved less than 8 DIPs on both axes. Otherwise it enumerates visible windows, skips any
    /// under 40 DIPs wide or tall, and reports whether one contains the cursor.
    /// </summary>
    private bool HasAppWindowBehindCached(Point cursorDip, double scale, long nowMs)
    {
        // WindowGeometry.Visible() enumerates windows; keep a short hit cache.
        if (nowMs - _lastBehindCheckMs < 60
            && Math.Abs(cursorDip.X - _lastBehindCursorDip.X) < 8
            && Math.Abs(cursorDip.Y - _lastBehindCursorDip.Y) < 8)
            return _lastBehindHasWindow;

        _lastBehindCheckMs = nowMs;
        _lastBehindCursorDip = cursorDip;
        bool hit = false;
        foreach (var win in WindowGeometry.Visible(scale))
        {
            if (win.Bounds.Width < 40 || win.Bounds.Height < 40) continue;
            if (win.Bounds.Contains(cursorDip)) { hit = true; break; }
        }
        _lastBehindHasWindow = hit;
        return hit;
    }

    /// <summary>
    /// Turning the mode off drops the ghost right away; an announcement is only spoken when the pet
    /// is shown, not hidden and the desktop is unlocked.
    /// </summary>
    public void SetPassThroughMode(bool enabled, bool announce)
    {
        PassThroughMode = enabled;
        if (!enabled) { _ghostLeaveStartedMs = 0; ApplyGhostPassThrough(false); } // show the pet at once when turned off
        if (announce && _stage.PetShown && !_stage.HiddenByAny && !_locked)
            _slip.Say(WinL10n.Get(enabled ? "desk.passThroughEnabledLine" : "desk.passThroughDisabledLine", null), _stage.PetBounds, Area);
        Changed?.Invoke();
    }
    /// <summary>
    /// Converts physical pixels to DIPs with the scale of the window being tested and grows its
    /// bounds by padDip on all four sides; null bounds never match.
    /// </summary>
    private static bool OverWindow(Window w, Rect? boundsDip, int physX, int physY, double padDip)
    {
        if (boundsDip is not { } b) return false;
        var s = Math.Max(0.5, Screens.Scale(w)); var x = physX / s; var y = physY / s;
        return x >= b.Left - padDip && x <= b.Right + padDip && y >= b.Top - padDip && y <= b.Bottom + padDip;
    }
    /// <summary>
    /// Turning off does nothing if no ghost is active, and otherwise clears the ghost on the stage,
    /// furniture and slip. Turning on sets _ghostActive even when no point is given or nothing is
    /// under the cursor, so the next poll takes the exit-pad path; each window is then ghosted only
    /// if the cursor is over it.
    /// </summary>
    private void ApplyGhostPassThrough(bool ghost, Win32Point? rawPt = null, double padDip = GhostEnterPadDip)
    {
        if (!ghost) { if (!_ghostActive) return; _ghostActive = false; _stage.SetGhostPassThrough(false, GhostOpacity); Furniture?.SetGhostPassThrough(false, GhostOpacity); _slip.SetGhostPassThrough(false, GhostOpacity); return; }
        _ghostActive = true;
        if (rawPt is not { } pt) return;
        bool pet = OverWindow(_stage, _stage.VisiblePetBoundsDip(), pt.X, pt.Y, padDip);
        bool slip = OverWindow(_slip, _slip.VisibleBoundsDip(), pt.X, pt.Y, padDip);
        var furniture = Furniture?.GhostKeysAt(pt.X, pt.Y, padDip) ?? new HashSet<string>();
        if (!pet && !slip && furniture.Count == 0) return; // off-target; the poll retries
        _stage.SetGhostPassThrough(pet, GhostOpacity);
        _slip.SetGhostPassThrough(slip, GhostOpacity);
        Furniture?.SetGhostTargets(furniture, GhostOpacity);
    }

    /// <summary>
    /// Raises the controller's EventCursor to at least the tally's cursor before any fetch. Each
    /// callback is posted to the dispatcher, because it touches the tally, planner, stage and
    /// timers.
    /// </summary>
    public void Attach(PresenceController controller)
    {
        _controller = controller;
        if (controller is null) return;
        controller.EventCursor = Math.Max(controller.EventCursor, Tally.Cursor);
        _followGate.Observe(controller.View);
        controller.StateChanged += () =>
        {
            _followGate.Observe(controller.View);
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (!_pendingStretchAfterArrival) return;
                // A pet that is visiting the other device will not arrive soon, so a pending
                // manual stretch is dropped.
                if (controller.EffectiveView is LocalPetView.Visiting)
                {
                    CancelPendingStretchArrival(notify: true);
                    return;
                }
                // Resumes a stretch that was parked while the server still said Incoming, but only
                // once no edge walk is running.
                if (_pendingStretchWaitingServerHere && PetHere && _transit == Transit.None)
                {
                    _pendingStretchWaitingServerHere = false;
                    SchedulePendingStretchAfterArrival();
                }
            });
        };
        controller.EventsFetched += (rows, next) => Application.Current.Dispatcher.InvokeAsync(() =>
        {
            Tally.Add(rows, next);
            PersistTally();
            Changed?.Invoke();
        });
        controller.RemindersSynced += (quietUntilMs, reminders) => Application.Current.Dispatcher.InvokeAsync(() =>
        {
            Planner.ApplyRemote(quietUntilMs, reminders, DateTime.Now);
            _stage.SedentaryMinutes = Planner.SedentaryMinutes;
            PersistPlanner();
            Changed?.Invoke();
        });
    }

    /// <summary>PetMenu/StretchWindow Call actions must override any balloon-induced manual Stay.</summary>
    public void NoteManualCall() => _followGate.NoteManualCall();

    /// <summary>
    /// Area is the work area under the pet's foot, or under the primary screen's right edge when
    /// the pet is not shown.
    /// </summary>
    private double Scale => Screens.Scale(_stage);
    private Rect Area => Screens.At(_stage.PetShown ? _stage.FootX : Screens.Primary(Scale).Right - 1, Scale);
    /// <summary>
    /// With no controller attached the pet always counts as here.
    /// </summary>
    private bool PetHere => _controller is null || _controller.EffectiveView is LocalPetView.Here;
    /// <summary>
    /// Example without a tree: on a primary area whose right edge is 1920, a pet size of 100 would
    /// put home at x = 1920 - 40 - 60 = 1820 on the bottom edge.
    /// </summary>
    public Point Home
    {
        get
        {
            if (Furniture?.TreeTop is { } top) return top;
            var primary = Screens.Primary(Scale);
            return new Point(primary.Right - 40 - MainWindow.PetSizeDip * 0.6, primary.Bottom);
        }
    }

    /// <summary>
    /// Plans the exit or entry edge from every work area; with furniture it plans from the tree's
    /// centre and passes the tree's horizontal extent.
    /// </summary>
    private EdgePlan Edge()
    {
        var spans = Screens.WorkAreas(Scale).Select(r => new ScreenSpan(r.Left, r.Right, r.Bottom)).ToList();
        if (Furniture is { } f) { var tree = f.TreeRect; var cx = tree.Left + tree.Width / 2; return NearEdge.Plan(spans, cx, MainWindow.PetSizeDip, (tree.Left, tree.Right)); }
        return NearEdge.Plan(spans, Home.X, MainWindow.PetSizeDip);
    }

    /// <summary>
    /// The floor is the bottom of the work area that contains x.
    /// </summary>
    private double FloorY(double x) => Screens.At(x, Scale).Bottom;

    public bool Shown => _stage.PetShown;
    /// <summary>
    /// A leave walk counts as moving even between clips, while _sequence covers any multi-step
    /// motion.
    /// </summary>
    public bool Moving => _stage.Busy || _sequence || _stage.Dragging || _transit == Transit.CalledAway;

    // ── lifecycle (driven by the presence loop) ─────────────────────

    public void PetLeaving(Action after)
    {
        CancelPendingStretchArrival(notify: true);
        _slip.Dismiss();
        if (_locked || _stage.HiddenByAny || !_stage.PetShown)
        {
            Reset(_locked ? "locked" : "leave-hidden"); _stage.HidePet(); Furniture?.SetPetAway(true);
            ClearUserHiddenIfNeeded();
            after(); return;
        }
        // The transit and callback are recorded now so a pick during the typing exit behaves as a
        // called-away pick.
        if (GracefulInterruptTyping?.Invoke("called-away", InterruptLevel.System, () => BeginPetLeaving(after)) ?? false)
        {
            _transit = Transit.CalledAway;
            _leaveAfter = after; if (_controller?.LeavingOnStage == true) _hold.Start();
            return;
        }
        // A busy, grounded pet whose current clip allows an InterruptLevel.System interrupt gets an exit transition
        // first. If InterruptToExit declines, the code falls through to the plain leave below.
        if (_stage.Busy && !_stage.InAir && !_stage.IsWalking && InterruptPlanner.CanInterrupt(_stage.EffectivePlayLevel, InterruptLevel.System, _stage.IsIdleLoop))
        {
            Reset("called-away"); _transit = Transit.CalledAway; _leaveAfter = after; if (_controller?.LeavingOnStage == true) _hold.Start();
            // Captured so an exit callback that arrives after a later Reset does not start a
            // second leave.
            int epoch = Epoch;
            if (_stage.InterruptToExit(InterruptLevel.System, () => { if (Epoch == epoch) BeginPetLeaving(after); }))
                return;
        }
        Reset("called-away");
        BeginPetLeaving(after);
    }

    /// <summary>
    /// Checks visibility again because it may run after a delay. Otherwise it gets down to the
    /// floor without settling, walks past the planned edge and then hides the pet, marks the
    /// furniture as away and runs after.
    /// </summary>
    private void BeginPetLeaving(Action after)
    {
        if (_locked || _stage.HiddenByAny || !_stage.PetShown)
        {
            _transit = Transit.None; _stage.IsInEdgeTransit = false; _stage.HidePet(); Furniture?.SetPetAway(true);
            ClearUserHiddenIfNeeded();
            after(); return;
        }
        _transit = Transit.CalledAway; _leaveAfter = after;
        var e = Edge();
        FenvoLia.App.Platform.ProbeLog.Write($"leave edge={e.Side} to={e.OffscreenX:0} onStage={_controller?.LeavingOnStage}");
        if (_controller?.LeavingOnStage == true)
        {
            _hold.Start();
        }
        GoToFloorThen(() =>
        {
            _stage.IsInEdgeTransit = true;
            _stage.WalkTo(e.OffscreenX, () =>
            {
                _transit = Transit.None;
                _stage.IsInEdgeTransit = false;
                _stage.HidePet();
                Furniture?.SetPetAway(true);
                ClearUserHiddenIfNeeded();
                after();
            }, sitAtEnd: false);
        }, towardRight: e.Side == EdgeSide.Right, settleOnFloor: false);
    }

    /// <summary>
    /// Called when the pet should come onto this desktop. It walks in from off screen, emerging at
    /// the edge, and either stops at a clamped point when there is no tree or stops and climbs the
    /// tree. With the stretch window open she appears at home at once with no walk.
    /// </summary>
    public void PetIncoming()
    {
        if (_locked) return;
        Reset("reset"); Furniture?.SetPetAway(false);
        if (IsStretchWindowOpen?.Invoke() == true)
        {
            _transit = Transit.None;
            _stage.IsInEdgeTransit = false;
            var home = Home;
            _stage.ShowAt(home.X, home.Y);
            return;
        }
        ClearUserHiddenIfNeeded();
        _transit = Transit.Entering;
        _stage.IsInEdgeTransit = true;
        var e = Edge();
        FenvoLia.App.Platform.ProbeLog.Write($"enter edge={e.Side} from={e.OffscreenX:0} stop={e.StopX?.ToString("0") ?? "edge"} takeoff={e.TakeoffX:0}");
        // No tree: the stop point falls back to home and is clamped so the whole body stays on the
        // screen.
        if (Furniture?.TreeTop is null)
        {
            double fallbackStopX = e.StopX ?? Home.X;
            double safeFallbackStopX = ScreenBoundsGuard.ClampFootX(fallbackStopX, e.Screen.Left, e.Screen.Right, MainWindow.PetSizeDip);
            _stage.WalkInFrom(e.OffscreenX, e.FloorY, safeFallbackStopX, Arrived, emerge: true);
            return;
        }
        if (e.StopX is { } stopX)
        {
            double safeStopX = ScreenBoundsGuard.ClampFootX(stopX, e.Screen.Left, e.Screen.Right, MainWindow.PetSizeDip);
            _stage.WalkInFrom(e.OffscreenX, e.FloorY, safeStopX, () => { _stage.IsInEdgeTransit = false; ClimbHome(Arrived); }, emerge: true);
        }
        else
        {
            // When the plan has no stop point she walks straight to the takeoff point under the
            // tree without the emerge entrance.
            _stage.WalkInFrom(e.OffscreenX, e.FloorY, e.TakeoffX, () => { _stage.IsInEdgeTransit = false; ClimbHome(Arrived); });
        }
    }
    /// <summary>
    /// Ends the entry and, if a manual stretch was waiting, starts its short settle delay.
    /// </summary>
    private void Arrived() { _transit = Transit.None; _stage.IsInEdgeTransit = false; SchedulePendingStretchAfterArrival(); }

    /// <summary>
    /// Picking is allowed in every state except a walk-out that the controller no longer reports as
    /// on stage.
    /// </summary>
    private bool CanPick() => _transit != Transit.CalledAway || (_controller?.LeavingOnStage ?? false);
    private void OnPicked()
    {
        SafeFireAndForget(OnPickedAsync(), "OnPicked");
    }

    /// <summary>
    /// Reads the transit, leave callback and nudge reason first, because Reset clears all three.
    /// Picking during entry finishes the arrival at once. Picking during a walk-out asks the
    /// controller to cancel, and if it refuses, completes the hand-over by hiding the pet and
    /// running the stored callback. Picking during a remind or bedtime nudge saves it for OnLanded.
    /// </summary>
    private async Task OnPickedAsync()
    {
        LastTouched = DateTime.Now;
        var transit = _transit; var after = _leaveAfter; var nudge = _nudgeReason;
        Reset("picked");
        switch (transit)
        {
            case Transit.Entering:
                FenvoLia.App.Platform.ProbeLog.Write("picked while entering: arrive now");
                CancelPendingStretchArrival(notify: true);
                if (_controller != null) await _controller.ArriveNowAsync(); break;
            case Transit.CalledAway:
                FenvoLia.App.Platform.ProbeLog.Write("picked while called away: cancel");
                bool cancelled = _controller != null && await _controller.CancelLeaveAsync();
                if (!cancelled) { FenvoLia.App.Platform.ProbeLog.Write("cancel refused: hand over"); _stage.HidePet(); Furniture?.SetPetAway(true); after?.Invoke(); }
                break;
            case Transit.Nudge:
                if (nudge == "remind" || nudge == "bedtime") { FenvoLia.App.Platform.ProbeLog.Write("picked while nudge " + nudge + ": resume after drop"); _resumeNudge = nudge; }
                break;
        }
    }
    /// <summary>
    /// Removes the pet at once with no walk, for example when she is already elsewhere.
    /// </summary>
    public void PetGone() { CancelPendingStretchArrival(notify: true); Reset("reset"); _slip.Dismiss(); _stage.HidePet(); Furniture?.SetPetAway(true); ClearUserHiddenIfNeeded(); }
    /// <summary>
    /// Puts the pet at home with no entry walk, unless the desktop is locked or a leave request is
    /// in flight.
    /// </summary>
    public void PetEnsureHere()
    {
        if (_locked || _leaving) return;
        Reset("reset"); Furniture?.SetPetAway(false);
        var h = Home; _stage.ShowAt(h.X, h.Y);
        SchedulePendingStretchAfterArrival();
    }

    // ── away detection (desktop lock = leave; unlock = called back) ─

    private void OnAwayChanged(bool away) => SafeFireAndForget(OnAwayChangedAsync(away), "OnAwayChanged");

    /// <summary>
    /// Lock: marks the screen unavailable and, if follow-you wants it, hides the pet and sends a
    /// device-away leave. Unlock: sends a pending call-back or shows the pet if she is still here.
    /// A lock that ends while the leave request is in flight is handled on this same path, because
    /// the unlock path returns early while _leaving is set.
    /// </summary>
    private async Task OnAwayChangedAsync(bool away)
    {
        try
        {
            _locked = away;
            Reset(away ? "locked" : "unlocked");
            if (away)
            {
                CancelPendingStretchArrival(notify: true);
                _followGate.NoteScreenUnavailable();
                _slip.Dismiss();
                var c = _controller;
                if (c is null || !c.FollowYouEnabled || !AwayFollow.ShouldLeave(c.View)) return;
                // Lock has no meaningful walk: leave immediately.
                _stage.HidePet();
                _leaving = true;
                IntentResponse? r;
                try { r = await c.LeaveAsync("deviceAway"); }
                finally { _leaving = false; }
                // Records the leave response so a later unlock can find the version to call back
                // with.
                if (r is not null) _away.Sent(r);
                // Unlocked during the request: this path does the return work itself.
                if (!_locked)
                {
                    var ret = _away.TakeReturnVersion(c.State); // unlocked during the send round
                    if (c.FollowYouEnabled && ret is { } v) await c.CallBackAsync(v);
                    else if (c.View is LocalPetView.Here && !_stage.PetShown) PetEnsureHere();
                    return;
                }
                if (r is null || !r.Applied)
                {
                    if (c.View is LocalPetView.Here)
                        FenvoLia.App.Platform.ProbeLog.Write("leave not applied; stays here (hidden while locked)");
                }
                return;
            }
            var pc = _controller;
            if (pc is null) { if (!_stage.PetShown && !_stage.UserHidden) PetEnsureHere(); return; }
            // A leave request is still in flight; the lock path decides what happens when it
            // finishes.
            if (_leaving) return;
            var pending = _away.TakeReturnVersion(pc.State);
            if (pc.FollowYouEnabled && pending is { } ver) await pc.CallBackAsync(ver);
            else if (pc.EffectiveView is LocalPetView.Here && !_stage.PetShown) PetEnsureHere();
        }
        catch (Exception ex)
        {
            FenvoLia.App.Platform.ProbeLog.Write("OnAwayChanged error " + ex.Message);
        }
    }

    /// <summary>
    /// A sedentary limit while the pet is here goes to the planner, which may later start a stretch
    /// nudge from OnTick. While she is away it becomes a toast or balloon instead, unless reminders
    /// are paused or the stage is hidden.
    /// </summary>
    private void OnIdleEvent(IdleEvent e)
    {
        var now = DateTime.Now;
        switch (e)
        {
            case IdleEvent.SedentaryReached:
                if (PetHere)
                {
                    Planner.SedentaryReached(now);
                }
                else if (!Planner.IsPaused(now) && !_stage.HiddenByAny)
                {
                    var line = WinL10n.Format("desk.sedentaryBalloon", Planner.SedentaryMinutes);
                    if (_sedentaryToast != null) _sedentaryToast(line);
                    else _balloon(line);
                }
                break;
            case IdleEvent.UserLeft:
                Planner.SedentaryReset();
                break;
            case IdleEvent.IdleBreakStand:
                // Offline only: when signed in the server's events feed the tally, so a local entry would count twice.
                if (_controller == null && Tally.AddLocalStandHourIfAbsent(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
                    PersistTally();
                IdleBreakStandDetected?.Invoke();
                break;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// After a furniture layout change, a pet resting more than 12 DIPs above the floor is moved to
    /// the current tree top, even if she was on another raised spot. A window perch is left alone.
    /// Dragged, jumping or walking pets are not moved.
    /// </summary>
    public void OnFurnitureChanged()
    {
        if (Furniture is not { } f) return;
        if (f.TreeTop is not { } top) return;
        if (!_stage.PetShown || _stage.Dragging) return;
        if (_stage.InAir || _stage.IsWalking) return;   // never teleport mid-jump / mid-walk

        var floorY = FloorY(_stage.FootX);
        if (_stage.FootY < floorY - 12) // parked on anything but the floor
        {
            if (PerchedOnWindow?.Invoke() != true) _stage.MoveFoot(top.X, top.Y); // a window perch owns its foot Y
        }
    }

    // ── ticks: dodge + sedentary + body clock ───────────────────────

    private void OnTick()
    {
        var now = DateTime.Now;

        // dodge: hide while fullscreen / presenting, return when clear
        bool fullscreen = Win32Signals.IsFullscreenOrPresenting();
        bool quiet = Win32Signals.IsQuietTime();
        if (quiet != _quiet)
        {
            _quiet = quiet;
            FenvoLia.App.Platform.ProbeLog.Write($"quiet {quiet}");
        }
        if (fullscreen != _stage.Dodging)
        {
            var before = _stage.VisibilityState;
            // Entering full screen dismisses the slip. Leaving it re-grounds the pet only when the
            // visibility change calls for it.
            FenvoLia.App.Platform.ProbeLog.Write($"dodge {fullscreen}"); _stage.SetDodging(fullscreen);
            Furniture?.SetHidden(_stage.HiddenByAny);
            if (fullscreen)
            {
                _slip.Dismiss();
            }
            else if (PetVisibilityState.ShouldRecoverGroundOnReveal(before, _stage.VisibilityState))
            {
                EnsureSafeGroundingAfterReveal();
            }
        }
        bool hidden = _stage.HiddenByAny;

        // follow-you
        if (_controller is { } c && !_leaving && _followGate.Evaluate(c.State, c.View, _stage.Tracker.ContinuousActiveSeconds, _stage.Tracker.IdleSeconds, !_locked && _stage.Tracker.ScreenAvailable, hidden || _stage.Tracker.FullscreenOrPresenting, _stage.Tracker.UsingCoarseFallback, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
        {
            _ = c.AutoFollowAsync(c.State.Version);
        }

        // A shown, unhidden, unoccupied pet that is here; used as the planner's activity hint and
        // as the idle gate below.
        bool started = PetHere && _stage.PetShown && !_stage.UserHidden && !_stage.Busy && !_sequence && !_stage.Dragging;
        if (PetHere && _stage.PetShown && !hidden && !_stage.Dragging && !_stage.InAir && !_stage.IsWalking && _transit == Transit.None)
        {
            _stage.ClampToSafeWorkArea();
        }
        {
            // The planner gets the current time, whether the pet is free or typing holds her,
            // whether the stage is hidden, quiet or locked, and whether the user is working hard.
            if (Planner.Next(now, started || (TypingHold?.Invoke() ?? false), hidden || _quiet || _locked, _stage.Tracker.IsSeriouslyUsing) is { } nudge)
            {
                switch (nudge)
                {
                    case Nudge.Stretch: if (DeferNudge?.Invoke(Nudge.Stretch) == true) break; RunStretch(); break;
                    // Saves the planner first, so the fact that bedtime fired survives even when
                    // the nudge is deferred.
                    case Nudge.Bedtime: PersistPlanner(); if (DeferNudge?.Invoke(Nudge.Bedtime) == true) break; RunBedtime(); break;
                }
                return;
            }
        }

        if (PetHere && _stage.PetShown && !hidden) _stage.TickIdleHealthCheck();

        if (Asleep || _dozing) return;

        bool devScene = IsDevSceneActive;
        bool typingQuiet = TypingQuietHold?.Invoke() == true;

        // the tree is the house — after a quiet spell up there, curl down and nap
        bool treeSleepDue = !devScene && !typingQuiet && TreeSleepDue(now, started);
        if (started && !hidden && treeSleepDue)
        {
            OnAutonomousStarted?.Invoke("treeSleep");
            FenvoLia.App.Platform.ProbeLog.Write("sleep on tree top");
            // A tree nap lasts 3 to 6 minutes, with a yawn first half of the time.
            FallAsleep(yawnFirst: _rng.NextDouble() < 0.5, napFor: TimeSpan.FromMinutes(3 + _rng.NextDouble() * 3));
            return;
        }
        // Each idle-life beat also pushes the next micro idle back, so the two do not fire
        // together.
        if (started && !hidden && !devScene && !typingQuiet && now >= _nextIdleLife)
        {
            ScheduleNextMicroIdle();
            IdleLife();
            return;
        }
        // Low-frequency visual variety between idle-life beats
        if (now >= _nextMicroIdle)
        {
            bool devSceneMicro = !devScene || string.Equals(ActiveDevSceneId, "idle.still60", StringComparison.Ordinal);
            if (started && !hidden && devSceneMicro && !typingQuiet && _stage.IsIdleLoop)
            {
                TriggerMicroIdle();
            }
            else
            {
                ScheduleNextMicroIdle();
            }
        }
    }

    /// <summary>
    /// Arms the tree-nap timer the first settled tick the pet is within 2 DIPs of the tree-top
    /// height and one body width of its x, drawing a random quiet threshold, and returns false that
    /// tick. Leaving the top clears the timer, while an unsettled tick only skips the check. Later
    /// ticks let SleepRules decide from time on top, time since the last touch and that threshold.
    /// </summary>
    private bool TreeSleepDue(DateTime now, bool settled)
    {
        var onTree = _stage.PetShown && Furniture?.TreeTop is { } tree &&
                     Math.Abs(_stage.FootY - tree.Y) < 2 && Math.Abs(_stage.FootX - tree.X) < MainWindow.PetSizeDip;
        if (!onTree) { _onTopSince = null; return false; }
        // not settled: neither arm the timer nor fall asleep
        if (!settled) return false;
        if (_onTopSince is not { } since) { _onTopSince = now; _treeQuiet = SleepRules.TreeQuietSeconds(_rng); return false; }
        // sleep only after a real quiet spell up there and no recent touch
        return SleepRules.TreeMaySleep((now - since).TotalSeconds, (now - LastTouched).TotalSeconds, _treeQuiet);
    }

    // ── settle: stroll, look around and groom, or sleep directly ──

    public SettlePlan SettleAt((double Left, double Right)? span, Action? settled = null, TimeSpan? napFor = null, Action? woke = null)
    {
        var plan = SettleIn.Plan(_rng, _stage.FootX, span, MainWindow.PetSizeDip, WalkDipPerSec);
        FenvoLia.App.Platform.ProbeLog.Write($"settle {(plan.SleepDirectly ? "sleep-direct" : plan.StrollXs.Count > 0 ? "stroll " + string.Join("/", plan.StrollXs.Select(x => x.ToString("0"))) : "look")} budget={plan.BudgetSeconds:0.0}s");
        var epoch = Epoch;
        _sequence = true;

        if (plan.SleepDirectly)
        {
            _sequence = false;
            FallAsleep(yawnFirst: true, napFor: napFor ?? TimeSpan.FromMinutes(2 + _rng.NextDouble() * 2), woke);
            return plan;
        }

        bool Stale() => Epoch != epoch;

        void Finish()
        {
            if (Stale()) return;
            _sequence = false;
            _stage.Idle();
            settled?.Invoke();
        }

        // Example with three stroll points: leg 0 stands up first, leg 1 only walks, and leg 2
        // sits at its end and calls Finish.
        void Stroll(int i)
        {
            if (Stale()) return;
            // Only the last stroll leg sits down at its end. Only the first leg, leaving the spot she
            // rested on, stands up first.
            bool last = i == plan.StrollXs.Count - 1;
            _stage.WalkTo(plan.StrollXs[i], () =>
            {
                if (Stale()) return;
                if (last) Finish();
                else Stroll(i + 1);
            }, sitAtEnd: last, standFirst: i == 0);
        }

        if (plan.StrollXs.Count > 0)
        {
            Stroll(0);
            return plan;
        }

        var lookClip = _stage.ResolveV5ClipId("act.lookaround", "lookaround");
        var groomClip = _stage.ResolveV5ClipId("act.groom", "groom");
        // Look around, turn to face the other way, then groom.
        _stage.Play(lookClip, () =>
        {
            if (Stale()) return;
            _stage.Face(!_stage.FacingRight);
            _stage.Play(groomClip, Finish);
        });
        return plan;
    }

    // ── sleep: tired, eyes shut only once fully curled; she wakes on her own or on a touch ──

    public void FallAsleep(bool yawnFirst, TimeSpan napFor, Action? woke = null)
    {
        var epoch = Epoch;
        _dozing = true;
        var sitToLoaf = _stage.ResolveV5ClipId("tr.sitToLoaf", "sittoloaf");
        var loafToCurl = _stage.ResolveV5ClipId("tr.loafToCurl", "loaftocurl");
        var yawnClip = _stage.ResolveV5ClipId("act.yawn", "yawn");

        // Hard-set idle pose before the sleep steps.
        _stage.Idle();

        void Curled()
        {
            if (Epoch != epoch) return;
            _dozing = false;
            Asleep = true;
            FenvoLia.App.Platform.ProbeLog.Write($"asleep for {napFor.TotalSeconds:0}s");
            if (MotionLibrarySwitch.IsV5 && _stage.HasClip("idle.curl"))
                _stage.Play("idle.curl");
            _nap?.Stop();
            // A fresh timer per nap; the old one is stopped first so only one wake can fire.
            _nap = new DispatcherTimer { Interval = napFor };
            _nap.Tick += (_, _) =>
            {
                _nap?.Stop();
                // The nap callback also gives up if something else already woke her.
                if (Epoch != epoch || !Asleep) return;
                Wake();
                woke?.Invoke();
            };
            _nap.Start();
        }

        void Curl()
        {
            if (Epoch != epoch) return;
            if (_stage.PlayHubTransition(MotionHub.Curl, Curled, clearInterrupt: true)) return;
            _stage.Play(sitToLoaf, () =>
            {
                if (Epoch != epoch) return;
                _stage.Play(loafToCurl, Curled);
            });
        }

        if (!yawnFirst)
        {
            Curl();
            return;
        }

        _stage.Play(yawnClip, () =>
        {
            if (Epoch != epoch) return;
            _stage.Idle();
            _curlSoon?.Stop();
            _curlSoon = new DispatcherTimer { Interval = TimeSpan.FromSeconds(MotionParams.SleepYawnToCurlSeconds) };
            _curlSoon.Tick += (_, _) => { _curlSoon?.Stop(); Curl(); };
            _curlSoon.Start();
        });
    }

    /// <summary>
    /// Stops the curl and nap timers and clears the tree-nap timer in every case, but bumps Epoch
    /// and returns to idle only when she was asleep or dozing, so waking an awake pet cancels
    /// nothing else.
    /// </summary>
    public void Wake()
    {
        var wasDozing = _dozing;
        _curlSoon?.Stop();
        _nap?.Stop();
        _dozing = false;
        _onTopSince = null;
        if (!Asleep && !wasDozing) return;
        Asleep = false;
        Epoch++;                    // invalidate the in-flight nap callback
        FenvoLia.App.Platform.ProbeLog.Write("wake");
        if (_stage.PetShown) _stage.Idle();
    }

    /// <summary>Wakes with a wake clip (or hub transition) instead of a hard cut, then idles and invokes onAwake.</summary>
    public string WakeNaturally(Action onAwake)
    {
        _curlSoon?.Stop(); _nap?.Stop(); _dozing = false; _onTopSince = null;
        Asleep = false; Epoch++;
        var epoch = Epoch; _sequence = true;
        var wakeAct = _stage.HasClip("wake") ? "wake" : "yawn";
        var id = _stage.ResolveV5ClipId("tr.curlToSit", wakeAct);
        FenvoLia.App.Platform.ProbeLog.Write("wake natural clip=" + id);
        if (!_stage.PetShown) { _sequence = false; return id; }
        void Done() { if (Epoch != epoch) return; _sequence = false; _stage.Idle(); onAwake(); }
        if (string.Equals(id, "tr.curlToSit", StringComparison.Ordinal))
        {
            _stage.Play(id, Done);
            return id;
        }
        if (_stage.PlayHubTransition(MotionHub.Sit, Done, MotionHub.Curl, clearInterrupt: true)) return id;
        _stage.Play(id, Done);
        return id;
    }

    /// <summary>While asleep: a short eye-open reaction on the curl clip, then a sleepy bubble.</summary>
    public void PerformSleepStayReaction(string line, double holdSeconds = 2.8)
    {
        if (!Asleep || !_stage.PetShown) return;
        var epoch = Epoch;
        FenvoLia.App.Platform.ProbeLog.Write("typing: sleep stay roll=miss -> closed-eye reaction");
        if (MotionLibrarySwitch.IsV5 && _stage.HasClip("idle.curl"))
            _stage.PlayRange("idle.curl", 113, 166, () =>
            {
                if (Epoch != epoch || !Asleep || !_stage.PetShown) return;
                _stage.Play("idle.curl");
            });
        var delay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        delay.Tick += (_, _) =>
        {
            delay.Stop();
            if (Epoch != epoch || !Asleep || !_stage.PetShown) return;
            FenvoLia.App.Platform.ProbeLog.Write("typing: sleep stay bubble shown");
            _slip.SaySleepy(line, _stage.PetBounds, Area, holdSeconds);
        };
        delay.Start();
    }

    /// <summary>
    /// Wakes her, walks to the floor and to the middle of the current area, sits, speaks and plays
    /// the stretch at System level. With a phone that can take her, she then walks off as a
    /// "remind" nudge; otherwise she goes home and the nudge flags clear.
    /// </summary>
    private void RunStretch()
    {
        Wake();                     // a nap never suppresses the reminder
        _sequence = true;
        _runningNudge = true;
        int minutes = Planner.SedentaryMinutes;
        bool phone = _controller?.HasPhone == true && _controller.FollowYouEnabled && !_controller.IsOffline;
        if (phone) { _transit = Transit.Nudge; _nudgeReason = "remind"; }
        FenvoLia.App.Platform.ProbeLog.Write($"nudge stretch phone={phone}");
        // Captured before the walk, so the target is the area she started in.
        var area = Area;
        GoToFloorThen(() => _stage.WalkTo(area.Left + area.Width * 0.5, () =>
        {
            _stage.Face(false);
            _playSound?.Invoke(SoundCueKind.Stretch);
            var bal = phone ? WinL10n.Format("desk.sedentaryPhone", minutes) : WinL10n.Format("desk.sedentaryDesk", minutes);
            Say(bal);
            _sedentaryToast?.Invoke(bal);
            _stage.Play(_stage.ResolveV5ClipId("act.yawn", "stretch"), () =>
            {
                if (phone) { SendAway("remind"); return; }
                GoHome(() => { _runningNudge = false; _sequence = false; });
            }, 1, null, null, InterruptLevel.System);
        }, sitAtEnd: true));
    }

    /// <summary>
    /// Says the bedtime line, then yawns through InterruptAndPlay. With a phone she then gets down
    /// and walks off toward the planned edge; without one she idles and the flags clear. The
    /// callback gives up if the epoch changed meanwhile.
    /// </summary>
    private void RunBedtime()
    {
        Wake();
        _sequence = true;
        _runningNudge = true;
        bool phone = _controller?.HasPhone == true && _controller.FollowYouEnabled && !_controller.IsOffline;
        if (phone) { _transit = Transit.Nudge; _nudgeReason = "bedtime"; }
        FenvoLia.App.Platform.ProbeLog.Write($"nudge bedtime phone={phone}");
        Say(phone ? WinL10n.Get("desk.bedtimePhone", null) : WinL10n.Get("desk.bedtimeDesk", null));
        int epoch = Epoch;
        // InterruptLevel.System with interruptibleUntilFrame at its maximum keeps the yawn cancellable
        // to the end. A refused interrupt unwinds the nudge flags so input is not blocked.
        if (!_stage.InterruptAndPlay(_stage.ResolveV5ClipId("act.yawn", "yawn"), InterruptLevel.System, () =>
        {
            if (Epoch != epoch) return;
            if (phone) GoToFloorThen(() => SendAway("bedtime"), towardRight: Edge().Side == EdgeSide.Right);
            else { _stage.Idle(); _runningNudge = false; _sequence = false; }
        }, interruptibleUntilFrame: int.MaxValue))
        {
            FenvoLia.App.Platform.ProbeLog.Write("nudge bedtime: yawn interrupt refused, resetting sequence");
            _runningNudge = false;
            _sequence = false;
            if (_transit == Transit.Nudge && _nudgeReason == "bedtime") { _transit = Transit.None; _nudgeReason = null; }
        }
    }

    /// <summary>
    /// Walks past the planned edge, then finishes the hand-over asynchronously.
    /// </summary>
    private void SendAway(string reason)
    {
        _transit = Transit.Nudge; _nudgeReason = reason;
        _stage.IsInEdgeTransit = true;
        _stage.WalkTo(Edge().OffscreenX, () => SafeFireAndForget(CompleteSendAwayAsync(reason), "SendAway"), sitAtEnd: false);
    }

    /// <summary>
    /// Hides the pet before asking the controller to take her. If the leave was not applied and she
    /// still counts as here, PetIncoming walks her back in. The nudge flags are cleared in finally
    /// so a failed request cannot leave input blocked.
    /// </summary>
    private async Task CompleteSendAwayAsync(string reason)
    {
        _transit = Transit.None;
        _stage.IsInEdgeTransit = false;
        _stage.HidePet();
        _leaving = true;
        IntentResponse? r = null;
        try { r = _controller == null ? null : await _controller.LeaveAsync(reason); }
        finally { _leaving = false; _runningNudge = false; _sequence = false; }
        if (r is null || !r.Applied) { if (_controller is null || _controller.EffectiveView is LocalPetView.Here) PetIncoming(); }
    }

    /// <summary>
    /// Speech is dropped while the stage is hidden for any reason.
    /// </summary>
    internal void Say(string text)
    {
        if (_stage.HiddenByAny) return;
        _slip.Say(text, _stage.PetBounds, Area);
    }

    // ── manual actions ──────────────────────────────────────────────

    public void LogDrink(string? sourceLabel = null, int ml = 250, string? customLine = null, int? effectiveMl = null)
    {
        SafeFireAndForget(LogDrinkAsync(sourceLabel, ml, customLine, effectiveMl), "LogDrink");
    }

    /// <summary>
    /// Adds the drink to the tally before any animation, using effectiveMl when given but uploading
    /// the raw ml. The pet reacts only when she is here, visible, free and not in a system
    /// sequence, and otherwise the line goes to a toast or balloon. A failed upload is only logged;
    /// the local entry stays.
    /// </summary>
    private async Task LogDrinkAsync(string? sourceLabel, int ml, string? customLine, int? effectiveMl)
    {
        try
        {
            var id = Guid.NewGuid().ToString(); var at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Tally.AddLocalDrink(id, at, effectiveMl ?? ml); PersistTally(); Changed?.Invoke(); _playSound?.Invoke(SoundCueKind.Drink);
            var waterLabel = WinL10n.Get("drink.water.label", null);
            // A custom line wins. A source label that is neither the localized water label nor the
            // hard-coded literal gets the custom format with its amount. Anything else gets the
            // default line.
            var line = !string.IsNullOrWhiteSpace(customLine) ? customLine
                : (!string.IsNullOrWhiteSpace(sourceLabel) && sourceLabel != waterLabel && sourceLabel != "水")
                    ? WinL10n.Format("desk.drinkLoggedCustom", sourceLabel, ml)
                    : WinL10n.Get("desk.drinkLogged", null);
            if (PetHere && _stage.PetShown && !_stage.HiddenByAny && !_stage.Dragging && !InSystemSequence)
            {
                var clip = _stage.ResolveV5ClipId("act.pat", _stage.HasClip("drink") ? "drink" : "pat");
                if (TypingHold?.Invoke() == true)
                {
                    Say(line);
                    // While typing holds her, the line is spoken at once but the drink clip waits
                    // for the graceful typing interrupt.
                    GracefulInterruptTyping?.Invoke("drink", InterruptLevel.User, () => _stage.InterruptAndPlay(clip, InterruptLevel.User, () => _stage.Idle()));
                }
                else if (!_stage.Busy || _stage.InAir || InterruptPlanner.CanInterrupt(_stage.EffectivePlayLevel, InterruptLevel.User, _stage.IsIdleLoop))
                {
                    if (Sleeping) Wake();
                    CancelAutonomous();
                    Say(line);
                    _stage.InterruptAndPlay(clip, InterruptLevel.User, () => _stage.Idle());
                }
                else if (_drinkToast != null) _drinkToast(line);
                else _balloon(line);
            }
            else if (_drinkToast != null) _drinkToast(line);
            else _balloon(line);
            var drinkSourceId = DrinkSources.Resolve(sourceLabel).Id;
            if (_controller is null || !await _controller.LogDrinkAsync(id, at, ml, drinkSourceId)) ProbeLog.Write("drink not uploaded");
        }
        catch (Exception ex)
        {
            ProbeLog.Write("LogDrink error " + ex.Message);
        }
    }

    /// <summary>Manual stretch: opens the stretch window when available, otherwise plays it here or calls the pet over first.</summary>
    public void TriggerManualStretch()
    {
        LastTouched = DateTime.Now;
        if (IsStretchWindowOpen?.Invoke() == true)
        {
            StretchWindowRequested?.Invoke();
            return;
        }
        if (_locked || _stage.Dragging)
        {
            _balloon(WinL10n.Get("desk.petOutsideStretch", null));
            return;
        }
        if (_controller?.EffectiveView is LocalPetView.Visiting)
        {
            _balloon(WinL10n.Get("desk.petOutsideStretch", null));
            return;
        }
        if (StretchWindowRequested != null)
        {
            if (PetHere && InSystemSequence && _transit != Transit.Entering)
            {
                _balloon(WinL10n.Get("desk.petOutsideStretch", null));
                return;
            }
            CancelPendingStretchArrival(notify: false);
            bool callPhone = !PetHere && _controller != null;
            // A stretch during entry ends the entry flag here and then asks the controller to
            // finish the arrival.
            bool wasEntering = _transit == Transit.Entering;
            if (wasEntering) _transit = Transit.None;
            ExecuteManualStretchNow();
            if (callPhone)
            {
                // The fast call's task is not awaited.
                NoteManualCall(); _controller!.CallHereFastForActivityAsync();
                return;
            }
            if (wasEntering) _controller?.ArriveNowAsync();
            return;
        }
        if (PetHere && _transit != Transit.Entering)
        {
            if (_stage.UserHidden) SetUserHidden(false);
            if (!_stage.PetShown || _stage.HiddenByAny || InSystemSequence)
            {
                _balloon(WinL10n.Get("desk.petOutsideStretch", null));
                return;
            }
            CancelPendingStretchArrival(notify: false);
            ExecuteManualStretchNow();
            return;
        }
        if (_controller is null)
        {
            _balloon(WinL10n.Get("desk.petOutsideStretch", null));
            return;
        }
        // A second request while one is pending is ignored.
        if (_pendingStretchAfterArrival)
        {
            return;
        }
        if (_stage.UserHidden) SetUserHidden(false);
        _pendingStretchAfterArrival = true;
        _pendingStretchWaitingServerHere = false;
        _pendingStretchTimeout?.Stop();
        _pendingStretchTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(18) };
        _pendingStretchTimeout.Tick += (_, _) =>
        {
            _pendingStretchTimeout?.Stop();
            _pendingStretchTimeout = null;
            if (!_pendingStretchAfterArrival) return;
            CancelPendingStretchArrival(notify: true);
            _balloon(WinL10n.Get("desk.stretchCallTimeout", null));
        };
        _pendingStretchTimeout.Start();
        Changed?.Invoke();
        // A pet already walking in needs no call; Arrived will schedule the stretch.
        if (_transit != Transit.Entering)
        {
            NoteManualCall();
            _controller.CallHereFastForActivityAsync();
        }
    }

    /// <summary>
    /// Waits 280 ms after arrival, then either parks the stretch until the server reports the pet
    /// here or clears the pending state and stretches if she is still free and visible. The pending
    /// state is cleared before the checks, so a refused stretch is dropped, not retried.
    /// </summary>
    private void SchedulePendingStretchAfterArrival()
    {
        if (!_pendingStretchAfterArrival) return;
        _pendingStretchSettle?.Stop();
        _pendingStretchSettle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
        _pendingStretchSettle.Tick += (_, _) =>
        {
            _pendingStretchSettle?.Stop();
            _pendingStretchSettle = null;
            if (!_pendingStretchAfterArrival) return;
            if (!PetHere && _controller?.EffectiveView is LocalPetView.Incoming)
            {
                _pendingStretchWaitingServerHere = true;
                return;
            }
            CancelPendingStretchArrival(notify: true);
            if (!PetHere || _locked || !_stage.PetShown || _stage.HiddenByAny || _stage.Dragging || InSystemSequence) return;
            ExecuteManualStretchNow();
        };
        _pendingStretchSettle.Start();
    }

    /// <summary>
    /// Clears every pending-stretch flag and timer; Changed is raised only when notify is set and a
    /// stretch was actually pending.
    /// </summary>
    private void CancelPendingStretchArrival(bool notify)
    {
        bool was = _pendingStretchAfterArrival;
        _pendingStretchAfterArrival = false;
        _pendingStretchWaitingServerHere = false;
        _pendingStretchTimeout?.Stop();
        _pendingStretchTimeout = null;
        _pendingStretchSettle?.Stop();
        _pendingStretchSettle = null;
        if (notify && was) Changed?.Invoke();
    }

    /// <summary>
    /// With a stretch-window handler it only raises the event and records nothing; the local path
    /// records one rep, wakes her and plays the stretch at User level.
    /// </summary>
    private void ExecuteManualStretchNow()
    {
        if (StretchWindowRequested is not null)
        {
            StretchWindowRequested();
            return;
        }
        RecordStretchSetCompleted(1);
        if (Sleeping) Wake();
        CancelAutonomous();
        Say(WinL10n.Get("desk.stretchTogetherLine", null));
        _stage.InterruptAndPlay(_stage.ResolveV5ClipId("act.yawn", "stretch"), InterruptLevel.User, () => _stage.Idle());
    }

    /// <summary>Records a completed stretch set locally and uploads it.</summary>
    public void RecordStretchSetCompleted(int reps = 8)
    {
        var id = Guid.NewGuid().ToString(); var at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Tally.AddLocalStretch(id, at); PersistTally(); Changed?.Invoke();
        _ = _controller?.LogStretchAsync(id, at, reps);
        _playSound?.Invoke(SoundCueKind.Stretch);
    }

    /// <summary>Resets the sedentary streak from the panel and acknowledges with a pat.</summary>
    public void DismissSedentaryFromPanel()
    {
        _stage.Tracker.ResetSedentaryStreak();
        Planner.SedentaryReset();
        Changed?.Invoke();
        if (PetHere && _stage.PetShown && !_stage.HiddenByAny && !_stage.Dragging && !InSystemSequence)
        {
            if (Sleeping) Wake();
            _playSound?.Invoke(SoundCueKind.Pat);
            Say(WinL10n.Get("desk.stoodAckLine", null));
            var clip = _stage.ResolveV5ClipId("act.pat", "pat");
            _stage.InterruptAndPlay(clip, InterruptLevel.User, () => _stage.Idle());
        }
    }

    /// <summary>
    /// Any tap on a sleeping pet only wakes her, using the natural wake when a wake clip exists.
    /// Awake, only head taps pat her. While typing the pat waits for the graceful interrupt, and a
    /// busy grounded clip that refuses a User interrupt ignores the tap.
    /// </summary>
    private void OnTapped(bool head)
    {
        LastTouched = DateTime.Now;
        if (Asleep) { if (_stage.HasClip("tr.curlToSit") || _stage.HasClip("wake")) WakeNaturally(() => { }); else Wake(); return; } // a touch wakes her; the touch is consumed
        if (!head || _stage.Dragging || _stage.HiddenByAny || InSystemSequence) return;
        if (_dozing) Wake();
        _playSound?.Invoke(SoundCueKind.Pat);
        var patClip = _stage.ResolveV5ClipId("act.pat", "pat");
        if (TypingHold?.Invoke() == true)
        {
            GracefulInterruptTyping?.Invoke("pat", InterruptLevel.User, () => _stage.InterruptAndPlay(patClip, InterruptLevel.User, () => _stage.Idle()));
            return;
        }
        // Taps and snacks yield to a busy clip that will not take an InterruptLevel.User interrupt, except in the
        // air.
        if (_stage.Busy && !_stage.InAir && !InterruptPlanner.CanInterrupt(_stage.EffectivePlayLevel, InterruptLevel.User, _stage.IsIdleLoop)) return;
        CancelAutonomous();
        _stage.InterruptAndPlay(patClip, InterruptLevel.User, () => _stage.Idle());
    }

    /// <summary>
    /// Wakes her if needed and plays knead, falling back to drink then pat, following the same
    /// typing and interrupt rules as a head tap.
    /// </summary>
    public void FeedSnack()
    {
        LastTouched = DateTime.Now;
        if (!_stage.PetShown || _stage.Dragging || _stage.HiddenByAny || InSystemSequence) return;
        if (Asleep || _dozing) Wake();
        _playSound?.Invoke(SoundCueKind.Pat);
        var clip = _stage.HasClip("knead") ? "knead" : _stage.HasClip("drink") ? "drink" : "pat";
        clip = _stage.ResolveV5ClipId("act.knead", clip);
        if (TypingHold?.Invoke() == true)
        {
            GracefulInterruptTyping?.Invoke("snack", InterruptLevel.User, () => _stage.InterruptAndPlay(clip, InterruptLevel.User, () => _stage.Idle()));
            return;
        }
        if (_stage.Busy && !_stage.InAir && !InterruptPlanner.CanInterrupt(_stage.EffectivePlayLevel, InterruptLevel.User, _stage.IsIdleLoop)) return;
        CancelAutonomous();
        _stage.InterruptAndPlay(clip, InterruptLevel.User, () => _stage.Idle());
    }

    /// <summary>
    /// The rim in front of the tree top is shown only while the pet is still, visible and resting
    /// on the top, not typing or playing a hang or jump clip.
    /// </summary>
    private void SyncTreeTopRimFront()
    {
        if (Furniture is not { } f) return;
        bool front =
            _stage.PetShown && !_stage.HiddenByAny && !_stage.Dragging && !_stage.InAir && !_stage.IsWalking &&
            TypingHold?.Invoke() != true &&
            f.AtTreeTop(_stage.FootX, _stage.FootY) &&
            !MainWindow.IsTypingClipId(_stage.ActiveClipId) &&
            !MainWindow.IsHangOrJumpClipId(_stage.ActiveClipId);
        f.SetTreeTopRimFrontVisible(front);
    }

    /// <summary>Furniture moved by dx: a pet resting on the moved item's perch moves with it; a jump aimed at it is retargeted.</summary>
    public void OnFurnitureMoved(Furniture.ItemKind kind, double dx)
    {
        if (Furniture is not { } f) return;
        if (!_stage.PetShown || _stage.Dragging) return;
        if (PerchedOnWindow?.Invoke() == true) return;   // a window perch owns its foot
        var w = MainWindow.PetSizeDip;
        if (kind is Furniture.ItemKind.Tree)
        {
            var top = f.TreeTop; var mid = f.MidPerch;
            if (_stage.InAir)
            {
                // jump targeting an item's perch: track the drag so landing matches that perch
                if (_stage.ActiveJumpTargetY is { } jumpTargetY
                    && ((top is { } jumpTop && Math.Abs(jumpTargetY - jumpTop.Y) <= 10)
                        || (mid is { } jumpPerch && Math.Abs(jumpTargetY - jumpPerch.Y) <= 10)))
                    _stage.ShiftActiveJumpTargetX(dx);
                return;
            }
            if (_stage.IsWalking) return;
            if (top is { } t && Math.Abs(_stage.FootX - (t.X - dx)) <= 0.7 * w && Math.Abs(_stage.FootY - t.Y) <= 8)
            { _stage.MoveFoot(t.X, t.Y); return; }
            if (mid is { } m && Math.Abs(_stage.FootX - (m.X - dx)) <= 0.7 * w && Math.Abs(_stage.FootY - m.Y) <= 8)
            { _stage.MoveFoot(m.X, m.Y); return; }
            return;
        }
        if (kind == Furniture.ItemKind.Den)
        {
            if (_stage.InAir || _stage.IsWalking || TypingHold?.Invoke() == true) return;
            var den = f.DenSpot;
            if (Math.Abs(_stage.FootX - (den.X - dx)) <= Furniture.DenSize.Width * 0.55
                && Math.Abs(_stage.FootY - den.Y) <= 8)
                _stage.MoveFoot(den.X, den.Y);
        }
    }

    /// <summary>
    /// Falls straight down to the surface below. It steers sideways only onto a tree perch or to a
    /// floor point more than 2 DIPs away.
    /// </summary>
    private void OnDropped()
    {
        var s = Surfaces.Below(_stage.FootX, _stage.FootY, Furniture, Scale, _stage);
        double? targetX = s.Kind is Surfaces.Kind.TreeTop or Surfaces.Kind.TreeMid
                          || (s.Kind == Surfaces.Kind.Floor && Math.Abs(s.At.X - _stage.FootX) > 2)
                ? s.At.X
                : null;
        _stage.FallTo(s.At.Y, () =>
        {
            // Read before OnLanded, which clears _resumeNudge.
            bool resuming = _resumeNudge is not null; // nudge resume owns the walk back — don't also settle
            OnLanded(s);
            if (!resuming) SettleAfterDrop(s);
        }, targetX: targetX);
    }

    // ── behavior life ───────────────────────────────────────────────

    private void ScheduleNextMicroIdle()
    {
        var lo = Math.Min(MotionParams.IdleMicroMinSeconds, MotionParams.IdleMicroMaxSeconds);
        var hi = Math.Max(MotionParams.IdleMicroMinSeconds, MotionParams.IdleMicroMaxSeconds);
        _nextMicroIdle = DateTime.Now.AddSeconds(lo + _rng.NextDouble() * Math.Max(0.5, hi - lo));
    }

    /// <summary>
    /// A loafing pet replays a loaf clip, a standing pet gets nothing, and a sitting pet picks at
    /// random from the sit clips that exist. Library clips come first, then the older set, with
    /// slow blink only when no older sit clip exists.
    /// </summary>
    private void TriggerMicroIdle()
    {
        ScheduleNextMicroIdle();
        var current = _stage.ClipId;
        if (current is "loafidle" or "loaftwitch" or "idle.loaf")
        {
            var loafClip = _stage.ResolveV5ClipId("idle.loaf", _stage.HasClip("loafidle") ? "loafidle" : "loaftwitch");
            if (_stage.HasClip(loafClip))
                _stage.Play(loafClip);
            return;
        }
        if (current is "standidle" or "idle.stand")
        {
            // no micro-idle while standing
            return;
        }
        var pool = new List<string>(3);
        if (MotionLibrarySwitch.IsV5)
        {
            if (_stage.HasClip("idle.sitTail")) pool.Add("idle.sitTail");
            if (_stage.HasClip("idle.sit.b")) pool.Add("idle.sit.b");
            if (_stage.HasClip("idle.sit.a")) pool.Add("idle.sit.a");
        }
        if (pool.Count == 0)
        {
            if (_stage.HasClip("sittail")) pool.Add("sittail");
            if (_stage.HasClip("sitidle")) pool.Add("sitidle");
            if (pool.Count == 0 && _stage.HasClip("slowblink")) pool.Add("slowblink");
        }
        if (pool.Count == 0) return;
        var pick = pool[_rng.Next(pool.Count)];
        _stage.Play(pick, () => _stage.Idle());
    }

    /// <summary>
    /// The next beat comes 20 to 40 s later, since Next excludes 41. Roll under 0.35: look around;
    /// under 0.6: groom; the other 40 %: the playground callback.
    /// </summary>
    private void IdleLife()
    {
        _nextIdleLife = DateTime.Now.AddSeconds(_rng.Next(20, 41));
        double roll = _rng.NextDouble();
        if (roll < 0.35) { OnAutonomousStarted?.Invoke("lookaround"); _stage.Play(_stage.ResolveV5ClipId("act.lookaround", "lookaround"), () => _stage.Idle()); }
        else if (roll < 0.6) { OnAutonomousStarted?.Invoke("groom"); _stage.Play(_stage.ResolveV5ClipId("act.groom", "groom"), () => _stage.Idle()); }
        else Playground?.Invoke();
    }

    /// <summary>Holds off the next idle-life beat for <paramref name="seconds"/> once a play sequence has ended.</summary>
    public void SetCooldownSeconds(double seconds) => _nextIdleLife = DateTime.Now.AddSeconds(Math.Max(0, seconds));

    /// <summary>
    /// Wander where she stands: on the floor a few strolls within 2.5 bodies either side (or a look
    /// around and groom), then <paramref name="stopped"/> and <paramref name="done"/>; cut short,
    /// <paramref name="stopped"/> alone; a nap instead calls <paramref name="done"/> when she wakes.
    /// </summary>
    public void Wander(Action done, Action? stopped = null)
    {
        var area = Area;
        var reach = 2.5 * MainWindow.PetSizeDip;
        (double Left, double Right)? span = _stage.FootY >= FloorY(_stage.FootX) - 2
            ? (Math.Max(area.Left, _stage.FootX - reach), Math.Min(area.Right, _stage.FootX + reach))
            : null;
        if (!SettleAt(span, () => { _wanderStopped = null; stopped?.Invoke(); done(); }, woke: done).SleepDirectly)
            _wanderStopped = stopped;
    }

    // The running wander's stopped, for the epoch bump that cuts it short.
    private Action? _wanderStopped;

    public Action? Playground { get; set; }
    public Action<Surfaces.Spot>? Landed { get; set; }
    public Func<bool>? TypingHold { get; set; }
    public Func<bool>? TypingQuietHold { get; set; }
    public Action<string>? OnAutonomousStarted { get; set; }
    public Func<Nudge, bool>? DeferNudge { get; set; }
    public Action<string>? InterruptTyping { get; set; }
    public Func<string, InterruptLevel, Action, bool>? GracefulInterruptTyping { get; set; }
    public Action? CleanupPlayground { get; set; }

    /// <summary>
    /// Runs the nudge directly, without asking DeferNudge again.
    /// </summary>
    public void RunDeferredNudge(Nudge n)
    {
        switch (n)
        {
            case Nudge.Stretch: RunStretch(); break;
            case Nudge.Bedtime: RunBedtime(); break;
        }
    }

    /// <summary>
    /// A saved mid-nudge pick turns the landing into a walk to the edge; any other landing is
    /// reported to Landed.
    /// </summary>
    private void OnLanded(Surfaces.Spot spot)
    {
        if (_resumeNudge is { } nudge) // picked mid-nudge: walk to the edge and send her now
        {
            _resumeNudge = null;
            _sequence = true;
            GoToFloorThen(() => SendAway(nudge), towardRight: Edge().Side == EdgeSide.Right);
        }
        else Landed?.Invoke(spot);
    }

    /// <summary>
    /// A window perch gets no settle; the floor gets the whole area as its span, and a tree perch
    /// gets none.
    /// </summary>
    private void SettleAfterDrop(Surfaces.Spot spot)
    {
        if (spot.Kind == Surfaces.Kind.Window) return;
        var area = Area;
        var span = spot.Kind == Surfaces.Kind.Floor ? ((double Left, double Right)?)(area.Left, area.Right) : null;
        SettleAt(span);
    }

    /// <summary>Clears a user-hidden state when the pet comes or goes, unless the stretch window is open.</summary>
    private void ClearUserHiddenIfNeeded()
    {
        if (!_stage.UserHidden || IsStretchWindowOpen?.Invoke() == true) return;
        _stage.SetUserHidden(false);
        Furniture?.SetHidden(_stage.HiddenByAny);
        Changed?.Invoke();
    }
    // ── actions ─────────────────────────────────────────────────────

    /// <summary>User toggled the hide menu item; ongoing motion stops when hiding.</summary>
    public void SetUserHidden(bool hidden)
    {
        if (_stage.UserHidden == hidden) return;
        if (hidden && (InSystemSequence || _stage.Dragging)) return;
        if (!hidden && InSystemSequence) return;
        var before = _stage.VisibilityState;
        ProbeLog.Write($"user hidden={hidden}");
        if (hidden)
        {
            if (Sleeping) Wake();
            _slip.Dismiss();
            CancelAutonomous();
            CleanupPlayground?.Invoke();
            InterruptTyping?.Invoke("user-hide");
            _stage.StopMotion();
            _stage.Tilt(0);
            if (_stage.PetShown) _stage.Idle();
        }
        _stage.SetUserHidden(hidden);
        Furniture?.SetHidden(_stage.HiddenByAny);
        if (!hidden && PetVisibilityState.ShouldRecoverGroundOnReveal(before, _stage.VisibilityState))
            EnsureSafeGroundingAfterReveal();
        Changed?.Invoke();
    }

    /// <summary>
    /// Clamps the pet into the safe work area. If she is left floating above her support, she falls
    /// onto it, and on the floor she then goes home. A window support is reported as a landing;
    /// otherwise a free pet just idles.
    /// </summary>
    private void EnsureSafeGroundingAfterReveal()
    {
        if (!PetHere || !_stage.PetShown || _stage.HiddenByAny || InSystemSequence || _stage.Dragging || _stage.InAir) return;
        _stage.ClampToSafeWorkArea();
        var support = Surfaces.Below(_stage.FootX, _stage.FootY, Furniture, Scale, _stage);
        if (PetVisibilityState.NeedsGroundRecovery(_stage.FootY, support.At.Y))
        {
            _stage.FallTo(support.At.Y, () =>
            {
                OnLanded(support);
                if (support.Kind == Surfaces.Kind.Floor) GoHome();
            }, targetX: support.At.X);
            return;
        }
        if (support.Kind == Surfaces.Kind.Window) OnLanded(support);
        else if (!_stage.Busy) _stage.Idle();
    }

    /// <summary>Context menu "send to phone": walk off the nearest edge and hand the pet over.</summary>
    public void SendToPhone()
    {
        if (_controller is null || !_controller.FollowYouEnabled || !_controller.HasPhone || !PetHere || InSystemSequence || _stage.Dragging) return;
        Wake(); _slip.Dismiss();
        CleanupPlayground?.Invoke();
        InterruptTyping?.Invoke("send-phone");
        _sequence = true;
        _transit = Transit.Nudge; _nudgeReason = "deviceAway";
        var epoch = Epoch;
        ProbeLog.Write("menu: send pet to phone");
        GoToFloorThen(() => { if (Epoch != epoch) return; SendAway("deviceAway"); }, towardRight: Edge().Side == EdgeSide.Right);
    }

    /// <summary>Get down to the floor first (via the mid perch when on the tree top), then run the continuation.</summary>
    public void GoToFloorThen(Action then, bool? towardRight = null, double? landX = null, double? landY = null, bool settleOnFloor = true)
    {
        var epoch = Epoch;
        var floorY = landY ?? FloorY(_stage.FootX);
        if (_stage.FootY >= floorY - 2) { then(); return; }  // already down
        var dipPerTree = MainWindow.PetSizeDip;
        if (Furniture is { HasMidTier: true } f1 && f1.MidPerch is { } midPerch && f1.AtTreeTop(_stage.FootX, _stage.FootY) && _stage.FootY < midPerch.Y - 2)
        {
            var tr = f1.TreeRect;
            var scr = Screens.At(tr.Left + tr.Width * 0.5, Scale);
            // Keeps the landing x inside the screen with the 0.72 margin factor used for tree
            // hops.
            var (minX, maxX) = ScreenBoundsGuard.SafeHorizontalRange(scr.Left, scr.Right, dipPerTree, 0.72);
            double downX = landX ?? (towardRight switch
            {
                true => Math.Clamp(tr.Right + dipPerTree * 0.6, minX, maxX),
                false => Math.Clamp(tr.Left - dipPerTree * 0.6, minX, maxX),
                null => f1.BaseX(),
            });
            double downY = landY ?? FloorY(downX);
            bool descentHop = IsCatTreeTierHop(_stage.FootX, _stage.FootY, midPerch.X, midPerch.Y, downY);
            _stage.JumpTo(midPerch.X, midPerch.Y, () =>
            {
                if (Epoch != epoch) return;
                _stage.Wait(JumpPlanner.StepStoneGap(_rng), () =>
                {
                    if (Epoch != epoch) return;
                    _stage.JumpTo(downX, downY, () => { if (Epoch == epoch) then(); }, settle: settleOnFloor, preferSmallHop: IsCatTreeTierHop(_stage.FootX, _stage.FootY, downX, downY, downY));
                });
            }, settle: false, preferSmallHop: descentHop);
            return;
        }
        double x;
        if (landX is { } lx) x = lx;
        else if (Furniture?.AtMidPerch(_stage.FootX, _stage.FootY) == true)
        {
            var tr = Furniture.TreeRect;
            var scr = Screens.At(tr.Left + tr.Width * 0.5, Scale);
            var (minX, maxX) = ScreenBoundsGuard.SafeHorizontalRange(scr.Left, scr.Right, dipPerTree, 0.72);
            x = towardRight switch
            {
                true => Math.Clamp(tr.Right + dipPerTree * 0.55, minX, maxX),
                false => Math.Clamp(tr.Left - dipPerTree * 0.55, minX, maxX),
                null => Furniture.BaseX(),
            };
        }
        else
        {
            var area = Screens.At(_stage.FootX, Scale);      // keep her clear of the bezel
            x = ScreenBoundsGuard.ClampFootX(_stage.FootX + (towardRight == true ? 0.6 : -0.6) * dipPerTree, area.Left, area.Right, dipPerTree, 0.72);
        }
        double y = landY ?? FloorY(x);
        bool hop = IsCatTreeTierHop(_stage.FootX, _stage.FootY, x, y, y);
        _stage.JumpTo(x, y, () => { if (Epoch == epoch) then(); }, settle: settleOnFloor, preferSmallHop: hop);
    }

    /// <summary>
    /// Asks JumpGeometry whether a jump between these points is a tier hop on the cat tree, using
    /// the tree top and the mid perch when there is one.
    /// </summary>
    private bool IsCatTreeTierHop(double fromX, double fromY, double toX, double toY, double groundY)
    {
        if (Furniture?.TreeTop is not { } topFoot) return false;
        (double X, double Y)? mid = Furniture.HasMidTier && Furniture.MidPerch is { } mp ? (mp.X, mp.Y) : null;
        return JumpGeometry.IsCatTreeTierHop(fromX, fromY, toX, toY, groundY, (topFoot.X, topFoot.Y), mid, MainWindow.PetSizeDip);
    }

    /// <summary>True when the pet stands on the tree top or the mid perch.</summary>
    public bool IsPetCurrentlyOnTree {
        get {
            if (!_stage.PetShown || Furniture is not { } f) return false;
            return f.AtTreeTop(_stage.FootX, _stage.FootY) || f.AtMidPerch(_stage.FootX, _stage.FootY);
        }
    }

    /// <summary>Localized label for where the pet currently is: tree top, mid perch, a window or the floor.</summary>
    public string CurrentPetSpotLabel {
        get {
            if (!_stage.PetShown) return "";
            if (Furniture is { } f)
            {
                if (f.AtTreeTop(_stage.FootX, _stage.FootY)) return WinL10n.Get("spot.treeTop", null);
                if (f.AtMidPerch(_stage.FootX, _stage.FootY)) return WinL10n.Get("spot.midPerch", null);
            }
            var floorY = FloorY(_stage.FootX);
            if (_stage.FootY < floorY - MainWindow.PetSizeDip * 0.55) return WinL10n.Get("spot.window", null);
            return WinL10n.Get("spot.floor", null);
        }
    }

    /// <summary>Go back home: to the tree and up it, or to the home corner when there is no tree.</summary>
    public void GoHome(Action? done = null)
    {
        var epoch = Epoch;
        void WalkHome()
        {
            if (Epoch != epoch) return;
            if (Furniture?.TreeTop is null)
            {
                _stage.WalkTo(Home.X, () => { if (Epoch == epoch) done?.Invoke(); }, sitAtEnd: true, targetY: FloorY(Home.X));
                return;
            }
            var hx = Furniture.BaseX();
            _stage.WalkTo(hx, () => { if (Epoch == epoch) ClimbHome(done); }, sitAtEnd: false, targetY: FloorY(hx));
        }
        if (_stage.FootY >= FloorY(_stage.FootX) - MainWindow.PetSizeDip * 0.5)
        {
            WalkHome();
            return;
        }
        GoToFloorThen(WalkHome);
    }

    /// <summary>Climb back onto the tree top (via the mid perch when there is one), then settle.</summary>
    public void ClimbHome(Action? done = null)
    {
        if (Furniture?.TreeTop is not { } top) { done?.Invoke(); return; }
        var epoch = Epoch;
        var groundY = FloorY(_stage.FootX);
        void SettleOnTop()
        {
            if (Epoch != epoch) return;
            if (SettleAt(null, () => { if (Epoch == epoch) done?.Invoke(); }).SleepDirectly) done?.Invoke();
        }
        if (Furniture.HasMidTier && Furniture.MidPerch is { } mids)
        {
            bool climbHop = IsCatTreeTierHop(_stage.FootX, _stage.FootY, mids.X, mids.Y, groundY);
            _stage.JumpTo(mids.X, mids.Y, () =>
            {
                if (Epoch != epoch) return;
                _stage.Wait(JumpPlanner.StepStoneGap(_rng), () =>
                {
                    if (Epoch != epoch) return;
                    bool landHop = IsCatTreeTierHop(_stage.FootX, _stage.FootY, top.X, top.Y, groundY);
                    _stage.JumpTo(top.X, top.Y, SettleOnTop, settle: true, preferSmallHop: landHop);
                });
            }, settle: false, preferSmallHop: climbHop);
            return;
        }
        bool topHop = IsCatTreeTierHop(_stage.FootX, _stage.FootY, top.X, top.Y, groundY);
        _stage.JumpTo(top.X, top.Y, SettleOnTop, settle: true, preferSmallHop: topHop);
    }

    // --- dev trigger ---------------------------------------------

    /// <summary>Dev panel commands; most are refused while the pet is not shown.</summary>
    public bool DevCommand(string cmd, Action panel) => DevCommandWithReason(cmd, panel, out _);

    /// <summary>
    /// Most commands need a shown pet; call, here, lock, unlock, drink, panel, fetch and say work
    /// without one. rejectReason names the gate that refused, and unknown commands fall to the
    /// clip: prefix and then to DevPlay.
    /// </summary>
    public bool DevCommandWithReason(string cmd, Action panel, out string? rejectReason)
    {
        rejectReason = null;
        if (!_stage.PetShown && cmd is not ("call" or "here" or "lock" or "unlock" or "drink" or "panel" or "fetch" or "say"))
        {
            rejectReason = "gate=petNotShown (_stage.PetShown == false)";
            ProbeLog.Write($"dev {cmd}: pet not shown");
            _balloon(WinL10n.Get("desk.notHere", null));
            return false;
        }
        switch (cmd)
        {
            case "stretch": if (!PetHere) { rejectReason = "gate=petNotHere (PetHere == false)"; return false; } RunStretch(); return true;
            case "bedtime": if (!PetHere) { rejectReason = "gate=petNotHere (PetHere == false)"; return false; } RunBedtime(); return true;
            case "lock": OnAwayChanged(true); return true;
            case "unlock": OnAwayChanged(false); return true;
            case "drink": LogDrink(); return true;
            case "call": _controller?.CallHereAsync(); return true;
            case "here": PetEnsureHere(); return true;
            case "panel": panel(); return true;
            case "play": Playground?.Invoke(); return true;
            case "home": if (Sleeping) Wake(); CancelAutonomous(); GoHome(); return true;
            case "say": Say(WinL10n.Format("desk.sedentaryPhone", 50)); return true;
            case "fetch": _controller?.RefreshAsync(); return true;
            case "exitenter": if (!_stage.PetShown) { rejectReason = "gate=petNotShown (_stage.PetShown == false)"; return false; }
                if (Sleeping) Wake(); CancelAutonomous();
                // Leaves through the normal path, then walks back in 1.5 s later.
                PetLeaving(() => { var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) }; t.Tick += (_, _) => { t.Stop(); PetIncoming(); }; t.Start(); });
                return true;
            case "floor": // get down to the ground so settle/sleep/groom are testable anywhere
                Wake(); CancelAutonomous(); GoToFloorThen(() => _stage.Idle());
                return true;
            case "settle":
                Wake(); CancelAutonomous();
                var span = _stage.FootY >= FloorY(_stage.FootX) - 2
                    ? ((double, double)?)(Area.Left, Area.Right) : null;
                SettleAt(span);
                return true;
            case "sleep": if (Sleeping) { rejectReason = "gate=alreadySleeping (Sleeping == true)"; return false; } CancelAutonomous(); FallAsleep(yawnFirst: true, napFor: TimeSpan.FromMinutes(1)); return true;
            case "wake": Wake(); CancelAutonomous(); return true;
            case "pick": // simulate a pick-and-drop: lift, hold briefly, drop
                if (!_stage.PetShown || _stage.Dragging || !CanPick()) { rejectReason = $"gate=pickRefused (PetShown={_stage.PetShown}, Dragging={_stage.Dragging}, CanPick={CanPick()})"; ProbeLog.Write("dev pick refused"); return false; }
                OnPicked();
                _stage.BeginSimulatedPick(MainWindow.PetSizeDip * 1.4);
                var epoch = Epoch;
                var pickTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                _devPickTimer = pickTimer;
                // The timer drops itself only if it is still the active one, and drops the pet
                // only if the epoch is unchanged and the stage ends the simulated pick.
                pickTimer.Tick += (_, _) => { pickTimer.Stop(); if (_devPickTimer == pickTimer) _devPickTimer = null; if (Epoch != epoch) return; if (_stage.EndSimulatedPick() && _stage.PetShown) OnDropped(); };
                pickTimer.Start();
                return true;
            case "v5.chain1":
                Wake();
                CancelAutonomous();
                _stage.StopMotion();
                _stage.PlayClipChain(new[] { _stage.ResolveV5ClipId("tr.sitToLoaf", "sittoloaf"), _stage.ResolveV5ClipId("tr.loafToCurl", "loaftocurl"), _stage.ResolveV5ClipId("tr.curlToSit", "wake"), _stage.ResolveV5ClipId("tr.sitToStandR", "sittostand"), _stage.ResolveV5ClipId("idle.stand", "standidle"), _stage.ResolveV5ClipId("tr.turnR2L", "t4") }, () => _stage.Idle(), force: true);
                return true;
            case "v5.chain2":
                Wake();
                CancelAutonomous();
                _stage.StopMotion();
                var x0 = _stage.FootX;
                var y0 = _stage.FootY;
                var landX = _stage.ClampSafeFootX(x0 + MainWindow.PetSizeDip * 0.8);
                var area2 = Area;
                // Jump and fall heights are clamped to stay at least 1.2 to 1.4 body heights below
                // the top of the work area.
                var landY = Math.Max(area2.Top + MainWindow.PetSizeDip * 1.4, y0 - MainWindow.PetSizeDip * 1.2);
                var walkX = _stage.ClampSafeFootX(landX + MainWindow.PetSizeDip * 1.6);
                _stage.JumpTo(landX, landY, () => _stage.WalkTo(walkX, () => _stage.Idle(), sitAtEnd: true));
                return true;
            case "v5.bigJump":
                Wake();
                CancelAutonomous();
                _stage.StopMotion();
                var jumpX = _stage.ClampSafeFootX(_stage.FootX + MainWindow.PetSizeDip * 1.1);
                var area3 = Area;
                var jumpY = Math.Max(area3.Top + MainWindow.PetSizeDip * 1.4, _stage.FootY - MainWindow.PetSizeDip * 1.75);
                _stage.JumpTo(jumpX, jumpY, () => _stage.Idle());
                return true;
            case "v5.fall":
                Wake();
                CancelAutonomous();
                _stage.StopMotion();
                var floor = FloorY(_stage.FootX);
                var area4 = Area;
                var fromY = Math.Max(area4.Top + MainWindow.PetSizeDip * 1.2, floor - MainWindow.PetSizeDip * 2.2);
                _stage.MoveFoot(_stage.FootX, fromY);
                _stage.FallTo(floor, () => _stage.Idle());
                return true;
            case "v5.treeJump":
                if (Furniture?.TreeTop is not { } _) { rejectReason = "gate=treeTopMissing (Furniture.TreeTop == null)"; return false; }
                Wake();
                CancelAutonomous();
                _stage.StopMotion();
                var floorTreeTest = FloorY(_stage.FootX);
                // Moves the pet to the tree base first when she is more than 6 DIPs off the floor.
                if (Math.Abs(_stage.FootY - floorTreeTest) > 6)
                {
                    var tx = Furniture.BaseX();
                    _stage.MoveFoot(tx, FloorY(tx));
                }
                ClimbHome(() => _stage.Idle());
                return true;
            default:
                // arbitrary registered clip id ("clip:idle.leftR2L")
                if (cmd.StartsWith("clip:"))
                {
                    var id = cmd[5..];
                    if (!_stage.HasClip(id)) { rejectReason = $"gate=clipMissing (clip={id})"; return false; }
                    _stage.Play(id, () => { ProbeLog.Write($"clip {id} done"); _stage.Idle(); });
                    ProbeLog.Write($"clip {id} start");
                    return true;
                }
                var played = DevPlay?.Invoke(cmd) ?? false;
                if (!played) rejectReason = $"gate=devPlayRejected (cmd={cmd})";
                return played;
        }
    }

    public Func<string, bool>? DevPlay { get; set; }
    /// <summary>
    /// Bumped by Reset, CancelAutonomous, natural wakes and Wake on a sleeping pet; every queued
    /// step compares against the value it captured.
    /// </summary>
    public int Epoch { get; private set; }
    /// <summary>
    /// True during any edge walk, saved nudge, pending leave request or running nudge; most user
    /// actions refuse while it holds.
    /// </summary>
    public bool InSystemSequence => _transit != Transit.None || _resumeNudge is not null || _leaving || _runningNudge;
    public bool InTransition => InSystemSequence;

    private void CancelSimulatedPick()
    {
        _devPickTimer?.Stop();
        _devPickTimer = null;
        _stage.EndSimulatedPick();
    }

    public Action? CancelDesktopPlay { get; set; }

    public bool IsDevSceneActive => false;

    public string? ActiveDevSceneId => null;

    /// <summary>
    /// Cuts the current autonomous motion and the running wander, but leaves transit, nudge flags
    /// and sleep timers alone; the epoch bump is what stops queued callbacks.
    /// </summary>
    public void CancelAutonomous()
    {
        Epoch++;
        if (_wanderStopped is { } cut) { _wanderStopped = null; cut(); }
        CancelSimulatedPick();
        CancelDesktopPlay?.Invoke();
        _sequence = false;
    }

    /// <summary>User started typing — cancel ambient loops.</summary>
    public void CancelAmbientForTyping()
    {
        CancelAutonomous();
    }

    /// <summary>
    /// Full reset: also interrupts typing with the reason, clears every transit and nudge field,
    /// stops the hold, curl and nap timers, and clears sleep state without playing a wake.
    /// </summary>
    private void Reset(string why = "reset")
    {
        Epoch++;
        if (_wanderStopped is { } cut) { _wanderStopped = null; cut(); }
        CancelSimulatedPick();
        CancelDesktopPlay?.Invoke();
        InterruptTyping?.Invoke(why);
        _sequence = false; _runningNudge = false; _transit = Transit.None; _stage.IsInEdgeTransit = false; _leaveAfter = null; _nudgeReason = null; _resumeNudge = null;
        _hold.Stop(); _curlSoon?.Stop(); _nap?.Stop();
        Asleep = false; _dozing = false; _onTopSince = null;
    }

    public PaperSlip Slip => _slip;
    /// <summary>
    /// Lets outside play code claim or release the sequence flag that blocks idle behaviour.
    /// </summary>
    public bool InSequence { get => _sequence; set => _sequence = value; }
}
