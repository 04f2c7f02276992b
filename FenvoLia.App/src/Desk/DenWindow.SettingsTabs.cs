/*
 * Builds the settings area of the desk window: an update card that changes with the app update
 * state, a sticky header holding the title and tab bar, and a switch to the builder for the
 * selected tab. RebuildSettingsStickyHeader measures the title and both tab bar sizes at natural
 * width and caches the widths in fields. It then asks DesktopWindowLayout for a header mode that
 * fits the estimated content width. UpdateSettingsStickyHeaderForCurrentWidth reuses those cached
 * widths and rebuilds the header only when the mode changes. The sticky divider's look follows a
 * scrolled flag kept in _isSettingsContentScrolled, and tab clicks set _settingsTab, call
 * RebuildAll and scroll back to the top.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using FenvoLia.App.Platform;
using FenvoLia.Core.Desk;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Settings;

namespace FenvoLia.App.Desk;

internal sealed partial class DenWindow
{
    /// <summary>
    /// Chooses one of four layouts from the update state: an available-update card with badge and
    /// actions, a downloading card, a ready-to-restart card, or a plain settings row with a check
    /// button.
    /// </summary>
    private System.Windows.UIElement BuildUpdateSettingsCard()
    {
        // With no status in the snapshot, this Idle default falls through to the plain settings
        // row at the end.
        var u = _snap.UpdateStatus ?? new AppUpdateStatus(AppUpdateStateKind.Idle, null, null, null, null, false, null);
        // ToString(3) keeps major.minor.build, and "1.0.0" is used when the assembly has no
        // version.
        var version = typeof(DenWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        var red = Hex(226, 82, 65);
        // An Available state counts only when it has a target version; with a blank target it
        // skips every card and reaches the switch's default branch.
        if (u.Kind == AppUpdateStateKind.Available && !string.IsNullOrWhiteSpace(u.TargetVersion))
        {
            // Muted means the user dismissed exactly this version, compared case-insensitively,
            // and a forced update is never muted. For example, with dismissed "2.1.0", target
            // "2.1.0" and not forced, the badge turns grey, the card uses PillFill and no Later
            // button appears.
            var muted = !u.ForceUpdate && string.Equals(
                _prefs.DismissedUpdateVersion, u.TargetVersion, StringComparison.OrdinalIgnoreCase);
            var card = new DockPanel();
            var curLab = Text(WinL10n.Format("update.currentLabel", version), 11.5, FontWeights.SemiBold, Ink2);
            curLab.VerticalAlignment = VerticalAlignment.Center;
            curLab.Margin = new Thickness(8, 0, 0, 0);
            // The right-docked label is added before the header because DockPanel docks children
            // in order and the last child fills whatever width is left.
            DockPanel.SetDock(curLab, Dock.Right);
            card.Children.Add(curLab);

            var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            header.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(Text(WinL10n.Format("update.availableTitle", u.TargetVersion), 14, FontWeights.Bold, Ink));
            var badge = Capsule(
                new Border
                {
                    Background = muted ? PillFill : red,
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = Text(
                        WinL10n.Get(muted ? "update.badgeMuted" : "update.badgeNew"),
                        10.5,
                        FontWeights.Bold,
                        muted ? Ink2 : OnInk)
                }, 10);
            header.Children.Add(badge);
            card.Children.Add(header);
            var sub = Text(
                string.IsNullOrWhiteSpace(u.Summary) ? WinL10n.Get("update.stripDefaultSub") : u.Summary,
                12,
                FontWeights.Normal,
                Ink2);
            sub.TextWrapping = TextWrapping.Wrap;
            sub.Margin = new Thickness(0, 4, 0, 0);
            var row = new DockPanel();
            row.Margin = new Thickness(0, 10, 0, 0);
            // Later is offered only for an update that is neither muted nor forced, and it just
            // raises DismissUpdateRequested.
            if (!muted && !u.ForceUpdate)
            {
                var later = BareButton(
                    Text(WinL10n.Get("update.actionLater"), 12, FontWeights.SemiBold, Ink2),
                    WinL10n.Get("update.actionLater"),
                    () => DismissUpdateRequested?.Invoke());
                later.VerticalAlignment = VerticalAlignment.Center;
                later.Margin = new Thickness(8, 0, 0, 0);
                // Docked right and added before leftBtns, so the download and changelog buttons
                // take the remaining width on the left.
                DockPanel.SetDock(later, Dock.Right);
                row.Children.Add(later);
            }
            var leftBtns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            leftBtns.VerticalAlignment = VerticalAlignment.Center;
            // Only the Button from PillButton's result is kept, so its margin can be set and it
            // can be added to the panel.
            var download = PillButton(
                WinL10n.Get("update.actionDownload"), Cocoa, OnInk,
                () => PrimaryUpdateRequested?.Invoke(), 32).Button;
            download.Margin = new Thickness(0, 0, 10, 0);
            leftBtns.Children.Add(download);
            var changelogText = Text(WinL10n.Get("update.actionChangelog"), 12, FontWeights.Bold, Ink);
            changelogText.TextDecorations = TextDecorations.Underline;
            var changelog = BareButton(
                changelogText,
                WinL10n.Get("update.actionChangelog"),
                () => OpenReleaseNotesRequested?.Invoke());
            changelog.VerticalAlignment = VerticalAlignment.Center;
            leftBtns.Children.Add(changelog);
            row.Children.Add(leftBtns);
            var wrap = new StackPanel();
            wrap.Children.Add(card);
            wrap.Children.Add(sub);
            wrap.Children.Add(row);
            // A fresh update gets the TodayYellow background, and a muted one gets the quieter
            // PillFill.
            return new Border
            {
                Background = muted ? PillFill : TodayYellow,
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 6),
                Child = wrap
            };
        }

        if (u.Kind == AppUpdateStateKind.Downloading)
        {
            var card = new DockPanel();
            var pctPill = Capsule(
                new Border
                {
                    Background = Calm,
                    Padding = new Thickness(12, 5, 12, 5),
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = Text(WinL10n.Get("update.downloadingTag"), 11.5, FontWeights.Bold, Ink2)
                }, 12);
            DockPanel.SetDock(pctPill, Dock.Right);
            card.Children.Add(pctPill);
            // A missing percentage is shown as 0, and a missing target version as an empty string
            // in the line below.
            var pct = u.DownloadPercent ?? 0;
            var lbl = new StackPanel();
            lbl.VerticalAlignment = VerticalAlignment.Center;
            lbl.Children.Add(Text(
                WinL10n.Format("update.downloadingPct", u.TargetVersion ?? "", pct),
                13.5,
                FontWeights.Bold,
                Ink));
            var subText = Text(WinL10n.Get("update.downloadingSub"), 11.5, FontWeights.Normal, Ink2);
            subText.TextWrapping = TextWrapping.Wrap;
            lbl.Children.Add(subText);
            card.Children.Add(lbl);
            return new Border
            {
                Background = PillFill,
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 6),
                Child = card
            };
        }

        // When the update is ready, the restart button raises ApplyUpdateRequested, and it is
        // docked right ahead of the label for the same fill reason as above.
        if (u.Kind == AppUpdateStateKind.ReadyToRestart)
        {
            var card = new DockPanel();
            var restart = PillButton(
                WinL10n.Get("update.actionRestart"), Cocoa, OnInk,
                () => ApplyUpdateRequested?.Invoke(), 34).Button;
            restart.Margin = new Thickness(10, 0, 0, 0);
            DockPanel.SetDock(restart, Dock.Right);
            card.Children.Add(restart);
            var lbl = new StackPanel();
            lbl.VerticalAlignment = VerticalAlignment.Center;
            lbl.Children.Add(Text(
                WinL10n.Format("update.readyTitle", u.TargetVersion ?? ""),
                14,
                FontWeights.Bold,
                Ink));
            var sub = Text(WinL10n.Get("update.readySub"), 12, FontWeights.Normal, Ink2);
            sub.TextWrapping = TextWrapping.Wrap;
            lbl.Children.Add(sub);
            card.Children.Add(lbl);
            return new Border
            {
                Background = DoneGreen,
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 6),
                Child = card
            };
        }

        // Checking, UpToDate and Error each get their own subtitle. Idle and any other state,
        // including Available with a blank target, show the current version followed by the idle
        // text.
        var sub2 = u.Kind switch
        {
            AppUpdateStateKind.Checking => WinL10n.Get("settings.updatesSubChecking"),
            AppUpdateStateKind.UpToDate => WinL10n.Get("settings.updatesSubUpToDate"),
            AppUpdateStateKind.Error => WinL10n.Get("settings.updatesSubError"),
            _ => WinL10n.Format("update.currentLabel", version) + " · " + WinL10n.Get("settings.updatesSubIdle")
        };
        var checking = u.Kind == AppUpdateStateKind.Checking;
        var check = PillButton(
            WinL10n.Get("settings.checkUpdates"),
            PillFill,
            Ink,
            () => CheckUpdatesRequested?.Invoke(),
            32).Button;
        // The check button is disabled while a check runs and dimmed to 0.45, so no second check
        // can start from here.
        check.IsEnabled = !checking;
        check.Opacity = check.IsEnabled ? 1.0 : 0.45;
        return SettingsRow(WinL10n.Get("settings.updates"), sub2, check);
    }

    private static TextBlock CreateSettingsHeaderTitle()
    {
        var title = Text(WinL10n.Get("den.catSettings"), 20, FontWeights.Heavy, Ink);
        title.TextWrapping = TextWrapping.NoWrap;
        title.VerticalAlignment = VerticalAlignment.Center;
        return title;
    }

    /// <summary>
    /// Measuring with infinite space makes DesiredSize the element's natural width, rounded up to a
    /// whole pixel; 187.3 becomes 188.
    /// </summary>
    private static double MeasureUnconstrainedWidth(UIElement element)
    {
        element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Math.Ceiling(element.DesiredSize.Width);
    }

    private double EstimateSettingsHeaderContentWidth(DenResponsiveMetrics? metrics = null)
    {
        // Once the host is laid out wider than 44, its width minus 42 is used, floored at 120. A
        // 600 host gives 558, and a 100 host gives 120.
        if (_settingsStickyHost.ActualWidth > 44)
        {
            return Math.Max(120.0, _settingsStickyHost.ActualWidth - 42.0);
        }

        // Before layout, the window's ActualWidth, then Width, then 980 by 720 stand in. The
        // sidebar width plus 17 is subtracted (floor 320), then 42 (floor 120); a 980 page with a
        // 240 sidebar gives 723, then 681.
        var pageWidth = ActualWidth > 0 ? ActualWidth : Width > 0 ? Width : 980.0;
        var pageHeight = ActualHeight > 0 ? ActualHeight : Height > 0 ? Height : 720.0;
        var m = metrics ?? DesktopWindowLayout.ComputeMetrics(pageWidth, pageHeight);
        var detailScrollWidth = Math.Max(320.0, pageWidth - m.SidebarWidth - 1.0 - 16.0);
        return Math.Max(120.0, detailScrollWidth - 42.0);
    }

    /// <summary>
    /// Builds both tab bar sizes only to measure them, then hands both to ApplySettingsStickyHeader
    /// so neither is built again there.
    /// </summary>
    private void RebuildSettingsStickyHeader(DenResponsiveMetrics? metrics = null)
    {
        var titleTb = CreateSettingsHeaderTitle();
        var regularTabBar = BuildSettingsTabBar();
        var compactTabBar = BuildSettingsTabBar(compact: true);
        _settingsHeaderTitleWidth = MeasureUnconstrainedWidth(titleTb);
        _settingsHeaderRegularTabsWidth = MeasureUnconstrainedWidth(regularTabBar);
        _settingsHeaderCompactTabsWidth = MeasureUnconstrainedWidth(compactTabBar);

        var mode = DesktopWindowLayout.ResolveSettingsHeaderMode(
            EstimateSettingsHeaderContentWidth(metrics),
            _settingsHeaderTitleWidth,
            _settingsHeaderRegularTabsWidth,
            _settingsHeaderCompactTabsWidth);
        ApplySettingsStickyHeader(mode, titleTb, regularTabBar, compactTabBar);
    }

    private void UpdateSettingsStickyHeaderForCurrentWidth()
    {
        // Nothing is done while the settings page or its sticky host isn't showing.
        if (_category != DesktopDenCategory.Settings || _settingsStickyHost.Visibility != Visibility.Visible)
        {
            return;
        }

        // Zero widths mean RebuildSettingsStickyHeader hasn't measured yet, so there is nothing to
        // compare against.
        if (_settingsHeaderTitleWidth <= 0 || _settingsHeaderRegularTabsWidth <= 0)
        {
            return;
        }

        var mode = DesktopWindowLayout.ResolveSettingsHeaderMode(
            EstimateSettingsHeaderContentWidth(),
            _settingsHeaderTitleWidth,
            _settingsHeaderRegularTabsWidth,
            _settingsHeaderCompactTabsWidth);
        // An unchanged mode keeps the current header, so repeated width updates don't rebuild the
        // tree.
        if (_settingsHeaderMode == mode)
        {
            return;
        }

        var titleTb = CreateSettingsHeaderTitle();
        // The two regular modes use the regular tab bar, the other modes the compact one. Only the
        // bar the mode needs is built here, and the other argument is passed as null.
        var usesRegularTabs = mode is SettingsStickyHeaderMode.SingleRowRegular or SettingsStickyHeaderMode.TwoRowRegular;
        var tabBar = BuildSettingsTabBar(compact: !usesRegularTabs);
        ApplySettingsStickyHeader(mode, titleTb, usesRegularTabs ? tabBar : null, usesRegularTabs ? null : tabBar);
    }

    private void ApplySettingsStickyHeader(
        SettingsStickyHeaderMode mode,
        TextBlock titleTb,
        Border? regularTabBar,
        Border? compactTabBar)
    {
        // Stored here so UpdateSettingsStickyHeaderForCurrentWidth can tell whether a later width
        // needs a new layout.
        _settingsHeaderMode = mode;
        var useCompactTabs = mode is SettingsStickyHeaderMode.SingleRowCompact
            or SettingsStickyHeaderMode.TwoRowCompact
            or SettingsStickyHeaderMode.TwoRowCompactScrollable;
        var activeTabBar = useCompactTabs
            ? compactTabBar
            : regularTabBar;
        // The needed bar is null when the caller passed only the other size, so it is built here
        // at the right size.
        if (activeTabBar == null)
        {
            activeTabBar = BuildSettingsTabBar(compact: useCompactTabs);
        }

        UIElement header;
        // Single-row modes use three columns: title at auto width, a star spacer with a minimum
        // gap of 8 or 12, and the tab bar right-aligned.
        if (mode is SettingsStickyHeaderMode.SingleRowRegular or SettingsStickyHeaderMode.SingleRowCompact)
        {
            var inlineGrid = new Grid();
            inlineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inlineGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
                MinWidth = useCompactTabs ? 8 : 12
            });
            inlineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            titleTb.HorizontalAlignment = HorizontalAlignment.Left;
            titleTb.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(titleTb, 0);
            inlineGrid.Children.Add(titleTb);

            activeTabBar.HorizontalAlignment = HorizontalAlignment.Right;
            activeTabBar.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(activeTabBar, 2);
            inlineGrid.Children.Add(activeTabBar);

            header = inlineGrid;
        }
        else
        {
            var wrappedHeader = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            titleTb.HorizontalAlignment = HorizontalAlignment.Left;
            titleTb.Margin = new Thickness(0, 0, 0, 10);
            wrappedHeader.Children.Add(titleTb);
            activeTabBar.HorizontalAlignment = HorizontalAlignment.Left;
            // Only the scrollable two-row mode wraps the bar in a horizontal ScrollViewer, so a
            // bar wider than the space can scroll rather than be clipped.
            if (mode == SettingsStickyHeaderMode.TwoRowCompactScrollable)
            {
                wrappedHeader.Children.Add(new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = activeTabBar
                });
            }
            else
            {
                wrappedHeader.Children.Add(activeTabBar);
            }

            header = wrappedHeader;
        }

        var inner = new Border
        {
            Background = Calm,
            Padding = new Thickness(20, 20, 20, 14),
            Child = header
        };
        // Each rebuild makes a new divider and replaces the field, so UpdateSettingsStickyDivider
        // always styles the one now in the tree.
        _settingsStickyDivider = new Rectangle
        {
            Height = 1.5,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var wrapper = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
            Background = Calm
        };
        wrapper.Children.Add(inner);
        wrapper.Children.Add(_settingsStickyDivider);
        _settingsStickyHost.Child = wrapper;
        // Forcing styles the new divider even when the scrolled flag hasn't changed; an offset
        // above 2 counts as scrolled.
        UpdateSettingsStickyDivider(_detailScroll.VerticalOffset > 2, force: true);
    }

    /// <summary>
    /// Skips when the state is unchanged unless forced. The flag is recorded even before a divider
    /// exists. Scrolled shows a full-width Ink line at 0.24 opacity; at the top, a Hairline line is
    /// inset 20 on each side.
    /// </summary>
    private void UpdateSettingsStickyDivider(bool scrolled, bool force = false)
    {
        if (!force && _isSettingsContentScrolled == scrolled)
        {
            return;
        }
        _isSettingsContentScrolled = scrolled;
        if (_settingsStickyDivider is null)
        {
            return;
        }
        _settingsStickyDivider.Fill = scrolled ? Ink : Hairline;
        _settingsStickyDivider.Opacity = scrolled ? 0.24 : 1.0;
        _settingsStickyDivider.Margin = scrolled
            ? new Thickness(0)
            : new Thickness(20, 0, 20, 0);
    }

    /// <summary>
    /// Resets the scroll and marks the divider unscrolled in the same step.
    /// </summary>
    private void ScrollDetailToTop()
    {
        _detailScroll.ScrollToTop();
        UpdateSettingsStickyDivider(false, force: true);
    }

    private System.Windows.Controls.Border BuildSettingsTabBar(bool compact = false)
    {
        var bar = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        bar.VerticalAlignment = VerticalAlignment.Center;
        // The red dot on the More tab depends on AppUpdater's unread check of the update status
        // against the dismissed version.
        var hasUnread = FenvoLia.App.Platform.AppUpdater.HasUnreadBadge(_snap.UpdateStatus, _prefs.DismissedUpdateVersion);
        var tabs = new[]
        {
            (DenWindow.SettingsTab.Desk, "settings.tabDesk"),
            (DenWindow.SettingsTab.Care, "settings.tabCare"),
            (DenWindow.SettingsTab.SyncPro, "settings.tabSyncPro"),
            (DenWindow.SettingsTab.More, "settings.tabMore")
        };
        // The compact bar shrinks pill padding, gaps between tabs and gaps inside a tab, to fit
        // narrower headers.
        var pillHorizontalPadding = compact ? 8 : 12;
        var itemSpacing = compact ? 2 : 4;
        var contentSpacing = compact ? 4 : 5;

        for (var i = 0; i < tabs.Length; i++)
        {
            var (tab, key) = tabs[i];
            var active = _settingsTab == tab;
            // SyncPro, when not selected, is highlighted with a yellow pill and dark text. It
            // always carries a small dot, which turns OnInk when selected.
            var ready = tab == SettingsTab.SyncPro && !active;
            var avatarBadge = tab == SettingsTab.More && !active && hasUnread;
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.VerticalAlignment = VerticalAlignment.Center;
            if (tab == SettingsTab.SyncPro)
            {
                var dot = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = active ? OnInk : Ink,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, contentSpacing, 0)
                };
                content.Children.Add(dot);
            }
            var tabText = Text(WinL10n.Get(key), 12, FontWeights.Bold,
                active ? OnInk : ready ? Ink : Ink2);
            tabText.TextWrapping = TextWrapping.NoWrap;
            tabText.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(tabText);
            if (avatarBadge)
            {
                var red = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = Hex(226, 82, 65),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(contentSpacing, 0, 0, 0)
                };
                content.Children.Add(red);
            }
            var tabBg = new Border
            {
                Background = active ? Cocoa : ready ? TodayYellow : Brushes.Transparent,
                Padding = new Thickness(pillHorizontalPadding, 6,
                    pillHorizontalPadding, 6),
                Child = content
            };
            // Clicking the tab already shown only scrolls to the top. Another tab sets
            // _settingsTab, calls RebuildAll and then scrolls to the top.
            var btn = BareButton(Capsule(tabBg, 14), WinL10n.Get(key), () =>
            {
                if (_settingsTab == tab)
                {
                    ScrollDetailToTop();
                    return;
                }
                _settingsTab = tab;
                RebuildAll();
                ScrollDetailToTop();
            });
            // Only the last tab has no right margin, so spacing sits between tabs and not after
            // the final one.
            if (i < tabs.Length - 1)
            {
                btn.Margin = new Thickness(0, 0, itemSpacing, 0);
            }
            bar.Children.Add(btn);
        }

        // The whole row sits in a StageNote capsule with padding 3 when compact and 4 otherwise.
        var shell = new Border
        {
            Background = StageNote,
            Padding = new Thickness(compact ? 3 : 4)
        };
        shell.Child = bar;
        return Capsule(shell, 18);
    }

    /// <summary>
    /// Runs the builder for the selected tab; a value outside the four cases builds nothing.
    /// </summary>
    private void BuildSettingsSection()
    {
        switch (_settingsTab)
        {
            case SettingsTab.Desk:
                BuildSettingsDeskTab();
                break;
            case SettingsTab.Care:
                BuildSettingsCareTab();
                break;
            case SettingsTab.SyncPro:
                BuildSettingsSyncProTab();
                break;
            case SettingsTab.More:
                BuildSettingsMoreTab();
                break;
        }
    }
}
