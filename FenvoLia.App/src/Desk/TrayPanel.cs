/*
 * A borderless, topmost popup window that shows today's stretch, water and stand figures, plus
 * action pills, a Pro entry, an update strip and a footer. It raises events for every action
 * instead of doing the work itself. The host pushes state into fields through Update, then calls
 * ShowNear with a work area; the panel pins itself to that area's bottom-right corner and plays a
 * peek animation on the pet image. The panel hides when it loses focus after being activated, on
 * Escape, or before raising most navigation events. RebuildCardsSection redraws the whole card
 * area and the update strip from those fields after every state change. ResetTransientState clears
 * the expanded tile and the flash flags each time the panel is shown or hidden.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using FenvoLia.App.Platform;
using FenvoLia.Core.Desk;
using FenvoLia.Core.Fish;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Reminders;

namespace FenvoLia.App.Desk;

/// <summary>
/// 桌宠托盘面板：失焦自动收起；头部显示地点与鱼饼余额，今日三卡（拉伸 / 喝水 / 站立或久坐），
/// 四个动作药丸、Pro 入口、更新条带、打开记录与底栏。
/// 点卡片会把其余两项折成顶部药丸，并原位展开所选卡片。
/// </summary>
internal sealed class TrayPanel : Window
{
    /// <summary>
    /// Filled with Ink when the host reports the pet is on the PC, otherwise drawn as a hollow
    /// outline; Update sets both looks.
    /// </summary>
    private readonly Ellipse _statusDot;
    private readonly TextBlock _placeLabel;
    private readonly TextBlock _fishBadge;
    /// <summary>
    /// Kept as a field so Update can replace its tooltip with a freshly localized one on every
    /// call.
    /// </summary>
    private readonly System.Windows.Controls.Border _fishPill;
    private readonly Image _petImage;
    /// <summary>
    /// Vertical offset of the pet image; PlayPeekAnimation animates it from 34 to 0, and
    /// ResetTransientState snaps it back to 0.
    /// </summary>
    private readonly TranslateTransform _petSlide;

    /// <summary>
    /// Cleared and refilled on every rebuild; it holds either the row of three cards or the row of
    /// two folded pills plus one expanded card.
    /// </summary>
    private readonly StackPanel _cardsHost;
    private readonly TextBlock _nextLine;

    /// <summary>
    /// A 2×2 grid of pills with 8 px gutter column and row between them; it is collapsed while a
    /// card is expanded.
    /// </summary>
    private readonly Grid _actionGrid;
    /// <summary>
    /// Buttons are paired with their labels so Update can swap text in place without rebuilding the
    /// buttons or their click handlers.
    /// </summary>
    private readonly Button _drinkBtn;
    private readonly TextBlock _drinkLabel;
    private readonly Button _interactBtn;
    private readonly TextBlock _interactLabel;
    private readonly Button _pauseBtn;
    private readonly TextBlock _pauseLabel;
    /// <summary>
    /// One button with two roles: it sends the pet to the phone when on the PC and that is allowed,
    /// and otherwise it toggles hide or show.
    /// </summary>
    private readonly Button _hideOrPhoneBtn;
    private readonly TextBlock _hideOrPhoneLabel;

    private readonly Button _openDenBtn;
    private readonly TextBlock _openDenLabel;
    /// <summary>
    /// Small red dot beside the "open records" label; RebuildUpdateStrip shows it only for an
    /// unread update while no card is expanded.
    /// </summary>
    private readonly Ellipse _openDenDot;
    /// <summary>
    /// RebuildUpdateStrip empties and refills this host; it holds at most one strip border.
    /// </summary>
    private readonly Grid _updateStripHost;
    private readonly Button _openDenTextBtn;

    private readonly Button _proBtn;
    private readonly TextBlock _proLabel;

    private readonly Button _devBtn;
    private readonly Button _quitBtn;
    private readonly Button _passThroughBtn;
    private readonly TextBlock _passThroughLabel;

    /// <summary>
    /// Used as a one-shot timer: its Tick handler stops it, so each Start produces exactly one tick
    /// after 520 ms.
    /// </summary>
    private readonly DispatcherTimer _flashTimer;

    /// <summary>
    /// Null until the first ShowNear; RepositionNearAnchor does nothing while it is null.
    /// </summary>
    private Rect? _anchorWorkArea;
    /// <summary>
    /// Set by Activated and cleared by Deactivated, so a Deactivated event that arrives before the
    /// window was ever activated does not hide it.
    /// </summary>
    private bool _wasActive;

    /// <summary>
    /// The fields from here down mirror the last Update call; click handlers and card builders read
    /// them at click or build time.
    /// </summary>
    private bool _isOnPc;
    private bool _isPaused;
    private bool _isHidden;
    private bool _isPro;
    private bool _canSendToPhone;
    private bool _isAwaitingStretchArrival;
    private bool _isManualWandActive;
    private AppUpdateStatus? _updateStatus;
    private string? _dismissedUpdateVersion;
    /// <summary>
    /// Compared with the resolved skin id in UpdatePetImage; together with the null-Source check,
    /// it makes sure the image is loaded at least once.
    /// </summary>
    private string _currentSkinId = "";

    /// <summary>
    /// Focus is shown on the stand card with the hour unit and compared against _standGoal. Stretch
    /// is the count of stretch sets. Water is stored, but the cards read _todayWaterMl instead.
    /// </summary>
    private (int Focus, int Stretch, int Water) _today;
    private int _todayWaterMl;
    /// <summary>
    /// Defaults that apply before the first Update; Update clamps this value to at least 250.
    /// </summary>
    private int _drinkGoalMl = 2000;
    private bool _useOz;
    private string _nextText = "";
    private int _sedentaryMinutes;
    /// <summary>
    /// Update clamps this to at least 15, and IsSedentaryActive applies the same floor again.
    /// </summary>
    private int _sedentaryThreshold = 50;
    private int _standGoal = 12;

    /// <summary>
    /// None selects the three-card layout; any other value selects the layout with two folded pills
    /// and one expanded card.
    /// </summary>
    private ExpandedTile _expandedTile = ExpandedTile.None;
    /// <summary>
    /// The selected drink source and amount live outside ResetTransientState, so the last choice
    /// survives hiding and reopening the panel.
    /// </summary>
    private string _selectedDrinkId = "water";
    private int _selectedDrinkMl = 250;
    /// <summary>
    /// While either flag is set, the matching card is painted DoneGreen; the flash timer's tick
    /// clears both flags.
    /// </summary>
    private bool _waterFlashing;
    private bool _standFlashing;

    private static IReadOnlyList<DrinkSourceOption> DrinkSourceList => DrinkSources.All;

    /// <summary>不在电脑上时点"叫一下"。</summary>
    public event Action? CallRequested;
    /// <summary>在电脑上时点逗猫棒。</summary>
    public event Action? WandRequested;
    /// <summary>逗猫棒进行中按 Esc。</summary>
    public event Action? WandEscapePressed;
    /// <summary>没有 DrinkLogged 订阅者时的喝水回退。</summary>
    public event Action? DrinkRequested;
    /// <summary>记一次喝水：来源名、ml、有效 ml、宠物台词。</summary>
    public event Action<string, int, int, string>? DrinkLogged;
    /// <summary>请猫过来一起拉伸。</summary>
    public event Action? StretchRequested;
    /// <summary>久坐时点"已经起来动了"。</summary>
    public event Action? SedentaryDismissed;
    /// <summary>暂停一小时。</summary>
    public event Action? PauseHourRequested;
    /// <summary>已暂停时的"继续"。</summary>
    public event Action? ResumeRequested;
    /// <summary>隐藏 / 显示自己。</summary>
    public event Action? ToggleHideRequested;
    /// <summary>上机中点"送回手机"。</summary>
    public event Action? SendToPhoneRequested;
    /// <summary>
    /// Raised by the footer button; the panel does not change its own label here, and the new mode
    /// only shows after the host passes passThroughMode in the next Update.
    /// </summary>
    public event Action? PassThroughToggled;
    /// <summary>点"打开记录" → 关面板 + 打开记录窗口。</summary>
    public event Action? OpenDenRequested;
    /// <summary>点"Open Pro"→ 关面板 + 打开会员页。</summary>
    public event Action? OpenProStoreRequested;
    /// <summary>点"Dev"→ 关面板 + 打开开发者菜单。</summary>
    public event Action? DevActionsRequested;
    /// <summary>点"Quit"→ 关面板 + 退出应用。</summary>
    public event Action? QuitRequested;
    /// <summary>点更新条带的主按钮（立即更新 / 重启）。</summary>
    public event Action? PrimaryUpdateRequested;
    /// <summary>点更新条带的"×"忽略。</summary>
    public event Action? DismissUpdateRequested;

    /// <summary>
    /// Worked example: with threshold 50, 49 minutes gives false and 50 gives true. With a
    /// threshold below 15, the floor of 15 still applies, so 14 minutes never counts.
    /// </summary>
    private bool IsSedentaryActive => _sedentaryMinutes >= Math.Max(15, _sedentaryThreshold);

    /// <summary>
    /// Builds the whole visual tree once. Fields are created first because the event lambdas and
    /// later layout code reference them. The constructor ends by loading the default skin and
    /// building the first card layout.
    /// </summary>
    public TrayPanel(bool showDevMenu)
    {
        _statusDot = new Ellipse
        {
            Width = 8, Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _placeLabel = Text("", 12, FontWeights.Bold, Ink);
        _fishBadge = Text("", 11.5, FontWeights.Bold, Ink);
        _petImage = new Image
        {
            Height = 86,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        _petSlide = new TranslateTransform(0, 0);
        _cardsHost = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        _nextLine = Text("", 12.5, FontWeights.SemiBold, Ink2, true);
        _updateStripHost = new Grid { Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };

        // 520 ms is how long a card stays green after logging a drink or dismissing the sedentary
        // reminder.
        _flashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(520) };

        // A transparent background needs AllowsTransparency, which WPF only accepts with
        // WindowStyle.None; the rounded panel border then becomes the visible shape.
        Background = Brushes.Transparent;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        FontFamily = Font;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // The window sizes itself from its content, so expanding or collapsing a card changes
        // ActualHeight and raises SizeChanged.
        SizeToContent = SizeToContent.WidthAndHeight;
        FlowDirection = WinL10n.IsRightToLeft() ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        // Re-anchoring on every size change keeps the bottom-right corner fixed, so the panel
        // grows upward and leftward as content expands.
        SizeChanged += (_, _) => RepositionNearAnchor();
        Activated += (_, _) => _wasActive = true;
        Deactivated += (_, _) =>
        {
            // 激活过之后失焦即收起。
            if (_wasActive)
            {
                _wasActive = false;
                ResetTransientState();
                Hide();
            }
        };
        // This handler does not run while the wand is active, because the PreviewKeyDown handler
        // below marks Escape as handled first.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { ResetTransientState(); Hide(); }
        };
        // Besides ending the flash, the tick collapses any expanded card. After logging a drink,
        // the panel therefore returns to the three-card view about half a second later.
        _flashTimer.Tick += (_, _) =>
        {
            _flashTimer.Stop();
            _waterFlashing = false;
            _standFlashing = false;
            if (_expandedTile != ExpandedTile.None) _expandedTile = ExpandedTile.None;
            RebuildCardsSection(false);
        };

        // The paper background comes from the tray renderer, using the Stage color as its base.
        Brush paperBrush = BuildPaperBrush();
        // The slide transform is attached once here; animations then target this same instance.
        _petImage.RenderTransform = _petSlide;
        RenderOptions.SetBitmapScalingMode(_petImage, BitmapScalingMode.HighQuality);

        // 头部：左侧地点状态点 + 文字，右侧鱼饼药丸；猫图在底部居中。
        var header = new DockPanel { Margin = new Thickness(12, 10, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        var place = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _statusDot.Margin = new Thickness(0, 0, 6, 0);
        place.Children.Add(_statusDot);
        place.Children.Add(_placeLabel);
        DockPanel.SetDock(place, Dock.Left);
        header.Children.Add(place);
        var fishPillStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var fishPillIcon = FishPriceUi.BuildFishIconPath(13, 9.5, Ink);
        fishPillIcon.Margin = new Thickness(0, 0, 5, 0);
        fishPillStack.Children.Add(fishPillIcon);
        fishPillStack.Children.Add(_fishBadge);
        // 金黄药丸：鱼饼余额 + 当日已得 / 上限。
        _fishPill = new System.Windows.Controls.Border
        {
            Background = FishPriceUi.FishGold,
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(9, 3, 9, 3),
            Child = fishPillStack,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        FishPriceUi.AttachHowToEarnToolTip(_fishPill);
        DockPanel.SetDock(_fishPill, Dock.Right);
        header.Children.Add(_fishPill);
        // The image and the header share one grid cell; the header is added second, so it draws
        // over the image. The header aligns to the top and the image to the bottom.
        var petLayer = new Grid { Height = 108 };
        petLayer.Children.Add(_petImage);
        petLayer.Children.Add(header);
        var paper = new Border
        {
            Background = paperBrush,
            CornerRadius = new CornerRadius(18),
            Child = petLayer,
        };
        // 头部整块按同一圆角裁切。
        TrayIconRenderer.ApplyRoundedClip(paper, 18);

        _nextLine.Margin = new Thickness(2, 10, 2, 0);

        // Columns 0 and 2, and rows 0 and 2, hold the four pills; column 1 and row 1 are fixed 8
        // px gaps.
        _actionGrid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        _actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
        _actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        _actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
        _actionGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _actionGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
        _actionGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        (_drinkBtn, _drinkLabel) = PillButton(WinL10n.Get("tray.logWater"), PillFill, Ink, () => SelectTile(ExpandedTile.Water));
        (_interactBtn, _interactLabel) = PillButton(WinL10n.Get("menu.teaseWand"), PillFill, Ink, () =>
        {
            if (_isOnPc) WandRequested?.Invoke();
            else CallRequested?.Invoke();
        });
        (_pauseBtn, _pauseLabel) = PillButton(WinL10n.Get("panel.pauseHour"), PillFill, Ink, () =>
        {
            if (_isPaused) ResumeRequested?.Invoke();
            else PauseHourRequested?.Invoke();
        });
        (_hideOrPhoneBtn, _hideOrPhoneLabel) = PillButton(WinL10n.Get("tray.hideTemporarily"), PillFill, Ink, () =>
        {
            if (_isOnPc && _canSendToPhone) SendToPhoneRequested?.Invoke();
            else ToggleHideRequested?.Invoke();
        });
        Grid.SetRow(_drinkBtn, 0); Grid.SetColumn(_drinkBtn, 0);
        Grid.SetRow(_interactBtn, 0); Grid.SetColumn(_interactBtn, 2);
        Grid.SetRow(_pauseBtn, 2); Grid.SetColumn(_pauseBtn, 0);
        Grid.SetRow(_hideOrPhoneBtn, 2); Grid.SetColumn(_hideOrPhoneBtn, 2);
        _actionGrid.Children.Add(_drinkBtn);
        _actionGrid.Children.Add(_interactBtn);
        _actionGrid.Children.Add(_pauseBtn);
        _actionGrid.Children.Add(_hideOrPhoneBtn);

        (_proBtn, _proLabel) = PillButton(WinL10n.Get("tray.openPro"), PillFill, Cocoa, () =>
        {
            // 先关面板，再打开会员页。
            ResetTransientState();
            Hide();
            OpenProStoreRequested?.Invoke();
        }, 34);
        _proBtn.Margin = new Thickness(0, 10, 0, 0);

        // 深色"打开记录"胶囊，右侧带更新红点。
        _openDenLabel = Text(WinL10n.Get("tray.openDen"), 13.5, FontWeights.Bold, OnInk);
        _openDenDot = new Ellipse
        {
            Width = 7, Height = 7,
            Fill = UpdateRed,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        var denInner = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        denInner.Children.Add(_openDenLabel);
        denInner.Children.Add(_openDenDot);
        var denStack = new Border
        {
            Background = Cocoa,
            CornerRadius = new CornerRadius(21),
            Height = 42,
            Child = denInner,
        };
        // The bare template draws only the content, so the Cocoa border supplies the whole look
        // and the button's own background never shows.
        _openDenBtn = new Button
        {
            Content = denStack,
            Background = Brushes.Transparent,
            Foreground = OnInk,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0),
            Template = BareButtonTemplate(),
        };
        _openDenBtn.Click += (_, _) => { ResetTransientState(); Hide(); OpenDenRequested?.Invoke(); };
        _openDenBtn.Margin = new Thickness(0, 8, 0, 0);

        // Raises the same event as the dark pill; it is the way to open records while a card is
        // expanded.
        _openDenTextBtn = FooterTextButton(WinL10n.Get("tray.openDenMore"), () =>
        {
            ResetTransientState(); Hide(); OpenDenRequested?.Invoke();
        });
        _openDenTextBtn.HorizontalAlignment = HorizontalAlignment.Center;
        _openDenTextBtn.Margin = new Thickness(0, 10, 0, 0);
        _openDenTextBtn.Visibility = Visibility.Collapsed;

        // The pass-through and dev buttons dock left. The quit button is the last child, so it
        // fills the rest of the width, and its right alignment keeps its text at the far edge.
        var footer = new DockPanel { Margin = new Thickness(2, 10, 2, 0) };
        _passThroughLabel = Text(WinL10n.Get("tray.passThrough"), 12, FontWeights.SemiBold, Ink2);
        _passThroughBtn = new Button
        {
            Content = _passThroughLabel,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 2, 4, 2),
            Cursor = Cursors.Hand,
            ToolTip = WinL10n.Get("tray.passThroughTip"),
            Template = BareButtonTemplate(),
        };
        // 屏幕阅读器朗读的名称。
        AutomationProperties.SetName(_passThroughBtn, WinL10n.Get("tray.passThroughA11y"));
        // The Click handler only raises the event; it leaves the panel open.
        _passThroughBtn.Click += (_, _) => PassThroughToggled?.Invoke();
        DockPanel.SetDock(_passThroughBtn, Dock.Left);
        footer.Children.Add(_passThroughBtn);
        _devBtn = FooterTextButton(WinL10n.Get("tray.devMenu"), () => { ResetTransientState(); Hide(); DevActionsRequested?.Invoke(); });
        _devBtn.Margin = new Thickness(10, 0, 0, 0);
        // 仅在开发者菜单开启时露出。
        _devBtn.Visibility = showDevMenu ? Visibility.Visible : Visibility.Collapsed;
        DockPanel.SetDock(_devBtn, Dock.Left);
        footer.Children.Add(_devBtn);
        _quitBtn = FooterTextButton(WinL10n.Get("tray.quit"), () => { ResetTransientState(); Hide(); QuitRequested?.Invoke(); });
        _quitBtn.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(_quitBtn, Dock.Right);
        footer.Children.Add(_quitBtn);

        // The fixed width of 304 plus 16 px padding on each side makes the window 336 px wide; the
        // height comes from the content.
        var panel = new StackPanel { Width = 304 };
        panel.Children.Add(paper);
        panel.Children.Add(_cardsHost);
        panel.Children.Add(_nextLine);
        panel.Children.Add(_actionGrid);
        panel.Children.Add(_proBtn);
        panel.Children.Add(_updateStripHost);
        panel.Children.Add(_openDenBtn);
        panel.Children.Add(_openDenTextBtn);
        panel.Children.Add(footer);

        var panelHost = new Border { Background = Calm, CornerRadius = new CornerRadius(26), Padding = new Thickness(16), Child = panel };

        Content = panelHost;

        // 逗猫棒进行中按 Esc：交给宿主结束逗猫棒。
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && _isManualWandActive)
            {
                e.Handled = true;
                WandEscapePressed?.Invoke();
            }
        };

        // Shows the default skin until the first Update supplies a real skin id.
        UpdatePetImage(DesktopCatalog.ResolveSkin(null).Id);
        RebuildCardsSection(false);
    }

    /// <summary>
    /// Copies every value into fields, with clamping, re-reads all localized strings so a language
    /// change is picked up, then refreshes the pet image and rebuilds the cards. Clamping examples:
    /// a drinkGoalMl of 0 becomes 250, a standGoal of 0 becomes 1, and -5 sedentary minutes become
    /// 0.
    /// </summary>
    public void Update((int Focus, int Stretch, int Water) today, string next, FishDisplayState fish, bool paused, bool isOnPc, string placeText, string? skinId, bool canCall, bool isHidden, bool canSendToPhone, bool passThroughMode, int sedentaryMinutes = 0, int sedentaryThreshold = 50, int standGoal = 12, bool isPro = false, int todayWaterMl = 0, int drinkGoalMl = 2000, bool useOz = false, bool isAwaitingStretchArrival = false, AppUpdateStatus? updateStatus = null, string? dismissedUpdateVersion = null, bool isManualWandActive = false)
    {
        _today = today;
        _todayWaterMl = Math.Max(0, todayWaterMl);
        _drinkGoalMl = Math.Max(250, drinkGoalMl);
        _useOz = useOz;
        _isAwaitingStretchArrival = isAwaitingStretchArrival;
        _isManualWandActive = isManualWandActive;
        _updateStatus = updateStatus;
        _dismissedUpdateVersion = dismissedUpdateVersion;
        _nextText = next;
        _isOnPc = isOnPc;
        _isPaused = paused;
        _isHidden = isHidden;
        _isPro = isPro;
        _canSendToPhone = canSendToPhone;
        _sedentaryMinutes = Math.Max(0, sedentaryMinutes);
        _sedentaryThreshold = Math.Max(15, sedentaryThreshold);
        _standGoal = Math.Max(1, standGoal);
        // Flow direction is recomputed on every call, so switching to or from a right-to-left
        // language takes effect without recreating the window.
        FlowDirection = WinL10n.IsRightToLeft() ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        _drinkLabel.Text = WinL10n.Get("tray.logWater");
        _proLabel.Text = WinL10n.Get("tray.openPro");
        _openDenLabel.Text = WinL10n.Get("tray.openDen");
        // The footer buttons hold a TextBlock as their content, so the pattern match updates that
        // text in place.
        if (_openDenTextBtn.Content is TextBlock tb) tb.Text = WinL10n.Get("tray.openDenMore");
        if (_devBtn.Content is TextBlock tbDev) tbDev.Text = WinL10n.Get("tray.devMenu");
        if (_quitBtn.Content is TextBlock tbQuit) tbQuit.Text = WinL10n.Get("tray.quit");
        _passThroughBtn.ToolTip = WinL10n.Get("tray.passThroughTip");
        // In pass-through mode the label switches text and turns bold Cocoa; otherwise it goes
        // back to semibold Ink2.
        _passThroughLabel.Text = WinL10n.Get(passThroughMode ? "tray.passThroughOn" : "tray.passThrough");
        _passThroughLabel.Foreground = passThroughMode ? Cocoa : Ink2;
        _passThroughLabel.FontWeight = passThroughMode ? FontWeights.Bold : FontWeights.SemiBold;
        _placeLabel.Text = placeText;
        // 在电脑上为实心点，否则为空心描边。
        if (isOnPc)
        {
            _statusDot.Fill = Ink;
            _statusDot.Stroke = null;
            _statusDot.StrokeThickness = 0;
        }
        else
        {
            _statusDot.Fill = Brushes.Transparent;
            _statusDot.Stroke = Ink;
            _statusDot.StrokeThickness = 1.6;
        }
        // Paused fish show a short paused text. Otherwise the balance, today's awarded amount and
        // the daily cap are formatted with a Pro or a standard key.
        _fishBadge.Text = fish.Paused
            ? WinL10n.Get("tray.fishPausedShort")
            : (isPro
                ? WinL10n.Format("tray.fishShortProCap", fish.Balance, fish.TodayAwarded, fish.TodayCap)
                : WinL10n.Format("tray.fishShortCap", fish.Balance, fish.TodayAwarded, fish.TodayCap));
        // 鱼饼药丸的提示"怎么得鱼饼"随语言刷新。
        if (_fishPill is not null) _fishPill.ToolTip = FishPriceUi.BuildHowToEarnToolTip();
        _nextLine.Text = next;
        // There are three label states: the stop-wand text while the wand is running on the PC,
        // the tease-wand text on the PC otherwise, and the call-over text when the pet is off the
        // PC.
        _interactLabel.Text = WinL10n.Get(isOnPc ? (isManualWandActive ? "menu.stopWand" : "menu.teaseWand") : "tray.callOver");
        // On the PC the button works only while the pet is not hidden; off the PC it follows
        // canCall. For example, on the PC and hidden gives a disabled button at 0.45 opacity.
        var interactEnabled = isOnPc ? !isHidden : canCall;
        _interactBtn.IsEnabled = interactEnabled;
        _interactBtn.Opacity = interactEnabled ? 1 : 0.45;
        _pauseLabel.Text = WinL10n.Get(paused ? "panel.resume" : "panel.pauseHour");
        _hideOrPhoneLabel.Text = isOnPc && canSendToPhone
            ? WinL10n.Get("menu.sendToPhone")
            : WinL10n.Get(isHidden ? "tray.showAgain" : "tray.hideTemporarily");
        UpdatePetImage(skinId);
        // The rebuild keeps _expandedTile, so a card that is open stays open and shows the new
        // numbers without replaying the unfold animation.
        RebuildCardsSection(false);
    }

    /// <summary>
    /// Order matters here. Transient state is reset before Show so the panel always opens in the
    /// three-card view. Layout runs before repositioning, and Activate raises Activated, which arms
    /// the hide-on-deactivate handler.
    /// </summary>
    public void ShowNear(Rect workArea)
    {
        _anchorWorkArea = workArea;
        ResetTransientState();
        Show();
        UpdateLayout();          // 先排版，让 ActualWidth/Height 可用，再定位
        RepositionNearAnchor();
        Activate();
        PlayPeekAnimation();     // 猫探头一下
    }

    /// <summary>
    /// Worked example: a work area whose right edge is at 1920 and a panel 336 px wide give Left =
    /// 1920 − 336 − 12 = 1572. Top is derived the same way from the bottom edge and ActualHeight.
    /// </summary>
    private void RepositionNearAnchor()
    {
        // Before the first ShowNear, or before the first layout pass, there is no anchor or size
        // to work from, so the window is left where it is.
        if (_anchorWorkArea is not { } wa || ActualWidth <= 0 || ActualHeight <= 0) return;
        // 贴工作区右下角，留 12 px 边距。
        Left = Math.Round(wa.Right - ActualWidth - 12);
        Top = Math.Round(wa.Bottom - ActualHeight - 12);
    }

    /// <summary>
    /// Runs on every card rebuild. It sets the red dot, then clears the strip and builds one of
    /// three layouts from the update status kind: available, downloading, or ready to restart.
    /// </summary>
    private void RebuildUpdateStrip(bool isExpanded)
    {
        // "打开记录"上的红点：有未读更新且未展开卡片时显示。
        bool hasBadge = AppUpdater.HasUnreadBadge(_updateStatus, _dismissedUpdateVersion);
        _openDenDot.Visibility = (!isExpanded && hasBadge) ? Visibility.Visible : Visibility.Collapsed;
        _updateStripHost.Children.Clear();
        // The strip is hidden while a card is expanded, when the updater reports no visible tray
        // strip, or when there is no status at all.
        if (isExpanded || !AppUpdater.HasVisibleTrayStrip(_updateStatus, _dismissedUpdateVersion) || _updateStatus is null)
        {
            _updateStripHost.Visibility = Visibility.Collapsed;
            return;
        }

        var s = _updateStatus;
        // An available update needs a non-blank target version; the null-forgiving use of
        // TargetVersion in the title below relies on this check.
        if (s.Kind == AppUpdateStateKind.Available && !string.IsNullOrWhiteSpace(s.TargetVersion))
        {
            // 有新版本：黄条 + "立即更新"，非强制更新时带"×"忽略。
            var row = new DockPanel();
            var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var (ctaBtn, _) = PillButton(WinL10n.Get("update.actionNow"), Cocoa, OnInk, () => PrimaryUpdateRequested?.Invoke(), 28);
            ctaBtn.Padding = new Thickness(10, 0, 10, 0);
            left.Children.Add(ctaBtn);
            // A forced update gets no dismiss button, so the strip cannot be hidden from here.
            if (!s.ForceUpdate)
            {
                var dismiss = new Button
                {
                    Content = Text("×", 14, FontWeights.Bold, Ink2),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Width = 22,
                    Height = 22,
                    Margin = new Thickness(4, 0, 0, 0),
                    Cursor = Cursors.Hand,
                    Template = BareButtonTemplate(),
                };
                dismiss.Click += (_, _) => DismissUpdateRequested?.Invoke();
                left.Children.Add(dismiss);
            }
            // The buttons dock to the right before the text stack is added, so the text, as the
            // last child, fills the remaining width and trims with an ellipsis.
            DockPanel.SetDock(left, Dock.Right);
            row.Children.Add(left);

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            var head = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            head.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = UpdateRed, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            head.Children.Add(Text(WinL10n.Format("update.stripTitle", s.TargetVersion!), 12, FontWeights.Bold, Ink));
            stack.Children.Add(head);
            // A blank summary falls back to a default localized subtitle.
            var sub = Text(string.IsNullOrWhiteSpace(s.Summary) ? WinL10n.Get("update.stripDefaultSub") : s.Summary!, 10.5, FontWeights.Normal, Ink2);
            sub.TextTrimming = TextTrimming.CharacterEllipsis;
            stack.Children.Add(sub);
            row.Children.Add(stack);

            _updateStripHost.Children.Add(new Border
            {
                Background = TodayYellow,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(12, 9, 10, 9),
                Child = row,
            });
            _updateStripHost.Visibility = Visibility.Visible;
            return;
        }
        if (s.Kind == AppUpdateStateKind.Downloading)
        {
            // 下载中：右侧"下载中"标签（圆角随尺寸取半高）+ 双行进度说明。
            var row = new DockPanel();
            var tag = new Border
            {
                Background = Calm,
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Child = Text(WinL10n.Get("update.downloadingTag"), 10.5, FontWeights.Bold, Ink2),
            };
            // Keeps the tag pill-shaped at any size by using half of its smaller side as the
            // radius. For example, a tag 24 tall and 80 wide gives r = 12, replacing the starting
            // radius of 11. The 0.25 tolerance skips reassigning a radius that already fits.
            tag.SizeChanged += (_, _) =>
            {
                if (tag.ActualHeight > 0 && tag.ActualWidth > 0)
                {
                    double r = Math.Min(tag.ActualHeight, tag.ActualWidth) * 0.5;
                    if (Math.Abs(tag.CornerRadius.TopLeft - r) > 0.25) tag.CornerRadius = new CornerRadius(r);
                }
            };
            DockPanel.SetDock(tag, Dock.Right);
            row.Children.Add(tag);
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            // A missing version formats as empty and a missing percent as 0.
            stack.Children.Add(Text(WinL10n.Format("update.downloadingPct", s.TargetVersion ?? "", s.DownloadPercent ?? 0), 12, FontWeights.Bold, Ink));
            var sub = Text(WinL10n.Get("update.downloadingSub"), 10.5, FontWeights.Normal, Ink2);
            sub.TextTrimming = TextTrimming.CharacterEllipsis;
            stack.Children.Add(sub);
            row.Children.Add(stack);
            _updateStripHost.Children.Add(new Border
            {
                Background = PillFill,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(12, 9, 10, 9),
                Child = row,
            });
            _updateStripHost.Visibility = Visibility.Visible;
            return;
        }
        if (s.Kind == AppUpdateStateKind.ReadyToRestart)
        {
            // 已就绪：深色"重启"按钮 + 双行说明。
            var row = new DockPanel();
            var (ctaBtn, _) = PillButton(WinL10n.Get("update.actionRestart"), Cocoa, OnInk, () => PrimaryUpdateRequested?.Invoke(), 28);
            ctaBtn.Padding = new Thickness(10, 0, 10, 0);
            DockPanel.SetDock(ctaBtn, Dock.Right);
            row.Children.Add(ctaBtn);
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            var head = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            head.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = UpdateRed, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            head.Children.Add(Text(WinL10n.Format("update.readyTitle", s.TargetVersion ?? ""), 12, FontWeights.Bold, Ink));
            stack.Children.Add(head);
            var sub = Text(WinL10n.Get("update.readySub"), 10.5, FontWeights.Normal, Ink2);
            sub.TextTrimming = TextTrimming.CharacterEllipsis;
            stack.Children.Add(sub);
            row.Children.Add(stack);
            _updateStripHost.Children.Add(new Border
            {
                Background = DoneGreen,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(12, 9, 10, 9),
                Child = row,
            });
            _updateStripHost.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Picking the tile that is already open collapses it; picking another tile switches to it. For
    /// example, Water open and Water clicked gives None, while Water open and Stand clicked gives
    /// Stand. The unfold animation plays only when the result is an open tile.
    /// </summary>
    private void SelectTile(ExpandedTile tile)
    {
        _flashTimer.Stop();
        _waterFlashing = false;
        _standFlashing = false;
        _expandedTile = _expandedTile == tile ? ExpandedTile.None : tile;
        RebuildCardsSection(animateUnfold: _expandedTile != ExpandedTile.None);
    }

    /// <summary>
    /// 重建今日卡片区。
    /// 默认：三张卡横排 + 下一次 + 动作区 + 打开记录；
    /// 展开时：其余两项折成顶部药丸，所选卡片在下方展开，动作区隐藏。
    /// </summary>
    private void RebuildCardsSection(bool animateUnfold)
    {
        // Visibility of the surrounding sections is set first, then the card area is rebuilt. The
        // update strip must be rebuilt before the next margin line, because that margin reads the
        // strip's visibility.
        _cardsHost.Children.Clear();
        bool isExpanded = _expandedTile != ExpandedTile.None;

        _nextLine.Visibility = isExpanded ? Visibility.Collapsed : Visibility.Visible;
        _actionGrid.Visibility = isExpanded ? Visibility.Collapsed : Visibility.Visible;
        // The Pro pill shows only for non-Pro users in the collapsed view.
        _proBtn.Visibility = (!isExpanded && !_isPro) ? Visibility.Visible : Visibility.Collapsed;
        RebuildUpdateStrip(isExpanded);
        _openDenBtn.Visibility = isExpanded ? Visibility.Collapsed : Visibility.Visible;
        // Pro 用户且没有更新条带时，与上方间距加大到 12。
        _openDenBtn.Margin = new Thickness(0, _isPro && _updateStripHost.Visibility != Visibility.Visible ? 12 : 8, 0, 0);
        _openDenTextBtn.Visibility = isExpanded ? Visibility.Visible : Visibility.Collapsed;

        // The collapsed view puts three equal star columns with 8 px gaps in columns 1 and 3, and
        // each card opens its own tile when clicked.
        if (!isExpanded)
        {
            // 默认：3 张卡横排
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var stretchCard = StatCard(StretchPink, WinL10n.Get("today.stretch"), _today.Stretch.ToString(), WinL10n.Get("common.setUnit"), () => SelectTile(ExpandedTile.Stretch));
            // A water flash overrides the blue with green; the amount is formatted in ml or oz
            // according to _useOz.
            var waterCard = StatCard(
                _waterFlashing ? DoneGreen : WaterBlue,
                WinL10n.Get("panel.water"),
                WaterVolume.NumberText(_todayWaterMl, _useOz),
                WaterVolume.UnitSymbol(_useOz),
                () => SelectTile(ExpandedTile.Water));
            // Once sedentary minutes reach the threshold, the stand card turns into a sedentary
            // card: purple, showing minutes instead of stand hours. A stand flash overrides both
            // colors with green.
            var standCard = StatCard(
                _standFlashing ? DoneGreen : (IsSedentaryActive ? SitPurple : TodayYellow),
                WinL10n.Get(IsSedentaryActive ? "today.sedentaryTitle" : "panel.stand"),
                IsSedentaryActive ? _sedentaryMinutes.ToString() : _today.Focus.ToString(),
                WinL10n.Get(IsSedentaryActive ? "common.minUnit" : "common.hrUnit"),
                () => SelectTile(ExpandedTile.Stand));
            Grid.SetColumn(stretchCard, 0);
            Grid.SetColumn(waterCard, 2);
            Grid.SetColumn(standCard, 4);
            row.Children.Add(stretchCard);
            row.Children.Add(waterCard);
            row.Children.Add(standCard);
            _cardsHost.Children.Add(row);
            return;
        }

        // 展开：顶部两颗折起药丸 + 展开卡片
        var collapsedOrder = new List<ExpandedTile>(2);
        if (_expandedTile != ExpandedTile.Stretch) collapsedOrder.Add(ExpandedTile.Stretch);
        if (_expandedTile != ExpandedTile.Water) collapsedOrder.Add(ExpandedTile.Water);
        if (_expandedTile != ExpandedTile.Stand) collapsedOrder.Add(ExpandedTile.Stand);
        var pillRow = new Grid();
        pillRow.ColumnDefinitions.Add(new ColumnDefinition());
        pillRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        pillRow.ColumnDefinitions.Add(new ColumnDefinition());
        var leftPill = CompactTopPill(collapsedOrder[0]);
        var rightPill = CompactTopPill(collapsedOrder[1]);
        Grid.SetColumn(leftPill, 0);
        Grid.SetColumn(rightPill, 2);
        pillRow.Children.Add(leftPill);
        pillRow.Children.Add(rightPill);
        _cardsHost.Children.Add(pillRow);

        var expandedCard = BuildExpandedCard(_expandedTile);
        expandedCard.Margin = new Thickness(0, 8, 0, 0);
        _cardsHost.Children.Add(expandedCard);

        // The animation also respects the system setting for client-area animations.
        if (animateUnfold && SystemParameters.ClientAreaAnimation)
            PlayUnfoldAnimation(expandedCard);
    }

    /// <summary>
    /// Folded pills show a title and a short value. Clicking one calls SelectTile with its tile,
    /// which swaps it in as the expanded card. The default arm repeats the non-sedentary stand
    /// look.
    /// </summary>
    private Border CompactTopPill(ExpandedTile tile)
    {
        var (bg, title, value) = tile switch
        {
            ExpandedTile.Stretch => (StretchPink, WinL10n.Get("today.stretch"), WinL10n.Format("common.setShort", _today.Stretch)),
            ExpandedTile.Water => (_waterFlashing ? DoneGreen : WaterBlue, WinL10n.Get("panel.water"), WaterVolume.Formatted(_todayWaterMl, _useOz)),
            // 久坐时折起药丸显示「久坐」标题 + 当前累计分钟。
            ExpandedTile.Stand => IsSedentaryActive
                ? (SitPurple, WinL10n.Get("today.sedentaryShort"), WinL10n.Format("common.minShort", _sedentaryMinutes))
                : (TodayYellow, WinL10n.Get("panel.stand"), WinL10n.Format("common.hrShort", _today.Focus)),
            _ => (TodayYellow, WinL10n.Get("panel.stand"), WinL10n.Format("common.hrShort", _today.Focus)),
        };
        var content = new DockPanel();
        var labelText = Text(title, 11.5, FontWeights.Bold, Ink2);
        labelText.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(labelText, Dock.Left);
        content.Children.Add(labelText);
        var valueText = Text(value, 13, FontWeights.Heavy, Ink);
        valueText.HorizontalAlignment = HorizontalAlignment.Right;
        valueText.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(valueText, Dock.Right);
        content.Children.Add(valueText);
        var pill = new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(11, 7, 11, 7),
            Child = content,
        };
        pill.Cursor = Cursors.Hand;
        pill.MouseLeftButtonUp += (_, _) => SelectTile(tile);
        return pill;
    }

    /// <summary>
    /// Builds the large card for the chosen tile. The water card shows the amount with "/" and the
    /// formatted goal as its unit, and the stand card shows hours as "Focus/goal", for example
    /// "3/12". A tile-specific body follows the header.
    /// </summary>
    private Border BuildExpandedCard(ExpandedTile tile)
    {
        var (bg, title, value, unit) = tile switch
        {
            ExpandedTile.Stretch => (StretchPink, WinL10n.Get("today.stretchTogether"), _today.Stretch.ToString(), WinL10n.Get("common.setUnit")),
            ExpandedTile.Water => (
                _waterFlashing ? DoneGreen : WaterBlue,
                WinL10n.Get("today.waterToday"),
                WaterVolume.NumberText(_todayWaterMl, _useOz),
                "/" + WaterVolume.Formatted(_drinkGoalMl, _useOz)),
            ExpandedTile.Stand => IsSedentaryActive
                ? (_standFlashing ? DoneGreen : SitPurple, WinL10n.Get("today.sedentaryTitle"), _sedentaryMinutes.ToString(), WinL10n.Get("common.minUnit"))
                : (_standFlashing ? DoneGreen : TodayYellow, WinL10n.Get("today.standToday"), $"{_today.Focus}/{_standGoal}", WinL10n.Get("common.hrUnit")),
            _ => (_standFlashing ? DoneGreen : TodayYellow, WinL10n.Get("today.standToday"), $"{_today.Focus}/{_standGoal}", WinL10n.Get("common.hrUnit")),
        };
        var content = new StackPanel();

        // 顶条：标题 + 数值 + 折叠按钮
        var head = new DockPanel();
        // SelectTile(None) always collapses here, since a card is expanded, and it passes
        // animateUnfold as false.
        var fold = FooterTextButton(WinL10n.Get("common.collapse"), () => SelectTile(ExpandedTile.None));
        fold.VerticalAlignment = VerticalAlignment.Top;
        fold.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(fold, Dock.Right);
        head.Children.Add(fold);
        var titleStack = new StackPanel();
        titleStack.Children.Add(Text(title, 12, FontWeights.Bold, Ink2));
        var valueRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        valueRow.Children.Add(Text(value, 28, FontWeights.Heavy, Ink));
        var unitText = Text(unit, 12, FontWeights.SemiBold, Ink2);
        unitText.Margin = new Thickness(4, 0, 0, 5);
        unitText.VerticalAlignment = VerticalAlignment.Bottom;
        valueRow.Children.Add(unitText);
        titleStack.Children.Add(valueRow);
        DockPanel.SetDock(titleStack, Dock.Left);
        head.Children.Add(titleStack);
        content.Children.Add(head);

        switch (tile)
        {
            case ExpandedTile.Stretch: BuildStretchBody(content); break;
            case ExpandedTile.Water: BuildWaterBody(content); break;
            case ExpandedTile.Stand: BuildStandBody(content); break;
        }

        return new Border { Background = bg, CornerRadius = new CornerRadius(20), Padding = new Thickness(14, 12, 14, 14), Child = content };
    }

    /// <summary>
    /// While the pet is on its way to stretch, the call-to-action shows the arriving text and is
    /// disabled at 0.65 opacity, so the request cannot be sent twice. A click hides the panel
    /// before raising StretchRequested.
    /// </summary>
    private void BuildStretchBody(StackPanel host)
    {
        var desc = Text(WinL10n.Get("today.stretchDesc"), 12, FontWeights.SemiBold, Ink2, true);
        desc.Margin = new Thickness(0, 6, 0, 10);
        host.Children.Add(desc);
        var requestStretchBtn = PillButton(
            WinL10n.Get(_isAwaitingStretchArrival ? "today.stretchArrivingCta" : "today.stretchDeskCta"),
            Cocoa,
            OnInk,
            () => { ResetTransientState(); Hide(); StretchRequested?.Invoke(); },
            38).Item1;
        requestStretchBtn.IsEnabled = !_isAwaitingStretchArrival;
        requestStretchBtn.Opacity = _isAwaitingStretchArrival ? 0.65 : 1;
        host.Children.Add(requestStretchBtn);
    }

    /// <summary>
    /// Builds the drink source chips, then a row with the amount stepper and the log button. Every
    /// change here triggers a full rebuild, so the chips, stepper text and log label always reflect
    /// the current selection.
    /// </summary>
    private void BuildWaterBody(StackPanel host)
    {
        var currentSource = DrinkSources.Resolve(_selectedDrinkId);

        // 饮品来源：等分一行的分段选择
        var sourceChipsRow = new Grid();
        // Each source gets one equal star column, so the chips share the row evenly however many
        // sources DrinkSources lists.
        for (var i = 0; i < DrinkSourceList.Count; i++)
        {
            sourceChipsRow.ColumnDefinitions.Add(new ColumnDefinition());
            var src = DrinkSourceList[i];
            bool active = src.Id == currentSource.Id;
            var chipLabel = Text(src.LocalizedLabel, 11, FontWeights.Bold, active ? OnInk : Ink);
            chipLabel.HorizontalAlignment = HorizontalAlignment.Center;
            chipLabel.VerticalAlignment = VerticalAlignment.Center;
            var chipBorder = new Border
            {
                Background = active ? Cocoa : Brushes.Transparent,
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(2, 6, 2, 6),
                Child = chipLabel,
            };
            var chipButton = new Button
            {
                Content = chipBorder,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Template = BareButtonTemplate(),
            };
            // Choosing a source also resets the amount to that source's default, discarding any
            // stepped amount.
            chipButton.Click += (_, _) =>
            {
                // src is declared inside the loop body, so each chip's handler keeps its own
                // source.
                _selectedDrinkId = src.Id;
                _selectedDrinkMl = src.DefaultMl;
                RebuildCardsSection(false);
            };
            Grid.SetColumn(chipButton, i);
            sourceChipsRow.Children.Add(chipButton);
        }
        var sourceSegment = new Border
        {
            Background = Calm,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(3),
            Margin = new Thickness(0, 8, 0, 9),
            Child = sourceChipsRow,
        };
        host.Children.Add(sourceSegment);

        var logRow = new Grid();
        logRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        logRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        logRow.ColumnDefinitions.Add(new ColumnDefinition());
        // The stepper reports only a step direction; WaterVolume.SteppedMl turns it into a new ml
        // value under the current unit, and the rebuild refreshes both the stepper and the log
        // label.
        var stepper = BuildStepper(_selectedDrinkMl, _useOz, deltaSteps =>
        {
            _selectedDrinkMl = WaterVolume.SteppedMl(_selectedDrinkMl, deltaSteps, _useOz);
            RebuildCardsSection(false);
        });
        Grid.SetColumn(stepper, 0);
        logRow.Children.Add(stepper);

        // When the source counts less than the poured amount, the label shows the effective amount
        // with a separate key; when the two are equal it shows the poured amount.
        int effectiveMl = currentSource.EffectiveMl(_selectedDrinkMl);
        string logLabel = effectiveMl == _selectedDrinkMl
            ? WinL10n.Format("today.logFormatted", WaterVolume.Formatted(_selectedDrinkMl, _useOz))
            : WinL10n.Format("today.logEffectiveFormattedShort", WaterVolume.Formatted(effectiveMl, _useOz));
        // effectiveMl is captured at build time, while _selectedDrinkMl is read at click time;
        // they agree because any change to the source or amount rebuilds this button.
        var logBtn = PillButton(logLabel, Cocoa, OnInk, () => TriggerDrink(currentSource, _selectedDrinkMl, effectiveMl), 34).Item1;
        Grid.SetColumn(logBtn, 2);
        logRow.Children.Add(logBtn);
        host.Children.Add(logRow);
    }

    /// <summary>
    /// A static helper: the minus and plus buttons call onStep with −1 or +1, and the caller
    /// decides what a step means. The height of 34 matches the log button beside it.
    /// </summary>
    private static Border BuildStepper(int ml, bool useOz, Action<int> onStep)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var minusBtn = StepButton("−", -1);
        var valueText = Text(WaterVolume.Formatted(ml, useOz), 12, FontWeights.Heavy, Ink);
        valueText.MinWidth = 50;
        valueText.TextAlignment = TextAlignment.Center;
        valueText.VerticalAlignment = VerticalAlignment.Center;
        var plusBtn = StepButton("+", 1);
        row.Children.Add(minusBtn);
        row.Children.Add(valueText);
        row.Children.Add(plusBtn);
        return new Border { Background = Calm, CornerRadius = new CornerRadius(17), Padding = new Thickness(4), Height = 34, Child = row };

        Button StepButton(string glyph, int deltaSteps)
        {
            var glyphText = Text(glyph, 13.5, FontWeights.Heavy, Ink);
            glyphText.HorizontalAlignment = HorizontalAlignment.Center;
            glyphText.VerticalAlignment = VerticalAlignment.Center;
            var circle = new Border { Width = 26, Height = 26, Background = PillFill, CornerRadius = new CornerRadius(13), Child = glyphText };
            var button = new Button
            {
                Content = circle,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
                Template = BareButtonTemplate(),
            };
            button.Click += (_, _) => onStep(deltaSteps);
            return button;
        }
    }

    /// <summary>
    /// In the sedentary state this builds the detail text, a "stood up" button and a secondary
    /// pause/resume pill. Otherwise it shows stand progress, including the next-reminder text when
    /// there is one, and a primary pause/resume pill.
    /// </summary>
    private void BuildStandBody(StackPanel host)
    {
        if (IsSedentaryActive)
        {
            var desc = Text(WinL10n.Format("today.sedentaryDetail", _sedentaryMinutes, _today.Focus, _standGoal), 12, FontWeights.SemiBold, Ink2, true);
            desc.Margin = new Thickness(0, 6, 0, 10);
            host.Children.Add(desc);
            var done = PillButton(WinL10n.Get("today.stoodCta"), Cocoa, OnInk, TriggerSedentaryDismiss, 38).Item1;
            host.Children.Add(done);
            var pause = PillButton(
                WinL10n.Get(_isPaused ? "panel.resume" : "panel.pauseHour"), Calm, Ink,
                () =>
                {
                    if (_isPaused) ResumeRequested?.Invoke(); else PauseHourRequested?.Invoke();
                }, 34).Item1;
            pause.Margin = new Thickness(0, 8, 0, 0);
            host.Children.Add(pause);
            return;
        }
        // An empty or blank next-reminder text picks the shorter progress format without the next
        // part.
        var progress = Text(string.IsNullOrWhiteSpace(_nextText) ? WinL10n.Format("today.standProgress", _today.Focus, _standGoal) : WinL10n.Format("today.standProgressWithNext", _today.Focus, _standGoal, _nextText), 12, FontWeights.SemiBold, Ink2, true);
        progress.Margin = new Thickness(0, 6, 0, 10);
        host.Children.Add(progress);
        var pauseBtn = PillButton(WinL10n.Get(_isPaused ? "panel.resume" : "tray.pauseOneHour"), Cocoa, OnInk, () =>
        {
            if (_isPaused) ResumeRequested?.Invoke(); else PauseHourRequested?.Invoke();
        }, 38).Item1;
        host.Children.Add(pauseBtn);
    }

    /// <summary>记一次喝水：有 DrinkLogged 订阅者时传来源名、ml、有效 ml 与台词，否则回退到 DrinkRequested；水卡短暂闪绿。</summary>
    private void TriggerDrink(DrinkSourceOption source, int ml, int effectiveMl)
    {
        // A DrinkLogged subscriber takes priority and receives the source label, poured ml,
        // effective ml and the pet's line; DrinkRequested is raised only when nobody listens to
        // DrinkLogged.
        if (DrinkLogged != null)
        {
            DrinkLogged.Invoke(source.LocalizedLabel, ml, effectiveMl, source.LocalizedPetLine);
        }
        else
        {
            DrinkRequested?.Invoke();
        }
        // The rebuild paints the water card green right away. Stopping before starting restarts
        // the 520 ms interval, so a quick second log extends the flash.
        _waterFlashing = true;
        RebuildCardsSection(false);
        _flashTimer.Stop();
        _flashTimer.Start();
    }

    /// <summary>久坐时点"已经起来动了"：通知宿主清久坐计时，站立卡短暂闪绿。</summary>
    private void TriggerSedentaryDismiss()
    {
        // The stand flash uses the same one-shot timer, whose tick also collapses the expanded
        // card.
        SedentaryDismissed?.Invoke();
        _standFlashing = true;
        RebuildCardsSection(false);
        _flashTimer.Stop();
        _flashTimer.Start();
    }

    /// <summary>
    /// Each call builds new transforms for a newly created card, so animations from earlier cards
    /// never carry over.
    /// </summary>
    private static void PlayUnfoldAnimation(UIElement element)
    {
        // 展开：从 scale(.92, .9) + 上移 6 px 回弹到原位
        element.RenderTransformOrigin = new Point(0.5, 0.0);
        var scale = new ScaleTransform(0.92, 0.9);
        var translate = new TranslateTransform(0, -6);
        var group = new TransformGroup();
        group.Children.Add(scale);
        group.Children.Add(translate);
        element.RenderTransform = group;
        // BackEase 带轻微超调
        var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.25 };
        var dur = TimeSpan.FromMilliseconds(240);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.92, 1.0, dur) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.90, 1.0, dur) { EasingFunction = ease });
        translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-6, 0, dur) { EasingFunction = ease });
    }

    /// <summary>
    /// Skips the reload when the skin is unchanged and an image is already loaded; an unknown or
    /// null id resolves to whatever skin the catalog returns.
    /// </summary>
    private void UpdatePetImage(string? skinId)
    {
        var skin = DesktopCatalog.ResolveSkin(skinId);
        if (_currentSkinId == skin.Id && _petImage.Source != null) return;
        _currentSkinId = skin.Id;
        _petImage.Source = TrayIconRenderer.LoadAssetImage(skin.AssetFile);
    }

    private void PlayPeekAnimation()
    {
        // A running animation overrides the local value, so it is cleared first; otherwise setting
        // Y below would have no visible effect.
        _petSlide.BeginAnimation(TranslateTransform.YProperty, null);
        if (!SystemParameters.ClientAreaAnimation)
        {
            _petSlide.Y = 0;
            return;
        }
        // 猫从下方 34 px 升起到位，带轻微超调
        _petSlide.Y = 34;
        var anim = new DoubleAnimation
        {
            From = 34,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(360),
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 }
        };
        _petSlide.BeginAnimation(TranslateTransform.YProperty, anim);
    }

    /// <summary>
    /// Called on every show and hide path: it stops the flash, collapses any card and parks the pet
    /// image, then rebuilds. The drink selection is kept.
    /// </summary>
    private void ResetTransientState()
    {
        _flashTimer.Stop();
        _waterFlashing = false;
        _standFlashing = false;
        _expandedTile = ExpandedTile.None;
        _petSlide.BeginAnimation(TranslateTransform.YProperty, null);
        _petSlide.Y = 0;
        RebuildCardsSection(false);
    }

    private static Brush BuildPaperBrush() => TrayIconRenderer.GetPaperBrush(Stage);

    /// <summary>
    /// Frozen brushes are immutable and can be shared as statics across every element and rebuild.
    /// </summary>
    private static Brush Hex(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static readonly Brush Calm = Hex(255, 244, 224);
    private static readonly Brush Stage = Hex(221, 205, 193);
    private static readonly Brush StretchPink = Hex(255, 201, 211);
    private static readonly Brush WaterBlue = Hex(180, 224, 247);
    private static readonly Brush TodayYellow = Hex(255, 213, 140);
    private static readonly Brush SitPurple = Hex(218, 205, 247);
    private static readonly Brush DoneGreen = Hex(198, 236, 197);
    private static readonly Brush PillFill = Hex(241, 226, 202);
    private static readonly Brush Ink = Hex(28, 23, 20);
    private static readonly Brush Ink2 = Hex(92, 74, 58);
    private static readonly Brush Cocoa = Hex(110, 79, 56);
    private static readonly Brush OnInk = Hex(255, 244, 224);
    // 更新红点
    private static readonly Brush UpdateRed = Hex(226, 82, 65);
    /// <summary>
    /// Font family list: WPF uses the first family available and falls back to the next one.
    /// </summary>
    private static readonly System.Windows.Media.FontFamily Font = new("Microsoft YaHei UI, Segoe UI");

    /// <summary>
    /// None is the collapsed three-card view; each other value names the card that is expanded.
    /// </summary>
    private enum ExpandedTile
    {
        None,
        Stretch,
        Water,
        Stand,
    }

    /// <summary>
    /// Clicks are caught by MouseLeftButtonUp on the border itself rather than by a Button; the
    /// number text uses the default Ink foreground.
    /// </summary>
    private static Border StatCard(Brush bg, string label, string number, string unit, Action onClick)
    {
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        stack.Children.Add(Text(number, 24, FontWeights.Heavy));
        var unitText = Text(unit, 11.5, FontWeights.SemiBold, Ink2);
        unitText.Margin = new Thickness(3, 0, 0, 4);
        unitText.VerticalAlignment = VerticalAlignment.Bottom;
        stack.Children.Add(unitText);
        var card = new StackPanel();
        card.Children.Add(Text(label, 11.5, FontWeights.Bold, Ink2, true));
        card.Children.Add(stack);
        var border = new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(12, 9, 10, 9),
            Child = card,
            Cursor = Cursors.Hand,
        };
        border.MouseLeftButtonUp += (_, _) => onClick();
        return border;
    }

    /// <summary>
    /// The stretch flag switches to tighter padding and stretched content, so the chip fills its
    /// column; otherwise the chip stays centered at its natural width.
    /// </summary>
    private static Button MiniChip(string label, bool active, Action click, bool stretch = false)
    {
        var text = Text(label, 11.5, FontWeights.Bold, active ? OnInk : Ink);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
        var border = new Border
        {
            Background = active ? Cocoa : Calm,
            CornerRadius = new CornerRadius(14),
            Padding = stretch ? new Thickness(4, 6, 4, 6) : new Thickness(10, 5, 10, 5),
            Child = text,
        };
        var button = new Button
        {
            Content = border,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Cursor = Cursors.Hand,
            HorizontalContentAlignment = stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Center,
            Template = BareButtonTemplate(),
        };
        AttachSquish(button);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// A null foreground falls back to Ink; wrap selects wrapping, and the default is a single
    /// line.
    /// </summary>
    private static TextBlock Text(string t, double size, FontWeight weight, Brush? fg = null, bool wrap = false) =>
        new()
        {
            Text = t,
            FontSize = size,
            FontWeight = weight,
            Foreground = fg ?? Ink,
            FontFamily = Font,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };

    /// <summary>药丸按钮：圆角背景 + 居中文字，带按压回弹（AttachSquish）。</summary>
    private static (Button Button, TextBlock Label) PillButton(string label, Brush bg, Brush fg, Action click, double height = 36)
    {
        // The radius is half the height, which gives fully round ends; the default height of 36
        // gives a radius of 18.
        var text = Text(label, 13, FontWeights.Bold, fg);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
        var border = new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(height / 2),
            Padding = new Thickness(12, 0, 12, 0),
            Height = height,
            Child = text,
        };
        var button = new Button
        {
            Content = border,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Cursor = Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Template = BareButtonTemplate(),
        };
        // The button's content is a Border, so the label is given to screen readers explicitly.
        AutomationProperties.SetName(button, label);
        AttachSquish(button);
        button.Click += (_, _) => click();
        return (button, text);
    }

    /// <summary>底栏文字按钮。</summary>
    private static Button FooterTextButton(string label, Action click)
    {
        var text = Text(label, 12, FontWeights.SemiBold, Ink2);
        var button = new Button
        {
            Content = text,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 2, 4, 2),
            Cursor = Cursors.Hand,
            Template = BareButtonTemplate(),
        };
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// The template holds only a stretched ContentPresenter, so buttons using it draw no default
    /// chrome, hover or pressed visuals, and their Background is never painted.
    /// </summary>
    private static ControlTemplate BareButtonTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var factory = new FrameworkElementFactory(typeof(ContentPresenter));
        factory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        factory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
        template.VisualTree = factory;
        return template;
    }

    /// <summary>给按钮加一个按压回弹的小动作：按下压扁 / 松开或移出复位。</summary>
    private static void AttachSquish(Button b)
    {
        // A centered origin makes the squish symmetric around the button's middle.
        b.RenderTransformOrigin = new Point(0.5, 0.5);
        var squish = new ScaleTransform(1, 1);
        b.RenderTransform = squish;
        // Button handles the plain mouse-down event itself, so the tunneling preview event is used
        // to make sure the squish runs.
        b.PreviewMouseLeftButtonDown += (_, _) => { squish.ScaleX = 1.04; squish.ScaleY = 0.93; };

        b.PreviewMouseLeftButtonUp += (_, _) => { squish.ScaleX = 1; squish.ScaleY = 1; };
        // Resetting on leave restores the shape when the pointer is dragged off while the button
        // is pressed and the release happens elsewhere.
        b.MouseLeave += (_, _) => { squish.ScaleX = 1; squish.ScaleY = 1; };
    }
}
