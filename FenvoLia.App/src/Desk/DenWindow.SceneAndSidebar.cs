/*
 * Builds the Den's hero stage, sidebar and detail pane from the current snapshot (_snap) and
 * preferences (_prefs). UpdateStageHeaderText fills the stage's place text, status dot, fish pill,
 * status line and call-to-action button. RenderStageScene lays the equipped props and the pet onto
 * a canvas through PlaceSceneImage, using positions given as fractions of the stage size.
 * RebuildSidebar recreates one chip per category; clicking a chip switches _category and calls
 * RebuildAll. RebuildDetail then shows either the Settings sticky header or a captioned shelf,
 * followed by at most one status bar chosen by priority.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using FenvoLia.App.Platform;
using FenvoLia.Core.Desk;
using FenvoLia.Core.L10n;

namespace FenvoLia.App.Desk;

/// <summary>
/// The Den — customization window for the desktop pet.
/// Hero stage (the pet among its equipped props) + sidebar
/// navigation + shelf of options (Pets / Trees / Mats / Accessories /
/// Festival / Wands / Today / Settings).
/// </summary>
internal sealed partial class DenWindow : Window
{
    private void UpdateStageHeaderText()
    {
        // On the PC the place text is a fixed string; when the pet is away, the string is
        // formatted with AwayPlaceLabel.
        _stagePlace.Text = _snap.IsOnPc
            ? WinL10n.Get("den.stageOnPc")
            : WinL10n.Format("den.stageAway", _snap.AwayPlaceLabel);
        // The dot is filled when the pet is on the PC and is an outlined ring when it is away. The
        // on-PC branch resets Stroke and StrokeThickness so a ring from an earlier away state does
        // not linger.
        if (_snap.IsOnPc)
        {
            _stageDot.Fill = Ink;
            _stageDot.Stroke = null;
            _stageDot.StrokeThickness = 0;
        }
        else
        {
            _stageDot.Fill = Brushes.Transparent;
            _stageDot.Stroke = Ink;
            _stageDot.StrokeThickness = 1.6;
        }
        // While paused, the pill shows only today's awarded amount. Otherwise the Pro and free
        // keys both get the same three arguments: balance, awarded today and today's cap.
        _stageFish.Text = _snap.Fish.Paused
            ? WinL10n.Format("tray.fishPaused", _snap.Fish.TodayAwarded)
            : (_snap.IsPro
                ? WinL10n.Format("tray.fishSummaryProCap", _snap.Fish.Balance, _snap.Fish.TodayAwarded,
                    _snap.Fish.TodayCap)
                : WinL10n.Format("tray.fishSummaryCap", _snap.Fish.Balance, _snap.Fish.TodayAwarded,
                    _snap.Fish.TodayCap));
        _stageFishPill.ToolTip = FishPriceUi.BuildHowToEarnToolTip();
        // A non-null _previewLine overrides the normal on-PC or away status line.
        _stageLine.Text = _previewLine ?? (_snap.IsOnPc
            ? WinL10n.Get("den.stageLineOnPc")
            : WinL10n.Format("den.stageLineAway", _snap.AwayPlaceLabel));
        // On the PC the button toggles the wand, showing stop while a manual wand is active and
        // tease otherwise. When away it calls the pet over.
        _stageCtaLabel.Text = WinL10n.Get(_snap.IsOnPc
            ? (_snap.IsManualWandActive ? "menu.stopWand" : "menu.teaseWand")
            : "tray.callOver");
        // On the PC the button is enabled unless the pet is hidden; away it is enabled only when
        // paired. A disabled button is dimmed to 0.45 opacity rather than hidden.
        var ctaEnabled = _snap.IsOnPc ? !_snap.IsHidden : _snap.IsPaired;
        _stageCta.IsEnabled = ctaEnabled;
        _stageCta.Opacity = ctaEnabled ? 1 : 0.45;
    }

    /// <summary>
    /// Canvas children added later draw on top, so the call order sets the layering: accessories at
    /// the back, then mat, tree and wand, with the pet last. For example, with w=400 and h=300 the
    /// pet is 204 px tall and centred at (192, 180).
    /// </summary>
    private void RenderStageScene(double w, double h)
    {
        _stageScene.Children.Clear();
        _stageScene.Width = w;
        _stageScene.Height = h;

        // Prop dressing derived from equipped items: up to two unlocked
        // accessories, then mat, tree, wand and finally the pet itself.
        var owned = _snap.OwnedItems;
        // Locked ids are filtered out and unknown ids are dropped, while _prefs order is kept. The
        // first two entries take the left and right slots, and any further entries are not drawn.
        var equippedAccessories = _prefs.AccessoryIds
            .Where(id => DesktopCatalog.IsPropUnlocked(id, _snap.IsPro, owned, _prefs.CatGrassUnlocked))
            .Select(DesktopCatalog.FindAccessory)
            .Where(a => a is not null)
            .Cast<DesktopAccessoryStyle>()
            .ToList();
        if (equippedAccessories.Count > 0)
        {
            // The first accessory is centred at 14% of the width.
            var av = equippedAccessories[0];
            PlaceSceneImage(TrayIconRenderer.LoadPropImage(av.AssetFile),
                h * 0.34, w * 0.14, h * 0.78);
        }
        if (equippedAccessories.Count > 1)
        {
            // The second accessory is centred at 64% of the width, slightly smaller than the
            // first.
            var av = equippedAccessories[1];
            PlaceSceneImage(TrayIconRenderer.LoadPropImage(av.AssetFile),
                h * 0.32, w * 0.64, h * 0.78);
        }
        // "none" passes through unchanged, and a locked mat falls back to "mat2". ResolveMat may
        // yield null, in which case no mat is drawn. The unlock check passes false where the
        // accessory check passes CatGrassUnlocked.
        var mat = DesktopCatalog.ResolveMat(
            _prefs.MatId == "none" ? "none"
                : DesktopCatalog.IsPropUnlocked(_prefs.MatId, _snap.IsPro, owned, false)
                    ? _prefs.MatId : "mat2");
        if (mat is not null)
        {
            PlaceSceneImage(TrayIconRenderer.LoadPropImage(mat.AssetFile),
                h * 0.42, w * 0.28, h * 0.74);
        }
        // A locked tree falls back to "tree1", and the result is used without a null check.
        var tree = DesktopCatalog.ResolveTree(
            DesktopCatalog.IsPropUnlocked(_prefs.TreeId, _snap.IsPro, owned, false)
                ? _prefs.TreeId : "tree1");
        PlaceSceneImage(TrayIconRenderer.LoadPropImage(tree.AssetFile),
            h * 0.72, w * 0.84, h * 0.56);
        // A locked wand falls back to "wand3", and the result is used without a null check.
        var wand = DesktopCatalog.ResolveWand(
            DesktopCatalog.IsPropUnlocked(_prefs.WandId, _snap.IsPro, owned, false)
                ? _prefs.WandId : "wand3");
        PlaceSceneImage(TrayIconRenderer.LoadPropImage(wand.AssetFile),
            h * 0.36, w * 0.72, h * 0.38);

        // The active pet is resolved through the catalog (custom pets included).
        var skin = DesktopCatalog.ResolveSkin(_snap.ActiveSkinId);
        // The pet image comes through LoadAssetImage, while the props use LoadPropImage.
        PlaceSceneImage(TrayIconRenderer.LoadAssetImage(skin.AssetFile),
            h * 0.68, w * 0.48, h * 0.60);
    }

    /// <summary>
    /// Scales the source to targetHeight, keeps its aspect ratio and centres it on the given point.
    /// For example, a 200x100 source at targetHeight 60 becomes 120x60, placed at left cx-60 and
    /// top cy-30. A null or zero-sized source is skipped silently.
    /// </summary>
    private void PlaceSceneImage(ImageSource? src, double targetHeight, double centerX, double centerY)
    {
        if (src is null || src.Height <= 0 || src.Width <= 0) return;
        double aspect = src.Width / src.Height;
        double hPx = targetHeight;
        double wPx = targetHeight * aspect;
        var img = new Image { Source = src, Width = wPx, Height = hPx, Stretch = Stretch.Uniform };
        // High-quality scaling smooths the resampling, since images are drawn at sizes other than
        // their source size.
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        Canvas.SetLeft(img, centerX - wPx * 0.5);
        Canvas.SetTop(img, centerY - hPx * 0.5);
        _stageScene.Children.Add(img);
    }

    // ---- Sidebar + detail ----
    private void RebuildSidebar()
    {
        // The stack is rebuilt from scratch on every call, with group labels placed between the
        // chips.
        _sidebarStack.Children.Clear();
        _sidebarStack.Children.Add(SidebarGroupLabel(WinL10n.Get("den.groupAppearance"), 2));
        // The Pets badge adds selectable built-in skins, custom avatars (0 when the list is null)
        // and coming-soon pets. For example, 6 + 2 + 3 gives 11.
        int total = DesktopCatalog.Skins.Count(s => !s.IsComingSoon)
                    + (_snap.CustomAvatars?.Count ?? 0)
                    + DesktopCatalog.ComingSoonPets.Count;
        AddSidebarItem(DesktopDenCategory.Pets, WinL10n.Get("den.catPets"), total.ToString());
        AddSidebarItem(DesktopDenCategory.Trees, WinL10n.Get("den.catTrees"), DesktopCatalog.Trees.Count.ToString());
        AddSidebarItem(DesktopDenCategory.Mats, WinL10n.Get("den.catMats"), DesktopCatalog.Mats.Count.ToString());
        // At most two accessories are equipped at once.
        AddSidebarItem(DesktopDenCategory.Accessories, WinL10n.Get("den.catAccessories"),
            $"{ActiveUnlockedAccessoryCount()}/{2}");
        // The Festival badge appears only when the event list is non-null and non-empty; otherwise
        // a null badge means no badge is drawn.
        AddSidebarItem(DesktopDenCategory.Festival, WinL10n.Get("den.catFestival"),
            (_snap.FestivalEvents?.Count ?? 0) > 0 ? (_snap.FestivalEvents!.Count).ToString()
                                                    : null);
        AddSidebarItem(DesktopDenCategory.Wands, WinL10n.Get("den.catWands"), DesktopCatalog.Wands.Count.ToString());
        _sidebarStack.Children.Add(SidebarGroupLabel(WinL10n.Get("den.groupCare"), 14));
        AddSidebarItem(DesktopDenCategory.Today, WinL10n.Get("den.catToday"), null);
        // The Settings red dot depends on the update status and on the update version the user
        // dismissed.
        AddSidebarItem(DesktopDenCategory.Settings, WinL10n.Get("den.catSettings"), null,
            showRedDot: AppUpdater.HasUnreadBadge(_snap.UpdateStatus, _prefs.DismissedUpdateVersion));
    }

    private static TextBlock SidebarGroupLabel(string title, double topMargin)
    {
        return new TextBlock
        {
            Text = title,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ink2,
            FontFamily = Font,
            Margin = new Thickness(10, topMargin, 10, 4)
        };
    }

    private void AddSidebarItem(DesktopDenCategory cat, string title, string? badge, bool showRedDot = false)
    {
        // The active chip gets the Cocoa background with OnInk text and badge.
        bool active = _category == cat;
        var content = new DockPanel();
        var titleText = Text(title, 13.5, FontWeights.Bold, active ? OnInk : Ink);
        DockPanel.SetDock(titleText, Dock.Left);
        content.Children.Add(titleText);
        // When both are requested, the red dot replaces the badge.
        if (showRedDot)
        {
            var redDot = new Ellipse { Width = 7, Height = 7, Fill = Hex(226, 82, 65),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(redDot, Dock.Right);
            content.Children.Add(redDot);
        }
        else if (badge is not null)
        {
            var badgeText = Text(badge, 12, FontWeights.SemiBold, active ? OnInk : Ink2);
            badgeText.Opacity = active ? 0.85 : 0.70;
            badgeText.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(badgeText, Dock.Right);
            content.Children.Add(badgeText);
        }
        var chip = new Border
        {
            Background = active ? Cocoa : Brushes.Transparent,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 1, 0, 1),
            Child = content
        };
        // The click handler captures cat, so each chip switches to its own category.
        var btn = BareButton(chip, title, () =>
        {
            // same must be computed before _category is overwritten below.
            bool same = _category == cat;
            // Leaving Today for another category flushes the free-near-cap hint.
            if (_category == DesktopDenCategory.Today && cat != DesktopDenCategory.Today)
                FlushFreeNearCapHintIfSeen();
            _category = cat;
            // The locked selection and the lily panel are cleared before RebuildAll so the new
            // detail pane does not show footer bars left from the previous category.
            ClearLockedSelection();
            _showLilyPanel = false;
            RebuildAll();
            // Only the detail pane scrolls back to the top, and only when the
            // destination differs (Settings always resets).
            if (!same || cat == DesktopDenCategory.Settings) ScrollDetailToTop();
        });
        _sidebarStack.Children.Add(btn);
    }

    /// <summary>
    /// The tile metrics are cached, and _accessoriesShelfHost is cleared so it does not point into
    /// the detail children that are about to be removed.
    /// </summary>
    private void RebuildDetail(DenResponsiveMetrics m)
    {
        _lastDetailTileWidth = m.TileWidth;
        _lastDetailTileArtHeight = m.TileArtHeight;
        _accessoriesShelfHost = null;
        _detailStack.Children.Clear();
        // Settings uses its own sticky header; shelf categories get an inline caption.
        if (_category == DesktopDenCategory.Settings)
        {
            _detailStack.Margin = new Thickness(20, 0, 20, 20);
            _settingsStickyHost.Visibility = Visibility.Visible;
            RebuildSettingsStickyHeader(m);
            BuildSettingsSection();
        }
        else
        {
            // Leaving Settings collapses the sticky host and resets its header fields and scroll
            // flag.
            _settingsStickyHost.Visibility = Visibility.Collapsed;
            _settingsStickyHost.Child = null;
            _settingsStickyDivider = null;
            _settingsHeaderMode = null;
            _isSettingsContentScrolled = false;
            _detailStack.Margin = new Thickness(20);
            string title, sub;
            switch (_category)
            {
                case DesktopDenCategory.Pets:
                    (title, sub) = (WinL10n.Get("den.catPets"), WinL10n.Get("den.catPetsSub"));
                    break;
                case DesktopDenCategory.Trees:
                    (title, sub) = (WinL10n.Get("den.catTrees"), WinL10n.Get("den.catTreesSub"));
                    break;
                case DesktopDenCategory.Mats:
                    (title, sub) = (WinL10n.Get("den.catMats"), WinL10n.Get("den.catMatsSub"));
                    break;
                case DesktopDenCategory.Accessories:
                    (title, sub) = (WinL10n.Get("den.catAccessories"), WinL10n.Format("den.catAccessoriesSub", 2));
                    break;
                case DesktopDenCategory.Festival:
                    (title, sub) = (WinL10n.Get("den.catFestival"), WinL10n.Get("den.catFestivalSub"));
                    break;
                case DesktopDenCategory.Wands:
                    (title, sub) = (WinL10n.Get("den.catWands"), WinL10n.Get("den.catWandsSub"));
                    break;
                case DesktopDenCategory.Today:
                    (title, sub) = (WinL10n.Get("den.catToday"), WinL10n.Get("den.catTodaySub"));
                    break;
                // Any category without a case here gets an empty title and subtitle.
                default:
                    (title, sub) = ("", "");
                    break;
            }
            // Header: title LEFT / sub RIGHT on one line.
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            var titleText = Text(title, 20, FontWeights.Heavy, Ink);
            titleText.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(titleText, Dock.Left);
            head.Children.Add(titleText);
            var subText = Text(sub, 12.5, FontWeights.SemiBold, Ink2);
            subText.VerticalAlignment = VerticalAlignment.Bottom;
            subText.HorizontalAlignment = HorizontalAlignment.Right;
            subText.Margin = new Thickness(12, 0, 0, 2);
            DockPanel.SetDock(subText, Dock.Right);
            head.Children.Add(subText);
            _detailStack.Children.Add(head);

            // Festival and Today are built without the responsive metrics; the other shelves size
            // their tiles from m.
            switch (_category)
            {
                case DesktopDenCategory.Pets: BuildPetsShelf(m); break;
                case DesktopDenCategory.Trees: BuildTreesShelf(m); break;
                case DesktopDenCategory.Mats: BuildMatsShelf(m); break;
                case DesktopDenCategory.Accessories: BuildAccessoriesShelf(m); break;
                case DesktopDenCategory.Festival: BuildFestivalShelf(); break;
                case DesktopDenCategory.Wands: BuildWandsShelf(m); break;
                case DesktopDenCategory.Today: BuildTodaySection(); break;
            }
        }

        // The footer follows a fixed priority: the lily panel (on Accessories only), then the
        // locked redeem bar, then redeem feedback, then the locked notice. At most one of these is
        // added.
        if (_category == DesktopDenCategory.Accessories && _showLilyPanel)
        {
            _detailStack.Children.Add(BuildLilyEasterEggPanel());
        }
        else if (_lockedSelection is { } pick)
        {
            _detailStack.Children.Add(BuildLockedRedeemBar(pick));
        }
        else if (!string.IsNullOrWhiteSpace(_redeemFeedback))
        {
            // Redeem result line (success green / hint neutral).
            var banner = Text(_redeemFeedback, 13, FontWeights.SemiBold, Ink);
            banner.TextWrapping = TextWrapping.Wrap;
            // Positive feedback uses DoneGreen; any other feedback uses the neutral PillFill.
            _detailStack.Children.Add(new Border
            {
                Background = _redeemFeedbackPositive ? DoneGreen : PillFill,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 14, 0, 0),
                Child = banner
            });
        }
        else if (_lockedNotice is not null)
        {
            // Inline unlock bar: the message wraps beside the pill that opens
            // the PRO store.
            var bar = new DockPanel();
            // The pill is docked right before the text is added, so the wrapping text fills the
            // remaining width. Item1 is the button taken from the returned tuple.
            var pill = PillButton(WinL10n.Get("tray.openPro"), Cocoa, OnInk,
                   () => OpenProStoreRequested?.Invoke(), 32).Item1;
            pill.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(pill, Dock.Right);
            bar.Children.Add(pill);
            var noticeText = Text(_lockedNotice, 13, FontWeights.SemiBold, Ink);
            noticeText.TextWrapping = TextWrapping.Wrap;
            noticeText.VerticalAlignment = VerticalAlignment.Center;
            noticeText.Margin = new Thickness(0, 0, 14, 0);
            bar.Children.Add(noticeText);
            _detailStack.Children.Add(new Border
            {
                Background = PillFill,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 14, 0, 0),
                Child = bar
            });
        }
    }
}
