/*
 * Builds the "today" part of the desk window: a colored summary pill per tab (stand or sedentary,
 * water, stretch) and an expanded card for the focused tab. Every control changes a window field
 * such as _todayFocus, _todayDrinkSourceId or _todayDrinkMl and then calls RebuildAll, so the view
 * is redrawn from state instead of being patched in place. Logging water, starting a stretch or
 * confirming a stand sets _previewLine and goes through TriggerTodayFlash, which sets a flag,
 * refreshes the header, rebuilds and restarts a timer. Work outside the window is handed off
 * through delegates and events such as DrinkLogged, StretchRequested and PauseHourRequested.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FenvoLia.Core.Reminders;
using L10n = FenvoLia.Core.L10n;

namespace FenvoLia.App.Desk;

internal sealed partial class DenWindow
{
    /// <summary>
    /// Returns one clickable summary pill whose color, title and value come from the tab switch.
    /// Clicking it focuses that tab and sets _animateNextTodayUnfold before rebuilding, so the card
    /// that opens can play its unfold animation.
    /// </summary>
    private Border TodayTopPill(TodayFocus tab, bool isSed)
    {
        var useOz = _prefs.UseOzUnit;
        // Arm order matters here. Stand with isSed must come before the discard arm, because the
        // default arm covers Stand without isSed and any other TodayFocus value, and shows stand
        // hours against StandGoal.
        var (color, title, value) = tab switch
        {
            TodayFocus.Stretch => (StretchPink, L10n.WinL10n.Get("today.stretch"), L10n.WinL10n.Format("common.setShort", _snap.Today.Stretches)),
            TodayFocus.Water => (WaterBlue, L10n.WinL10n.Get("panel.water"), $"{WaterVolume.NumberText(_snap.TodayWaterMl, useOz)}/{WaterVolume.Formatted(_snap.DrinkGoalMl, useOz)}"),
            TodayFocus.Stand when isSed => (SitPurple, L10n.WinL10n.Get("today.sedentaryTitle"), L10n.WinL10n.Format("common.minShort", _snap.SedentaryMinutes)),
            _ => (TodayYellow, L10n.WinL10n.Get("panel.stand"), L10n.WinL10n.Format("common.hrRatioFull", _snap.Today.Stands, _snap.StandGoal))
        };
        var row = new DockPanel();
        var l = Text(title, 12, FontWeights.Bold, Ink2);
        l.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(l, Dock.Left);
        row.Children.Add(l);
        var r = Text(value, 14, FontWeights.Heavy, Ink);
        r.HorizontalAlignment = HorizontalAlignment.Right;
        r.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(r, Dock.Right);
        row.Children.Add(r);
        var border = new Border { Background = color, CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 10, 14, 10), Cursor = Cursors.Hand, Child = row };
        // The handler captures tab, so each pill focuses its own tab even though all the pills
        // share this method.
        border.MouseLeftButtonUp += (_, _) => { _todayFocus = tab; _animateNextTodayUnfold = true; RebuildAll(); };
        return border;
    }

    /// <summary>
    /// Clearing _todayFocus to null and rebuilding closes whichever card is open and leaves only
    /// the pills.
    /// </summary>
    private Button TodayCollapseLink()
    {
        var label = L10n.WinL10n.Get("common.collapse");
        var txt = Text(label, 12, FontWeights.Bold, Ink2);
        txt.TextDecorations = TextDecorations.Underline;
        return BareButton(txt, label, () => { _todayFocus = null; RebuildAll(); });
    }

    /// <summary>
    /// Appends the water card to host: a header row, then a fixed left column with today's total
    /// against the goal and a right column with the source selector, the amount stepper and the log
    /// button.
    /// </summary>
    private void BuildTodayWaterCard(StackPanel host)
    {
        var current = DrinkSources.Resolve(_todayDrinkSourceId);
        // The source may change the amount that counts, so effectiveMl can differ from the chosen
        // _todayDrinkMl. It picks the log caption and is passed to DrinkLogged along with the raw
        // amount.
        var effectiveMl = current.EffectiveMl(_todayDrinkMl);
        var topRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var topLink = TodayCollapseLink();
        topLink.HorizontalAlignment = HorizontalAlignment.Right;
        // DockPanel lays out children in the order they are added, so the link goes in first to
        // claim the right edge. The hero label is added last and, with the panel's default
        // LastChildFill, takes the remaining width.
        DockPanel.SetDock(topLink, Dock.Right);
        topRow.Children.Add(topLink);
        var hero = Text(L10n.WinL10n.Get("today.waterToday"), 12, FontWeights.Bold, Ink2);
        DockPanel.SetDock(hero, Dock.Left);
        topRow.Children.Add(hero);
        host.Children.Add(topRow);

        var grid = new Grid();
        // Fixed 182-unit left column, a 16-unit gutter, then a star column that takes whatever
        // width is left.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(182) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var useOz = _prefs.UseOzUnit;
        var numText = WaterVolume.NumberText(_snap.TodayWaterMl, useOz);
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var amountLine = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        // Font size drops from 42 to 34 once the formatted text reaches four characters. For
        // example, "800" is drawn at 42 and "1250" at 34. The length is counted on the formatted
        // string, so any separator or decimal point counts toward the four.
        amountLine.Children.Add(Text(numText, numText.Length >= 4 ? 34 : 42, FontWeights.Heavy, Ink));
        var goalText = Text("/" + WaterVolume.Formatted(_snap.DrinkGoalMl, useOz), 13.5, FontWeights.Bold, Ink2);
        goalText.Margin = new Thickness(4, 0, 0, 7);
        goalText.VerticalAlignment = VerticalAlignment.Bottom;
        amountLine.Children.Add(goalText);
        left.Children.Add(amountLine);
        var hint = Text(L10n.WinL10n.Get("today.waterFactorHint"), 11.5, FontWeights.SemiBold, Ink2);
        hint.Margin = new Thickness(0, 4, 0, 0);
        left.Children.Add(hint);
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        // Source row fills the card's width: every source is the same
        // flexible column in one Grid.
        var sourceGrid = new Grid();
        // One star column per source gives every source the same width, whatever the source count.
        for (var i = 0; i < DrinkSourceList.Count; i++) sourceGrid.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < DrinkSourceList.Count; i++)
        {
            // src is declared inside the loop body, so each cell's lambda captures its own source
            // rather than the last one.
            var src = DrinkSourceList[i];
            // The highlight is chosen by comparing with the Id of the resolved source, not with
            // the raw _todayDrinkSourceId.
            var active = src.Id == current.Id;
            var capLabel = src.LocalizedLabel;
            var inner = Text(capLabel, 12, FontWeights.Bold, active ? OnInk : Ink);
            inner.HorizontalAlignment = HorizontalAlignment.Center;
            inner.VerticalAlignment = VerticalAlignment.Center;
            var pill = new Border { Background = active ? Cocoa : Brushes.Transparent, CornerRadius = new CornerRadius(14), Padding = new Thickness(4, 7, 4, 7), Child = inner };
            // Choosing a source resets the amount to that source's DefaultMl, which throws away
            // any amount set with the stepper.
            var cell = BareButton(pill, capLabel, () => { _todayDrinkSourceId = src.Id; _todayDrinkMl = src.DefaultMl; RebuildAll(); });
            // Stretching the content lets the pill fill its whole grid cell, so the highlight
            // spans the full column.
            cell.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(cell, i);
            sourceGrid.Children.Add(cell);
        }
        var sourceTrack = new Border { Background = Calm, CornerRadius = new CornerRadius(18), Padding = new Thickness(4), Margin = new Thickness(0, 0, 0, 10), Child = sourceGrid };

        var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(sourceTrack);

        var logGrid = new Grid();
        logGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        logGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        logGrid.ColumnDefinitions.Add(new ColumnDefinition());

        // The stepper reports -1 or +1. SteppedMl turns that into a new amount under the active
        // unit, and the rebuild then redraws both the stepper label and the log caption.
        var stepper = BuildTodayStepper(_todayDrinkMl, useOz, deltaSteps =>
        {
            _todayDrinkMl = WaterVolume.SteppedMl(_todayDrinkMl, deltaSteps, useOz);
            RebuildAll();
        });
        Grid.SetColumn(stepper, 0);
        logGrid.Children.Add(stepper);

        // When the source leaves the amount unchanged, the caption shows the chosen amount.
        // Otherwise a separate key shows the effective amount that will count.
        var logCta = PillButton(effectiveMl == _todayDrinkMl
            ? L10n.WinL10n.Format("today.logFormatted", WaterVolume.Formatted(_todayDrinkMl, useOz))
            : L10n.WinL10n.Format("today.logEffectiveFormatted", WaterVolume.Formatted(effectiveMl, useOz)),
            Cocoa, OnInk, () =>
            {
                var petLine = current.LocalizedPetLine;
                _previewLine = petLine;
                // Only one path fires. If a DrinkLogged handler is set, it gets the label, raw ml,
                // effective ml and pet line. If not, DrinkRequested is raised with no details.
                if (DrinkLogged is { } logged) logged(current.LocalizedLabel, _todayDrinkMl, effectiveMl, petLine);
                else DrinkRequested?.Invoke();
                TriggerTodayFlash();
            }, 38).Item1;
        Grid.SetColumn(logCta, 2);
        logGrid.Children.Add(logCta);

        right.Children.Add(logGrid);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        host.Children.Add(grid);
    }

    /// <summary>
    /// Static and stateless: the stepper only shows ml, and the caller's onStep owns the change and
    /// the rebuild.
    /// </summary>
    private static Border BuildTodayStepper(int ml, bool useOz, Action<int> onStep)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var label = Text(WaterVolume.Formatted(ml, useOz), 13, FontWeights.Heavy, Ink);
        // MinWidth keeps the − and + buttons in place while the formatted amount stays within 60
        // units, even as its text length changes.
        label.MinWidth = 60;
        label.TextAlignment = TextAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        // The minus sign is the typographic minus rather than a hyphen, and the same string is
        // also passed to BareButton as the button's label.
        row.Children.Add(SpinButton("−", () => onStep(-1)));
        row.Children.Add(label);
        row.Children.Add(SpinButton("+", () => onStep(1)));
        return new Border { Background = Calm, CornerRadius = new CornerRadius(19), Padding = new Thickness(4), Height = 38, Child = row };
    }

    private static Button SpinButton(string label, Action click)
    {
        var txt = Text(label, 14, FontWeights.Bold, Ink);
        var pad = new StackPanel { Width = 28, Height = 28, Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            Children = { txt } };
        // A transparent background and a 14 radius on a 28-unit square make the click target a
        // circle with no visible fill.
        var border = new Border { Background = System.Windows.Media.Brushes.Transparent, CornerRadius = new CornerRadius(14), Child = pad };
        return BareButton(border, label, click);
    }

    /// <summary>Unfolds the element from its top edge with a light
    /// overshoot-settle; deterministic, no Storyboard.</summary>
    private static void PlayUnfoldAnimation(UIElement element)
    {
        // Putting the origin at the top center makes the scale grow downward from the top edge
        // instead of from the middle.
        element.RenderTransformOrigin = new System.Windows.Point(0.5, 0);
        var scale = new System.Windows.Media.ScaleTransform(0.92, 0.9);
        var shift = new System.Windows.Media.TranslateTransform(0, -6);
        var group = new System.Windows.Media.TransformGroup();
        group.Children.Add(scale);
        group.Children.Add(shift);
        // This replaces any RenderTransform the element already had.
        element.RenderTransform = group;
        // BackEase in EaseOut mode overshoots slightly past the target before it settles, and an
        // Amplitude of 0.25 keeps that overshoot small. All three animations share the duration
        // and easing, so scale and shift end together at identity.
        var ease = new System.Windows.Media.Animation.BackEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = 0.25 };
        var dur = System.TimeSpan.FromMilliseconds(240);
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(0.92, 1, dur) { EasingFunction = ease });
        scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(0.9, 1, dur) { EasingFunction = ease });
        shift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(-6, 0, dur) { EasingFunction = ease });
    }

    /// <summary>
    /// Builds the stretch card: the count of today's sets in the header, then a wrapping
    /// description beside a call-to-action button.
    /// </summary>
    private void BuildTodayStretchCard(StackPanel host)
    {
        var topRow = new DockPanel();
        var topLink = TodayCollapseLink();
        topLink.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(topLink, Dock.Right);
        topRow.Children.Add(topLink);
        var title = new StackPanel();
        title.Children.Add(Text(L10n.WinL10n.Get("today.stretchTogether"), 12.5, FontWeights.Bold, Ink2));
        var row = new StackPanel();
        row.Orientation = Orientation.Horizontal;
        row.VerticalAlignment = VerticalAlignment.Bottom;
        row.Children.Add(Text(_snap.Today.Stretches.ToString(), 42, FontWeights.Heavy, Ink));
        var unit = Text(L10n.WinL10n.Get("common.setUnit"), 13.5, FontWeights.Bold, Ink2);
        unit.Margin = new Thickness(4, 0, 0, 7);
        unit.VerticalAlignment = VerticalAlignment.Bottom;
        row.Children.Add(unit);
        title.Children.Add(row);
        DockPanel.SetDock(title, Dock.Left);
        topRow.Children.Add(title);
        host.Children.Add(topRow);

        var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var desc = Text(L10n.WinL10n.Get("today.stretchDesc"), 12.5, FontWeights.SemiBold, Ink2);
        desc.TextWrapping = TextWrapping.Wrap;
        desc.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(desc, 0);
        grid.Children.Add(desc);

        // The caption depends on IsAwaitingStretchArrival. In that state the button is also
        // disabled and drawn at 0.65 opacity.
        var cta = PillButton(
            _snap.IsAwaitingStretchArrival
                ? L10n.WinL10n.Get("today.stretchArrivingCta")
                : L10n.WinL10n.Get("today.stretchStartCta"),
            Cocoa, OnInk, () =>
            {
                // The local line and flash appear only when IsOnPc is true. StretchRequested is
                // raised in both cases.
                if (_snap.IsOnPc)
                {
                    _previewLine = L10n.WinL10n.Get("desk.stretchTogetherLine");
                    TriggerTodayFlash();
                }
                StretchRequested?.Invoke();
            }, 38).Item1;
        cta.IsEnabled = !_snap.IsAwaitingStretchArrival;
        cta.Opacity = _snap.IsAwaitingStretchArrival ? 0.65 : 1.0;
        Grid.SetColumn(cta, 2);
        grid.Children.Add(cta);
        host.Children.Add(grid);
    }

    /// <summary>
    /// Shows the confirmation flash. The header text is updated before the rebuild so the flashing
    /// state is seen in both. Stop followed by Start restarts the timer, so a repeated trigger runs
    /// its full interval from the latest click.
    /// </summary>
    private void TriggerTodayFlash()
    {
        _todayFlashing = true;
        UpdateStageHeaderText();
        RebuildAll();
        _todayFlashTimer.Stop();
        _todayFlashTimer.Start();
    }

    /// <summary>
    /// Builds the stand card in one of two modes. With isSed set it shows sedentary minutes and an
    /// acknowledge button. Otherwise it shows stand hours against StandGoal, a line on the current
    /// sitting round and pause controls.
    /// </summary>
    private void BuildTodayStandCard(StackPanel host, bool isSed)
    {
        var topRow = new DockPanel();
        var topLink = TodayCollapseLink();
        topLink.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(topLink, Dock.Right);
        topRow.Children.Add(topLink);
        var title = new StackPanel();
        title.Children.Add(Text(isSed ? L10n.WinL10n.Get("today.sedentaryAlert") : L10n.WinL10n.Get("today.standToday"), 12.5, FontWeights.Bold, Ink2));
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        row.Children.Add(Text(isSed ? _snap.SedentaryMinutes.ToString() : _snap.Today.Stands.ToString(), 48, FontWeights.Heavy, Ink));
        var unit = Text(isSed ? L10n.WinL10n.Get("common.minUnit") : L10n.WinL10n.Format("common.hrRatio", _snap.StandGoal), 14, FontWeights.Bold, Ink2);
        unit.Margin = new Thickness(4, 0, 0, 8);
        unit.VerticalAlignment = VerticalAlignment.Bottom;
        row.Children.Add(unit);
        title.Children.Add(row);
        DockPanel.SetDock(title, Dock.Left);
        topRow.Children.Add(title);
        host.Children.Add(topRow);

        // The sedentary detail formats minutes, stands and goal. The normal detail formats minutes
        // and NextReminderLine.
        var detail = isSed
            ? Text(L10n.WinL10n.Format("today.sedentaryDetailLong", _snap.SedentaryMinutes, _snap.Today.Stands, _snap.StandGoal), 12.5, FontWeights.SemiBold, Ink2)
            : Text(L10n.WinL10n.Format("today.sitRoundDetail", _snap.SedentaryMinutes, _snap.NextReminderLine), 12.5, FontWeights.SemiBold, Ink2);
        detail.TextWrapping = TextWrapping.Wrap;
        detail.Margin = new Thickness(0, 8, 0, 14);
        host.Children.Add(detail);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Sedentary mode always shows "stood", which sets the ack line, raises SedentaryDismissed
        // and flashes. The second button toggles on RemindersPaused, and the early return skips
        // the normal-mode buttons.
        if (isSed)
        {
            var stood = PillButton(L10n.WinL10n.Get("today.stoodCta"), Cocoa, OnInk, () =>
            {
                _previewLine = L10n.WinL10n.Get("desk.stoodAckLine");
                SedentaryDismissed?.Invoke();
                TriggerTodayFlash();
            }, 40).Item1;
            Grid.SetColumn(stood, 0);
            grid.Children.Add(stood);
            var pause = PillButton(L10n.WinL10n.Get(_snap.RemindersPaused ? "panel.resume" : "panel.pauseHour"), Calm, Ink, () =>
            {
                if (_snap.RemindersPaused) ResumeRequested?.Invoke(); else PauseHourRequested?.Invoke();
            }, 40).Item1;
            Grid.SetColumn(pause, 2);
            grid.Children.Add(pause);
            host.Children.Add(grid);
            return;
        }

        // While paused, a single resume button is added straight to host, so the prepared grid is
        // not used.
        if (_snap.RemindersPaused)
        {
            var resume = PillButton(L10n.WinL10n.Get("panel.resume"), Cocoa, OnInk, () => ResumeRequested?.Invoke(), 40).Item1;
            host.Children.Add(resume);
            return;
        }
        // When not paused, the card offers pausing for an hour or for the day, placed in the
        // grid's outer columns with an 8-unit gap.
        var pauseHour = PillButton(L10n.WinL10n.Get("tray.pauseOneHour"), Cocoa, OnInk, () => PauseHourRequested?.Invoke(), 40).Item1;
        Grid.SetColumn(pauseHour, 0);
        grid.Children.Add(pauseHour);
        var pauseDay = PillButton(L10n.WinL10n.Get("panel.pauseDay"), Calm, Ink, () => PauseDayRequested?.Invoke(), 40).Item1;
        Grid.SetColumn(pauseDay, 2);
        grid.Children.Add(pauseDay);
        host.Children.Add(grid);
    }

    /// <summary>
    /// Builds a labeled chip whose active state swaps to Cocoa with OnInk text. With stretch set,
    /// it uses narrower side padding and stretches its content so it fills the width it is given.
    /// </summary>
    private static Button TodayChip(string label, bool active, Action click, bool stretch = false)
    {
        var txt = Text(label, 12, FontWeights.Bold, active ? OnInk : Ink);
        txt.HorizontalAlignment = HorizontalAlignment.Center;
        txt.VerticalAlignment = VerticalAlignment.Center;
        var pad = new Border { Background = active ? Cocoa : Calm,
            Padding = stretch ? new Thickness(6, 7, 6, 7) : new Thickness(12, 6, 12, 6),
            Child = txt };
        var btn = BareButton(Capsule(pad, 14), label, click);
        if (stretch)
        {
            btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        }
        return btn;
    }
}
