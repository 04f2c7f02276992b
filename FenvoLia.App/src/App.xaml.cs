/*
 * Runs the desktop pet application. On startup it enforces one running instance per session, loads
 * the stored state and preferences, builds the stage window, tray icon, desk companion, furniture
 * and playground, and wires their events together. Actions from the tray menu, tray panel, den,
 * toasts and the pet's context menu are routed to a small set of shared methods such as
 * ToggleUserHidden, SetPassThroughMode, OpenDen and ApplyActiveSkinToStage. Each of these updates
 * preferences or the presence controller and then calls RefreshAllUi to redraw every open surface.
 * The presence controller exists only while paired, and a null controller is treated as the pet
 * being standalone on this PC. Background callbacks are marshalled onto the dispatcher, and the
 * _quitting flag stops late callbacks from touching UI that is being torn down.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using FenvoLia.App.Desk;
using FenvoLia.App.Platform;
using FenvoLia.Core.Avatar;
using FenvoLia.Core.Clips;
using FenvoLia.Core.Desk;
using FenvoLia.Core.Fish;
using FenvoLia.Core.Identity;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Metrics;
using FenvoLia.Core.Presence;
using FenvoLia.Core.Reminders;
using FenvoLia.Core.Store;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace FenvoLia.App;

public partial class App : Application
{
    /// <summary>
    /// The notification-area icon, created in BuildTray. Quit and OnExit copy it and set the field
    /// to null before disposing it, so whichever teardown path runs second finds nothing left to
    /// dispose.
    /// </summary>
    private Forms.NotifyIcon? _tray;
    /// <summary>
    /// The menu items are kept in fields so RefreshTray can rewrite their text after a language
    /// change and flip the call/hide and pause labels to match the current state. The dev items
    /// stay null unless --dev was on the command line.
    /// </summary>
    private Forms.ToolStripMenuItem? _openDenTrayItem;
    private Forms.ToolStripMenuItem? _callOrHideItem;
    private Forms.ToolStripMenuItem? _pauseItem;
    private Forms.ToolStripMenuItem? _passThroughItem;
    private Forms.ToolStripMenuItem? _devTrayItem;
    private Forms.ToolStripMenuItem? _devActionsTrayItem;
    private Forms.ToolStripMenuItem? _devOnboardingTrayItem;
    private Forms.ToolStripMenuItem? _quitTrayItem;
    /// <summary>
    /// The icon last handed to the tray, owned by this class. RefreshTrayIcon disposes the previous
    /// icon only after the new one has been assigned.
    /// </summary>
    private Icon? _currentTrayIcon;
    // Skip tray icon rebuilds when nothing the icon looks like has changed.
    private bool? _lastTrayOnPc;
    /// <summary>
    /// All three cache keys start null, so the first RefreshTrayIcon call never matches the cache
    /// and always renders an icon.
    /// </summary>
    private bool? _lastTrayDark;
    private bool? _lastTrayHasUpdate;
    /// <summary>
    /// Null while unpaired. IsPetOnPc, the call paths and the den's device summary all read null as
    /// "standalone on this PC". StartController replaces it and the Unpaired handler clears it.
    /// </summary>
    private PresenceController? _controller;
    private FishCoordinator? _fish;
    /// <summary>
    /// Both pack stores are passed to SkinClipResolver. Avatar packs are also cleared on unpairing
    /// and synced from the server after pairing.
    /// </summary>
    private AvatarPackStore? _avatarPacks;
    private SkinPackStore? _skinPacks;
    private MetricsClient? _metrics;
    private FenvoLia.App.Platform.SoundService? _sound;
    private FenvoLia.App.Platform.ToastNotificationService? _toasts;
    private FenvoLia.App.Platform.AppUpdater? _updater;
    /// <summary>
    /// The main pet window. Its handle hosts both global hotkeys, and its UserHidden and
    /// HiddenByAny flags are what the hidden-state checks here read.
    /// </summary>
    private MainWindow? _stage;
    private AppStore? _store;
    /// <summary>
    /// The desk companion exposes the reminder planner and today's tally that the panel and den
    /// display. Most handlers change state through it and then call RefreshAllUi.
    /// </summary>
    private DeskCompanion? _desk;
    private Furniture? _furniture;
    private Playground? _playground;
    /// <summary>
    /// The panel and the den are built on first use and then reused for the rest of the run. The
    /// pro store, stretch, onboarding, pairing and dev action windows are set back to null in their
    /// Closed handlers.
    /// </summary>
    private TrayPanel? _panel;
    private DenWindow? _denWindow;
    private ProStoreWindow? _proStoreWindow;
    private StretchWindow? _stretchWindow;
    // We hide the Mochi themself behind the immersive stretch window
    // and bring them back when it closes — but only if we were the
    // one who hid them (the user may have hidden on purpose before a
    // nudge fired).
    private bool _stretchHidDesktopPet;
    /// <summary>
    /// Starts with default values so early lambdas never see null, and OnStartup replaces it with
    /// the file at _prefsPath. Every change to it in this class is followed by Save to that same
    /// path.
    /// </summary>
    private DesktopPreferences _prefs = new();
    private string _prefsPath = "";
    // Onboarding window — created on first launch (when not already
    // onboarded) and on the explicit "Replay onboarding" entry points.
    private OnboardingWindow? _onboardingWindow;
    private HotKey? _drinkKey;
    private HotKey? _passThroughKey;
    /// <summary>
    /// The entitlement state last applied to furniture and skin. The fish Changed handler compares
    /// against these values, so props and skin are reapplied only when pro status or the owned
    /// items actually differ.
    /// </summary>
    private bool _lastIsPro = false;
    private string _lastOwnedSig = "";
    private readonly TrayIconRenderer _iconRenderer = new();
    /// <summary>
    /// Time of the last entitlement refresh triggered by activation. It starts at MinValue, so the
    /// first activation always gets past the 2-second limit.
    /// </summary>
    private DateTime _lastActivateRefreshUtc = DateTime.MinValue;
    // Set to "now" when a checkout is started so the next activation refresh
    // forces a re-read even if the 2 s rate limit hasn't elapsed. 15-minute
    // window so a user who's slow on the success page still gets the fallback.
    private DateTime _checkoutLaunchedUtc = DateTime.MinValue;
    /// <summary>
    /// Set first by both Quit and OnExit. Dispatcher callbacks and RefreshAllUi check it, so work
    /// queued from background threads is dropped once teardown has begun.
    /// </summary>
    private bool _quitting;

    /// <summary>
    /// Names of the kernel mutex and auto-reset event shared by instances in the same session; the
    /// Local\ prefix scopes them to that session.
    /// </summary>
    private const string InstanceName = @"Local\Melrelio.App";
    private const string ShowSignalName = @"Local\Melrelio.App.Show";
    /// <summary>
    /// Kept in a field so the mutex object stays referenced for the life of the process.
    /// </summary>
    private Mutex? _single;
    private EventWaitHandle? _showSignal;
    /// <summary>
    /// Reads the raw process arguments once, so the value is fixed for the run. It gates the tray
    /// dev submenu, the panel's dev entry and the "actions" second-launch command.
    /// </summary>
    private static readonly bool ShowDevMenu =
        Environment.GetCommandLineArgs().Any(a => a == "--dev");
    private DevActionsWindow? _devActions;
    /// <summary>
    /// Set from --dev-commands and passed to Playground. It lets a second launch's command file run
    /// a desk dev command, and it also suppresses the first-run onboarding.
    /// </summary>
    private bool _devCommands = false;
    private PairingWindow? _pairing;
    private DispatcherTimer? _dailyActiveTimer;
    /// <summary>
    /// Defaults to the production store URL and can be overridden with --relay followed by an
    /// absolute URI. The value is passed to metrics, the updater, fish, pairing and the controller.
    /// </summary>
    private Uri _relay = StripeStoreCatalog.ProductionUrl;

    /// <summary>
    /// Reads false both when the user has not hidden the pet and before the stage exists.
    /// </summary>
    private bool IsUserHidden => _stage?.UserHidden ?? false;

    /// <summary>
    /// The order of steps matters. The instance check and data directory come first, then the store
    /// and prefs, so the language is set before any localised string is built. Services, stage and
    /// tray follow, then desk, furniture and playground. Only after that come the hotkeys, the
    /// paired or standalone setup and the onboarding decision.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // --clip / --video / --bar: no login, no tray — just the stage.
        var args = e.Args;
        // Any of the media-only flags opens an unowned stage window and skips single-instance
        // handling, the store, the tray and login. The app then exits when that window closes.
        if (args.Contains("--clip") || args.Contains("--video") || args.Contains("--bar"))
        {
            new MainWindow(false).Show();
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            return;
        }
        // This must run before the mutex and before any store access, because AppStore.Dir decides
        // where state, prefs and the dev command file live. A trailing --data with no value after
        // it is ignored.
        var dataIndex = Array.IndexOf(args, "--data");
        if (dataIndex >= 0 && dataIndex + 1 < args.Length)
            AppStore.Dir = args[dataIndex + 1];
        // initiallyOwned is true, and owner reports whether this process created the mutex. A
        // false value means another instance in the session already holds it.
        _single = new Mutex(true, InstanceName, out var owner);
        // A second launch hands its `--dev <command>` to the running instance
        // through the per-data-dir commands file.
        var devIndex = Array.IndexOf(args, "--dev");
        // Example: a second launch with "--dev wand" writes "wand" to dev.cmd. With "--dev
        // --actions" this line writes "--actions", and the next write overwrites it with
        // "actions".
        if (!owner && devIndex >= 0 && devIndex + 1 < args.Length)
            File.WriteAllText(DevCommandPath, args[devIndex + 1]);
        var wantActions = ShowDevMenu && args.Contains("--actions");
        if (!owner && wantActions) File.WriteAllText(DevCommandPath, "actions");
        // The non-owner writes its command file before signalling, so the owner's OnSecondLaunch
        // finds the file when the event wakes it.
        if (!owner)
        {
            // A starting instance defers to the one that owns the stage.
            try { EventWaitHandle.OpenExisting(ShowSignalName).Set(); }
            catch (WaitHandleCannotBeOpenedException) { }  // Owner exited in that instant; just exit.
            Shutdown();
            return;
        }
        // The single instance is signalled through a named event; each signal
        // runs the second-launch handling on the dispatcher.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignalName);
        // This runs on a background thread so it never keeps the process alive. It only queues
        // OnSecondLaunch onto the dispatcher and does no UI work itself.
        new Thread(() =>
        {
            while (_showSignal.WaitOne())
                Dispatcher.InvokeAsync(OnSecondLaunch);
        }) { IsBackground = true, Name = "single-instance" }.Start();
        // An unparseable or relative --relay value leaves the production URL in place.
        var relayIndex = Array.IndexOf(args, "--relay");
        if (relayIndex >= 0 && relayIndex + 1 < args.Length
            && Uri.TryCreate(args[relayIndex + 1], UriKind.Absolute, out var relayUri))
            _relay = relayUri;
        _devCommands = args.Contains("--dev-commands");
        // Launch-at-login starts the Mochi with the session.
        var autostarted = args.Contains("--autostart");
        // Legacy data is migrated before Load so the store reads the migrated files.
        AppStore.MigrateLegacyDataIfNeeded();
        _store = AppStore.Load();
        _prefsPath = Path.Combine(AppStore.Dir, "desktop-ui.json");
        _prefs = DesktopPreferences.Load(_prefsPath);
        // Apply the user's chosen language before any Mochi-facing string is built.
        WinL10n.ProcessDefaultOverride = _prefs.Language;
        _fish = new FishCoordinator(AppStore.Dir);
        // Seeds the entitlement baseline from the coordinator's current state, so the first
        // Changed event reapplies props only when something really differs.
        _lastIsPro = _fish.IsPro;
        _lastOwnedSig = OwnedSignature(_fish.OwnedItems);
        _avatarPacks = new AvatarPackStore(AppStore.Dir);
        _skinPacks = new SkinPackStore(AppStore.Dir);
        // The handler hops to the dispatcher before touching any UI. It always refreshes the UI,
        // but reapplies furniture, wand and skin only when pro status or the owned-item signature
        // has changed (see OwnedSignature).
        _fish.Changed += () => Dispatcher.InvokeAsync(() =>
        {
            if (_quitting) return;
            var ispro = _fish?.IsPro ?? false;
            var ownedSig = OwnedSignature(_fish?.OwnedItems);
            if (ispro != _lastIsPro || ownedSig != _lastOwnedSig)
            {
                _lastIsPro = ispro;
                _lastOwnedSig = ownedSig;
                ApplyFurnitureAndWandPreferences();
                ApplyActiveSkinToStage();
            }
            RefreshAllUi();
        });
        // First-open and daily-active are recorded straight away and flushed without awaiting. The
        // heartbeat started next re-checks daily-active every 15 minutes while the app runs.
        _metrics = new MetricsClient(AppStore.Dir, _relay, null, null, null,
            AppUpdater.AssemblyMarketingVersion());
        _metrics.TrackFirstOpenIfNeeded(System.Globalization.CultureInfo.CurrentUICulture.Name);
        _metrics.TrackDailyActiveIfNeeded(DateTime.Now);
        _ = _metrics.FlushAsync();
        StartDailyActiveHeartbeat();
        // The stage is shown and then hidden at once. Show creates the window handle that the
        // hotkey hook needs further down, while the pet itself appears later through
        // PetEnsureHere, onboarding completion or the controller.
        _stage = new MainWindow(true); _stage.Show(); _stage.HidePet();
        _stage.PetRightClicked += ShowPetContextMenu;
        BuildTray();

        // Subscribe before the controller starts so the first skin apply
        // already reads the current theme.
        SystemEvents.UserPreferenceChanged += OnSystemPreferenceChanged;
        // Sleep hours and the lock screen mute sounds.
        _sound = new FenvoLia.App.Platform.SoundService(() => _prefs.SoundEnabled, () => _prefs.SoundVolume,
            () => _desk?.Planner.IsInSleepHours(DateTime.Now) ?? false, () => _desk?.IsLocked ?? false);
        // The toast service is built before the desk because the desk's message callbacks forward
        // to it. ActiveSkinId is passed as a method group, so it is evaluated for each toast
        // rather than once here.
        _toasts = new FenvoLia.App.Platform.ToastNotificationService(
            msg => _tray?.ShowBalloonTip(4000, "Melrelio", msg, Forms.ToolTipIcon.None),
            // Current active skin so the toast icon matches the pet.
            ActiveSkinId,
            // Dispatcher hop so toast actions land on the UI thread.
            action => _ = Dispatcher.InvokeAsync(action));
        _toasts.StandRequested += () => _desk?.DismissSedentaryFromPanel();
        // The one-hour pause follows the same three steps as the tray, panel and den. It pauses
        // locally, sends the planner's new pause end to the controller when paired, and then
        // refreshes.
        _toasts.PauseHourRequested += () =>
        {
            _desk?.PauseRemindersFor(TimeSpan.FromHours(1));
            _ = _controller?.UpdateQuietUntilAsync(_desk?.Planner.PausedUntil);
            RefreshAllUi();
        };
        // A quick drink from a toast logs an explicit 250. The hotkey, panel and den call
        // LogDrink(null) instead.
        _toasts.QuickDrinkRequested += () => _desk?.LogDrink(null, 250);
        _toasts.OpenDenRequested += () => OpenDen(DesktopDenCategory.Trees);

        // Each status change is marshalled to the UI thread. A ReadyToRestart status that has a
        // target version also raises an info toast.
        _updater = new FenvoLia.App.Platform.AppUpdater(_relay, null);
        // A restart into an update tears down like Quit.
        _updater.ExitForRestart += Quit;
        _updater.StatusChanged += status => Dispatcher.InvokeAsync(() =>
        {
            // Callbacks queued from background work may still arrive during
            // shutdown; bail before touching any UI state.
            if (_quitting) return;
            RefreshAllUi();
            if (status.Kind == FenvoLia.App.Platform.AppUpdateStateKind.ReadyToRestart
                && !string.IsNullOrWhiteSpace(status.TargetVersion))
                _toasts?.ShowInfo(FenvoLia.Core.L10n.WinL10n.Format("settings.updatesSubReady", status.TargetVersion));
        });
        // The desk's callbacks reach toasts and sound through null-conditional fields. After Quit
        // has disposed and cleared those services, the callbacks do nothing.
        _desk = new DeskCompanion(_stage, msg => _toasts?.ShowInfo(msg), AppStore.Dir,
            msg => _toasts?.ShowSedentaryNudge(msg),
            msg => _toasts?.ShowDrinkConfirm(msg),
            kind => _sound?.Play(kind));
        // Example: if RecordIdleBreakStand returns 2 for a pro user, the pet says the two-fish
        // line. A return of 1 gives the one-fish line, and 0 says nothing. The aha metric is
        // flushed only when this call was the one that recorded it.
        _desk.IdleBreakStandDetected += () =>
        {
            var earned = _fish?.RecordIdleBreakStand() ?? 0;
            if (earned > 0)
                _desk?.Say(WinL10n.Get((_fish?.IsPro ?? false) && earned >= 2
                    ? "fish.earnedProTwo" : "fish.earnedOne"));
            if (_metrics?.TrackAhaReachedIfNeeded("idle_break") == true)
                _ = _metrics.FlushAsync();
        };
        _desk.StretchWindowRequested += OpenStretchWindow;
        // The desk asks through this delegate instead of holding the window, so it always sees the
        // live _stretchWindow field that OpenStretchWindow sets and clears.
        _desk.IsStretchWindowOpen = () => _stretchWindow != null;
        // Furniture receives the stage scale as a delegate, so it always reads the current display
        // scale.
        _furniture = new Furniture(_stage, () => Screens.Scale(_stage), AppStore.Dir);
        _furniture.StyleChanged += () => _desk?.OnFurnitureChanged();
        _furniture.Moved += (kind, dx) => _desk?.OnFurnitureMoved(kind, dx);
        _furniture.BallClicked += () => _sound?.Play(SoundCueKind.Ball);
        _furniture.BallBrushed += () => _sound?.Play(SoundCueKind.Ball);
        // The tree card builds a fresh snapshot each time. The away lane means the pet is not on
        // this PC, and a transfer counts as in progress while the view is Incoming or
        // AwaitingDeparture. An Incoming pet is therefore in the transfer state but not in the
        // away lane. The destination reads "this PC" when standalone and the away place otherwise.
        _furniture.TreeCardSnapshotProvider = () =>
        {
            var petOnWin = IsPetOnPc();
            var nextUp = _controller?.EffectiveView is LocalPetView.Incoming or LocalPetView.AwaitingDeparture;
            var here = _controller == null
                ? FenvoLia.Core.L10n.WinL10n.Get("place.thisPc")
                : AwayPlaceLabel();
            var showNextUpCue = nextUp ? FenvoLia.Core.L10n.WinL10n.Get("place.incoming") : null;
            return new Furniture.TreeCardSnapshot(
                IsAwayLane: !petOnWin,
                IsTransferInProgress: nextUp,
                IsInFlightCallHere: false,
                DestinationLabel: here,
                PlaceCueOverride: showNextUpCue,
                IsPetCurrentlyOnTree: _desk?.IsPetCurrentlyOnTree ?? true,
                CurrentSpotLabel: _desk?.CurrentPetSpotLabel ?? "");
        };
        // Standalone, the tree card call simply shows the pet here. Paired, a user-hidden pet is
        // unhidden first, and if it is already Here that unhide is the whole call; otherwise a
        // manual call is noted and sent. The card's incoming note is reset if the resulting view
        // is not Here, Incoming or AwaitingDeparture, and also on any exception, which is logged.
        _furniture.CallPetHereRequested += async () =>
        {
            try
            {
                if (_controller == null)
                {
                    _desk?.SetUserHidden(false);
                    _desk?.PetEnsureHere();
                    RefreshAllUi();
                    return;
                }

                if (_stage?.UserHidden == true)
                {
                    _desk?.SetUserHidden(false);
                    RefreshAllUi();
                    if (_controller.EffectiveView is LocalPetView.Here) return;
                }
                _desk?.NoteManualCall();
                await _controller.CallHereAsync();
                var afterCall = _controller.EffectiveView;
                if (afterCall is not LocalPetView.Here and not LocalPetView.Incoming
                    and not LocalPetView.AwaitingDeparture)
                    _furniture?.ResetAwayNoteIncoming();
                RefreshAllUi();
            }
            catch (Exception ex)
            {
                _furniture?.ResetAwayNoteIncoming();
                ProbeLog.Write("tree card call error " + ex.Message);
            }
        };
        _furniture.SummonPetToTreeRequested += () => _desk?.GoHome();
        _furniture.OpenTreePickerRequested += () => OpenDen(DesktopDenCategory.Trees);
        _furniture.OpenMatPickerRequested += () => OpenDen(DesktopDenCategory.Mats);
        // Stores the "none" sentinel, which ApplyFurnitureAndWandPreferences keeps as is instead
        // of falling back to the default mat.
        _furniture.HideMatRequested += () =>
        {
            _prefs.MatId = "none";
            _prefs.Save(_prefsPath);
            ApplyFurnitureAndWandPreferences();
            RefreshAllUi();
        };
        _furniture.OpenAccessoriesPickerRequested += () => OpenDen(DesktopDenCategory.Accessories);
        // A null result from ToggleAccessory leaves the accessory list untouched and nothing is
        // saved.
        _furniture.RemoveAccessoryRequested += id =>
        {
            var nextIds = DesktopCatalog.ToggleAccessory(_prefs.AccessoryIds, id);
            if (nextIds is null)
                return;

            _prefs.AccessoryIds = nextIds;
            _prefs.Save(_prefsPath);
            ApplyFurnitureAndWandPreferences();
            RefreshAllUi();
        };
        // The furniture reference and pass-through settings reach the desk before the playground
        // is built. The first ApplyFurnitureAndWandPreferences call needs both _furniture and
        // _playground to apply the tree, mat, accessories and wand.
        _desk.Furniture = _furniture;
        _desk.PassThroughMode = _prefs.PassThroughMode;
        _desk.PassThroughHintShown = _prefs.PassThroughHintShown;
        _desk.PassThroughHintDismissed += () =>
        {
            _prefs.PassThroughHintShown = true;
            _prefs.Save(_prefsPath);
        };
        _playground = new Playground(_stage, _desk, _furniture, _devCommands,
            () => _fish?.IsPro ?? false,
            () => _fish?.OwnedItems);
        _playground.ManualWandStateChanged += RefreshAllUi;
        ApplyFurnitureAndWandPreferences();

        // Queued at ApplicationIdle, so the dev actions window opens only after the startup work
        // has drained from the dispatcher.
        if (wantActions) Dispatcher.InvokeAsync(() => ShowDevActions(false), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        _desk.Changed += RefreshAllUi;
        // The handle exists only because _stage.Show ran earlier, and both hotkeys register
        // against this HwndSource.
        var hwnd = new WindowInteropHelper(_stage).Handle;
        var hook = HwndSource.FromHwnd(hwnd)!;
        // Global quick-drink entry (Ctrl+Alt+W).
        _drinkKey = new HotKey(hook, 0x5157, 3u /* MOD_CONTROL | MOD_ALT */, 0x57 /*W*/, () => _desk!.LogDrink(null));
        ProbeLog.Write($"hotkey ctrl+alt+w registered={_drinkKey.Registered}");
        // A failed registration is only reported once by toast. Drinks can still be logged from
        // the panel, the den and toasts.
        if (!_drinkKey.Registered)
        {
            _toasts?.ShowInfo(FenvoLia.Core.L10n.WinL10n.Get("tray.hotkeyConflict"));
        }
        // Pass-through toggle (Ctrl+Alt+X) as a keyboard shortcut.
        _passThroughKey = new HotKey(hook, 0x5158, 3u /* MOD_CONTROL | MOD_ALT */, 0x58 /*X*/, () => SetPassThroughMode(!_prefs.PassThroughMode, true));
        // A failed pass-through hotkey is only logged, with no toast. When it fires, the toggle is
        // announced.
        ProbeLog.Write($"hotkey ctrl+alt+x registered={_passThroughKey.Registered}");
        _furniture.Show();
        _furniture.SetHidden(_stage.HiddenByAny);
        // First run shows the onboarding instead of placing the Mochi;
        // dev-command and autostart runs skip it.
        var welcome = !_prefs.OnboardingCompleted && !_devCommands && !autostarted;
        // StartController is not awaited here, and once started it takes over placing the pet. In
        // the standalone case, an existing standalone identity is attached (none is created at
        // this point), and the pet is placed unless onboarding is about to run.
        if (_store.Paired) StartController();
        else
        {
            // Standalone: attach the local identity so fish totals work unpaired.
            var soloInit = _store.TryLoadStandaloneIdentity();
            if (soloInit != null) _fish.Attach(_relay, soloInit, false, soloInit);
            ApplyActiveSkinToStage();
            if (!welcome) _desk.PetEnsureHere();
        }
        RefreshAllUi();
        StartFestivalOverlay();
        // Onboarding opens at ApplicationIdle, so it appears after the stage, tray and furniture
        // have settled.
        if (welcome) Dispatcher.InvokeAsync(() => ShowOnboarding(false), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // Update checks: after a short delay, then every 12 hours.
        if (_prefs.AutoCheckUpdates && _updater != null
            && !string.Equals(Environment.GetEnvironmentVariable("MELRELIO_DISABLE_UPDATE_CHECK"), "1", StringComparison.Ordinal))
            _ = Task.Run(async () =>
            {
                // The first check comes 15 seconds after startup, then the loop checks every 12
                // hours until _quitting is set. The loop is skipped entirely when AutoCheckUpdates
                // is off or the update-check environment variable is exactly "1".
                await Task.Delay(TimeSpan.FromSeconds(15));
                while (!_quitting && _updater != null)
                {
                    await _updater.CheckForUpdatesAsync();
                    await Task.Delay(TimeSpan.FromHours(12));
                }
            });
    }

    /// <summary>
    /// forceReplay separates the welcome flow from replays. Replays skip the adoption metric and
    /// get no reminder-interval callback, but still mark onboarding completed when they finish.
    /// </summary>
    private void ShowOnboarding(bool forceReplay)
    {
        // Only the welcome flow is gated by OnboardingCompleted; the
        // "Replay onboarding" entry points always open the window.
        if (!forceReplay && _prefs.OnboardingCompleted) return;
        // If the window is already visible it is brought forward instead of a second one being
        // opened.
        if (_onboardingWindow is { IsVisible: true })
        {
            _onboardingWindow.Activate();
            return;
        }
        // The first completion/skip settles the adoption funnel; replays don't count.
        var handled = false;
        // The start time is captured here so the adoption metric can report how long the user
        // spent in onboarding.
        var metricsStartedAt = DateTime.UtcNow;
        void TrackAdopt(bool skipped)
        {
            if (forceReplay || _metrics == null) return;
            if (_metrics.TrackAdoptCompleted(DateTime.UtcNow - metricsStartedAt, skipped))
                _ = _metrics.FlushAsync();
        }
        // This is the skip path and also the fallback when the window closes without a choice. It
        // records adoption as skipped, marks onboarding done, unhides the pet and places it if the
        // pet belongs on this PC but is not shown.
        void CompleteAndShow()
        {
            // Whichever of the completion paths or the Closed fallback runs first wins, and later
            // calls return at once. The adoption metric is therefore counted at most once per
            // window.
            if (handled) return;
            handled = true;
            TrackAdopt(skipped: true);
            _prefs.OnboardingCompleted = true;
            _prefs.Save(_prefsPath);
            _desk?.SetUserHidden(false);
            if (IsPetOnPc() && _stage?.PetShown != true) _desk?.PetEnsureHere();
            RefreshAllUi();
        }
        // Shared finish for the two welcome buttons. It records a non-skipped adoption, marks
        // onboarding done and unhides the pet. On this PC, a pet that is not yet shown is placed
        // while one already shown is sent home, and in both cases the pet speaks the breakout
        // line.
        void CompleteWelcomeOnly(bool openPetsDen)
        {
            if (handled) return;
            handled = true;
            TrackAdopt(skipped: false);
            _prefs.OnboardingCompleted = true;
            _prefs.Save(_prefsPath);
            _desk?.SetUserHidden(false);
            if (IsPetOnPc())
            {
                if (_stage?.PetShown != true)
                    _desk?.PetEnsureHere();
                else
                    _desk?.GoHome();
                _desk?.Say(FenvoLia.Core.L10n.WinL10n.Get("desk.onboardingBreakout"));
            }
            RefreshAllUi();
            if (openPetsDen)
                // After the window fully closes, so the den window opens on top.
                _ = Dispatcher.InvokeAsync(() => OpenDen(DesktopDenCategory.Pets), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        void CompleteWelcome() => CompleteWelcomeOnly(false);
        void CompleteAndOpenDen() => CompleteWelcomeOnly(true);

        _onboardingWindow = new OnboardingWindow(CompleteWelcome, CompleteAndShow, CompleteAndOpenDen,
            sound => _sound?.Play(sound),
            forceReplay ? null : minutes =>
            {
                // Every other planner setting is passed through unchanged; only the sedentary
                // minutes change. The copy the desk returns is then sent to the controller along
                // with the current pause end.
                if (_desk is null) return;
                var p = _desk.Planner;
                var copy = _desk.UpdateReminderSettings(
                    p.SedentaryEnabled, minutes,
                    p.SleepStartMinute, p.SleepEndMinute, p.DrinkGoalMl);
                _ = _controller?.UpdateRemindersAsync(copy, p.PausedUntil);
                RefreshAllUi();
            },
            (step, action) =>
            {
                // Step metrics are flushed immediately only for skips that were actually recorded.
                if (_metrics?.TrackOnboardingStep(step, action, forceReplay) == true
                    && action == "skip")
                    _ = _metrics.FlushAsync();
            });
        // Closing the window before any completion callback ran falls back to CompleteAndShow,
        // except while the app is quitting.
        _onboardingWindow.Closed += (_, _) =>
        {
            _onboardingWindow = null;
            if (!handled && !_quitting) CompleteAndShow();
        };
        _onboardingWindow.Show();
    }

    /// <summary>
    /// Follows system colour, general and visual-style changes so the tray
    /// icon and the den re-resolve their theme.
    /// </summary>
    private void OnSystemPreferenceChanged(object _, UserPreferenceChangedEventArgs e)
    {
        // The work is posted to the dispatcher and re-checks _quitting there, because quitting can
        // begin between the system event and the queued work running.
        if (_quitting) return;
        switch (e.Category)
        {
            case UserPreferenceCategory.Color:
            case UserPreferenceCategory.General:
            case UserPreferenceCategory.VisualStyle:
                // The themed tray glyphs track the taskbar — flip the icon
                // when the taskbar theme flips, then refresh the den.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    if (_quitting) return;
                    // The tray icon is forced to re-render because its cache does not cover every
                    // theme change. The den icon refreshes only if needed, and the den contents
                    // only when the den is visible.
                    RefreshTrayIcon(force: true);
                    _denWindow?.RefreshWindowIcon(force: false);
                    if (_denWindow?.IsVisible == true) RefreshDen();
                });
                break;
        }
    }

    private void BuildTray()
    {
        // Each time the menu opens, RefreshTray rebuilds the labels and state, so the menu never
        // shows stale text.
        var menu = new Forms.ContextMenuStrip();
        menu.Opening += (_, _) => RefreshTray();
        _openDenTrayItem = new Forms.ToolStripMenuItem(WinL10n.Get("tray.openDen"), null, (_, _) => OpenDen(null));
        menu.Items.Add(_openDenTrayItem);
        // One item does two jobs. When the pet is on this PC it toggles hide and show; when the
        // pet is away it unhides the pet and calls it over through the controller. RefreshTray
        // rewrites the label and enabled state to match. The try/catch keeps an exception in this
        // async handler from reaching the message loop unhandled.
        _callOrHideItem = new Forms.ToolStripMenuItem(WinL10n.Get("tray.callOver"), null, async (_, _) =>
        {
            // On PC ⇒ Hide/Show; elsewhere a call pulls her over.
            try
            {
                if (IsPetOnPc()) { ToggleUserHidden(); return; }
                // No paired controller means the Mochi is standalone here.
                if (_controller == null)
                {
                    _desk?.SetUserHidden(false); _desk?.PetEnsureHere(); RefreshAllUi(); return;
                }
                _desk?.SetUserHidden(false);
                _desk?.NoteManualCall();
                await _controller.CallHereAsync();
            }
            catch (Exception ex) { ProbeLog.Write("tray call/hide error " + ex.Message); }
        });
        menu.Items.Add(_callOrHideItem);
        // The item toggles. While paused it resumes reminders and clears the controller's
        // quiet-until; otherwise it pauses for one hour and sends the new end time.
        _pauseItem = new Forms.ToolStripMenuItem(FenvoLia.Core.L10n.WinL10n.Get("tray.pauseOneHour"), null, (_, _) =>
        {
            if (_desk == null) return;
            var now = DateTime.Now;
            if (_desk.Planner.IsPaused(now)) { _desk.ResumeReminders(); _ = _controller?.UpdateQuietUntilAsync(null); }
            else
            {
                _desk.PauseRemindersFor(TimeSpan.FromHours(1));
                _ = _controller?.UpdateQuietUntilAsync(_desk.Planner.PausedUntil);
            }
            RefreshAllUi();
        });
        menu.Items.Add(_pauseItem);
        // Pass-through toggle (the pet ignores the mouse).
        _passThroughItem = new Forms.ToolStripMenuItem(FenvoLia.Core.L10n.WinL10n.Get("tray.passThroughMenu"), null, (_, _) => SetPassThroughMode(!_prefs.PassThroughMode, true));
        // The check mark is set once here and then kept in sync by RefreshTray.
        _passThroughItem.Checked = _prefs.PassThroughMode;
        menu.Items.Add(_passThroughItem);
        // Developer menu: only with --dev.
        if (ShowDevMenu)
        {
            _devTrayItem = new Forms.ToolStripMenuItem(FenvoLia.Core.L10n.WinL10n.Get("tray.devMenu"));
            _devActionsTrayItem = new Forms.ToolStripMenuItem(FenvoLia.Core.L10n.WinL10n.Get("tray.devActions"), null, (_, _) => ShowDevActions());
            _devOnboardingTrayItem = new Forms.ToolStripMenuItem(FenvoLia.Core.L10n.WinL10n.Get("tray.replayOnboarding"), null, (_, _) => ShowOnboarding(forceReplay: true));
            _devTrayItem.DropDownItems.Add(_devActionsTrayItem);
            _devTrayItem.DropDownItems.Add(_devOnboardingTrayItem);
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add(_devTrayItem);
        }
        menu.Items.Add(new Forms.ToolStripSeparator());
        _quitTrayItem = new Forms.ToolStripMenuItem(FenvoLia.Core.L10n.WinL10n.Get("tray.quit"), null, (_, _) => Quit());
        menu.Items.Add(_quitTrayItem);
        // The tray text starts as the plain app name, and RefreshTrayIcon may add the update
        // suffix later.
        _tray = new Forms.NotifyIcon { Text = "Melrelio", ContextMenuStrip = menu, Visible = true };
        RefreshTrayIcon(force: true);
        // Tray icon left-click → desk panel near the tray. Right-click keeps the menu.
        _tray.MouseClick += (_, me) => { if (me.Button == Forms.MouseButtons.Left) TogglePanel(); };
        _tray.DoubleClick += (_, _) => OpenDen(null);
        RefreshTray();
    }

    /// <summary>
    /// The badge logic lives in AppUpdater.HasUnreadBadge, which gets the current status and the
    /// version the user dismissed.
    /// </summary>
    private bool HasUnreadUpdateBadge()
        => FenvoLia.App.Platform.AppUpdater.HasUnreadBadge(_updater?.Status, _prefs.DismissedUpdateVersion);

    /// <summary>
    /// Primary update action; clears a dismissal when the same version is
    /// triggered again.
    /// </summary>
    private void TriggerPrimaryUpdate()
    {
        // Example: if "2.1.0" was dismissed and the target is "2.1.0" (compared
        // case-insensitively), the dismissal is cleared and saved before the update is triggered,
        // so the badge state matches what the user just chose.
        var target = _updater?.Status.TargetVersion;
        if (!string.IsNullOrWhiteSpace(target)
            && string.Equals(_prefs.DismissedUpdateVersion, target, StringComparison.OrdinalIgnoreCase))
        {
            _prefs.DismissedUpdateVersion = null;
            _prefs.Save(_prefsPath);
            RefreshAllUi();
        }
        _ = _updater?.TriggerPrimaryUpdateAsync();
    }

    private void DismissCurrentUpdate()
    {
        var st = _updater?.Status;
        // Nothing is dismissed when there is no status, no target version, or the update is
        // forced. Otherwise the target version is remembered, which keeps the badge off for that
        // version.
        if (st == null || st.ForceUpdate || string.IsNullOrWhiteSpace(st.TargetVersion)) return;
        _prefs.DismissedUpdateVersion = st.TargetVersion;
        _prefs.Save(_prefsPath);
        RefreshAllUi();
    }

    private void RefreshTrayIcon(bool force = false)
    {
        if (_tray is null) return;
        // The on-PC look is used only when the pet is on this PC and not hidden by the user.
        var petOnWin = IsPetOnPc() && !IsUserHidden;
        var taskbarDark = TrayIconRenderer.IsDarkTaskbar();
        var hasUpdate = HasUnreadUpdateBadge();

        // Tooltip text is limited to 63 characters.
        var newText = "Melrelio";
        // Example: if the suffix makes the candidate 70 characters long, only its first 63 are
        // used. The tray text is reassigned only when it actually differs.
        if (hasUpdate && !string.IsNullOrWhiteSpace(_updater?.Status.TargetVersion))
        {
            var candidate = "Melrelio" + WinL10n.Format("update.trayTipSuffix", _updater!.Status.TargetVersion);
            newText = candidate.Length <= 63 ? candidate : candidate[..63];
        }
        if (_tray.Text != newText) _tray.Text = newText;

        // Icon assignment is the actual cost: skip when nothing the icon
        // depends on changed, unless forced.
        if (!force && _lastTrayOnPc == petOnWin && _lastTrayDark == taskbarDark
            && _lastTrayHasUpdate == hasUpdate && _currentTrayIcon is not null)
            return;
        // The cache keys are stored before rendering, so a failed render is not retried until one
        // of the keys changes or a forced refresh arrives.
        _lastTrayOnPc = petOnWin;
        _lastTrayDark = taskbarDark;
        _lastTrayHasUpdate = hasUpdate;

        try
        {
            // The new icon is assigned before the old one is disposed, so the tray never holds a
            // disposed icon.
            var next = TrayIconRenderer.CreateTrayIcon(petOnWin, taskbarDark, hasUpdate);
            var prev = _currentTrayIcon;
            _tray.Icon = next;
            _currentTrayIcon = next;
            prev?.Dispose();
        }
        catch (Exception)
        {
            // Never leave the tray without an icon.
            if (_tray.Icon is null) _tray.Icon = FallbackTrayIcon();
        }
    }

    private static Icon FallbackTrayIcon()
    {
        try
        {
            // The packaged icon file at the system small-icon size is tried first. Any failure
            // falls back to the stock application icon.
            return new Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "Melrelio.ico"), Forms.SystemInformation.SmallIconSize);
        }
        catch (Exception)
        {
            return SystemIcons.Application;
        }
    }

    /// <summary>
    /// True when the Mochi is on this PC (here or incoming). With no paired
    /// controller the Mochi is always here.
    /// </summary>
    private bool IsPetOnPc()
    {
        // Incoming counts as on this PC; AwaitingDeparture and every other view do not.
        if (_controller != null)
        {
            var v = _controller.EffectiveView;
            return v is LocalPetView.Here or LocalPetView.Incoming;
        }
        return true;
    }

    /// <summary>
    /// Current skin: the newer of the local and synced choice, falling back
    /// to the default skin when a pack is missing or the skin is locked.
    /// </summary>
    private string ActiveSkinId()
    {
        // The local pick wins only when it is non-blank and newer than the synced timestamp.
        // Otherwise the synced skin wins if it is set, and failing that the local id, possibly
        // blank, is used.
        var workingSkin = _controller?.State.ActiveSkinId;
        var syncedAt = _controller?.State.SkinUpdatedAt ?? 0;
        string raw;
        // Example: LocalSkinUpdatedAtMs of 2000 against SkinUpdatedAt of 1500 picks the local
        // skin, while 1500 against 2000 uses the synced one. When unpaired, syncedAt is 0, so any
        // non-blank local skin with a positive timestamp wins.
        if (_prefs.LocalSkinUpdatedAtMs > syncedAt && !string.IsNullOrWhiteSpace(_prefs.LocalSkinId))
            raw = _prefs.LocalSkinId;
        else if (!string.IsNullOrWhiteSpace(workingSkin))
            raw = workingSkin;
        else
            raw = _prefs.LocalSkinId;
        // A pack skin is accepted, trimmed, only if its clips folder is installed. Other skins are
        // resolved from the catalogue and must be unlocked for the current pro status and owned
        // items. Either failure returns the first catalogue skin.
        if (AvatarPackStore.PackIdFromSkinId(raw) is not null)
            return _avatarPacks?.ClipsDirectoryForSkin(raw) is not null
                ? raw.Trim() : DesktopCatalog.Skins[0].Id;
        var option = DesktopCatalog.ResolveSkin(raw);
        if (!DesktopCatalog.IsSkinUnlocked(
                option.Id,
                _fish?.IsPro ?? false,
                _fish?.OwnedItems))
            return DesktopCatalog.Skins[0].Id;
        return option.Id;
    }

    /// <summary>
    /// Single place to push the active skin onto the stage: resolves the
    /// asset folder (packs → built-ins).
    /// </summary>
    private void ApplyActiveSkinToStage()
    {
        if (_stage is null)
            return;

        // Built-in clips live under the app's Clips folder. The resolver can settle on a different
        // effective skin than ActiveSkinId returned, and the stage receives that effective id
        // together with its folder.
        var clipsRoot = Path.Combine(AppContext.BaseDirectory, "Clips");
        var resolved = SkinClipResolver.Resolve(ActiveSkinId(), clipsRoot, _avatarPacks, _skinPacks);
        _stage.SwitchSkin(resolved.EffectiveSkinId, resolved.ClipsDirectory);

    }

    /// <summary>
    /// Resolves the saved tree, mat, wand and accessories against the current entitlements and
    /// pushes them to the furniture and playground. The saved ids in the preferences are never
    /// rewritten, so a pick that is locked and later unlocked again comes back.
    /// </summary>
    private void ApplyFurnitureAndWandPreferences()
    {
        // Locked picks fall back to the catalogue defaults; the saved pick survives.
        var ispro = _fish?.IsPro ?? false;
        var owned = _fish?.OwnedItems;
        var tree = DesktopCatalog.IsPropUnlocked(_prefs.TreeId, ispro, owned, false)
            ? _prefs.TreeId
            : "tree1";
        // A mat of "none" bypasses the unlock check. A locked tree, mat or wand falls back to
        // tree1, mat2 or wand3 respectively.
        var mat = _prefs.MatId == "none"
            ? "none"
            : DesktopCatalog.IsPropUnlocked(_prefs.MatId, ispro, owned, false)
                ? _prefs.MatId
                : "mat2";
        var wand = DesktopCatalog.IsPropUnlocked(_prefs.WandId, ispro, owned, false)
            ? _prefs.WandId
            : "wand3";
        // Accessories are the only props checked with CatGrassUnlocked. Locked ids and ids that
        // FindAccessory cannot resolve are dropped, and the rest keep their saved order.
        var resolvedAccessories = _prefs.AccessoryIds
            .Where(id => DesktopCatalog.IsPropUnlocked(id, ispro, owned, _prefs.CatGrassUnlocked))
            .Select(DesktopCatalog.FindAccessory)
            .Where(a => a is not null)
            .Cast<DesktopAccessoryStyle>()
            .ToList();

        _furniture?.ApplySelection(
            DesktopCatalog.ResolveTree(tree),
            DesktopCatalog.ResolveMat(mat),
            resolvedAccessories);
        _playground?.SetWandStyle(DesktopCatalog.ResolveWand(wand));
    }

    private void SetPassThroughMode(bool enabled, bool announce)
    {
        // The preferences are written only on an actual change, but the desk and UI are updated
        // every time, so calling with the current value still reapplies it.
        if (_prefs.PassThroughMode != enabled)
        {
            _prefs.PassThroughMode = enabled;
            _prefs.Save(_prefsPath);
        }
        _desk?.SetPassThroughMode(enabled, announce);
        RefreshAllUi();
    }

    /// <summary>
    /// Hide/Show the Mochi — the shared path for the menus and the panel.
    /// </summary>
    private void ToggleUserHidden()
    {
        var nextHidden = !IsUserHidden;
        if (!nextHidden && _stretchWindow != null)
        {
            // Showing the pet while the stretch window hides it: close the
            // window and drop its own restore handoff.
            _stretchHidDesktopPet = false;
            // The flag is cleared before Close so the window's Closed handler returns early
            // instead of unhiding the pet a second time.
            _stretchWindow.Close();
        }
        // The desk path is preferred. The direct stage call only runs before the desk exists, and
        // in that case furniture visibility is synced by hand.
        if (_desk is not null)
            _desk.SetUserHidden(nextHidden);
        else if (_stage is not null)
        {
            _stage.SetUserHidden(nextHidden);
            _furniture?.SetHidden(_stage.HiddenByAny);
        }
        RefreshAllUi();
    }

    private async Task SendPetToPhoneAsync()
    {
        // Sending to the phone needs a paired controller that reports a phone and has follow-you
        // enabled; otherwise nothing happens. The same condition decides whether the context menu
        // and panel offer the entry.
        if (_controller == null || !_controller.HasPhone || !_controller.FollowYouEnabled) return;
        await _controller.LeaveAsync("manual");
        RefreshAllUi();
    }

    /// <summary>
    /// Mochi right-click menu: wand, snack, stretch, furniture, Hide/Show,
    /// and Send to phone when connected.
    /// </summary>
    private void ShowPetContextMenu()
    {
        if (_stage == null) return;
        // A fresh menu is built on every right-click, so the labels reflect the current wand and
        // hidden state.
        var menu = new System.Windows.Controls.ContextMenu();

        // The wand entry reads "stop" or "tease" depending on whether the manual wand is running
        // at this moment.
        var wandItem = new System.Windows.Controls.MenuItem
        {
            Header = FenvoLia.Core.L10n.WinL10n.Get(_playground?.ManualWandActive == true ? "menu.stopWand" : "menu.teaseWand"),
        };
        wandItem.Click += (_, _) => _playground?.ToggleManualWand();
        menu.Items.Add(wandItem);

        var snackItem = new System.Windows.Controls.MenuItem
        {
            Header = FenvoLia.Core.L10n.WinL10n.Get("menu.feedSnack"),
        };
        snackItem.Click += (_, _) => _desk?.FeedSnack();
        menu.Items.Add(snackItem);

        var stretchItem = new System.Windows.Controls.MenuItem
        {
            Header = FenvoLia.Core.L10n.WinL10n.Get("today.stretchTogether"),
        };
        stretchItem.Click += (_, _) => _desk?.TriggerManualStretch();
        menu.Items.Add(stretchItem);
        menu.Items.Add(new System.Windows.Controls.Separator());

        var furnitureItem = new System.Windows.Controls.MenuItem { Header = FenvoLia.Core.L10n.WinL10n.Get("menu.dressAndFurniture") };
        furnitureItem.Click += (_, _) => OpenDen(DesktopDenCategory.Trees);
        menu.Items.Add(furnitureItem);

        menu.Items.Add(new System.Windows.Controls.Separator());
        var hideItem = new System.Windows.Controls.MenuItem
        {
            Header = FenvoLia.Core.L10n.WinL10n.Get(IsUserHidden ? "tray.showAgain" : "tray.hideTemporarily"),
        };
        hideItem.Click += (_, _) => ToggleUserHidden();
        menu.Items.Add(hideItem);

        if (_controller != null && _controller.HasPhone && _controller.FollowYouEnabled)
        {
            var sendItem = new System.Windows.Controls.MenuItem
            {
                Header = FenvoLia.Core.L10n.WinL10n.Get("menu.sendToPhone"),
            };
            sendItem.Click += async (_, _) =>
            {
                // The catch keeps an exception in this async click handler from surfacing
                // unhandled on the dispatcher, and logs it instead.
                try { await SendPetToPhoneAsync(); }
                catch (Exception ex) { ProbeLog.Write("send to phone error " + ex.Message); }
            };
            menu.Items.Add(sendItem);
        }

        menu.PlacementTarget = _stage;
        menu.IsOpen = true;
    }

    /// <summary>
    /// The den window is created once with the current preferences and every handler wired up.
    /// Later opens only switch category, push a fresh snapshot and reposition the window.
    /// </summary>
    private void OpenDen(DesktopDenCategory? category)
    {
        if (_stage == null) return;
        var snapshot = BuildDenSnapshot();
        if (_denWindow == null)
        {
            _denWindow = new DenWindow(_prefs, _prefsPath, _iconRenderer, snapshot);
            _denWindow.PropsChanged += () =>
            {
                ApplyFurnitureAndWandPreferences();
                RefreshAllUi();
            };
            _denWindow.IconStyleChanged += () => RefreshDen();
            _denWindow.HideOnDesktopToggled += hidden =>
            {
                _desk?.SetUserHidden(hidden);
                RefreshAllUi();
            };
            _denWindow.WaterUnitChanged += _ => RefreshAllUi();
            _denWindow.AutoStartToggled += enabled =>
            {
                AutoStart.SetEnabled(enabled);
                RefreshAllUi();
            };
            _denWindow.ReplayOnboardingRequested += () => ShowOnboarding(forceReplay: true);
            _denWindow.PairRequested += ShowPairing;
            // Coming-soon catalogue skins are ignored unless they come from a pack. A selection
            // saves the local skin with a millisecond timestamp, which makes ActiveSkinId prefer
            // it until a newer sync arrives, and the choice is sent to the controller when paired.
            _denWindow.SkinSelected += skinId =>
            {
                if (AvatarPackStore.PackIdFromSkinId(skinId) == null && DesktopCatalog.IsSkinComingSoon(skinId)) return;
                _prefs.LocalSkinId = skinId;
                _prefs.LocalSkinUpdatedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _prefs.Save(_prefsPath);
                ApplyActiveSkinToStage();
                _denWindow!.RefreshWindowIcon(force: false);
                RefreshAllUi();
                if (_controller != null) _ = _controller.SetSkinAsync(skinId);
            };
            _denWindow.WandRequested += () => _playground?.ToggleManualWand();
            _denWindow.WandEscapePressed += () => _playground?.StopManualWand("den-esc");
            // Standalone the stage stays on this PC; paired, Call asks the controller.
            _denWindow.CallRequested += async () =>
            {
                if (_controller == null)
                {
                    _desk?.SetUserHidden(false);
                    _desk?.PetEnsureHere();
                    RefreshAllUi();
                    return;
                }
                _desk?.NoteManualCall();
                await _controller.CallHereAsync();
            };
            _denWindow.DrinkRequested += () => _desk?.LogDrink(null);
            // The event's argument order is (label, raw, effective, line), but LogDrink takes
            // (label, raw, line, effective), so keep the mapping when editing either side.
            _denWindow.DrinkLogged += (label, rawMl, effectiveMl, line) =>
                _desk?.LogDrink(label, rawMl, line, effectiveMl);
            _denWindow.StretchRequested += () => _desk?.TriggerManualStretch();
            _denWindow.SedentaryDismissed += () => _desk?.DismissSedentaryFromPanel();
            // Hour pause, pause until tomorrow and resume mirror the tray and panel. Each changes
            // the local planner and then sends the planner's PausedUntil to the controller, or
            // null on resume.
            _denWindow.PauseHourRequested += () =>
            {
                _desk?.PauseRemindersFor(TimeSpan.FromHours(1));
                _ = _controller?.UpdateQuietUntilAsync(_desk?.Planner.PausedUntil);
                RefreshAllUi();
            };
            _denWindow.PauseDayRequested += () =>
            {
                _desk?.PauseRemindersUntilTomorrow();
                _ = _controller?.UpdateQuietUntilAsync(_desk?.Planner.PausedUntil);
                RefreshAllUi();
            };
            _denWindow.ResumeRequested += () =>
            {
                _desk?.ResumeReminders();
                _ = _controller?.UpdateQuietUntilAsync(null);
                RefreshAllUi();
            };
            // The draft goes through the desk, and the copy the desk returns is synced to the
            // controller together with the current pause end.
            _denWindow.ReminderSettingsChanged += draft =>
            {
                if (_desk is null) return;
                var copy = _desk.UpdateReminderSettings(
                    draft.SedentaryEnabled, draft.SedentaryMinutes,
                    draft.SleepStartMinute, draft.SleepEndMinute, draft.DrinkGoalMl);
                _ = _controller?.UpdateRemindersAsync(copy, _desk.Planner.PausedUntil);
                RefreshAllUi();
            };
            // Follow-you is sent only when paired, but the UI refreshes either way. When unpaired
            // the snapshot reports follow-you as false.
            _denWindow.FollowYouToggled += async enabled =>
            {
                if (_controller != null) await _controller.SetFollowYouAsync(enabled);
                RefreshAllUi();
            };
            _denWindow.PassThroughModeToggled += enabled => SetPassThroughMode(enabled, false);
            _denWindow.MetricsToggled += enabled =>
            {
                _metrics?.SetEnabled(enabled);
                RefreshAllUi();
            };
            // Re-apply the language the moment the user changes it so every
            // surface flips together.
            _denWindow.LanguageChanged += code =>
            {
                // The override is process-wide, so the RefreshAllUi that follows rebuilds tray,
                // panel, den and store text in the new language.
                FenvoLia.Core.L10n.WinL10n.ProcessDefaultOverride = code;
                RefreshAllUi();
            };
            _denWindow.SoundSettingsChanged += (_, _) => RefreshAllUi();
            _denWindow.SoundPreviewRequested += () => _sound?.Play(SoundCueKind.Pat, true);
            _denWindow.CheckUpdatesRequested += () => _ = _updater?.CheckForUpdatesAsync(true);
            _denWindow.ApplyUpdateRequested += () => _updater?.ApplyAndRestart();
            _denWindow.PrimaryUpdateRequested += TriggerPrimaryUpdate;
            _denWindow.OpenReleaseNotesRequested += () => _updater?.OpenReleaseNotes();
            _denWindow.DismissUpdateRequested += DismissCurrentUpdate;
            _denWindow.RecommendCopiedRequested += CopyRecommendLink;
            _denWindow.OpenProStoreRequested += OpenProStore;
            _denWindow.RedeemWithFishRequested += id => SpendFishAsync(id);
            _denWindow.FreeNearCapHintDismissed += MarkFreeNearCapHintSeen;
        }

        // The den is placed in the work area of the active screen at the stage's scale. The event
        // and fish refreshes are started without being awaited.
        var workArea = Screens.ActiveWorkArea(Screens.Scale(_stage));
        _denWindow.OpenCategory(category, snapshot, workArea);
        _ = _controller?.FetchEventsAsync();
        _ = _fish?.RefreshOnPanelOpenAsync();
    }

    /// <summary>
    /// Gathers everything the den shows into one record. Missing services fall back to defaults
    /// such as a 2000 ml drink goal, sedentary reminders on and a 50-minute threshold.
    /// </summary>
    private FenvoLia.App.Desk.DenSnapshot BuildDenSnapshot()
    {
        var now = DateTime.Now;
        var isPetOnPc = IsPetOnPc();
        var awayPlace = AwayPlaceLabel();
        var status = isPetOnPc
            ? FenvoLia.Core.L10n.WinL10n.Get((_controller?.OfflineLocalOverride ?? false) ? "place.onThisPcOffline" : "place.onThisPc")
            : FenvoLia.Core.L10n.WinL10n.Format("place.awayAt", awayPlace);
        // Without a fish coordinator the den shows a zeroed state with the free daily cap.
        var fish = _fish?.Display ?? new FishDisplayState(0, 0, FishRules.DailyFreeCap, false);
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var tally = _desk?.Tally.Today(nowMs) ?? (0, 0, 0);
        var waterMl = _desk?.Tally.TodayWaterMl(nowMs) ?? 0;
        var planner = _desk?.Planner;
        var pausedNow = planner?.IsPaused(now) == true;
        var pairedSummary = _controller == null
            ? FenvoLia.Core.L10n.WinL10n.Get("settings.deviceStandalone")
            : _controller.IsOffline ? FenvoLia.Core.L10n.WinL10n.Format("settings.deviceOffline", Environment.MachineName)
            : FenvoLia.Core.L10n.WinL10n.Format("settings.deviceOnline", Environment.MachineName, _controller.Devices.Count);
        var appVersion = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        // Sitting time is floored to whole minutes, so 179 seconds shows as 2.
        var sedMinutes = _stage is null ? 0 : (int)Math.Floor(_stage.Tracker.SedentarySeconds / 60d);
        var sedThreshold = planner?.SedentaryMinutes ?? 50;
        // The requested skin (ActiveSkinId) and the skin the resolver can actually show
        // (StageEffectiveSkinId) can differ, and both are sent to the den.
        var activeSkin = ActiveSkinId();
        var assetsPath = Path.Combine(AppContext.BaseDirectory, "Clips");
        var resolvedSkin = SkinClipResolver.Resolve(activeSkin, assetsPath, _avatarPacks, _skinPacks);
        var avatarSkin = resolvedSkin.EffectiveSkinId;
        return new DenSnapshot(
            IsPaired: _controller is not null,
            IsOnPc: isPetOnPc,
            PlaceLabel: status,
            AwayPlaceLabel: awayPlace,
            ActiveSkinId: activeSkin,
            IsPro: _fish?.IsPro ?? false,
            FollowYouEnabled: _controller?.FollowYouEnabled ?? false,
            PassThroughMode: _prefs.PassThroughMode,
            MetricsEnabled: _metrics?.IsEnabled ?? true,
            IsHidden: IsUserHidden,
            RemindersPaused: pausedNow,
            NextReminderLine: BuildNextReminderText(now),
            Today: tally,
            Fish: fish,
            DeviceSummary: pairedSummary,
            BuildStamp: "win " + (appVersion),
            SedentaryMinutes: sedMinutes,
            SedentaryThreshold: sedThreshold,
            StandGoal: 12,
            OwnedItems: _fish?.OwnedItems,
            TodayWaterMl: waterMl,
            DrinkGoalMl: planner?.DrinkGoalMl ?? 2000,
            SedentaryEnabled: planner?.SedentaryEnabled ?? true,
            SleepStartMinute: planner?.SleepStartMinute ?? 1380,
            SleepEndMinute: planner?.SleepEndMinute ?? 300,
            CustomAvatars: _avatarPacks?.LoadInstalled(),
            StageEffectiveSkinId: avatarSkin,
            AutoStartEnabled: AutoStart.IsEnabled(),
            UpdateStatus: _updater?.Status,
            IsAwaitingStretchArrival: _desk?.IsAwaitingStretchArrival == true,
            FishCatalog: _fish?.FishCatalog,
            ShowFreeNearCapHint: ShouldShowFreeNearCapHint(fish),
            FestivalEvents: _fish?.FestivalEvents,
            IsManualWandActive: _playground?.ManualWandActive == true);
    }

    /// <summary>
    /// Example: a free user who has not seen the hint, is not paused and has 6 fish awarded today
    /// gets the hint. At 5 fish, or when pro, paused or already shown, it stays hidden.
    /// </summary>
    private bool ShouldShowFreeNearCapHint(FishDisplayState fish)
    {
        if (_fish?.IsPro ?? false)
            return false;
        if (_prefs.FreeNearCapHintShown)
            return false;
        if (fish.Paused)
            return false;
        return fish.TodayAwarded >= 6;
    }

    /// <summary>
    /// The first call saves the flag and refreshes the den; repeat calls do nothing.
    /// </summary>
    private void MarkFreeNearCapHintSeen()
    {
        if (_prefs.FreeNearCapHintShown)
            return;

        _prefs.FreeNearCapHintShown = true;
        _prefs.Save(_prefsPath);
        RefreshDen();
    }

    /// <summary>
    /// Unknown or missing locations, as well as the standalone case, all read as the phone label.
    /// </summary>
    private string AwayPlaceLabel()
    {
        if (_controller == null) return FenvoLia.Core.L10n.WinL10n.Get("place.phone");
        return _controller.State.Location switch
        {
            "watch" => FenvoLia.Core.L10n.WinL10n.Get("place.watch"),
            "mac" => FenvoLia.Core.L10n.WinL10n.Get("place.mac"),
            "windows" => FenvoLia.Core.L10n.WinL10n.Get("place.otherPc"),
            _ => FenvoLia.Core.L10n.WinL10n.Get("place.phone"),
        };
    }

    /// <summary>
    /// The line is chosen in order of precedence: the pause line, then the sedentary-off line, then
    /// the sleep-hours line, then the countdown from MinutesUntilStretch. It is empty before the
    /// desk and stage exist.
    /// </summary>
    private string BuildNextReminderText(DateTime now)
    {
        if (_desk == null || _stage == null) return "";
        var p = _desk.Planner;
        // Example: paused until 18:05 today gives the today line with "18:05". Paused until 9:30
        // on any later date gives the tomorrow line with "9:30", since H has no leading zero.
        if (p.PausedUntil is { } until && p.IsPaused(now))
            return until.Date == now.Date
                ? FenvoLia.Core.L10n.WinL10n.Format("panel.pausedUntilToday", $"{until:H:mm}")
                : FenvoLia.Core.L10n.WinL10n.Format("panel.pausedUntilTomorrow", $"{until:H:mm}");
        // Sitting nudges off: speak the calm fact instead of a countdown or
        // the night-quiet line.
        if (!p.SedentaryEnabled)
            return FenvoLia.Core.L10n.WinL10n.Get("desk.sedentaryDisabled");
        return p.IsInSleepHours(now)
            ? FenvoLia.Core.L10n.WinL10n.Get("desk.nightQuietShort")
            : FenvoLia.Core.L10n.WinL10n.Format("panel.nextReminder", p.MinutesUntilStretch(_stage.Tracker.SedentarySeconds, now));
    }

    private void CopyRecommendLink()
    {
        try
        {
            // Clipboard access can throw when another process holds the clipboard. The failure is
            // logged, and neither the toast nor the share metric is sent in that case.
            System.Windows.Clipboard.SetText("https://melrelio.app/go/win");
            _toasts?.ShowInfo(FenvoLia.Core.L10n.WinL10n.Get("tray.linkCopied"));
            if (_metrics?.Track("share_tap", new Dictionary<string, object?>
            {
                ["asset"] = "recommend_link",
                ["entry"] = "win_den",
            }) == true)
                _ = _metrics.FlushAsync();
        }
        catch (Exception ex) { ProbeLog.Write("clipboard copy failed: " + ex.Message); }
    }

    /// <summary>
    /// Parameterless overload for event handlers that pass no arguments.
    /// </summary>
    private void ShowDevActions() => ShowDevActions(false);

    private void ShowDevActions(bool openScenesTab)
    {
        // Only one dev actions window exists at a time. Reopening passes the tab request to the
        // existing window and activates it.
        if (_devActions != null)
        {
            _devActions.SelectScenesTab(openScenesTab);
            _devActions.Activate();
            return;
        }
        // Posting a verdict needs a paired controller and returns false otherwise.
        _devActions = new DevActionsWindow(
            cmd => { ProbeLog.Write("dev action " + cmd); _desk?.DevCommand(cmd, TogglePanel); },
            (id, platform, build, ok, note) => _controller is null ? Task.FromResult(false) : _controller.PostVerdictAsync(id, platform, build, ok, note),
            _stage?.MotionDebug);
        _devActions.Closed += (_, _) => _devActions = null;
        _devActions.Show();
    }

    private static string DevCommandPath => Path.Combine(AppStore.Dir, "dev.cmd");

    /// <summary>
    /// Runs on the UI thread once per signal from another launch. The command file is deleted
    /// before the command runs, so one file triggers its command only once.
    /// </summary>
    private void OnSecondLaunch()
    {
        // An "actions" command opens the dev actions window; with
        // --dev-commands a command file runs its action; otherwise the den opens.
        if (ShowDevMenu && File.Exists(DevCommandPath) && File.ReadAllText(DevCommandPath).Trim() == "actions")
        {
            File.Delete(DevCommandPath);
            ShowDevActions();
            return;
        }
        if (_devCommands && File.Exists(DevCommandPath))
        {
            var cmd = File.ReadAllText(DevCommandPath).Trim();
            File.Delete(DevCommandPath);
            ProbeLog.Write("dev command " + cmd);
            _desk?.DevCommand(cmd, TogglePanel);
            return;
        }
        OpenDen(null);
    }

    /// <summary>
    /// This is the single fan-out after any state change. Each target skips a window that does not
    /// exist yet, and the tray icon uses its cache, so every handler can call it freely.
    /// </summary>
    private void RefreshAllUi()
    {
        // Callbacks can still arrive after shutdown has started; don't touch
        // disposed UI.
        if (_quitting) return;
        RefreshTray();
        RefreshPanel();
        RefreshDen();
        RefreshProStore();
        _furniture?.RefreshAwayNoteState();
    }

    private void RefreshProStore()
    {
        if (_proStoreWindow is null) return;
        _proStoreWindow.UpdateSnapshot(BuildProStoreSnapshot());
    }

    /// <summary>
    /// "Paired" here needs both a controller and a fish coordinator that reports being paired.
    /// Owned items default to an empty array.
    /// </summary>
    private ProStoreSnapshot BuildProStoreSnapshot() => new(
        _controller != null && (_fish?.IsPaired ?? false),
        _fish?.IsPro ?? false,
        _fish?.ActiveStripePro,
        _fish?.OwnedItems ?? Array.Empty<string>(),
        StripeStoreCatalog.HasConfiguredPrices(_relay),
        StripeStoreCatalog.VisibleOffers(_relay, _fish?.FishCatalog),
        _fish?.Display,
        _fish?.FishCatalog);

    /// <summary>
    /// Opens the store window, reusing the same window across opens.
    /// </summary>
    private void OpenProStore()
    {
        if (_stage is null)
            return;

        var snapshot = BuildProStoreSnapshot();

        // The "view" paywall event fires only when the window is created, not when an already open
        // window is brought back. Closing it without pro records "dismiss".
        if (_proStoreWindow is null)
        {
            TrackPaywallEvent("view", null);
            _proStoreWindow = new ProStoreWindow(
                snapshot,
                StartStripeCheckoutAsync,
                RefreshEntitlementsNowAsync,
                ShowPairing,
                RequestEmailRestoreAsync,
                VerifyEmailRestoreAsync,
                OpenBillingPortalAsync,
                SpendFishAsync);
            _proStoreWindow.Closed += (_, _) =>
            {
                _proStoreWindow = null;
                if (_fish?.IsPro != true) TrackPaywallEvent("dismiss", null);
            };
        }
        else
            _proStoreWindow.UpdateSnapshot(snapshot);

        var workArea = Screens.ActiveWorkArea(Screens.Scale(_stage));
        _proStoreWindow.OpenCentered(workArea);
        // The initial refresh starts on every open, including when the window is reused.
        _proStoreWindow.BeginInitialRefresh();
    }

    // After the stretch window closes, bring the Mochi back only when we
    // were the ones who hid her, so a user-initiated hide stays hidden.
    private void OpenStretchWindow()
    {
        if (_stage is null || _desk is null)
            return;
        // A request while the window is already open only recentres it and leaves the pet's hidden
        // state alone.
        if (_stretchWindow != null)
        {
            _stretchWindow.OpenCentered(Screens.ActiveWorkArea(Screens.Scale(_stage)));
            return;
        }
        // Only a visible pet is hidden here, and _stretchHidDesktopPet records that so the Closed
        // handler knows whether to restore it.
        if (!IsUserHidden)
        {
            _desk.SetUserHidden(true);
            _stretchHidDesktopPet = true;
            RefreshAllUi();
        }
        var window = new StretchWindow();
        window.SetCompleted += () =>
        {
            _desk?.RecordStretchSetCompleted(8);
            RefreshAllUi();
        };
        // The pet is restored only if this window did the hiding and the app is not quitting. The
        // flag is cleared first so the restore cannot run twice.
        window.Closed += (_, _) =>
        {
            _stretchWindow = null;
            if (!_stretchHidDesktopPet) return;
            _stretchHidDesktopPet = false;
            if (_quitting) return;
            _desk?.SetUserHidden(false);
            if (IsPetOnPc() && _stage?.PetShown != true)
                _desk?.PetEnsureHere();
            RefreshAllUi();
        };
        // The field is set before OpenCentered, so IsStretchWindowOpen already reports true while
        // the window is opening.
        _stretchWindow = window;
        window.OpenCentered(Screens.ActiveWorkArea(Screens.Scale(_stage)));
    }

    /// <summary>
    /// Attaches a signer to the fish coordinator when it has none. Paired, that is the store key;
    /// otherwise it is the standalone identity, which is created here if missing, whereas startup
    /// only loads an existing one.
    /// </summary>
    private void EnsureFishSignerAttached()
    {
        if (_fish == null || _store == null || _fish.HasSigner)
            return;
        if (_store.Paired)
        {
            _fish.Attach(_relay, _store.Key, true, null);
            return;
        }
        var solo = _store.GetOrCreateStandaloneIdentity();
        _fish.Attach(_relay, solo, false, solo);
    }

    private async Task<FishSpendResult> SpendFishAsync(string itemId)
    {
        EnsureFishSignerAttached();
        // When no signer could be attached, the call reports Unavailable instead of throwing.
        if (_fish == null || !_fish.HasSigner)
            return new FishSpendResult(FishSpendOutcomeKind.Unavailable, null, null, "uninitialized");
        var result = await _fish.SpendFishAsync(itemId);
        // Already-owned is handled like success, so props and skin are reapplied and the item
        // takes effect.
        if (result.Kind is FishSpendOutcomeKind.Succeeded or FishSpendOutcomeKind.AlreadyOwned)
        {
            ApplyFurnitureAndWandPreferences();
            ApplyActiveSkinToStage();
            RefreshAllUi();
        }
        return result;
    }

    /// <summary>
    /// Every paywall event carries the fixed reason "settings" and the day bucket, and sku is added
    /// only when given. Recorded events flush at once, except "dismiss", which waits for the next
    /// flush.
    /// </summary>
    private void TrackPaywallEvent(string action, string? sku = null)
    {
        if (_metrics is null)
            return;
        var props = new Dictionary<string, object?>
        {
            ["action"] = action,
            ["reason"] = "settings",
            ["day_bucket"] = _metrics.DayBucket(),
        };
        if (sku != null)
            props["sku"] = sku;
        if (_metrics.Track("paywall_event", props) && action != "dismiss")
            _ = _metrics.FlushAsync();
    }

    private async Task<StripeCheckoutSession> StartStripeCheckoutAsync(string productId)
    {
        TrackPaywallEvent("tap_buy", productId);
        EnsureFishSignerAttached();
        // Without a signer, the store window receives a localised not-ready error instead of a
        // session.
        if (_fish == null || !_fish.HasSigner)
            throw new StripeStoreException(StripeStoreErrorKind.Uninitialized, null, "uninitialized",
                FenvoLia.Core.L10n.WinL10n.Get("store.errNotReady"), null);
        var session = await _fish.CreateStripeCheckoutAsync(productId);
        // The checkout time is stamped only after the session has been created, so a failed
        // checkout does not arm the forced refresh in RefreshEntitlementsOnActivateAsync.
        _checkoutLaunchedUtc = DateTime.UtcNow;
        ProbeLog.Write("stripe checkout opened product=" + productId + " session=" + session.SessionId);
        return session;
    }

    private async Task RequestEmailRestoreAsync(string email)
    {
        EnsureFishSignerAttached();
        if (_fish != null)
            await _fish.RequestEmailRestoreAsync(email);
    }

    /// <summary>
    /// Returns the coordinator's restored count, or 0 when there is no coordinator. Skin and UI are
    /// refreshed after every completed verify call, including one that restores nothing.
    /// </summary>
    private async Task<int> VerifyEmailRestoreAsync(string email, string code)
    {
        EnsureFishSignerAttached();
        if (_fish == null)
            return 0;
        var restored = await _fish.VerifyEmailRestoreAsync(email, code);
        ApplyActiveSkinToStage();
        RefreshAllUi();
        return restored;
    }

    private async Task<Uri> OpenBillingPortalAsync()
    {
        EnsureFishSignerAttached();
        // Unlike the other store callbacks this one throws when the coordinator is missing,
        // because it must return a portal URI.
        if (_fish == null)
            throw new InvalidOperationException("fish_uninitialized");
        return await _fish.CreateBillingPortalAsync();
    }

    private Task RefreshEntitlementsNowAsync()
    {
        // Without a signer there is no account to refresh, so a completed task is returned.
        if (_fish == null || !_fish.HasSigner)
            return Task.CompletedTask;
        return _fish.RefreshEntitlementsAsync(false);
    }

    /// <summary>
    /// The panel is created and wired once, and each later call toggles it. Opening refreshes its
    /// contents first, shows it on the primary screen, and starts the event and fish refreshes
    /// without awaiting them.
    /// </summary>
    private void TogglePanel()
    {
        if (_panel == null)
        {
            _panel = new TrayPanel(ShowDevMenu);
            // Bring the Mochi home without starting anything else.
            _panel.CallRequested += async () =>
            {
                // The panel hides before the pet is called. The catch keeps an exception in this
                // async handler from reaching the dispatcher unhandled.
                try
                {
                    _panel.Hide(); // out of the way while she walks over
                    if (_controller == null)
                    {
                        _desk?.SetUserHidden(false);
                        _desk?.PetEnsureHere();
                        RefreshAllUi();
                        return;
                    }
                    if (_stage?.UserHidden == true)
                    {
                        _desk?.SetUserHidden(false);
                        RefreshAllUi();
                        if (_controller.EffectiveView is LocalPetView.Here) return;
                    }
                    _desk?.NoteManualCall();
                    await _controller.CallHereAsync();
                }
                catch (Exception ex) { ProbeLog.Write("call requested error " + ex.Message); }
            };
            // Toggle the wand: stop now if playing; else dismiss the panel and start.
            _panel.WandRequested += () =>
            {
                if (_playground?.ManualWandActive == true)
                {
                    _playground.StopManualWand("panel-toggle");
                    return;
                }
                _panel.Hide();
                _playground?.StartManualWand();
            };
            _panel.WandEscapePressed += () => _playground?.StopManualWand("panel-esc");
            _panel.DrinkRequested += () => _desk?.LogDrink(null);
            _panel.DrinkLogged += (label, rawMl, effectiveMl, line) =>
                _desk?.LogDrink(label, rawMl, line, effectiveMl);
            _panel.StretchRequested += () => _desk?.TriggerManualStretch();
            _panel.SedentaryDismissed += () => _desk?.DismissSedentaryFromPanel();
            _panel.PauseHourRequested += () =>
            {
                _desk?.PauseRemindersFor(TimeSpan.FromHours(1));
                _ = _controller?.UpdateQuietUntilAsync(_desk?.Planner.PausedUntil);
                RefreshAllUi();
            };
            _panel.ResumeRequested += () =>
            {
                _desk?.ResumeReminders();
                _ = _controller?.UpdateQuietUntilAsync(null);
                RefreshAllUi();
            };
            _panel.ToggleHideRequested += ToggleUserHidden;
            _panel.SendToPhoneRequested += async () =>
            {
                // The panel hides before the send begins, and errors are logged instead of
                // escaping the async handler.
                try { _panel.Hide(); await SendPetToPhoneAsync(); }
                catch (Exception ex) { ProbeLog.Write("panel send to phone error " + ex.Message); }
            };
            _panel.PassThroughToggled += () => SetPassThroughMode(!_prefs.PassThroughMode, true);
            _panel.OpenDenRequested += () => OpenDen(null);
            _panel.OpenProStoreRequested += OpenProStore;
            _panel.DevActionsRequested += ShowDevActions;
            _panel.QuitRequested += Quit;
            _panel.PrimaryUpdateRequested += TriggerPrimaryUpdate;
            _panel.DismissUpdateRequested += DismissCurrentUpdate;
        }

        if (_panel.IsVisible)
        {
            _panel.Hide();
        }
        else
        {
            RefreshPanel();
            _panel.ShowNear(Screens.Primary(Screens.Scale(_stage)));
            _ = _controller?.FetchEventsAsync();
            _ = _fish?.RefreshOnPanelOpenAsync();
        }
    }

    private void RefreshPanel()
    {
        // Nothing is refreshed until the panel, desk and stage all exist. A single UTC millisecond
        // value is used for both tallies, so they describe the same moment.
        if (_panel == null || _desk == null || _stage == null) return;
        var now = DateTime.Now;
        var isPetOnPc = IsPetOnPc();
        var status = isPetOnPc
            ? FenvoLia.Core.L10n.WinL10n.Get((_controller?.OfflineLocalOverride ?? false) ? "place.onThisPcOffline" : "place.onThisPc")
            : FenvoLia.Core.L10n.WinL10n.Format("place.awayAt", AwayPlaceLabel());
        var fish = _fish?.Display ?? new FishDisplayState(0, 0, FishRules.DailyFreeCap, false);
        var followOn = _controller != null && _controller.HasPhone && _controller.FollowYouEnabled;
        var sedMinutes = (int)Math.Floor(_stage.Tracker.SedentarySeconds / 60d);
        var nowMsPanel = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Calling is offered only when paired and the pet is away. The stand goal passed to the
        // panel is fixed at 12.
        _panel.Update(_desk.Tally.Today(nowMsPanel), BuildNextReminderText(now), fish, _desk.Planner.IsPaused(now), isPetOnPc, status,
                      ActiveSkinId(),
                      canCall: _controller != null && !isPetOnPc,
                      isHidden: IsUserHidden,
                      canSendToPhone: followOn,
                      passThroughMode: _prefs.PassThroughMode,
                      sedentaryMinutes: sedMinutes,
                      sedentaryThreshold: _desk.Planner.SedentaryMinutes,
                      standGoal: 12,
                      isPro: _fish?.IsPro == true,
                      todayWaterMl: _desk.Tally.TodayWaterMl(nowMsPanel),
                      drinkGoalMl: _desk.Planner.DrinkGoalMl,
                      useOz: _prefs.UseOzUnit,
                      isAwaitingStretchArrival: _desk.IsAwaitingStretchArrival,
                      updateStatus: _updater?.Status,
                      dismissedUpdateVersion: _prefs.DismissedUpdateVersion,
                      isManualWandActive: _playground?.ManualWandActive == true);
    }

    /// <summary>
    /// Teardown order matters. _quitting is raised first so callbacks stop, then tally and planner
    /// are persisted and the system event and hotkeys are dropped. Next the playground, festival
    /// overlay and controller are stopped (the controller without awaiting), and the child windows
    /// are closed while desk and stage still exist. Finally the services and tray are disposed.
    /// Shutdown then runs OnExit, whose null-conditional steps find these fields already cleared.
    /// </summary>
    private void Quit()
    {
        _quitting = true;
        _desk?.PersistTally();
        _desk?.PersistPlanner();
        SystemEvents.UserPreferenceChanged -= OnSystemPreferenceChanged;
        _drinkKey?.Dispose(); _drinkKey = null;
        _passThroughKey?.Dispose(); _passThroughKey = null;
        _playground?.Dispose();
        StopFestivalOverlay();
        _ = _controller?.StopAsync();
        _furniture?.DismissTreeCard();
        // The stretch window's Closed handler sees _quitting and skips restoring the pet.
        _stretchWindow?.Close();
        _stretchWindow = null;
        _proStoreWindow?.Close();
        _proStoreWindow = null;
        // Close the den before tearing down the desk and stage it may call into.
        _denWindow?.ForceCloseForQuit();
        _toasts?.Dispose(); _toasts = null;
        _sound?.Dispose(); _sound = null;
        _fish?.Dispose(); _fish = null;
        // The tray is copied and the field cleared before disposal, so a refresh arriving
        // mid-teardown finds no tray. Setting Visible to false first removes the icon from the
        // notification area.
        var t = _tray; _tray = null;
        if (t is not null) { t.Visible = false; t.Dispose(); }
        _currentTrayIcon?.Dispose();
        _currentTrayIcon = null;
        Shutdown();
    }

    /// <summary>
    /// This also runs on shutdown paths that do not go through Quit. One example is the non-owning
    /// instance's Shutdown in OnStartup, where every service field is still null.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _quitting = true;             // flips the refresh-handler gate before Stop()
        _desk?.PersistTally();
        _desk?.PersistPlanner();
        SystemEvents.UserPreferenceChanged -= OnSystemPreferenceChanged;
        _drinkKey?.Dispose(); _drinkKey = null;
        _passThroughKey?.Dispose(); _passThroughKey = null;
        _playground?.Dispose();
        StopFestivalOverlay();
        if (_controller != null)
        {
            // The controller is captured in a local so the background task stops this instance.
            // The wait is capped at 500 ms to bound exit time, and a timeout or failure is
            // ignored.
            var c = _controller;
            // Stop off the UI thread with a bounded wait so exit never lingers.
            try { Task.Run(() => c.StopAsync()).Wait(TimeSpan.FromMilliseconds(500)); }
            catch (Exception) { }
        }
        _toasts?.Dispose(); _toasts = null;
        _sound?.Dispose(); _sound = null;
        _fish?.Dispose(); _fish = null;
        var t = _tray; _tray = null;
        if (t is not null) { t.Visible = false; t.Dispose(); }
        _currentTrayIcon?.Dispose();
        _currentTrayIcon = null;
        // Pending log lines get up to 500 ms to be written before the process ends.
        ProbeLog.Flush(500);
        base.OnExit(e);
    }

    /// <summary>
    /// Every 15 minutes, if the last input was less than 300 seconds ago, the daily-active metric
    /// is offered again and flushed when recorded. Example: idle for 120 s counts, idle for 600 s
    /// does not, and an unknown idle time is treated as 0 and counts.
    /// </summary>
    private void StartDailyActiveHeartbeat()
    {
        _dailyActiveTimer?.Stop();
        _dailyActiveTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        _dailyActiveTimer.Tick += (_, _) =>
        {
            if (_quitting || _metrics is null) return;
            // Counts only while the user was active within the last five minutes.
            if (Win32Signals.IdleSeconds().GetValueOrDefault() < 300 && _metrics.TrackDailyActiveIfNeeded(DateTime.Now))
                _ = _metrics.FlushAsync();
        };
        _dailyActiveTimer.Start();
    }

    // Refresh entitlements when the user comes back to the app.
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // Skipped while quitting and before any signer is attached, since there is then no account
        // to refresh.
        if (_quitting || _fish?.HasSigner != true) return;
        _ = RefreshEntitlementsOnActivateAsync();
    }

    private async Task RefreshEntitlementsOnActivateAsync()
    {
        // Right after a checkout launch, bypass the 2 s rate limit so the
        // post-payment refresh isn't swallowed; the 15-minute window bounds it.
        var now = DateTime.UtcNow;
        // Example: with a checkout started at 10:00, an activation at 10:10 forces the refresh
        // even one second after the previous one. At 10:16 the window has passed and the 2-second
        // limit applies again.
        var forceAfterCheckout = _checkoutLaunchedUtc > DateTime.MinValue
            && (now - _checkoutLaunchedUtc) <= TimeSpan.FromMinutes(15);
        if (!forceAfterCheckout && now - _lastActivateRefreshUtc < TimeSpan.FromSeconds(2)) return;
        _lastActivateRefreshUtc = now;

        // The entitlement state is captured before the refresh so that a change caused by it can
        // be detected.
        var ispro = _fish?.IsPro == true;
        var ownedSig = OwnedSignature(_fish?.OwnedItems);
        try
        {
            if (_fish is not null)
                await _fish.RefreshEntitlementsAsync(false);
        }
        catch (Exception ex)
        {
            ProbeLog.Write("activate entitlement refresh error " + ex.Message);
        }
        // A non-forced activation ends after its one refresh.
        if (!forceAfterCheckout || _quitting) return;
        // The payment may not be recorded yet when the user returns; if
        // nothing changed, re-read once after a short delay.
        var newIsPro = _fish?.IsPro == true;
        var newOwnedSig = OwnedSignature(_fish?.OwnedItems);
        // The checkout marker is cleared either way, so only the first activation after a checkout
        // takes the forced path, with at most one follow-up.
        if (newIsPro != ispro || newOwnedSig != ownedSig) { _checkoutLaunchedUtc = DateTime.MinValue; return; }
        _checkoutLaunchedUtc = DateTime.MinValue;
        try
        {
            // The single follow-up comes 3 seconds later, unless quitting has started or the
            // signer is gone by then.
            await Task.Delay(TimeSpan.FromSeconds(3));
            if (_quitting) return;
            if (_fish is not null && _fish.HasSigner)
                await _fish.RefreshEntitlementsAsync(false);
        }
        catch (Exception ex)
        {
            ProbeLog.Write("post-checkout follow-up refresh error " + ex.Message);
        }
    }

    /// <summary>
    /// Example: ["a","b"] gives "a|b", and null or empty both give "". The signature is
    /// order-sensitive, so the same items in another order count as a change.
    /// </summary>
    private static string OwnedSignature(IReadOnlyList<string>? items)
    {
        if (items is null || items.Count == 0)
            return "";
        return string.Join("|", items);
    }

    private void RefreshTray()
    {
        // The icon refresh uses its cache, while every label is rewritten in the current language,
        // so a language switch shows up on the next refresh.
        RefreshTrayIcon();
        if (_openDenTrayItem != null)
            _openDenTrayItem.Text = FenvoLia.Core.L10n.WinL10n.Get("tray.openDen");
        if (_passThroughItem != null)
        {
            _passThroughItem.Text = FenvoLia.Core.L10n.WinL10n.Get("tray.passThroughMenu");
            _passThroughItem.Checked = _prefs.PassThroughMode;
        }
        if (_devTrayItem != null)
            _devTrayItem.Text = FenvoLia.Core.L10n.WinL10n.Get("tray.devMenu");
        if (_devActionsTrayItem != null)
            _devActionsTrayItem.Text = FenvoLia.Core.L10n.WinL10n.Get("tray.devActions");
        if (_devOnboardingTrayItem != null)
            _devOnboardingTrayItem.Text = FenvoLia.Core.L10n.WinL10n.Get("tray.replayOnboarding");
        if (_quitTrayItem != null)
            _quitTrayItem.Text = FenvoLia.Core.L10n.WinL10n.Get("tray.quit");
        if (_callOrHideItem == null || _pauseItem == null) return;
        if (IsPetOnPc())
        {
            _callOrHideItem.Text = FenvoLia.Core.L10n.WinL10n.Get(IsUserHidden ? "tray.showAgain" : "tray.hideTemporarily");
            // Hide and show is disabled while the desk runs a system sequence or the pet is being
            // dragged. The away-side call item is enabled only when paired.
            _callOrHideItem.Enabled = _desk?.InSystemSequence != true && _stage?.Dragging != true;
        }
        else
        {
            _callOrHideItem.Text = FenvoLia.Core.L10n.WinL10n.Get("tray.callOver");
            _callOrHideItem.Enabled = _controller != null;
        }
        var paused = _desk?.Planner.IsPaused(DateTime.Now) == true;
        // The label follows the planner: resume while paused, pause for one hour otherwise.
        _pauseItem.Text = FenvoLia.Core.L10n.WinL10n.Get(paused ? "panel.resume" : "tray.pauseOneHour");
    }

    private void RefreshDen()
    {
        // The field is read once into a local, and nothing happens when the den has never been
        // opened.
        var window = _denWindow;
        if (window is null) return;
        window.UpdateSnapshot(BuildDenSnapshot());
    }

    private void ShowPairing()
    {
        // Only one pairing window exists at a time. A successful pairing records the metric and
        // starts the controller without awaiting it.
        if (_pairing != null) { _pairing.Activate(); return; }
        _pairing = new PairingWindow(_relay, _store);
        _pairing.Paired += () =>
        {
            if (_metrics?.Track("device_paired", new Dictionary<string, object?>
            {
                ["target_platform"] = "iphone",
                ["day_bucket"] = _metrics.DayBucket(),
            }) == true)
                _ = _metrics.FlushAsync();
            _ = StartController();
        };
        _pairing.Closed += (_, _) => _pairing = null;
        _pairing.Show();
    }

    /// <summary>
    /// Stops any previous controller, then builds a new one from the store key and device id. Desk
    /// and furniture are attached before StartAsync, so state changes from the start onward are
    /// handled.
    /// </summary>
    private async Task StartController()
    {
        if (_controller != null) await _controller.StopAsync();
        var cachePath = Path.Combine(AppStore.Dir, "presence-cache.json");
        _controller = new PresenceController(_relay, _store!.Key, _store.DeviceId, _desk!,
            () => _stage!.ActivityForHeartbeat(), cachePath);
        _desk!.Attach(_controller);
        _furniture!.Show();
        _furniture.SetHidden(_stage!.HiddenByAny);
        // The skin is reapplied because ActiveSkinId compares the synced skin and its timestamp
        // from the controller state.
        _controller.StateChanged += () =>
        {
            ApplyActiveSkinToStage();
            RefreshAllUi();
        };
        _controller.OfflineOverrideActivated += () => Dispatcher.InvokeAsync(() => _desk?.Say(FenvoLia.Core.L10n.WinL10n.Get("desk.offlineCompanion")));
        _controller.ClockSkew += () => Dispatcher.InvokeAsync(() => _toasts?.ShowInfo(FenvoLia.Core.L10n.WinL10n.Get("tray.clockSkew")));
        // Unpairing returns the app to standalone. The controller is dropped, fish detaches and
        // clears its account caches, avatar packs are cleared and the presence cache is deleted.
        // The desk is then detached, the owner cleared, and an existing standalone identity
        // reattached. The pet is placed and speaks the fallback line only if the user has not
        // hidden it.
        _controller.Unpaired += () => Dispatcher.InvokeAsync(() =>
        {
            _controller = null;
            _fish?.Detach();
            _fish?.ClearAccountCaches();
            _avatarPacks?.ClearAll();
            try { if (File.Exists(cachePath)) File.Delete(cachePath); } catch (Exception) { /* best effort */ }
            _desk!.Attach(null);
            _store!.SetOwner(null);
            // Reconnect the standalone identity so fish keep working unpaired.
            var soloUn = _store.TryLoadStandaloneIdentity();
            if (soloUn != null) _fish?.Attach(_relay, soloUn, false, soloUn);
            if (_stage?.UserHidden != true) { _desk.PetEnsureHere(); _desk.Say(FenvoLia.Core.L10n.WinL10n.Get("desk.unpairedFallback")); }
            ApplyActiveSkinToStage();
            RefreshAllUi();
        });
        ProbeLog.Write($"controller start device={_store.DeviceId} relay={_relay}");
        // _controller is checked again after StartAsync because an Unpaired event handled during
        // start can clear it. Only a controller that is still present gets the paired fish signer,
        // the standalone merge and the avatar sync.
        await _controller.StartAsync();
        if (_controller != null)
        {
            // Paired: fish requests are signed with the store key.
            _fish?.Attach(_relay, _store.Key, true, null);
            // A leftover standalone identity is merged into the paired owner.
            var solo = _store.TryLoadStandaloneIdentity();
            // The merge runs only when there is both a stored owner id and a leftover standalone
            // identity, and it is not awaited.
            if (solo != null && !string.IsNullOrWhiteSpace(_store.Owner) && _fish != null)
                _ = MergeStandaloneOnPairAsync(_fish, _store, solo, _store.Owner!);
            // Avatar pack sync runs on a thread-pool task and failures are only logged. On success
            // the skin is reapplied through the dispatcher, because the stage belongs to the UI
            // thread.
            if (_avatarPacks is not null)
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _avatarPacks.SyncFromServerAsync(
                            _relay, _store.Key);
                        // Back to the UI thread to apply the skin.
                        Dispatcher.InvokeAsync(ApplyActiveSkinToStage);
                    }
                    catch (Exception ex)
                    {
                        ProbeLog.Write("avatar sync failed: " + ex.Message);
                    }
                });
        }
        // Skin and UI are applied whether or not the controller survived start.
        ApplyActiveSkinToStage();
        RefreshAllUi();
    }

    // On success the standalone identity is deleted; on failure it is kept
    // so the merge retries on the next paired launch.
    private async Task MergeStandaloneOnPairAsync(
        FishCoordinator fish, AppStore store, MochiIdentity solo, string ownerId)
    {
        try
        {
            var merged = await fish.MergeStandaloneAsync(solo, ownerId);
            if (merged.HasValue)
            {
                store.DeleteStandaloneIdentity();
                // The refresh is posted through the dispatcher so it runs on the UI thread
                // wherever this continuation resumes.
                Dispatcher.InvokeAsync(RefreshAllUi);
            }
        }
        catch (Exception ex)
        {
            ProbeLog.Write("merge standalone async error " + ex.Message);
        }
    }
}
