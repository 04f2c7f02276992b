/*
 * Builds the den window's extra detail shelves: the Lily easter egg panel, the festival event
 * cards, the wand picker and the Today reminder section. Each builder reads the current `_snap`
 * snapshot and `_prefs`, and all but the Lily panel append their controls to `_detailStack`. Click
 * handlers change `_prefs`, save them to `_prefsPath`, raise `PropsChanged`, and then either call
 * `RebuildAll` or re-render the stage and accessory shelf in place. The Today section keeps state
 * across rebuilds in `_todayFocus`, `_wasSedentaryActive` and `_animateNextTodayUnfold`, so each
 * rebuild depends on what the previous one recorded.
 */
using System.Windows;
using System.Windows.Media;
using FenvoLia.App.Platform;
using FenvoLia.Core.Desk;
using FenvoLia.Core.Fish;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Reminders;

namespace FenvoLia.App.Desk;

internal sealed partial class DenWindow
{
    /// <summary>
    /// Returns the Lily panel rather than appending it. It passes four callbacks: one shows a
    /// preview line, one refreshes the accessory shelf, one claims the reward and reports whether
    /// catgrass was auto-placed, and one places catgrass on request.
    /// </summary>
    private UIElement BuildLilyEasterEggPanel()
    {
        var displayName = CurrentPetDisplayName();
        var visitor = LilyVisitorName(displayName);
        var hasCatgrass = _prefs.AccessoryIds.Contains("catgrass");
        // True only while fewer than two unlocked accessories are active; with one active it is
        // true, with two it is false.
        var withinLimit = ActiveUnlockedAccessoryCount() < 2;
        return LilyEasterEggUi.BuildInteractivePanel(
            _prefs,
            _prefsPath,
            displayName,
            visitor,
            _snap.Fish.Balance,
            hasCatgrass,
            withinLimit,
            CreatePaperBrush(),
            line =>
            {
                // The header reads `_previewLine`, so the field is set before the header text is
                // refreshed.
                _previewLine = line;
                UpdateStageHeaderText();
            },
            RefreshAccessoriesShelfInPlace,
            () =>
            {
                // Claiming sets the stage to Claimed and resets the dodge count before any
                // placement attempt, so both hold even when catgrass cannot be placed.
                _prefs.ParsedLilyEasterEggStage = LilyEasterEggStage.Claimed;
                _prefs.LilyDodgeCount = 0;
                var autoPlaced = false;
                // Auto-placement is tried only when catgrass is not already placed and the
                // two-accessory limit still has room. A null result from `ToggleUnlockedAccessory`
                // leaves the ids unchanged and `autoPlaced` false, which selects the "full" line
                // below.
                if (!_prefs.AccessoryIds.Contains("catgrass") && ActiveUnlockedAccessoryCount() < 2)
                {
                    var nextIds = DesktopCatalog.ToggleUnlockedAccessory(
                        _prefs.AccessoryIds,
                        "catgrass",
                        IsAccessoryUnlocked
                    );
                    if (nextIds is not null)
                    {
                        _prefs.AccessoryIds = nextIds;
                        autoPlaced = true;
                    }
                }
                // Prefs are saved whether or not placement happened, so the Claimed stage persists
                // either way.
                _prefs.Save(_prefsPath);
                _previewLine = autoPlaced
                    ? WinL10n.Get("den.lilyClaimedPlacedLine")
                    : WinL10n.Get("den.lilyClaimedFullLine");
                PropsChanged?.Invoke();
                UpdateStageHeaderText();
                // Uses the laid-out size when there is one, then the requested size, then 980×720.
                // Before first layout `ActualWidth` is 0, and an unset WPF `Width` is NaN, which
                // fails `> 0`, so the value becomes 980.
                var width = ActualWidth > 0 ? ActualWidth : Width > 0 ? Width : 980.0;
                var height = ActualHeight > 0 ? ActualHeight : Height > 0 ? Height : 720.0;
                var metrics = DesktopWindowLayout.ComputeMetrics(width, height);
                // Re-renders the stage at the layout's stage height so a newly placed catgrass
                // shows at once, then refreshes the shelf to match.
                RenderStageScene(width, metrics.StageHeight);
                RefreshAccessoriesShelfInPlace();
                return autoPlaced;
            },
            () =>
            {
                // Manual placement toggles catgrass the same way as the claim path. A null result
                // skips the save, the message and the re-render entirely.
                var nextIds = DesktopCatalog.ToggleUnlockedAccessory(
                    _prefs.AccessoryIds,
                    "catgrass",
                    IsAccessoryUnlocked
                );
                if (nextIds is not null)
                {
                    _prefs.AccessoryIds = nextIds;
                    _prefs.Save(_prefsPath);
                    _previewLine = WinL10n.Get("den.lilyPlacedLine");
                    PropsChanged?.Invoke();
                    UpdateStageHeaderText();
                    var width = ActualWidth > 0 ? ActualWidth : Width > 0 ? Width : 980.0;
                    var height = ActualHeight > 0 ? ActualHeight : Height > 0 ? Height : 720.0;
                    var metrics = DesktopWindowLayout.ComputeMetrics(width, height);
                    RenderStageScene(width, metrics.StageHeight);
                    RefreshAccessoriesShelfInPlace();
                }
            }
        );
    }

    /// <summary>
    /// Shows one card per festival event in a grid. It falls back to an empty-state message when
    /// the event list is null or empty.
    /// </summary>
    private void BuildFestivalShelf()
    {
        var events = _snap.FestivalEvents;
        if (events is not null && events.Count > 0)
        {
            // Columns are capped at two. One event gives a single full-width column; three events
            // give two columns, with the third card on a second row.
            var festivalGrid = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = Math.Min(2, events.Count),
                Margin = new Thickness(0, 4, 0, 0),
            };
            for (var index = 0; index < events.Count; index++)
            {
                var p = events[index];
                // Even indexes sit in the left column. The 7px inner margins on each side add up
                // to a 14px gap between the two columns.
                var leftColumn = index % 2 == 0;
                var card = new System.Windows.Controls.Border
                {
                    Background = PillFill,
                    CornerRadius = new CornerRadius(18),
                    Padding = new Thickness(14),
                    Margin = new Thickness(leftColumn ? 0 : 7, 0, leftColumn ? 7 : 0, 12),
                };
                var stack = new System.Windows.Controls.StackPanel();
                // The teaser image is chosen by a case-insensitive id prefix. Ids with neither
                // prefix get no image.
                var teaserAsset = p.Id.StartsWith("event.xmas", StringComparison.OrdinalIgnoreCase)
                    ? "festival_xmas_teaser.jpg"
                    : p.Id.StartsWith("event.cny", StringComparison.OrdinalIgnoreCase)
                        ? "festival_cny_teaser.jpg"
                        : null;
                // The teaser is added only when the asset actually loads. Otherwise the card
                // starts directly with the title row.
                if (teaserAsset is not null && TrayIconRenderer.LoadAssetImage(teaserAsset) is { } teaserImage)
                {
                    var teaserView = new System.Windows.Controls.Image
                    {
                        Source = teaserImage,
                        Stretch = Stretch.UniformToFill,
                    };
                    System.Windows.Media.RenderOptions.SetBitmapScalingMode(
                        teaserView,
                        System.Windows.Media.BitmapScalingMode.HighQuality
                    );
                    var teaserClip = new System.Windows.Controls.Border
                    {
                        CornerRadius = new CornerRadius(14),
                        ClipToBounds = true,
                        Margin = new Thickness(0, 0, 0, 10),
                        Child = teaserView,
                    };
                    // `CornerRadius` does not clip a Border's child, and `ClipToBounds` clips only
                    // to a square rectangle. A rounded clip with the same 14 radius is therefore
                    // rebuilt on every resize. Zero-sized passes are skipped so no empty geometry
                    // is created.
                    teaserClip.SizeChanged += (sender, _) =>
                    {
                        if (sender is System.Windows.Controls.Border border
                            && border.ActualWidth > 0
                            && border.ActualHeight > 0)
                        {
                            border.Clip = new RectangleGeometry(
                                new Rect(0, 0, border.ActualWidth, border.ActualHeight),
                                14,
                                14
                            );
                        }
                    };
                    stack.Children.Add(teaserClip);
                }
                // The badge is docked right and added before the title stack, so `LastChildFill`
                // gives the title stack the remaining width.
                var titleRow = new System.Windows.Controls.DockPanel { LastChildFill = true };
                var statusBadge = new System.Windows.Controls.Border
                {
                    Background = Calm,
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(10, 4, 10, 4),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(8, 0, 0, 0),
                    Child = Text(FishEventFormatting.LocalizedStatusLabel(p), 11.5, FontWeights.Bold, Ink),
                };
                System.Windows.Controls.DockPanel.SetDock(statusBadge, System.Windows.Controls.Dock.Right);
                titleRow.Children.Add(statusBadge);

                var titleStack = new System.Windows.Controls.StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Top,
                };
                titleStack.Children.Add(Text(FishEventFormatting.LocalizedTitle(p), 14, FontWeights.Bold, Ink));
                var dateRange = p.DateRangeLabel;
                // The date and reward lines are added only when their text is non-empty, so cards
                // without them stay compact.
                if (dateRange is not null && dateRange.Length > 0)
                {
                    var dateText = Text(dateRange, 11.5, FontWeights.Normal, Ink2);
                    dateText.Margin = new Thickness(0, 3, 0, 0);
                    titleStack.Children.Add(dateText);
                }
                var reward = FishEventFormatting.LocalizedRewardSummary(p);
                if (reward is not null && reward.Length > 0)
                {
                    var rewardText = Text(WinL10n.Format("event.rewardPrefix", reward), 11.5, FontWeights.Normal, Ink2);
                    rewardText.Margin = new Thickness(0, 2, 0, 0);
                    titleStack.Children.Add(rewardText);
                }
                titleRow.Children.Add(titleStack);
                stack.Children.Add(titleRow);
                var ruleText = Text(WinL10n.Get("event.activeDayRule"), 11.5, FontWeights.Normal, Ink2);
                ruleText.TextWrapping = TextWrapping.Wrap;
                ruleText.Margin = new Thickness(0, 6, 0, 0);
                stack.Children.Add(ruleText);
                card.Child = stack;
                festivalGrid.Children.Add(card);
            }

            // Returning here keeps the empty-state text out once any event card has been built.
            _detailStack.Children.Add(festivalGrid);
            return;
        }

        var emptyStack = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        var lead = Text(WinL10n.Get("den.festivalEmptyLead"), 14.5, FontWeights.Bold, Ink);
        lead.Margin = new Thickness(0, 0, 0, 6);
        var desc = Text(WinL10n.Get("den.festivalEmptyDesc"), 12.5, FontWeights.Normal, Ink2);
        desc.TextWrapping = TextWrapping.Wrap;
        emptyStack.Children.Add(lead);
        emptyStack.Children.Add(desc);
        _detailStack.Children.Add(emptyStack);
    }

    /// <summary>
    /// Lists every catalog wand as a shelf card. Clicking a locked wand opens a purchase selection
    /// or a notice; clicking an unlocked one equips it.
    /// </summary>
    private void BuildWandsShelf(DenResponsiveMetrics m)
    {
        var wrap = NewShelfWrap();
        foreach (var wand in DesktopCatalog.Wands)
        {
            // Unlock status comes from Pro status and owned items, with the last flag passed as
            // false.
            var unlocked = DesktopCatalog.IsPropUnlocked(
                wand.Id,
                _snap.IsPro,
                _snap.OwnedItems,
                false
            );
            // A wand counts as in use only when it is unlocked and matches the saved `WandId`. A
            // saved id for a wand that is now locked shows as not in use.
            var using_ = unlocked && _prefs.WandId == wand.Id;
            var wandName = DesktopCatalog.LocalizedWandName(wand.Id);
            var fishItemId = FishCatalogDefaults.CanonicalPropItemId(wand.Id);
            // The shop item is looked up only for locked wands. Unlocked wands keep it null, which
            // also removes the price passed to `ShelfCard`.
            FishCatalogItem? fishItem = unlocked ? null : FindAvailableFishItem(fishItemId);
            // The state label is checked in priority order: free default, then unlocked, then a
            // price with the Pro note when a shop item exists, otherwise Pro only.
            var state = DesktopCatalog.IsPropFreeDefault(wand.Id) ? WinL10n.Get("common.freeDefault")
                : unlocked ? WinL10n.Get("common.unlocked")
                : fishItem is { } si ? WinL10n.Format("fish.subPriceAndPro", si.Price) : WinL10n.Get("common.proOnly");
            // The badge shows "in use" for the equipped wand and nothing for other unlocked wands.
            // A locked wand with a shop item also gets no badge because its price is passed
            // separately; a locked wand without one gets the Pro badge.
            var badge = using_ ? WinL10n.Get("common.inUse")
                : unlocked ? null
                : fishItem is not null ? null : WinL10n.Get("common.proBadge");
            wrap.Children.Add(
                ShelfCard(
                    wandName,
                    state,
                    using_,
                    unlocked,
                    badge,
                    TrayIconRenderer.LoadPropImage(wand.AssetFile),
                    m,
                    () =>
                    {
                        // A locked wand with a shop item becomes the locked selection for the
                        // redeem flow. Without a shop item the selection is cleared and a notice
                        // is shown instead. Both paths reset redeem feedback and rebuild, without
                        // touching prefs.
                        if (!unlocked)
                        {
                            if (fishItem is not null)
                            {
                                _lockedSelection = new LockedSelection(fishItemId, wandName, null, "wand", wand.Id);
                                _redeemFeedback = null;
                                _redeemFeedbackPositive = false;
                                _lockedNotice = null;
                            }
                            else
                            {
                                _lockedSelection = null;
                                _redeemFeedback = null;
                                _redeemFeedbackPositive = false;
                                _lockedNotice = WinL10n.Format("den.treeLockedNotice", wandName);
                            }
                            RebuildAll();
                            return;
                        }

                        // Equipping clears any pending locked selection first, so the redeem area
                        // does not linger after a successful switch.
                        ClearLockedSelection();
                        _prefs.WandId = wand.Id;
                        _prefs.Save(_prefsPath);
                        _previewLine = WinL10n.Format("den.wandSwitched", wandName);
                        PropsChanged?.Invoke();
                        RebuildAll();
                    },
                    null,
                    fishItem?.Price,
                    null
                )
            );
        }

        _detailStack.Children.Add(wrap);
    }

    /// <summary>
    /// The threshold has a floor of 15 minutes. A threshold of 10 still needs 15 sedentary minutes,
    /// while a threshold of 30 needs 30.
    /// </summary>
    private bool IsTodaySedentaryActive =>
        _snap.SedentaryMinutes >= Math.Max(15, _snap.SedentaryThreshold);

    private void BuildTodaySection()
    {
        var sedActive = IsTodaySedentaryActive;
        // Focus is forced to Stand only on the transition from inactive to active. While sitting
        // stays active, a focus the user chose on a later click is not overridden.
        if (sedActive && !_wasSedentaryActive)
        {
            _todayFocus = TodayFocus.Stand;
            _animateNextTodayUnfold = true;
        }
        _wasSedentaryActive = sedActive;

        // With no focus, three equal tiles are shown in columns 0, 2 and 4, with 12px gutter
        // columns between them.
        if (_todayFocus is null)
        {
            var defaultGrid = new System.Windows.Controls.Grid();
            defaultGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            defaultGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(12) });
            defaultGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            defaultGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(12) });
            defaultGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var stretchTile = TodayDefaultTile(TodayFocus.Stretch, sedActive);
            var waterTile = TodayDefaultTile(TodayFocus.Water, sedActive);
            var standTile = TodayDefaultTile(TodayFocus.Stand, sedActive);
            System.Windows.Controls.Grid.SetColumn(stretchTile, 0);
            System.Windows.Controls.Grid.SetColumn(waterTile, 2);
            System.Windows.Controls.Grid.SetColumn(standTile, 4);
            defaultGrid.Children.Add(stretchTile);
            defaultGrid.Children.Add(waterTile);
            defaultGrid.Children.Add(standTile);
            _detailStack.Children.Add(defaultGrid);

            // Both layouts end with the same summary line and the optional near-cap hint.
            var footer = Text(FormatTodayFishSummary(), 12.5, FontWeights.SemiBold, Ink2);
            footer.TextWrapping = TextWrapping.Wrap;
            footer.Margin = new Thickness(2, 12, 2, 0);
            _detailStack.Children.Add(footer);
            AppendNearCapHintIfNeeded();
            return;
        }

        var focus = _todayFocus.Value;
        // Collects the non-focused tabs in a fixed Stretch, Water, Stand order; for example, focus
        // Water gives [Stretch, Stand]. The two pills below index `others[0]` and `others[1]`.
        var others = new List<TodayFocus>(2);
        if (focus != TodayFocus.Stretch) others.Add(TodayFocus.Stretch);
        if (focus != TodayFocus.Water) others.Add(TodayFocus.Water);
        if (focus != TodayFocus.Stand) others.Add(TodayFocus.Stand);

        var topRow = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 12) };
        topRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(10) });
        topRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var leftPill = TodayTopPill(others[0], sedActive);
        var rightPill = TodayTopPill(others[1], sedActive);
        System.Windows.Controls.Grid.SetColumn(leftPill, 0);
        System.Windows.Controls.Grid.SetColumn(rightPill, 2);
        topRow.Children.Add(leftPill);
        topRow.Children.Add(rightPill);
        _detailStack.Children.Add(topRow);

        // The flash colour overrides every focus. Stand uses purple only while sitting is active,
        // and yellow otherwise.
        Brush accent = _todayFlashing
            ? DoneGreen
            : focus switch
            {
                TodayFocus.Stretch => StretchPink,
                TodayFocus.Water => WaterBlue,
                TodayFocus.Stand when sedActive => SitPurple,
                _ => TodayYellow,
            };

        var cardStack = new System.Windows.Controls.StackPanel();
        switch (focus)
        {
            case TodayFocus.Water:
                BuildTodayWaterCard(cardStack);
                break;
            case TodayFocus.Stretch:
                BuildTodayStretchCard(cardStack);
                break;
            case TodayFocus.Stand:
                BuildTodayStandCard(cardStack, sedActive);
                break;
        }

        var unifiedCard = new System.Windows.Controls.Border
        {
            Background = accent,
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(20),
            Child = cardStack,
        };
        _detailStack.Children.Add(unifiedCard);

        // The unfold flag is consumed once per request, and it is cleared even when system
        // client-area animation is off, so the animation never fires on a later rebuild.
        if (_animateNextTodayUnfold)
        {
            _animateNextTodayUnfold = false;
            if (SystemParameters.ClientAreaAnimation)
            {
                PlayUnfoldAnimation(unifiedCard);
            }
        }

        var bottomSummary = Text(FormatTodayFishSummary(), 12.5, FontWeights.SemiBold, Ink2);
        bottomSummary.TextWrapping = TextWrapping.Wrap;
        bottomSummary.Margin = new Thickness(2, 12, 2, 0);
        _detailStack.Children.Add(bottomSummary);
        AppendNearCapHintIfNeeded();
    }

    /// <summary>
    /// The Pro and free variants use different format keys with the same arguments: next reminder
    /// line, fish awarded today, and the daily cap.
    /// </summary>
    private string FormatTodayFishSummary() =>
        _snap.IsPro
            ? WinL10n.Format("today.summaryLineProCap", _snap.NextReminderLine, _snap.Fish.TodayAwarded, _snap.Fish.TodayCap)
            : WinL10n.Format("today.summaryLineCap", _snap.NextReminderLine, _snap.Fish.TodayAwarded, _snap.Fish.TodayCap);

    private void AppendNearCapHintIfNeeded()
    {
        // The hint appears only when the snapshot asks for it, the user is not Pro, and fish
        // earning is not paused.
        if (!_snap.ShowFreeNearCapHint || _snap.IsPro || _snap.Fish.Paused)
        {
            return;
        }

        // Records that the hint was seen, so the upgrade click can flush that fact before
        // requesting the Pro store.
        _sawFreeNearCapHint = true;
        var row = new System.Windows.Controls.DockPanel();
        var upgradeButton = PillButton(WinL10n.Get("tray.openPro"), Calm, Ink, () =>
        {
            FlushFreeNearCapHintIfSeen();
            OpenProStoreRequested?.Invoke();
        }, 28).Item1;
        // Docking the button right before adding the text lets the wrapping hint fill the
        // remaining width.
        System.Windows.Controls.DockPanel.SetDock(upgradeButton, System.Windows.Controls.Dock.Right);
        row.Children.Add(upgradeButton);
        var hint = Text(WinL10n.Get("fish.nearCapHint"), 12, FontWeights.SemiBold, Ink2);
        hint.TextWrapping = TextWrapping.Wrap;
        hint.VerticalAlignment = VerticalAlignment.Center;
        hint.Margin = new Thickness(0, 0, 10, 0);
        row.Children.Add(hint);
        var card = new System.Windows.Controls.Border
        {
            Background = PillFill,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 10, 0, 0),
            Child = row,
        };
        _detailStack.Children.Add(card);
    }

    /// <summary>
    /// Builds one clickable summary tile for a Today tab. Clicking it makes that tab the focused
    /// card.
    /// </summary>
    private System.Windows.Controls.Border TodayDefaultTile(TodayFocus tab, bool isSed)
    {
        var ozUnit = _prefs.UseOzUnit;
        Brush accent;
        string title, numberText, unitText, sub;
        switch (tab)
        {
            case TodayFocus.Stretch:
                accent = StretchPink;
                title = WinL10n.Get("today.stretch");
                // `Item2` of `Today` is shown as the stretch count, and `Item1` is used by the
                // stand tile below.
                numberText = _snap.Today.Item2.ToString();
                unitText = WinL10n.Get("common.setUnit");
                sub = WinL10n.Get("today.stretchSub");
                break;
            case TodayFocus.Water:
                // Only the water tile reflects `_todayFlashing` in its default view.
                accent = _todayFlashing ? DoneGreen : WaterBlue;
                title = WinL10n.Get("panel.water");
                numberText = WaterVolume.NumberText(_snap.TodayWaterMl, ozUnit);
                unitText = "/" + WaterVolume.Formatted(_snap.DrinkGoalMl, ozUnit);
                sub = WinL10n.Get("today.waterSub");
                break;
            // While sitting is active, the Stand tile shows sedentary minutes instead of stand
            // progress. The default branch covers Stand otherwise.
            case TodayFocus.Stand when isSed:
                accent = SitPurple;
                title = WinL10n.Get("today.sedentaryTitle");
                numberText = _snap.SedentaryMinutes.ToString();
                unitText = WinL10n.Get("common.minUnit");
                sub = WinL10n.Get("today.sedentarySub");
                break;
            default:
                accent = TodayYellow;
                title = WinL10n.Get("panel.stand");
                numberText = _snap.Today.Item1.ToString();
                unitText = WinL10n.Format("common.hrRatio", _snap.StandGoal);
                sub = WinL10n.Get(
                    _snap.IsPaired ? "today.standSyncedSub" : "today.standLocalSub"
                );
                break;
        }

        var stack = new System.Windows.Controls.StackPanel();
        stack.Children.Add(Text(title, 12, FontWeights.Bold, Ink2));
        var unitRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        unitRow.VerticalAlignment = VerticalAlignment.Bottom;
        unitRow.Margin = new Thickness(0, 6, 0, 6);
        // Long numbers use a smaller font: "1500" has four characters and gets 24, while "750"
        // gets 30.
        unitRow.Children.Add(Text(numberText, numberText.Length >= 4 ? 24 : 30, FontWeights.Heavy, Ink));
        var tz = Text(unitText, 12, FontWeights.SemiBold, Ink2);
        tz.Margin = new Thickness(3, 0, 0, 5);
        tz.VerticalAlignment = VerticalAlignment.Bottom;
        unitRow.Children.Add(tz);
        stack.Children.Add(unitRow);
        stack.Children.Add(Text(sub, 11.5, FontWeights.SemiBold, Ink2));

        var tile = new System.Windows.Controls.Border
        {
            Background = accent,
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(16, 14, 16, 14),
            MinHeight = 104,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = stack,
        };
        // Clicking a tile focuses its tab and requests the unfold animation before rebuilding, so
        // the next `BuildTodaySection` pass plays it.
        tile.MouseLeftButtonUp += (_, _) =>
        {
            _todayFocus = tab;
            _animateNextTodayUnfold = true;
            RebuildAll();
        };
        return tile;
    }
}
