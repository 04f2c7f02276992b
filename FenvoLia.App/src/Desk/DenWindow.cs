/*
 * Builds a resizable window with a stage strip across the top, a sidebar and a scrolling detail
 * pane below it, and keeps them in step with the latest DenSnapshot. The constructor, OpenCategory
 * and UpdateSnapshot all feed a snapshot in, and each path ends in RebuildAll, which recomputes
 * layout metrics and then redraws the stage, sidebar and detail in that order. User actions are
 * not handled here; they leave as events for the owner to act on. Closing normally only hides the
 * window, unless ForceCloseForQuit has set _allowRealClose first. The window size is saved to
 * preferences after a debounce, and only for resizes the user made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using FenvoLia.App.Platform;
using FenvoLia.Core.Desk;
using FenvoLia.Core.Fish;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Reminders;
using FenvoLia.Core.Settings;
using FenvoLia.Core.Store;
using WpfButton = System.Windows.Controls.Button;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfMouseEventHandler = System.Windows.Input.MouseEventHandler;
using WpfPanel = System.Windows.Controls.Panel;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfToolTip = System.Windows.Controls.ToolTip;
using WpfGrid = System.Windows.Controls.Grid;
using WpfBorder = System.Windows.Controls.Border;
using WpfMouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfKeyEventHandler = System.Windows.Input.KeyEventHandler;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfNumericPair = System.ValueTuple<System.Windows.Controls.Label, System.Windows.Controls.TextBox>;
using WpfButtonTextBlockPair = System.ValueTuple<System.Windows.Controls.Button, System.Windows.Controls.TextBlock>;
using WpfControl = System.Windows.Controls.Control;
using WpfMouseEvent = System.Windows.Input.MouseEventArgs;
using WpfSizeChangedEventArgs = System.Windows.SizeChangedEventArgs;
using WpfSizeChangedEventHandler = System.Windows.SizeChangedEventHandler;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfRowDefinition = System.Windows.Controls.RowDefinition;
using WpfColumnDefinition = System.Windows.Controls.ColumnDefinition;
using WpfDpiChangedEventHandler = System.Windows.DpiChangedEventHandler;
using WpfDpiChangedEventArgs = System.Windows.DpiChangedEventArgs;
using WpfScrollChangedEventHandler = System.Windows.Controls.ScrollChangedEventHandler;
using WpfScrollChangedEventArgs = System.Windows.Controls.ScrollChangedEventArgs;
using WpfShape = System.Windows.Shapes.Shape;
using WpfScrollViewer = System.Windows.Controls.ScrollViewer;

namespace FenvoLia.App.Desk;
internal sealed partial class DenWindow : Window
{
    /// <summary>
    /// Supplies DenWidth and DenHeight when the window is shown from hidden, and receives them back
    /// from PersistCurrentSize, which saves to _prefsPath.
    /// </summary>
    private readonly DesktopPreferences _prefs;
    private readonly string _prefsPath;
    private readonly TrayIconRenderer _icons;
    /// <summary>
    /// Changed here only by OpenCategory; the flash timer and the Settings header handlers compare
    /// against it to decide whether to act.
    /// </summary>
    private DesktopDenCategory _category = DesktopDenCategory.Today;
    private SettingsTab _settingsTab;
    private DenSnapshot _snap;
    private string? _previewLine;
    /// <summary>
    /// This field, _lockedSelection and both redeem feedback fields are reset together by
    /// ClearLockedSelection.
    /// </summary>
    private string? _lockedNotice;
    private bool _showLilyPanel;
    private LockedSelection? _lockedSelection;
    private bool _show77InLockedStage = true;
    private bool _redeemBusy;
    private string? _redeemFeedback;
    private bool _redeemFeedbackPositive;
    /// <summary>
    /// Consumed by FlushFreeNearCapHintIfSeen, which raises FreeNearCapHintDismissed once per time
    /// this becomes true.
    /// </summary>
    private bool _sawFreeNearCapHint;
    private bool _recommendCopied;
    /// <summary>
    /// Set only by SizeChanged outside frame application; it decides whether the debounce tick or
    /// Closing writes the size to preferences.
    /// </summary>
    private bool _hasUserResized;
    /// <summary>
    /// True while OpenCategory positions a freshly shown window, so the SizeChanged events from
    /// that positioning are not counted as user resizes.
    /// </summary>
    private bool _applyingFrame;
    /// <summary>
    /// While false, Closing cancels and hides instead of letting the window close.
    /// </summary>
    private bool _allowRealClose;
    /// <summary>
    /// Starting at -1 means the first ApplyResponsiveLayout rebuilds the detail for any tile width
    /// of 1 or more or any art height of 0 or more.
    /// </summary>
    private double _lastDetailTileWidth = -1;
    private double _lastDetailTileArtHeight = -1;
    /// <summary>
    /// Native icon handles are handed back into ApplyWindowTaskbarIcon on each refresh and released
    /// on Closed.
    /// </summary>
    private nint _taskbarIconBig;
    private nint _taskbarIconSmall;
    /// <summary>
    /// Format is style:skin:d or style:skin:l, so a change of icon style, skin or app theme
    /// produces a new key and forces a new icon.
    /// </summary>
    private string? _lastTaskbarIconKey;
    /// <summary>
    /// Set when the icon changed while the window was hidden; the next OpenCategory then forces the
    /// icon to be reapplied.
    /// </summary>
    private bool _shellTabNeedsRebuild;
    /// <summary>
    /// Each SizeChanged restarts this timer, so the size is saved 350 ms after the last resize step
    /// rather than on every step.
    /// </summary>
    private readonly DispatcherTimer _saveSizeDebounce = new()
    {
        Interval = TimeSpan.FromMilliseconds(350),
    };
    /// <summary>
    /// One-shot: the Tick handler stops it, so every flash ends 550 ms after it starts.
    /// </summary>
    private readonly DispatcherTimer _todayFlashTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(550),
    };
    private TodayFocus? _todayFocus;
    /// <summary>
    /// Defaults for the drink being logged on the Today view: the "water" source with 250 ml.
    /// </summary>
    private string _todayDrinkSourceId = "water";
    private int _todayDrinkMl = 250;
    private bool _todayFlashing;
    private bool _wasSedentaryActive;
    private bool _animateNextTodayUnfold;

    private readonly WpfGrid _stageContainer = new() { ClipToBounds = true };
    /// <summary>
    /// Added first to the stage container so the overlays sit above it; not hit-testable, so it
    /// never takes mouse input.
    /// </summary>
    private readonly Canvas _stageScene = new() { IsHitTestVisible = false };
    private readonly Ellipse _stageDot = new() { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
    private readonly WpfTextBlock _stagePlace = Text("", 12.5, FontWeights.Bold);
    private readonly WpfTextBlock _stageFish = Text("", 12, FontWeights.Bold);
    private readonly WpfBorder _stageFishPill;
    private readonly WpfTextBlock _stageLine = Text("", 15, FontWeights.Bold);
    private readonly WpfButton _stageCta;
    private readonly WpfTextBlock _stageCtaLabel;
    private readonly WpfBorder _sidebarHost = new() { Background = Calm };
    private readonly WpfStackPanel _sidebarStack = new() { Margin = new Thickness(12) };
    private StackPanel? _accessoriesShelfHost;
    private readonly WpfBorder _settingsStickyHost = new()
    {
        Background = Calm,
        Visibility = Visibility.Collapsed,
    };
    private readonly WpfScrollViewer _detailScroll;
    private readonly WpfStackPanel _detailStack = new() { Margin = new Thickness(20) };
    private WpfRectangle? _settingsStickyDivider;
    private bool _isSettingsContentScrolled;
    private SettingsStickyHeaderMode? _settingsHeaderMode;
    private double _settingsHeaderTitleWidth;
    private double _settingsHeaderRegularTabsWidth;
    private double _settingsHeaderCompactTabsWidth;
    /// <summary>
    /// Static pass-through, so every window instance shows the same shared list of drink sources.
    /// </summary>
    private static IReadOnlyList<DrinkSourceOption> DrinkSourceList => DrinkSources.All;

    public event Action? PropsChanged;
    public event Action? IconStyleChanged;
    public event Action<string>? SkinSelected;
    public event Action? WandRequested;
    public event Action? WandEscapePressed;
    public event Action? CallRequested;
    public event Action? DrinkRequested;
    public event Action<string, int, int, string?>? DrinkLogged;
    public event Action? StretchRequested;
    public event Action? SedentaryDismissed;
    public event Action? PauseHourRequested;
    public event Action? PauseDayRequested;
    public event Action? ResumeRequested;
    public event Action<bool>? FollowYouToggled;
    public event Action<bool>? PassThroughModeToggled;
    public event Action<bool>? HideOnDesktopToggled;
    public event Action<bool>? MetricsToggled;
    public event Action<bool>? WaterUnitChanged;
    public event Action<ReminderSettingsDraft>? ReminderSettingsChanged;
    public event Action? PairRequested;
    public event Action? RecommendCopiedRequested;
    public event Action? OpenProStoreRequested;
    /// <summary>
    /// Unlike the other events, this one is a Func, so the window can await the handler's
    /// FishSpendResult.
    /// </summary>
    public event Func<string, Task<FishSpendResult>>? RedeemWithFishRequested;
    public event Action? FreeNearCapHintDismissed;
    public event Action? ReplayOnboardingRequested;
    public event Action<string>? LanguageChanged;
    public event Action<bool>? AutoStartToggled;
    public event Action<bool, double>? SoundSettingsChanged;
    public event Action? SoundPreviewRequested;
    public event Action? CheckUpdatesRequested;
    public event Action? ApplyUpdateRequested;
    public event Action? PrimaryUpdateRequested;
    public event Action? OpenReleaseNotesRequested;
    public event Action? DismissUpdateRequested;

    public DenWindow(DesktopPreferences prefs, string prefsPath, TrayIconRenderer icons, DenSnapshot initial)
    {
        _prefs = prefs;
        _prefsPath = prefsPath;
        _icons = icons;
        _snap = initial;
        // After the flash ends, a rebuild is needed only if Today is showing; other categories do
        // not render the flash.
        _todayFlashTimer.Tick += (_, _) =>
        {
            _todayFlashTimer.Stop();
            _todayFlashing = false;
            if (_category == DesktopDenCategory.Today)
                RebuildAll();
        };
        Title = WinL10n.Get("den.windowTitle");
        Background = Calm;
        FontFamily = Font;
        FlowDirection = WinL10n.IsRightToLeft() ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        ShowInTaskbar = true;
        WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = ResizeMode.CanResize;
        // These bounds match the clamp in PersistCurrentSize, so a saved size always fits inside
        // them.
        MinWidth = 760;
        MinHeight = 560;
        MaxWidth = 1360;
        MaxHeight = 940;
        _saveSizeDebounce.Tick += (_, _) =>
        {
            _saveSizeDebounce.Stop();
            // Rechecks state at tick time, because the window may have been hidden, minimized or
            // maximized during the 350 ms wait.
            if (_hasUserResized && IsVisible && WindowState == WindowState.Normal)
                PersistCurrentSize();
        };
        PreviewKeyDown += (_, e) =>
        {
            // Marking Escape handled in the preview phase keeps the KeyDown handler below from
            // closing the window while the manual wand is active.
            if (e.Key == Key.Escape && _snap.IsManualWandActive)
            {
                e.Handled = true;
                WandEscapePressed?.Invoke();
            }
        };

        Closing += (_, e) =>
        {
            // Transient Today state is reset on every close attempt, including the ones that only
            // hide, so a reopened window starts without focus or flash.
            _todayFlashTimer.Stop();
            _todayFlashing = false;
            _todayFocus = null;
            _wasSedentaryActive = false;
            FlushFreeNearCapHintIfSeen();
            if (_allowRealClose)
            {
                // Only a real close, started by ForceCloseForQuit, clears the shell properties and
                // lets the close go ahead.
                TrayIconRenderer.ClearWindowShellProperties(this);
                return;
            }
            e.Cancel = true;
            // The pending debounce is dropped and the size saved right away, because a hidden
            // window fails the debounce tick's IsVisible check.
            _saveSizeDebounce.Stop();
            if (_hasUserResized && WindowState == WindowState.Normal)
                PersistCurrentSize();
            // Cleared so that only resizes made after the next show can be saved.
            _hasUserResized = false;
            Hide();
        };
        // Forced, since the key cache says nothing about whether an icon was applied to the newly
        // created window handle.
        SourceInitialized += (_, _) => RefreshWindowIcon(force: true);
        Closed += (_, _) =>
        {
            _todayFlashTimer.Stop();
            TrayIconRenderer.ReleaseTaskbarIcons(ref _taskbarIconBig, ref _taskbarIconSmall);
        };
        SizeChanged += (_, _) =>
        {
            // Programmatic sizing, hidden windows and maximized or minimized states do not count
            // as user resizes; layout is reapplied in every case.
            if (!_applyingFrame && IsVisible && WindowState == WindowState.Normal)
            {
                _hasUserResized = true;
                _saveSizeDebounce.Stop();
                _saveSizeDebounce.Start();
            }

            ApplyResponsiveLayout();
        };
        DpiChanged += (_, _) =>
        {
            // The sticky header depends on measured text widths, which can change with DPI, so it
            // is rebuilt only while Settings is shown.
            if (_category == DesktopDenCategory.Settings)
                RebuildSettingsStickyHeader();
        };
        KeyDown += (_, e) =>
        {
            // Calls Close, which the Closing handler turns into a hide unless a real close was
            // allowed.
            if (e.Key == Key.Escape)
                Close();
        };

        var paper = CreatePaperBrush();
        _stageContainer.Background = paper;
        _stageContainer.Children.Add(_stageScene);

        var topOverlay = new DockPanel
        {
            Margin = new Thickness(20, 14, 20, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _stageDot.Margin = new Thickness(0, 0, 6, 0);
        left.Children.Add(_stageDot);
        left.Children.Add(_stagePlace);
        DockPanel.SetDock(left, Dock.Left);
        topOverlay.Children.Add(left);

        // The glyph's scale and rotate transforms pivot on its center through the 0.5, 0.5 origin.
        var fishGlyph = FishPriceUi.BuildFishIconPath(15, 11, Ink);
        var fishRotate = new RotateTransform(0);
        var fishScale = new ScaleTransform(1, 1);
        var fishTransform = new TransformGroup();
        fishTransform.Children.Add(fishScale);
        fishTransform.Children.Add(fishRotate);
        fishGlyph.RenderTransform = fishTransform;
        fishGlyph.RenderTransformOrigin = new Point(0.5, 0.5);
        fishGlyph.Margin = new Thickness(0, 0, 6, 0);

        // A small round "?" badge inside the fish pill, placed beside the fish count.
        var earnHint = new Border
        {
            Width = 15,
            Height = 15,
            CornerRadius = new CornerRadius(7.5),
            Background = new SolidColorBrush(Color.FromArgb(0x24, 28, 23, 20)),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new WpfTextBlock
            {
                Text = "?",
                FontSize = 10,
                FontWeight = FontWeights.ExtraBold,
                Foreground = Ink,
                FontFamily = Font,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        var pillContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        pillContent.Children.Add(fishGlyph);
        pillContent.Children.Add(_stageFish);
        pillContent.Children.Add(earnHint);
        var fishPill = new WpfBorder
        {
            Background = FishPriceUi.FishGold,
            Padding = new Thickness(12, 6, 10, 6),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = pillContent,
        };
        _stageFishPill = Capsule(fishPill);
        var pillScale = new ScaleTransform(1, 1);
        _stageFishPill.RenderTransform = pillScale;
        _stageFishPill.RenderTransformOrigin = new Point(0.5, 0.5);
        // Hover grows the pill to 104.5% around its center and leaving returns it to 100%.
        _stageFishPill.MouseEnter += (_, _) => AnimatePillScale(pillScale, 1.045);
        _stageFishPill.MouseLeave += (_, _) => AnimatePillScale(pillScale, 1.0);
        _stageFishPill.MouseLeftButtonDown += (_, _) =>
        {
            // A click shows the fish toast in the stage line; RebuildAll is what pushes the new
            // text into the stage.
            _previewLine = WinL10n.Get("den.toast.fish");
            RebuildAll();
        };
        FishPriceUi.AttachHowToEarnToolTip(_stageFishPill);
        DockPanel.SetDock(_stageFishPill, Dock.Right);
        topOverlay.Children.Add(_stageFishPill);

        var bottomOverlay = new DockPanel
        {
            Margin = new Thickness(20, 0, 20, 14),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        _stageLine.TextWrapping = TextWrapping.Wrap;
        // Initial cap only; every layout pass resets it to the larger of 300 and 42% of the window
        // width.
        _stageLine.MaxWidth = 360;
        _stageLine.VerticalAlignment = VerticalAlignment.Bottom;
        DockPanel.SetDock(_stageLine, Dock.Left);
        bottomOverlay.Children.Add(_stageLine);

        (_stageCta, _stageCtaLabel) = PillButton(WinL10n.Get("menu.teaseWand"), Cocoa, OnInk, () =>
        {
            // Checked at click time against the current _snap, so the same button requests the
            // wand when on PC and a call otherwise.
            if (_snap.IsOnPc)
                WandRequested?.Invoke();
            else
                CallRequested?.Invoke();
        });
        _stageCta.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        _stageCta.VerticalAlignment = VerticalAlignment.Bottom;
        DockPanel.SetDock(_stageCta, Dock.Right);
        bottomOverlay.Children.Add(_stageCta);

        _stageContainer.Children.Add(topOverlay);
        _stageContainer.Children.Add(bottomOverlay);

        _sidebarHost.Child = new WpfScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _sidebarStack,
        };

        // Keeps the Settings header drawn above the scroll viewer that shares its grid.
        WpfPanel.SetZIndex(_settingsStickyHost, 1);
        _settingsStickyHost.SizeChanged += (_, e) =>
        {
            // Only width changes matter, because the header chooses its layout from the available
            // width.
            if (e.WidthChanged)
                UpdateSettingsStickyHeaderForCurrentWidth();
        };

        _detailScroll = new WpfScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = Calm,
            ClipToBounds = true,
            Content = _detailStack,
        };
        _detailScroll.ScrollChanged += (_, _) =>
        {
            // The divider appears only in Settings and only once content has scrolled more than 2
            // pixels, so tiny offsets do not toggle it.
            var scrolled = _category == DesktopDenCategory.Settings && _detailScroll.VerticalOffset > 2;
            UpdateSettingsStickyDivider(scrolled, force: false);
        };

        var detailHost = new WpfGrid
        {
            Background = Calm,
            ClipToBounds = true,
        };
        // The auto row holds the sticky header, which is collapsed outside Settings, and the star
        // row gives the scroll viewer the rest.
        detailHost.RowDefinitions.Add(new WpfRowDefinition { Height = GridLength.Auto });
        detailHost.RowDefinitions.Add(new WpfRowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        WpfGrid.SetRow(_settingsStickyHost, 0);
        WpfGrid.SetRow(_detailScroll, 1);
        detailHost.Children.Add(_settingsStickyHost);
        detailHost.Children.Add(_detailScroll);

        var sidebarDetail = new WpfGrid { Background = Calm };
        // Sidebar at its own width set by layout, a 1-pixel hairline, then the detail takes the
        // remaining width.
        sidebarDetail.ColumnDefinitions.Add(new WpfColumnDefinition { Width = GridLength.Auto });
        sidebarDetail.ColumnDefinitions.Add(new WpfColumnDefinition { Width = new GridLength(1) });
        sidebarDetail.ColumnDefinitions.Add(new WpfColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        WpfGrid.SetColumn(_sidebarHost, 0);
        var divider = new WpfRectangle { Fill = Hairline, Width = 1 };
        WpfGrid.SetColumn(divider, 1);
        WpfGrid.SetColumn(detailHost, 2);
        sidebarDetail.Children.Add(_sidebarHost);
        sidebarDetail.Children.Add(divider);
        sidebarDetail.Children.Add(detailHost);

        var root = new WpfGrid { Background = Calm };
        // The stage row is sized by the explicit height that layout assigns; sidebar and detail
        // fill the rest.
        root.RowDefinitions.Add(new WpfRowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new WpfRowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        WpfGrid.SetRow(_stageContainer, 0);
        WpfGrid.SetRow(sidebarDetail, 1);
        root.Children.Add(_stageContainer);
        root.Children.Add(sidebarDetail);

        Content = root;
        // Not forced here; SourceInitialized forces it later once the window handle exists.
        RefreshWindowIcon();
        RebuildAll();
    }

    public void ForceCloseForQuit()
    {
        // Must be set before Close so the Closing handler allows the window to close for good.
        _allowRealClose = true;
        Close();
    }

    public void OpenCategory(DesktopDenCategory? category, DenSnapshot snapshot, WpfRect activeWorkArea)
    {
        var wasHidden = !IsVisible;
        // Worked out before _category is overwritten; a null category keeps the current one and
        // counts as no change.
        var categoryChanged = category.HasValue && category.Value != _category;
        _snap = snapshot;
        if (category.HasValue)
        {
            // Leaving Today settles a seen near-cap hint; passing any category, even the current
            // one, clears the locked selection.
            if (_category == DesktopDenCategory.Today && category.Value != DesktopDenCategory.Today)
                FlushFreeNearCapHintIfSeen();
            _category = category.Value;
            ClearLockedSelection();
        }

        if (wasHidden)
        {
            // The saved size is used only when the window goes from hidden to shown; an already
            // visible window keeps its position and size.
            _applyingFrame = true;
            _hasUserResized = false;
            _saveSizeDebounce.Stop();
            var frame = DesktopWindowLayout.ResolveInitialFrame(
                _prefs.DenWidth,
                _prefs.DenHeight,
                activeWorkArea.Left,
                activeWorkArea.Top,
                activeWorkArea.Width,
                activeWorkArea.Height);
            // Normal state is set before the bounds, so Left, Top, Width and Height apply to the
            // restored frame.
            WindowState = WindowState.Normal;
            Left = frame.Left;
            Top = frame.Top;
            Width = frame.Width;
            Height = frame.Height;
            Show();
            // Queued at Loaded priority so the SizeChanged events caused by the bounds above are
            // handled before user-resize tracking resumes.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => _applyingFrame = false);
        }
        else if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;

        RefreshWindowIcon(force: _shellTabNeedsRebuild);
        RebuildAll();
        // Scroll resets only on a fresh show or a real category change, so refreshing the same
        // view keeps the reader's place.
        if (wasHidden || categoryChanged)
            ScrollDetailToTop();
        Activate();
    }

    public void UpdateSnapshot(DenSnapshot snapshot)
    {
        // On becoming Pro, any locked selection and its redeem feedback no longer apply and are
        // dropped.
        if (snapshot.IsPro && !_snap.IsPro)
            ClearLockedSelection();

        _snap = snapshot;
        RefreshWindowIcon(force: false);
        // A hidden window skips the rebuild; OpenCategory rebuilds when it shows the window again.
        if (IsVisible)
            RebuildAll();
    }

    private void ClearLockedSelection()
    {
        _lockedNotice = null;
        _lockedSelection = null;
        _redeemFeedback = null;
        _redeemFeedbackPositive = false;
    }

    private void FlushFreeNearCapHintIfSeen()
    {
        // Returns early when the hint was not seen, so the event is never raised twice for one
        // sighting.
        if (!_sawFreeNearCapHint)
            return;
        _sawFreeNearCapHint = false;
        FreeNearCapHintDismissed?.Invoke();
    }

    private FishCatalogItem? FindAvailableFishItem(string itemId) =>
        FishCatalogDefaults.FindAvailableServerItem(itemId, _snap.FishCatalog);

    public void RefreshWindowIcon(bool force = false)
    {
        var darkTheme = TrayIconRenderer.IsDarkAppTheme();
        var iconStyle = _prefs.ParsedIconStyle;
        var skinId = _snap.ActiveSkinId;
        var key = $"{iconStyle}:{skinId}:{(darkTheme ? "d" : "l")}";
        // Example: style A, skin s and a dark theme give "A:s:d"; if that matches the last key and
        // a big handle exists, nothing is redone.
        if (!force && _lastTaskbarIconKey == key && _taskbarIconBig != 0)
            return;

        // True only if some icon has already been applied before; the very first apply never marks
        // the shell tab for rebuild.
        var hadCache = _lastTaskbarIconKey is not null;
        var result = TrayIconRenderer.ApplyWindowTaskbarIcon(
            this, iconStyle, skinId, darkTheme, _taskbarIconBig, _taskbarIconSmall);
        // Handles are stored even when the result is not Ok, so the next call passes the latest
        // ones back in.
        _taskbarIconBig = result.Big;
        _taskbarIconSmall = result.Small;
        if (result.Ok)
        {
            _lastTaskbarIconKey = key;
            // A new icon applied while hidden may not reach the taskbar, so the next OpenCategory
            // forces one more apply.
            _shellTabNeedsRebuild = !IsVisible && hadCache;
        }
    }

    private void PersistCurrentSize()
    {
        // Example: Width 1400.6 clamps to 1360, and Height 700.4 rounds to 700; if both equal the
        // saved values, nothing is written.
        var w = Math.Round(Math.Clamp(Width, 760, 1360));
        var h = Math.Round(Math.Clamp(Height, 560, 940));
        if (_prefs.DenWidth == w && _prefs.DenHeight == h)
            return;
        _prefs.DenWidth = w;
        _prefs.DenHeight = h;
        _prefs.Save(_prefsPath);
    }

    private void ApplyResponsiveLayout()
    {
        // Before the first layout pass ActualWidth is 0, so the set Width is used, and 980 by 720
        // when neither is set.
        var w = ActualWidth > 0 ? ActualWidth : (Width > 0 ? Width : 980);
        var h = ActualHeight > 0 ? ActualHeight : (Height > 0 ? Height : 720);
        var m = DesktopWindowLayout.ComputeMetrics(w, h);
        _stageContainer.Height = m.StageHeight;
        _sidebarHost.Width = m.SidebarWidth;
        _stageLine.MaxWidth = Math.Max(300, w * 0.42);
        RenderStageScene(w, m.StageHeight);
        // Rebuilding the detail is skipped for small changes; for example, a tile width going from
        // 240 to 241.5 changes the stage but not the detail.
        if (Math.Abs(m.TileWidth - _lastDetailTileWidth) >= 2
            || Math.Abs(m.TileArtHeight - _lastDetailTileArtHeight) >= 1)
            RebuildDetail(m);
    }

    // ---- Rebuilding ----
    private void RebuildAll()
    {
        // Title and flow direction are read again on each rebuild so that a language change takes
        // effect without reopening the window.
        Title = WinL10n.Get("den.windowTitle");
        FlowDirection = WinL10n.IsRightToLeft() ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        var w = ActualWidth > 0 ? ActualWidth : (Width > 0 ? Width : 980);
        var h = ActualHeight > 0 ? ActualHeight : (Height > 0 ? Height : 720);
        var m = DesktopWindowLayout.ComputeMetrics(w, h);
        _stageContainer.Height = m.StageHeight;
        _sidebarHost.Width = m.SidebarWidth;
        // The same sizing steps as ApplyResponsiveLayout, but here the detail is always rebuilt,
        // whatever the tile metrics.
        _stageLine.MaxWidth = Math.Max(300, w * 0.42);
        UpdateStageHeaderText();
        RenderStageScene(w, m.StageHeight);
        RebuildSidebar();
        RebuildDetail(m);
    }
}
