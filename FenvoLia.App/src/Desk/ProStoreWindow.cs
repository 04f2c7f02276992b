/*
 * Builds a small WPF window that sells the Pro membership and restores purchases. The constructor
 * stores async delegates supplied by the caller for checkout, entitlement refresh, email restore,
 * billing portal and fish redemption, and all visible state lives in private fields. Every change
 * of state ends in Rebuild, which clears the root panel and recreates the whole body from the
 * current snapshot and flags; handlers set fields and then rebuild, and never edit existing
 * controls. The async actions share one _busy flag, which they check on entry, set before awaiting
 * and clear in finally. UpdateSnapshot is the only shown path that replaces the snapshot, so the
 * results of a refresh show only once a caller hands in a new snapshot there. Purchases, the
 * portal and footer links open in the default browser through a shell launch.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using FenvoLia.App.Platform;
using FenvoLia.Core.Desk;
using FenvoLia.Core.Fish;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Store;

namespace FenvoLia.App.Desk;

/// <summary>Desktop Pro store: compact refined window,
/// page-yellow sales notice, cream benefit rows; buy flow is Stripe Checkout in the browser
/// + poll entitlements. Positioning: “a small daily treat for adults and kids”.</summary>
internal sealed class ProStoreWindow : Window
{
  /// <summary>
  /// Solid palette brushes, frozen by Hex, so a single static instance can be shared by every
  /// control that each rebuild creates.
  /// </summary>
  private static readonly Brush Calm = Hex(255, 244, 224); // --calm page
  private static readonly Brush Stage = Hex(221, 205, 193); // --paper-1
  private static readonly Brush TodayYellow = Hex(255, 213, 140); // --today-bg page-yellow
  private static readonly Brush TodayTrack = Hex(232, 189, 116); // --today-track
  private static readonly Brush DoneGreen = Hex(168, 224, 192);
  private static readonly Brush PillFill = Hex(241, 226, 202); // --calm-3
  private static readonly Brush Hairline = Hex(230, 214, 190); // --calm-5
  private static readonly Brush Ink = Hex(28, 23, 20);
  private static readonly Brush Ink2 = Hex(92, 74, 58);
  private static readonly Brush Cocoa = Hex(110, 79, 56);
  private static readonly Brush OnInk = Hex(255, 244, 224);
  /// <summary>
  /// WPF reads the comma-separated list as a fallback chain, so any glyph missing from the first
  /// face is drawn from the second.
  /// </summary>
  private static readonly FontFamily Font = new("Microsoft YaHei UI, Segoe UI");
  // Companion-only sales stay disabled.
  private static readonly bool CompanionSalesEnabled = false;

  /// <summary>
  /// Operations supplied by the caller. The constructor replaces each missing optional one with a
  /// default, so only _redeemWithFish can be null, and every use of it checks for null first.
  /// </summary>
  private readonly Func<string, Task<StripeCheckoutSession>> _createCheckout;
  private readonly Func<Task> _refreshEntitlements;
  private readonly Func<string, Task> _requestEmailRestore;
  private readonly Func<string, string, Task<int>> _verifyEmailRestore;
  private readonly Func<Task<Uri>> _openBillingPortal;
  private readonly Func<string, Task<FishSpendResult>>? _redeemWithFish;
  private readonly Action _pairRequested;
  /// <summary>
  /// The only container that Rebuild clears and refills. The ScrollViewer around it is created once
  /// and kept.
  /// </summary>
  private readonly StackPanel _root;

  /// <summary>
  /// The current entitlement view. Only UpdateSnapshot replaces it, and every build method reads
  /// it.
  /// </summary>
  private ProStoreSnapshot _snap;
  /// <summary>
  /// Product id of the selected plan tab. If no visible plan has this id, the pricing card falls
  /// back to the first plan and leaves this field unchanged.
  /// </summary>
  private string _selectedProProduct = "member.yearly";
  /// <summary>
  /// Guard shared by the async actions. Each one sets it and rebuilds, so the buttons render
  /// disabled or with in-progress labels until finally clears it.
  /// </summary>
  private bool _busy;
  /// <summary>
  /// True only while the background refresh started by BeginInitialRefresh runs. Checkout and fish
  /// redemption refuse to start during that time.
  /// </summary>
  private bool _initialRefreshing;
  /// <summary>
  /// Banner text. The flags below choose a green background when the message is positive, add a
  /// pairing button when repair is needed, and add a refresh button after a checkout has opened.
  /// </summary>
  private string? _statusMessage;
  private bool _statusIsPositive;
  private bool _statusNeedsRepair;
  private bool _checkoutOpened;
  private bool _showCelebration;
  /// <summary>
  /// The player of the current celebration card. It is kept so that it can be stopped and closed
  /// before each rebuild and when the window closes.
  /// </summary>
  private MediaElement? _celebrationPlayer;
  /// <summary>
  /// Restore box state. The text boxes write their contents back into these fields, so typed input
  /// survives the many rebuilds.
  /// </summary>
  private bool _showRestoreBox;
  private bool _restoreCodeSent;
  private string _restoreEmail = "";
  private string _restoreCode = "";

  /// <summary>
  /// The constructor only wires delegates and window chrome, then builds the first body. It
  /// triggers no network call; BeginInitialRefresh does that.
  /// </summary>
  public ProStoreWindow(
    ProStoreSnapshot initial,
    Func<string, Task<StripeCheckoutSession>> createCheckout,
    Func<Task> refreshEntitlements,
    Action pairRequested,
    Func<string, Task>? requestEmailRestore = null,
    Func<string, string, Task<int>>? verifyEmailRestore = null,
    Func<Task<Uri>>? openBillingPortal = null,
    Func<string, Task<FishSpendResult>>? redeemWithFish = null)
  {
    _snap = initial;
    _createCheckout = createCheckout;
    _refreshEntitlements = refreshEntitlements;
    _pairRequested = pairRequested;
    // These defaults keep the restore and portal paths callable without null checks. A missing
    // requester does nothing. A missing verifier reports zero repaired items, so the up-to-date
    // message shows. A missing portal throws InvalidOperationException, which OpenPortalAsync
    // turns into the generic portal error.
    _requestEmailRestore = requestEmailRestore ?? (_ => Task.CompletedTask);
    _verifyEmailRestore = verifyEmailRestore ?? ((_, _) => Task.FromResult(0));
    _openBillingPortal = openBillingPortal ?? (() => Task.FromException<Uri>(new InvalidOperationException("portal_unavailable")));
    _redeemWithFish = redeemWithFish;

    Title = WinL10n.Get("common.melrelioPro");
    Background = Calm;
    FontFamily = Font;
    // Rebuild applies the right-to-left flag again, so a language change takes effect on the next
    // rebuild.
    FlowDirection = WinL10n.IsRightToLeft() ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    WindowStyle = WindowStyle.SingleBorderWindow;
    ResizeMode = ResizeMode.NoResize; // small refined window, no maximize
    ShowInTaskbar = true;
    // Width is fixed and height follows the content. The ScrollViewer caps the content at 720, so
    // a tall state scrolls instead of growing the window.
    Width = 468;
    SizeToContent = SizeToContent.Height;
    KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    // Stops the looping celebration video and closes its media together with the window.
    Closed += (_, _) => StopCelebrationVideo();

    _root = new StackPanel { Margin = new Thickness(22) };
    Content = new ScrollViewer
    {
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      MaxHeight = 720,
      Background = Calm,
      Content = _root,
    };
    // Builds the first body from the initial snapshot before the window is shown.
    Rebuild();
  }

  /// <summary>Opens this modal centered relative to its owning surface, restoring it if minimized.</summary>
  public void OpenCentered(Rect workArea)
  {
    // Show and UpdateLayout come first so that ActualWidth and ActualHeight hold measured values.
    // Before layout they are zero, and the fallbacks below apply.
    Show();
    UpdateLayout();

    // Fallbacks are the declared width, and 540 for the height, because Height is sized to
    // content. Example: a 1920 by 1080 work area at the origin with a 468 by 600 window gives Left
    // = 726 and Top = 240.
    double actualWidth = ActualWidth > 0 ? ActualWidth : Width;
    double actualHeight = ActualHeight > 0 ? ActualHeight : 540;
    Left = Math.Round(workArea.Left + ((workArea.Width - actualWidth) * 0.5));
    Top = Math.Round(workArea.Top + ((workArea.Height - actualHeight) * 0.5));
    // Restores a minimized window before Activate brings it to the front.
    if (WindowState == WindowState.Minimized)
    {
      WindowState = WindowState.Normal;
    }
    Activate();
  }

  /// <summary>Refreshes entitlements in the background, then only updates this body.</summary>
  public void BeginInitialRefresh()
  {
    // A second call while a refresh is running does nothing, so refreshes never overlap.
    if (_initialRefreshing)
    {
      return;
    }
    _initialRefreshing = true;
    // Rebuilding with the flag set shows the checking label and disables checkout and redeem
    // before the network call starts.
    Rebuild();
    // The task is discarded on purpose. CompleteInitialRefreshAsync catches its own errors and
    // always clears the flag.
    _ = CompleteInitialRefreshAsync();
  }

  private async Task CompleteInitialRefreshAsync()
  {
    try
    {
      // This method does not touch _snap. It only logs failures, and finally clears the flag and
      // rebuilds whether the call succeeded or not.
      await _refreshEntitlements();
    }
    catch (Exception ex)
    {
      ProbeLog.Write("stripe initial refresh error " + ex.Message);
    }
    finally
    {
      _initialRefreshing = false;
      Rebuild();
    }
  }

  public void UpdateSnapshot(ProStoreSnapshot snapshot)
  {
    // Captures the old Pro state and owned count before the snapshot is replaced, so a new unlock
    // can be detected.
    bool wasPro = _snap.IsPro;
    int oldOwnedCount = _snap.OwnedItems.Count;
    _snap = snapshot;
    // A new unlock is either a move into Pro or a rise in the owned count. Example: going from 2
    // owned items to 3 sets the synced message and turns on the celebration card. Going from 3 to
    // 3, or from one Pro snapshot to another, only rebuilds.
    if ((!wasPro && snapshot.IsPro) || snapshot.OwnedItems.Count > oldOwnedCount)
    {
      _statusMessage = WinL10n.Get("store.unlockedSynced");
      _statusIsPositive = true;
      _statusNeedsRepair = false;
      _checkoutOpened = false;
      _showCelebration = true;
    }
    // Runs in every case, so any snapshot change shows even when nothing new was unlocked.
    Rebuild();
  }

  private void StopCelebrationVideo()
  {
    // Does nothing when there is no player. Errors from Stop or Close are ignored, and the
    // reference is cleared either way.
    if (_celebrationPlayer == null) return;
    try { _celebrationPlayer.Stop(); _celebrationPlayer.Close(); } catch { }
    _celebrationPlayer = null;
  }

  /// <summary>Post-unlock card: pay_celebrate.mp4 (payment succeeded → positive copy + CTA).</summary>
  private UIElement BuildCelebrationCard(string unlockedSubtitle)
  {
    // The video is optional. If the file is missing from the app's Assets folder, the card shows
    // only the text and the button.
    string videoPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "pay_celebrate.mp4");
    var panel = new StackPanel();
    if (File.Exists(videoPath))
    {
      // In Manual mode playback starts only through the Play call in the Loaded handler.
      // UnloadedBehavior Close releases the media once Rebuild clears the root and the element
      // leaves the tree.
      var media = new MediaElement
      {
        Source = new Uri(videoPath, UriKind.Absolute),
        LoadedBehavior = MediaState.Manual,
        UnloadedBehavior = MediaState.Close,
        Stretch = Stretch.UniformToFill,
        IsMuted = true, // 效果片省略示意音，桌面一律静音
        Width = 388,
        Height = 218,
      };
      // Rewinding to zero and playing again at each end keeps the clip looping while the card is
      // shown.
      media.MediaEnded += (_, _) => { media.Position = TimeSpan.Zero; media.Play(); };
      media.Loaded += (_, _) => { try { media.Play(); } catch { } };
      // Stored so that the next Rebuild or the window close can stop this player.
      _celebrationPlayer = media;
      // The clip geometry matches the frame's 388 by 218 size and 14 radius. A Border's
      // CornerRadius does not clip its child, so this clip is what rounds the video's corners.
      var frame = new Border
      {
        Background = new SolidColorBrush(Color.FromRgb(221, 205, 193)),
        CornerRadius = new CornerRadius(14),
        Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 388, 218), 14, 14),
        Width = 388,
        Height = 218,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        Child = media,
      };
      panel.Children.Add(frame);
    }
    var title = Text(WinL10n.Get("store.celebrateTitle"), 16, FontWeights.Heavy);
    title.Margin = new Thickness(0, 12, 0, 0);
    panel.Children.Add(title);
    var line = Text(WinL10n.Get("store.celebrateLine"), 13, FontWeights.SemiBold, Ink, wrap: true);
    line.Margin = new Thickness(0, 4, 0, 0);
    panel.Children.Add(line);
    var sub = Text(unlockedSubtitle, 12, FontWeights.Normal, Ink2, wrap: true);
    sub.Margin = new Thickness(0, 4, 0, 10);
    panel.Children.Add(sub);
    // The call to action closes the whole window instead of dismissing only the card.
    var okBtn = PillButton(WinL10n.Get("store.celebrateCta"), Cocoa, OnInk,
      () => { Close(); }, height: 38).Button;
    panel.Children.Add(okBtn);
    return new Border
    {
      Background = DoneGreen,
      CornerRadius = new CornerRadius(18),
      Padding = new Thickness(14),
      Margin = new Thickness(0, 0, 0, 14),
      Child = panel,
    };
  }

  /// <summary>
  /// Recreates the whole body in a fixed order: hero or celebration, fish balance, pairing hint,
  /// pricing or active card, benefits, item rows, status banner, utility buttons, restore box, then
  /// disclosure and links. Controls are new on each call, so text box focus and caret position are
  /// not kept.
  /// </summary>
  private void Rebuild()
  {
    // Stops the old player first, because clearing the children drops the only other reference to
    // it. A new player is created below if the celebration card is shown again.
    StopCelebrationVideo();
    Title = WinL10n.Get("common.melrelioPro");
    FlowDirection = WinL10n.IsRightToLeft() ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    _root.Children.Clear();

    // ---- subscription status summary ----
    string statusText;
    if (_snap.IsPro)
    {
      // Lifetime wins over an expiry. Expires holds Unix milliseconds, which are converted to
      // local time and printed as yyyy-MM-dd.
      if (_snap.StripePro?.IsLifetime == true)
        statusText = WinL10n.Get("store.subLifetime");
      else if (_snap.StripePro?.Expires is { } exp)
      {
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(exp).ToLocalTime();
        statusText = WinL10n.Format("store.subExpires", $"{dt:yyyy-MM-dd}");
      }
      else
        statusText = WinL10n.Get("store.subActive");
    }
    else
    {
      statusText = WinL10n.Get("store.subDefault");
    }
    // BuildCelebrationCard always returns a card, so the pattern only binds it, and while
    // _showCelebration is true the celebration replaces the paper portrait. Users without Pro see
    // the hero line instead of the subscription status.
    if (_showCelebration && BuildCelebrationCard(statusText) is { } celebration)
      _root.Children.Add(celebration);
    else
      _root.Children.Add(BuildPaperGroupPortrait(_snap.IsPro ? statusText : WinL10n.Get("store.heroKidLine")));

    // ---- fish balance ----
    if (_snap.Fish is { } fd)
    {
      // Shown only when the snapshot carries fish data. The paused wording takes priority;
      // otherwise the Pro or the free wording is formatted with the balance, today's awarded fish
      // and today's cap.
      var line = FishPriceUi.BuildBalancePill(
        fd.Paused ? WinL10n.Format("tray.fishPaused", fd.TodayAwarded)
          : _snap.IsPro ? WinL10n.Format("store.fishBalancePillPro", fd.Balance, fd.TodayAwarded, fd.TodayCap)
          : WinL10n.Format("store.fishBalancePill", fd.Balance, fd.TodayAwarded, fd.TodayCap));
      line.Margin = new Thickness(0, 0, 0, 12);
      line.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
      _root.Children.Add(line);
    }

    // A null offer list counts as empty. Subscription and lifetime offers feed the plan selector,
    // and item offers feed the single-item rows.
    var visibleOffers = _snap.VisibleOffers ?? Array.Empty<StripeProductOffer>();
    var proOffers = visibleOffers
      .Where(o => o.Kind is StripeProductKind.Subscription or StripeProductKind.Lifetime)
      .ToList();
    var companionOffers = visibleOffers
      .Where(o => o.Kind == StripeProductKind.Item)
      .ToList();

    // ---- restore / provider-error guidance ----
    if (_snap.HasConfiguredPrices && !_snap.IsPaired)
    {
      // Shown when prices exist but the device is not paired. The button only calls the pairing
      // action supplied by the caller and does not rebuild.
      var restoreRow = new DockPanel();
      var reconnect = PillButton(WinL10n.Get("settings.pairBtnConnect"), PillFill, Ink,
        () => { _pairRequested(); }, height: 30).Button;
      DockPanel.SetDock(reconnect, Dock.Right);
      restoreRow.Children.Add(reconnect);
      var restoreHint = Text(WinL10n.Get("store.standaloneBanner"), 12, FontWeights.SemiBold, Ink2, wrap: true);
      restoreHint.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      restoreHint.Margin = new Thickness(0, 0, 12, 0);
      restoreRow.Children.Add(restoreHint);
      _root.Children.Add(new Border
      {
        Background = PillFill,
        CornerRadius = new CornerRadius(16),
        Padding = new Thickness(14, 10, 14, 10),
        Margin = new Thickness(0, 0, 0, 14),
        Child = restoreRow,
      });
    }

    // ---- pricing block / owned item list ----
    if (_snap.IsPro)
    {
      // Pro users get the active card. Everyone else gets a sales-closed notice when no prices are
      // configured or no plan offers are visible, and the price card otherwise.
      _root.Children.Add(BuildActiveProCard());
    }
    else if (!_snap.HasConfiguredPrices || proOffers.Count == 0)
    {
      _root.Children.Add(new Border
      {
        Background = TodayYellow,
        CornerRadius = new CornerRadius(24),
        Padding = new Thickness(18, 16, 18, 16),
        Child = Text(WinL10n.Get("store.salesClosed"), 13.5, FontWeights.Bold, wrap: true),
      });
    }
    else
    {
      _root.Children.Add(BuildPricingSquishTag(proOffers));
    }
    _root.Children.Add(BuildBenefitsBlock());

    // Item rows need the feature flag, configured prices and at least one item offer.
    if (CompanionSalesEnabled && _snap.HasConfiguredPrices && companionOffers.Count > 0)
    {
      _root.Children.Add(new Rectangle
      {
        Fill = Hairline,
        Height = 1.5,
        Margin = new Thickness(0, 16, 0, 14),
      });
      var sectionTitle = Text(WinL10n.Get("store.singleItemsHeader"), 13, FontWeights.Bold, Ink2);
      sectionTitle.Margin = new Thickness(2, 0, 2, 8);
      _root.Children.Add(sectionTitle);
      foreach (var offer in companionOffers)
        _root.Children.Add(BuildSingleItemRow(offer));
    }

    // ---- status / recovery banner ----
    if (!string.IsNullOrWhiteSpace(_statusMessage))
    {
      // Whitespace-only messages count as empty. When both flags are set, the repair button wins
      // over the refresh button. The text is added last so the DockPanel gives it the width left
      // over beside the docked button.
      var banner = new DockPanel();
      if (_statusNeedsRepair)
      {
        var repair = PillButton(WinL10n.Get("store.goPair"), Cocoa, OnInk,
          () => _pairRequested(), height: 30).Button;
        DockPanel.SetDock(repair, Dock.Right);
        banner.Children.Add(repair);
      }
      else if (_checkoutOpened)
      {
        // RefreshManualAsync does not rebuild by itself. New results show only when UpdateSnapshot
        // is called.
        var refresh = PillButton(WinL10n.Get("store.refreshStatus"), Calm, Ink,
          () => _ = RefreshManualAsync(), height: 30).Button;
        DockPanel.SetDock(refresh, Dock.Right);
        banner.Children.Add(refresh);
      }
      var bannerText = Text(_statusMessage, 12.5, FontWeights.SemiBold,
        Ink, wrap: true);
      bannerText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      bannerText.Margin = new Thickness(0, 0, 10, 0);
      banner.Children.Add(bannerText);
      _root.Children.Add(new Border
      {
        Background = _statusIsPositive ? DoneGreen : PillFill,
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(14, 10, 14, 10),
        Margin = new Thickness(0, 12, 0, 0),
        Child = banner,
      });
    }

    // ---- utility actions: restore purchases / manage subscription ----
    var actionsRow = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
    // The toggle flips the flag and rebuilds. The email and code typed so far stay in their fields
    // across toggles.
    var restoreToggle = PillButton(
      WinL10n.Get(_showRestoreBox ? "store.hideRestore" : "store.showRestore"),
      PillFill, Ink,
      () => { _showRestoreBox = !_showRestoreBox; Rebuild(); },
      height: 30).Button;
    restoreToggle.Margin = new Thickness(0, 0, 8, 4);
    actionsRow.Children.Add(restoreToggle);
    // Only a subscription that is not lifetime offers the manage button. A null StripePro does not
    // match the pattern.
    if (_snap.StripePro is { IsLifetime: false })
    {
      var manageSub = PillButton(WinL10n.Get("store.manageSub"), PillFill, Ink,
        () => _ = OpenPortalAsync(), height: 30).Button;
      manageSub.IsEnabled = !_busy;
      manageSub.Margin = new Thickness(0, 0, 0, 4);
      actionsRow.Children.Add(manageSub);
    }
    _root.Children.Add(actionsRow);

    // ---- email restore box (collapsed by default) ----
    if (_showRestoreBox)
    {
      // The box is collapsed by default and appears only while _showRestoreBox is true.
      var panel = new StackPanel();
      panel.Children.Add(Text(WinL10n.Get("store.restoreHint"), 12, FontWeights.Normal, Ink2, wrap: true));

      // Each box starts from its stored field and writes back on every change, which lets the text
      // survive the rebuilds done by the async actions.
      var emailBox = new TextBox { Text = _restoreEmail };
      emailBox.Margin = new Thickness(0, 8, 0, 8);
      emailBox.Padding = new Thickness(10, 7, 10, 7);
      emailBox.FontSize = 13;
      emailBox.FontFamily = Font;
      emailBox.Background = Calm;
      emailBox.Foreground = Ink;
      emailBox.BorderBrush = Hairline;
      emailBox.BorderThickness = new Thickness(1);
      emailBox.TextChanged += (_, _) => _restoreEmail = emailBox.Text;
      panel.Children.Add(emailBox);

      // The code box appears only after a send has succeeded. MaxLength 6 matches the exact-length
      // check in VerifyRestoreCodeAsync.
      if (_restoreCodeSent)
      {
        var codeBox = new TextBox { Text = _restoreCode };
        codeBox.Margin = new Thickness(0, 0, 0, 8);
        codeBox.Padding = new Thickness(10, 7, 10, 7);
        codeBox.FontSize = 13;
        codeBox.FontFamily = Font;
        codeBox.MaxLength = 6;
        codeBox.Background = Calm;
        codeBox.Foreground = Ink;
        codeBox.BorderBrush = Hairline;
        codeBox.BorderThickness = new Thickness(1);
        codeBox.TextChanged += (_, _) => _restoreCode = codeBox.Text;
        panel.Children.Add(codeBox);
      }

      var buttonsRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
      // Before a code is sent, only the send button exists. After that, verify and resend replace
      // it, and resend reuses SendRestoreCodeAsync.
      if (!_restoreCodeSent)
      {
        var sendBtn = PillButton(WinL10n.Get(_busy ? "store.sending" : "store.sendCode"),
          Cocoa, OnInk, () => _ = SendRestoreCodeAsync(), height: 34).Button;
        sendBtn.IsEnabled = !_busy;
        buttonsRow.Children.Add(sendBtn);
      }
      else
      {
        var verifyBtn = PillButton(WinL10n.Get(_busy ? "store.verifying" : "store.verifyRestore"),
          Cocoa, OnInk, () => _ = VerifyRestoreCodeAsync(), height: 34).Button;
        verifyBtn.IsEnabled = !_busy;
        verifyBtn.Margin = new Thickness(0, 0, 8, 0);
        buttonsRow.Children.Add(verifyBtn);
        var resendBtn = PillButton(WinL10n.Get("store.resend"), Calm, Ink,
          () => _ = SendRestoreCodeAsync(), height: 34).Button;
        resendBtn.IsEnabled = !_busy;
        buttonsRow.Children.Add(resendBtn);
      }
      panel.Children.Add(buttonsRow);

      _root.Children.Add(new Border
      {
        Background = PillFill,
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(14, 12, 14, 12),
        Margin = new Thickness(0, 8, 0, 0),
        Child = panel,
      });
    }

    // The disclosure shows when prices are configured and the user is either not Pro, or item
    // sales are on with item offers. Without it the links row takes the 14 top gap itself; for
    // example, a Pro user with item sales off gets no disclosure and a 14 gap.
    bool showStoreDisclosure = _snap.HasConfiguredPrices
      && (!_snap.IsPro || (CompanionSalesEnabled && companionOffers.Count > 0));
    if (showStoreDisclosure)
    {
      var disclosure = Text(WinL10n.Get("store.disclosure"), 11.5, FontWeights.Normal, Ink2, wrap: true);
      disclosure.Margin = new Thickness(2, 16, 2, 6);
      _root.Children.Add(disclosure);
    }
    var linksRow = new WrapPanel { Margin = new Thickness(0, showStoreDisclosure ? 0 : 14, 0, 2) };
    // Each link opens in the browser. If the launch fails, AddLink sets an error banner and
    // rebuilds.
    AddLink(linksRow, WinL10n.Get("store.linkPricing"), "https://shop.example/pricing/");
    AddSeparatorDot(linksRow);
    AddLink(linksRow, WinL10n.Get("store.linkTerms"), "https://shop.example/terms/");
    AddSeparatorDot(linksRow);
    AddLink(linksRow, WinL10n.Get("store.linkRefund"), "https://shop.example/refund/");
    AddSeparatorDot(linksRow);
    AddLink(linksRow, WinL10n.Get("store.linkPrivacy"), "https://shop.example/privacy/");
    _root.Children.Add(linksRow);
  }

  /// <summary>
  /// The badge docks right and the title and description fill the rest. The description picks
  /// lifetime, a dated expiry or a plain synced label, in the same order as the status summary in
  /// Rebuild.
  /// </summary>
  private UIElement BuildActiveProCard()
  {
    var row = new DockPanel();
    var badge = new Border
    {
      Background = DoneGreen,
      CornerRadius = new CornerRadius(14),
      Padding = new Thickness(12, 6, 12, 6),
      VerticalAlignment = System.Windows.VerticalAlignment.Center,
      Child = Text(WinL10n.Get("store.proActiveBadge"), 12, FontWeights.Bold),
    };
    // Once the badge is measured, its radius is set to half its shorter side, making a full pill:
    // a badge 28 high and 90 wide gets radius 14. The 0.25 tolerance avoids reassigning a radius
    // that is nearly the same.
    badge.SizeChanged += (_, _) =>
    {
      if (badge.ActualHeight > 0 && badge.ActualWidth > 0)
      {
        var radius = Math.Min(badge.ActualHeight, badge.ActualWidth) / 2;
        if (Math.Abs(badge.CornerRadius.TopLeft - radius) > 0.25) badge.CornerRadius = new CornerRadius(radius);
      }
    };
    DockPanel.SetDock(badge, Dock.Right);
    row.Children.Add(badge);
    string description;
    if (_snap.StripePro?.IsLifetime == true) description = WinL10n.Get("store.proLifetimeLabel");
    else if (_snap.StripePro?.Expires is { } exp)
    {
      var dt = DateTimeOffset.FromUnixTimeMilliseconds(exp).ToLocalTime();
      description = WinL10n.Format("store.proExpiresLabel", $"{dt:yyyy-MM-dd}");
    }
    else description = WinL10n.Get("store.proSyncedLabel");
    var textStack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    textStack.Children.Add(Text(WinL10n.Get("common.melrelioPro"), 14.5, FontWeights.Bold));
    var descr = Text(description, 12, FontWeights.Normal, Ink2, wrap: true);
    descr.Margin = new Thickness(0, 3, 0, 0);
    textStack.Children.Add(descr);
    row.Children.Add(textStack);
    return new Border
    {
      Background = PillFill,
      CornerRadius = new CornerRadius(16),
      Padding = new Thickness(14, 12, 14, 12),
      Child = row,
    };
  }

  /// <summary>
  /// Layers the tree, cushion and pet images on a 204-high grid over a paper brush, skipping any
  /// image that fails to load. The caption sits at the top left with a 310 width cap, so long
  /// headlines wrap.
  /// </summary>
  private UIElement BuildPaperGroupPortrait(string headline)
  {
    var paper = CreatePaperBrush();
    var canvas = new Grid { Height = 204 };
    var tree = TrayIconRenderer.LoadPropImage("tree4.png");
    if (tree is not null)
    {
      // The decorations are not hit-testable, so clicks pass through them.
      canvas.Children.Add(new System.Windows.Controls.Image
      {
        Source = tree,
        Height = 98,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
        Margin = new Thickness(-8, 0, 0, 8),
        IsHitTestVisible = false,
      });
    }
    var cushion = TrayIconRenderer.LoadPropImage("mat1.png");
    if (cushion is not null)
    {
      canvas.Children.Add(new System.Windows.Controls.Image
      {
        Source = cushion,
        Width = 66,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, -6, 8),
        IsHitTestVisible = false,
      });
    }
    var pet = TrayIconRenderer.LoadAssetImage("pet_77.png");
    if (pet is not null)
    {
      canvas.Children.Add(new System.Windows.Controls.Image
      {
        Source = pet,
        Height = 110,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 0, 8),
        IsHitTestVisible = false,
      });
    }
    var caption = Text(headline, 14.5, FontWeights.SemiBold, Ink, wrap: true);
    caption.MaxWidth = 310;
    caption.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
    caption.VerticalAlignment = System.Windows.VerticalAlignment.Top;
    caption.Margin = new Thickness(18, 14, 18, 0);
    canvas.Children.Add(caption);
    var card = new Border
    {
      Background = paper,
      CornerRadius = new CornerRadius(26),
      ClipToBounds = true,
      Margin = new Thickness(0, 0, 0, 14),
      Child = canvas,
    };
    // CornerRadius does not clip children, so the clip is rebuilt with the actual size on each
    // resize to cut the images at the rounded corners.
    card.SizeChanged += (_, _) =>
    {
      if (card.ActualWidth > 0 && card.ActualHeight > 0)
        card.Clip = new System.Windows.Media.RectangleGeometry(
          new Rect(0, 0, card.ActualWidth, card.ActualHeight), 26, 26);
    };
    return card;
  }

  private UIElement BuildPricingSquishTag(System.Collections.Generic.List<StripeProductOffer> proOffers)
  {
    // Falls back to the first plan when the remembered id is not visible. proOffers is non-empty
    // here because Rebuild calls this only when Count is above zero.
    var selectedOffer = proOffers.FirstOrDefault(o => o.ProductId == _selectedProProduct) ?? proOffers[0];
    // Only the yearly plan shows the trial badge in the header.
    bool isYearly = string.Equals(selectedOffer.ProductId, "member.yearly", StringComparison.Ordinal);

    var outer = new StackPanel();

    var revealPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };

    var headerRow = new DockPanel();
    if (isYearly)
    {
      var trialBadge = new Border
      {
        Background = PillFill,
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(9, 3, 9, 3),
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        Child = Text(WinL10n.Get("store.badgeTrial"), 11, FontWeights.SemiBold, Ink2),
      };
      DockPanel.SetDock(trialBadge, Dock.Right);
      headerRow.Children.Add(trialBadge);
    }
    var proLabel = Text(WinL10n.Get("common.melrelioPro"), 12, FontWeights.Bold, Ink2);
    proLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
    headerRow.Children.Add(proLabel);
    revealPanel.Children.Add(headerRow);

    var priceRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
    // The three known plan ids show fixed display strings, and any other id uses the catalog's
    // localized price. The tab labels below repeat the same mapping, so change both together.
    string displayPrice = selectedOffer.ProductId switch
    {
      "member.monthly" => "$3.99",
      "member.yearly" => "$16.99",
      "member.lifetime" => "$45.99",
      _ => StripeStoreCatalog.LocalizedOfferPrice(selectedOffer),
    };
    priceRow.Children.Add(Text(displayPrice, 38, FontWeights.Black));
    var stackVal = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(8, 0, 0, 5) };
    // Unknown ids get empty unit and detail strings, and the checks below then leave those lines
    // out.
    string unitLabel = selectedOffer.ProductId switch
    {
      "member.monthly" => WinL10n.Get("store.unitMonthly"),
      "member.yearly" => WinL10n.Get("store.unitYearly"),
      "member.lifetime" => WinL10n.Get("store.unitLifetime"),
      _ => "",
    };
    string secondaryDetail = selectedOffer.ProductId switch
    {
      "member.monthly" => WinL10n.Get("store.detailCancelAnytime"),
      "member.yearly" => WinL10n.Get("store.badgeTrial"),
      "member.lifetime" => WinL10n.Get("store.detailForever"),
      _ => "",
    };
    if (!string.IsNullOrEmpty(unitLabel))
      stackVal.Children.Add(Text(unitLabel, 12.5, FontWeights.Bold, Ink));
    if (!string.IsNullOrEmpty(secondaryDetail))
      stackVal.Children.Add(Text(secondaryDetail, 11.5, FontWeights.SemiBold, Ink2));
    priceRow.Children.Add(stackVal);
    revealPanel.Children.Add(priceRow);
    outer.Children.Add(revealPanel);

    var selectorGrid = new Grid();
    // One equal star column per plan, so the tabs split the track evenly; three plans get a third
    // each.
    for (int i = 0; i < proOffers.Count; i++)
    {
      selectorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    }
    for (int i = 0; i < proOffers.Count; i++)
    {
      var offer = proOffers[i];
      bool selected = string.Equals(selectedOffer.ProductId, offer.ProductId, StringComparison.Ordinal);
      string shortTitle = offer.ProductId switch
      {
        "member.yearly" => WinL10n.Get("store.planShortYearly"),
        "member.monthly" => WinL10n.Get("store.planShortMonthly"),
        "member.lifetime" => WinL10n.Get("store.planShortLifetime"),
        _ => StripeStoreCatalog.LocalizedOfferTitle(offer),
      };
      string p = offer.ProductId switch
      {
        "member.monthly" => "$3.99",
        "member.yearly" => "$16.99",
        "member.lifetime" => "$45.99",
        _ => StripeStoreCatalog.LocalizedOfferPrice(offer),
      };

      var tabStack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
      var tt = Text(shortTitle, 12, FontWeights.ExtraBold, Ink);
      tt.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
      var pt = Text(p, 11, FontWeights.Bold, Ink2);
      pt.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
      tabStack.Children.Add(tt);
      tabStack.Children.Add(pt);

      // The first and last tabs drop their outer margin and sit flush with the track padding. Each
      // inner edge gets 2, leaving a 4 gap between tabs.
      var tabBorder = new Border
      {
        Background = selected ? Calm : Brushes.Transparent,
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(4, 7, 4, 7),
        Margin = new Thickness(i == 0 ? 0 : 2, 0, i == (proOffers.Count - 1) ? 0 : 2, 0),
        Child = tabStack,
      };
      string capturedId = offer.ProductId;
      // Clicks are ignored while busy. Otherwise the handler stores the plan id and rebuilds,
      // which renders the price, unit and call to action for that plan.
      var btn = BareButton(tabBorder, shortTitle, () =>
      {
        if (_busy) return;
        _selectedProProduct = capturedId;
        Rebuild();
      });
      btn.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
      Grid.SetColumn(btn, i);
      selectorGrid.Children.Add(btn);
    }
    var selectorBorder = new Border
    {
      Background = TodayTrack,
      CornerRadius = new CornerRadius(16),
      Padding = new Thickness(4),
      Margin = new Thickness(0, 0, 0, 14),
      Child = selectorGrid,
    };
    outer.Children.Add(selectorBorder);

    // Priority order: a running action, then the initial refresh, then the selected plan. The
    // button is disabled in the first two cases.
    string actionLabel;
    if (_busy)
      actionLabel = WinL10n.Get("store.openingCheckout");
    else if (_initialRefreshing)
      actionLabel = WinL10n.Get("store.checkingEntitlements");
    else
    {
      actionLabel = selectedOffer.ProductId switch
      {
        "member.yearly" => WinL10n.Get("store.ctaYearly"),
        "member.monthly" => WinL10n.Get("store.ctaMonthly"),
        "member.lifetime" => WinL10n.Get("store.ctaLifetime"),
        _ => WinL10n.Format("store.ctaGeneric", StripeStoreCatalog.LocalizedOfferPrice(selectedOffer)),
      };
    }

    // The product id is fixed when the card is built, so a click buys the plan that was on screen.
    var actionBtn = PillButton(actionLabel, Cocoa, OnInk, () => _ = BeginCheckoutAsync(selectedOffer.ProductId), height: 46).Button;
    actionBtn.IsEnabled = !_busy && !_initialRefreshing;
    outer.Children.Add(actionBtn);

    var subt = Text(StripeStoreCatalog.LocalizedOfferSubtitle(selectedOffer), 11.5, FontWeights.SemiBold, Ink2, wrap: true);
    subt.Margin = new Thickness(2, 8, 2, 0);
    outer.Children.Add(subt);

    return new Border
    {
      Background = TodayYellow,
      CornerRadius = new CornerRadius(26),
      Padding = new Thickness(18),
      Margin = new Thickness(0, 0, 0, 14),
      Child = outer,
    };
  }

  /// <summary>
  /// Two fixed benefit rows built from pairs of localization keys, with a hairline before each row
  /// except the first, followed by the free-tier footnote.
  /// </summary>
  private UIElement BuildBenefitsBlock()
  {
    var card = new StackPanel { Margin = new Thickness(2, 2, 2, 4) };
    var benefits = new (string Title, string Subtitle)[]
    {
      ("store.benefitFurnitureTitle", "store.benefitFurnitureSub"),
      ("store.benefitSyncTitle", "store.benefitSyncSub"),
    };
    for (int i = 0; i < benefits.Length; i++)
    {
      if (i != 0)
        card.Children.Add(new Rectangle { Fill = Hairline, Height = 1.5, Margin = new Thickness(0, 9, 0, 9) });
      var row = new DockPanel();
      var bullet = new Ellipse { Width = 7, Height = 7, Fill = Cocoa, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, 6, 10, 0) };
      DockPanel.SetDock(bullet, Dock.Left);
      row.Children.Add(bullet);
      var stack = new StackPanel();
      stack.Children.Add(Text(WinL10n.Get(benefits[i].Title), 13.5, FontWeights.Bold));
      var subtitle = Text(WinL10n.Get(benefits[i].Subtitle), 11.5, FontWeights.Normal, Ink2, wrap: true);
      subtitle.Margin = new Thickness(0, 2, 0, 0);
      stack.Children.Add(subtitle);
      row.Children.Add(stack);
      card.Children.Add(row);
    }
    var footnote = Text(WinL10n.Get("store.freeAlwaysFoot"), 11.5, FontWeights.Normal, Ink2, wrap: true);
    footnote.Margin = new Thickness(0, 12, 0, 0);
    card.Children.Add(footnote);
    return card;
  }

  /// <summary>
  /// Falls back to the plain stage colour when the paper image does not load. Each call creates a
  /// new ImageBrush.
  /// </summary>
  private static Brush CreatePaperBrush()
  {
    var paper = TrayIconRenderer.LoadAssetImage("paper.jpg");
    if (paper is not null)
    {
      var brush = new ImageBrush(paper) { Stretch = Stretch.UniformToFill };
      return brush;
    }
    return Stage;
  }

  private UIElement BuildSingleItemRow(StripeProductOffer offer)
  {
    // Catalog item id to check: "char.toto" is actually an alias for "cat.toto"
    string catalogItemId = offer.ProductId switch
    {
      "char.toto" => "cat.toto",
      "char.11" => "cat.11",
      _ => offer.ProductId,
    };
    // Ownership is checked under the mapped catalog id. The original offer id is still used for
    // the icon, the fish lookup and checkout.
    bool owned = DesktopCatalog.IsSkinOwnedDirectly(catalogItemId, _snap.OwnedItems);
    var row = new DockPanel();
    // Only the two known character ids get an icon. Other items show no picture.
    string? iconFileName = offer.ProductId switch
    {
      "char.toto" => "pet_toto.png",
      "char.11" => "pet_11.png",
      _ => null
    };
    if (iconFileName != null)
    {
      var img = TrayIconRenderer.LoadAssetImage(iconFileName);
      if (img != null)
      {
        var picHolder = new Grid { Width = 40, Height = 40 };
        // The height is 23 * 1.6 = 36.8, which fits the pet inside the 40 circle below its 3 top
        // margin.
        picHolder.Children.Add(new System.Windows.Controls.Image
        {
          Source = img,
          Height = 23 * 1.6,
          Stretch = Stretch.Uniform,
          VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
          HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
          Margin = new Thickness(0, 3, 0, 0)
        });
        // An ellipse clip centred at 20,20 with radius 20 turns the 40 by 40 square into a circle.
        var circle = new Border
        {
          Width = 40,
          Height = 40,
          Background = CreatePaperBrush(),
          CornerRadius = new CornerRadius(20),
          Clip = new EllipseGeometry(new Point(20, 20), 20, 20),
          Margin = new Thickness(0, 0, 12, 0),
          VerticalAlignment = System.Windows.VerticalAlignment.Center,
          Child = picHolder
        };
        DockPanel.SetDock(circle, Dock.Left);
        row.Children.Add(circle);
      }
    }
    if (owned)
    {
      var ownedBadge = new Border
      {
        Background = DoneGreen,
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(12, 6, 12, 6),
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        Child = Text(WinL10n.Get("common.owned"), 12, FontWeights.Bold),
      };
      // Same pill-radius adjustment as the active Pro badge.
      ownedBadge.SizeChanged += (_, _) =>
      {
        if (ownedBadge.ActualHeight > 0 && ownedBadge.ActualWidth > 0)
        {
          var radius = Math.Min(ownedBadge.ActualHeight, ownedBadge.ActualWidth) / 2;
          if (Math.Abs(ownedBadge.CornerRadius.TopLeft - radius) > 0.25) ownedBadge.CornerRadius = new CornerRadius(radius);
        }
      };
      DockPanel.SetDock(ownedBadge, Dock.Right);
      row.Children.Add(ownedBadge);
    }
    else
    {
      // One-time fish redeem first, then the real purchase. The row shows the fish price
      // (when the server advertises it) and the purchase price; the fish button is enabled
      // only when the balance is enough and nothing else is running.
      var actionStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
      // missing is clamped at zero. Example: price 120 with balance 80 gives 40 and the need-more
      // label; balance 150 gives 0 and the redeem label. Missing fish data counts as a balance of
      // 0. A paused balance disables the button while its label still shows the price.
      var entry = FishCatalogDefaults.FindAvailableServerItem(offer.ProductId, _snap.FishCatalog);
      if (_redeemWithFish != null && entry != null)
      {
        int balance = _snap.Fish?.Balance ?? 0;
        bool paused = _snap.Fish?.Paused == true;
        int missing = Math.Max(0, entry.Price - balance);
        bool canRedeem = !_busy && !_initialRefreshing && !paused && missing == 0;
        string fishLabel = _busy ? WinL10n.Get("fish.redeeming")
          : missing > 0 ? WinL10n.Format("store.fishNeedMore", missing)
          : WinL10n.Format("fish.redeemBtn", entry.Price);
        // Bubble + coin + big price number (store.css .fish-button/.bubble/.coin/.price-col)
        var btnStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var coinPath = FishPriceUi.BuildFishIconPath(13, 9.5, Ink);
        coinPath.Margin = new Thickness(0, 0, 5, 0);
        btnStack.Children.Add(coinPath);
        btnStack.Children.Add(Text(fishLabel, 12.5, FontWeights.Bold));
        var fishInner = new Border
        {
          Background = canRedeem ? FishPriceUi.FishGold : Calm,
          CornerRadius = new CornerRadius(16),
          Padding = new Thickness(12, 0, 12, 0),
          Height = 32,
          Child = btnStack,
        };
        // The bare template draws no disabled look, so lowered opacity is what marks the disabled
        // state.
        var redeemBtn = BareButton(fishInner, fishLabel, () => _ = BeginFishRedeemAsync(offer));
        redeemBtn.IsEnabled = canRedeem;
        redeemBtn.Opacity = canRedeem ? 1 : 0.55;
        redeemBtn.Margin = new Thickness(0, 0, 6, 0);
        FishPriceUi.AttachHowToEarnToolTip(redeemBtn);
        actionStack.Children.Add(redeemBtn);
      }
      var priceBtn = PillButton(
        _busy ? WinL10n.Get("store.opening") : StripeStoreCatalog.LocalizedOfferPrice(offer),
        Cocoa, OnInk,
        () => _ = BeginCheckoutAsync(offer.ProductId), height: 32).Button;
      priceBtn.IsEnabled = !_busy && !_initialRefreshing;
      actionStack.Children.Add(priceBtn);
      DockPanel.SetDock(actionStack, Dock.Right);
      row.Children.Add(actionStack);
    }
    var left = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    left.Children.Add(Text(StripeStoreCatalog.LocalizedOfferTitle(offer), 14, FontWeights.Bold));
    var subtitle = Text(StripeStoreCatalog.LocalizedOfferSubtitle(offer), 11.5, FontWeights.Normal, Ink2, wrap: true);
    subtitle.Margin = new Thickness(0, 2, 0, 0);
    left.Children.Add(subtitle);
    row.Children.Add(left);
    return new Border
    {
      Background = PillFill,
      CornerRadius = new CornerRadius(16),
      Padding = new Thickness(14, 10, 14, 10),
      Margin = new Thickness(0, 0, 0, 8),
      Child = row,
    };
  }

  /// <summary>One-time fish redeem for a keepsake pack (separate from real purchase).</summary>
  private async Task BeginFishRedeemAsync(StripeProductOffer offer)
  {
    // Returns without effect while another action or the initial refresh is running, or when there
    // is no redeem delegate. The banner is cleared before the busy rebuild.
    if (_busy || _initialRefreshing || _redeemWithFish is null) return;
    _busy = true;
    _statusMessage = null;
    _statusIsPositive = false;
    _statusNeedsRepair = false;
    Rebuild();
    string itemTitle = StripeStoreCatalog.LocalizedOfferTitle(offer);
    try
    {
      var result = await _redeemWithFish(offer.ProductId);
      switch (result.Kind)
      {
        case FishSpendOutcomeKind.Succeeded:
          // Uses the amount the server reports first, then the catalog price, then 0.
          int spent = result.Response?.Spent ?? FishCatalogDefaults.FindAvailableServerItem(offer.ProductId, _snap.FishCatalog)?.Price ?? 0;
          _statusMessage = WinL10n.Format("fish.redeemSuccess", spent, itemTitle);
          _statusIsPositive = true;
          // Only a successful redeem turns on the celebration card. AlreadyOwned uses a positive
          // banner but shows no celebration.
          _showCelebration = true;
          break;
        case FishSpendOutcomeKind.AlreadyOwned:
          _statusMessage = WinL10n.Format("fish.errAlreadyOwned", itemTitle);
          _statusIsPositive = true;
          break;
        case FishSpendOutcomeKind.PriceChanged:
          // A missing new price is shown as 0.
          _statusMessage = WinL10n.Format("fish.errPriceChanged", result.NewPrice ?? 0);
          _statusIsPositive = false;
          break;
        case FishSpendOutcomeKind.Insufficient:
          _statusMessage = WinL10n.Get("fish.errInsufficient");
          _statusIsPositive = false;
          break;
        case FishSpendOutcomeKind.Paused:
          _statusMessage = WinL10n.Get("fish.errPaused");
          _statusIsPositive = false;
          break;
        case FishSpendOutcomeKind.Unavailable:
          _statusMessage = WinL10n.Get("fish.errUnavailable");
          _statusIsPositive = false;
          break;
        case FishSpendOutcomeKind.Offline:
          _statusMessage = WinL10n.Get("fish.errOffline");
          _statusIsPositive = false;
          break;
        default:
          _statusMessage = WinL10n.Get("fish.errFailed");
          _statusIsPositive = false;
          break;
      }
    }
    catch (Exception ex)
    {
      // Any unexpected exception becomes the generic failure message, and the details go only to
      // the log.
      ProbeLog.Write("fish redeem unexpected error " + ex.Message);
      _statusMessage = WinL10n.Get("fish.errFailed");
      _statusIsPositive = false;
    }
    finally
    {
      // finally always clears busy and rebuilds, so the buttons return whatever the outcome.
      _busy = false;
      Rebuild();
    }
  }

  private async Task BeginCheckoutAsync(string productId)
  {
    if (_busy || _initialRefreshing) return;
    _busy = true;
    _statusMessage = null;
    _statusIsPositive = false;
    _statusNeedsRepair = false;
    Rebuild();
    try
    {
      // Entitlements are refreshed before a session is created. The Pro check below reads _snap,
      // which changes only through UpdateSnapshot.
      await _refreshEntitlements();
      // Only plan products are blocked for a Pro user; item purchases go ahead. The early return
      // still runs finally, which clears busy and rebuilds.
      if (StripeStoreCatalog.IsProProduct(productId) && _snap.IsPro)
      {
        _statusMessage = WinL10n.Get("store.errAlreadyPro");
        _statusIsPositive = true;
        _statusNeedsRepair = false;
        _checkoutOpened = false;
        return;
      }

      var checkout = await _createCheckout(productId);
      // When the browser cannot be launched, the created session is not opened and the browser
      // error is shown.
      if (!TryOpenExternalUrl(checkout.Url.AbsoluteUri))
      {
        _statusMessage = WinL10n.Get("store.errBrowser");
        _statusIsPositive = false;
        _checkoutOpened = false;
        return;
      }
      // An opened checkout is shown as neutral, not positive. _checkoutOpened adds the refresh
      // button to the banner so the user can poll after paying.
      _statusMessage = WinL10n.Get("store.checkoutOpened");
      _statusIsPositive = false;
      _checkoutOpened = true;
    }
    catch (StripeStoreException ex)
    {
      ProbeLog.Write($"stripe checkout failed kind={ex.Kind} status={ex.StatusCode} code={ex.ServerCode}");
      _statusMessage = ex.UserMessage;
      _statusIsPositive = false;
      // Only an AuthRequired error asks the user to pair again. The log records the kind, HTTP
      // status and server code instead of the message.
      _statusNeedsRepair = ex.Kind == StripeStoreErrorKind.AuthRequired;
      _checkoutOpened = false;
    }
    catch (Exception ex)
    {
      ProbeLog.Write("stripe checkout unexpected error " + ex.Message);
      _statusMessage = WinL10n.Get("store.errNetwork");
      _statusIsPositive = false;
      _statusNeedsRepair = false;
      _checkoutOpened = false;
    }
    finally
    {
      _busy = false;
      Rebuild();
    }
  }

  /// <summary>
  /// Errors are only logged. This method changes no banner, does not rebuild, and neither checks
  /// nor sets _busy.
  /// </summary>
  private async Task RefreshManualAsync()
  {
    try
    {
      await _refreshEntitlements();
    }
    catch (Exception ex)
    {
      ProbeLog.Write("stripe manual refresh error " + ex.Message);
    }
  }

  // Email restore: request a verification code for the email, then verify it.
  private async Task SendRestoreCodeAsync()
  {
    // Validation is minimal: the trimmed text must be non-blank and contain an at sign. " a@b "
    // passes as "a@b", while "ab" shows the error without setting busy.
    if (_busy) return;
    string email = _restoreEmail.Trim();
    if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
    {
      _statusMessage = WinL10n.Get("store.errInvalidEmail");
      _statusIsPositive = false;
      Rebuild();
      return;
    }
    _busy = true;
    _statusMessage = null;
    Rebuild();
    try
    {
      await _requestEmailRestore(email);
      // Marks the code step, so the rebuilt box shows the code field and the verify button. A
      // resend keeps the flag true.
      _restoreCodeSent = true;
      _statusMessage = WinL10n.Get("store.codeSent");
      _statusIsPositive = true;
    }
    catch (StripeStoreException ex)
    {
      _statusMessage = ex.UserMessage;
      _statusIsPositive = false;
    }
    catch
    {
      _statusMessage = WinL10n.Get("store.errSendFailed");
      _statusIsPositive = false;
    }
    finally
    {
      _busy = false;
      Rebuild();
    }
  }

  private async Task VerifyRestoreCodeAsync()
  {
    if (_busy) return;
    string email = _restoreEmail.Trim();
    string code = _restoreCode.Trim();
    // The trimmed code must be exactly six characters, but the characters themselves are not
    // checked. The email is only trimmed here, not checked again.
    if (code.Length != 6)
    {
      _statusMessage = WinL10n.Get("store.errInvalidCode");
      _statusIsPositive = false;
      Rebuild();
      return;
    }
    _busy = true;
    _statusMessage = null;
    Rebuild();
    try
    {
      int repaired = await _verifyEmailRestore(email, code);
      // Success collapses the box and resets the code step but keeps the email. A positive count
      // picks the restored message, and zero picks the up-to-date one.
      _showRestoreBox = false;
      _restoreCodeSent = false;
      _restoreCode = "";
      _statusMessage = WinL10n.Get(repaired > 0 ? "store.restoredOk" : "store.restoredUpToDate");
      _statusIsPositive = true;
    }
    catch (StripeStoreException ex)
    {
      _statusMessage = ex.UserMessage;
      _statusIsPositive = false;
    }
    catch
    {
      _statusMessage = WinL10n.Get("store.errVerifyFailed");
      _statusIsPositive = false;
    }
    finally
    {
      _busy = false;
      Rebuild();
    }
  }

  // Opens the billing portal session supplied by the caller in the browser.
  private async Task OpenPortalAsync()
  {
    // Unlike checkout, this does not check _initialRefreshing. When no portal delegate was given,
    // the default throws InvalidOperationException, which the generic catch turns into the portal
    // error.
    if (_busy) return;
    _busy = true;
    _statusMessage = null;
    Rebuild();
    try
    {
      var uri = await _openBillingPortal();
      if (!TryOpenExternalUrl(uri.AbsoluteUri))
      {
        _statusMessage = WinL10n.Get("store.errBrowser");
        _statusIsPositive = false;
        return;
      }
      _statusMessage = WinL10n.Get("store.portalOpened");
      _statusIsPositive = true;
    }
    catch (StripeStoreException ex)
    {
      _statusMessage = ex.UserMessage;
      _statusIsPositive = false;
    }
    catch
    {
      _statusMessage = WinL10n.Get("store.errPortal");
      _statusIsPositive = false;
    }
    finally
    {
      _busy = false;
      Rebuild();
    }
  }

  /// <summary>
  /// The link text is underlined and wrapped in a bare button, and the title also becomes the
  /// accessible name.
  /// </summary>
  private void AddLink(WrapPanel panel, string title, string url)
  {
    var text = Text(title, 11.5, FontWeights.SemiBold, Cocoa);
    text.TextDecorations = System.Windows.TextDecorations.Underline;
    var link = BareButton(text, title, () =>
    {
      if (!TryOpenExternalUrl(url))
      {
        _statusMessage = WinL10n.Get("store.errBrowser");
        _statusIsPositive = false;
        Rebuild();
      }
    });
    link.Padding = new Thickness(2);
    panel.Children.Add(link);
  }

  private static void AddSeparatorDot(WrapPanel panel)
  {
    var dot = Text("·", 11.5, FontWeights.SemiBold, Ink2);
    dot.Margin = new Thickness(6, 2, 6, 2);
    panel.Children.Add(dot);
  }

  private static bool TryOpenExternalUrl(string url)
  {
    try
    {
      // Shell execute hands the URL to the system's default handler. Any launch exception is
      // logged and reported as false instead of thrown.
      Process.Start(new ProcessStartInfo(url) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Maximized });
      return true;
    }
    catch (Exception ex)
    {
      ProbeLog.Write("open external url failed: " + ex.Message);
      return false;
    }
  }

  /// <summary>
  /// Defaults to Ink with no wrapping. Callers pass wrap true for text that may be wider than its
  /// space.
  /// </summary>
  private static TextBlock Text(string t, double size, FontWeight weight, Brush? fg = null, bool wrap = false)
    => new()
    {
      Text = t,
      FontSize = size,
      FontWeight = weight,
      Foreground = fg ?? Ink,
      FontFamily = Font,
      TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

  /// <summary>
  /// The radius is half the height, so every button is a full pill; height 30 gives radius 15.
  /// </summary>
  private static (Button Button, TextBlock Label) PillButton(string label, Brush bg, Brush fg, Action click, double height = 30)
  {
    var t = Text(label, 12.5, FontWeights.Bold, fg);
    t.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
    t.VerticalAlignment = System.Windows.VerticalAlignment.Center;
    var b = new Border
    {
      Background = bg,
      CornerRadius = new CornerRadius(height / 2),
      Padding = new Thickness(14, 0, 14, 0),
      Height = height,
      Child = t,
    };
    var button = BareButton(b, label, click);
    button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
    return (button, t);
  }

  /// <summary>Button with no chrome: content presenter only (custom press feedback lives in content).</summary>
  internal static Button BareButton(UIElement content, string name, Action click)
  {
    // Replaces the default chrome with one stretching ContentPresenter, so the look comes only
    // from the content. The name is set as the UI Automation name, and Click just runs the action.
    var template = new ControlTemplate(typeof(Button));
    var factory = new FrameworkElementFactory(typeof(ContentPresenter));
    factory.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
    factory.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Stretch);
    template.VisualTree = factory;
    var b = new Button
    {
      Content = content,
      Background = Brushes.Transparent,
      BorderThickness = new Thickness(0),
      Padding = new Thickness(0),
      Cursor = Cursors.Hand,
      Template = template,
    };
    AutomationProperties.SetName(b, name);
    b.Click += (_, _) => click();
    return b;
  }

  /// <summary>
  /// Freezing makes the brush immutable, so the static instances can be shared by every control the
  /// rebuilds create.
  /// </summary>
  private static Brush Hex(byte r, byte g, byte b)
  {
    var br = new SolidColorBrush(Color.FromRgb(r, g, b));
    br.Freeze();
    return br;
  }
}
