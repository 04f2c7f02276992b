/*
 * Builds the Desk, Care and Sync & Pro settings tabs as rows appended to _detailStack. Settings
 * owned by the App (hiding, pass-through, auto-start, follow-you, reminders) are not changed here.
 * Their controls raise an event carrying the opposite of, or a change to, the current snapshot
 * value, and the view changes only when the App redraws. Preferences held in _prefs (icon style,
 * sound, water unit) are written and saved first, then announced by an event, then shown through
 * RebuildAll. Reminder changes are grouped into one draft by ChangeReminderSettings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FenvoLia.Core.Desk;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Reminders;

namespace FenvoLia.App.Desk;

/// <summary>The Desk, Care and Sync &amp; Pro tabs of Settings, built like the More tab.</summary>
internal sealed partial class DenWindow
{
    /// <summary>
    /// The rows appear in this order: hide, pass-through, icon style, auto-start, then sound and
    /// volume.
    /// </summary>
    private void BuildSettingsDeskTab()
    {
        // The label and colours reflect whether the pet is currently hidden, and a click asks for
        // the opposite state. Only the Button from the returned pair is kept.
        var hideButton = PillButton(WinL10n.Get(_snap.IsHidden ? "tray.showAgain" : "tray.hideTemporarily"),
            _snap.IsHidden ? Cocoa : PillFill, _snap.IsHidden ? OnInk : Ink,
            () => HideOnDesktopToggled?.Invoke(!_snap.IsHidden), 32).Button;
        _detailStack.Children.Add(SettingsRow(WinL10n.Get("settings.hideTitle"), WinL10n.Get("settings.hideSub"), hideButton));
        _detailStack.Children.Add(SettingsDivider());

        // The toggle does not flip itself. It requests the negated snapshot value and shows the
        // change once the App redraws.
        var passThrough = TogglePill(WinL10n.Get(_snap.PassThroughMode ? "common.on" : "common.off"), _snap.PassThroughMode, true,
            () => PassThroughModeToggled?.Invoke(!_snap.PassThroughMode));
        _detailStack.Children.Add(SettingsRow(WinL10n.Get("tray.passThroughMenu"), WinL10n.Get("tray.passThroughTip"), passThrough));
        _detailStack.Children.Add(SettingsDivider());

        // The choice is saved before IconStyleChanged, so the App and the taskbar icon read it.
        var styles = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // One chip is added per enum value, and the chip matching the saved style is highlighted.
        foreach (var style in Enum.GetValues<DesktopIconStyle>())
        {
            var chip = TodayChip(DesktopCatalog.IconStyleTitle(style), _prefs.ParsedIconStyle == style, () =>
            {
                // Clicking the chip that is already selected does nothing, so there is no save,
                // event or rebuild.
                if (_prefs.ParsedIconStyle == style) return;
                _prefs.ParsedIconStyle = style;
                _prefs.Save(_prefsPath);
                // The window icon is redrawn at once; RebuildAll then redraws the chips so the new
                // one shows as selected.
                RefreshWindowIcon(force: true);
                IconStyleChanged?.Invoke();
                RebuildAll();
            });
            chip.Margin = new Thickness(4, 0, 0, 0);
            styles.Children.Add(chip);
        }
        _detailStack.Children.Add(SettingsRow(WinL10n.Get("settings.iconStyle"), WinL10n.Get("settings.iconStyleSub"), styles));
        _detailStack.Children.Add(SettingsDivider());

        // Uses the same request-the-opposite pattern as pass-through.
        var autoStart = TogglePill(WinL10n.Get(_snap.AutoStartEnabled ? "common.on" : "common.off"), _snap.AutoStartEnabled, true,
            () => AutoStartToggled?.Invoke(!_snap.AutoStartEnabled));
        _detailStack.Children.Add(SettingsRow(WinL10n.Get("settings.autoStart"), WinL10n.Get("settings.autoStartSub"), autoStart));
        _detailStack.Children.Add(SettingsDivider());

        // Switching sound on or off keeps the current volume.
        var soundOn = TogglePill(WinL10n.Get(_prefs.SoundEnabled ? "common.on" : "common.off"), _prefs.SoundEnabled, true,
            () => SaveSoundSettings(!_prefs.SoundEnabled, _prefs.SoundVolume));
        _detailStack.Children.Add(SettingsRow(WinL10n.Get("settings.sound"), WinL10n.Get("settings.soundSub"), soundOn));
        var volumeRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The volume is shown as a percentage, so 0.7 reads "70%". Steps of ±0.1 are rounded to
        // one decimal, so 0.7 − 0.1 is stored as 0.6 and repeated steps do not pile up
        // floating-point error. Range limits are applied in SaveSoundSettings.
        volumeRow.Children.Add(SettingsStepper($"{Math.Round(_prefs.SoundVolume * 100)}%",
            () => SaveSoundSettings(_prefs.SoundEnabled, Math.Round(_prefs.SoundVolume - 0.1, 1)),
            () => SaveSoundSettings(_prefs.SoundEnabled, Math.Round(_prefs.SoundVolume + 0.1, 1))));
        // The preview button is disabled and dimmed while sound is off.
        var preview = PillButton(WinL10n.Get("settings.soundPreview"), StageNote, Ink, () => SoundPreviewRequested?.Invoke(), 32).Button;
        preview.Margin = new Thickness(8, 0, 0, 0);
        preview.IsEnabled = _prefs.SoundEnabled;
        preview.Opacity = _prefs.SoundEnabled ? 1 : 0.45;
        volumeRow.Children.Add(preview);
        _detailStack.Children.Add(SettingsRow(WinL10n.Get("settings.soundVolume"), WinL10n.Get("settings.soundVolumeSub"), volumeRow));
    }

    /// <summary>
    /// Every sound control writes through this method: clamp, save, then notify with the values
    /// actually stored, then redraw so the stepper shows the clamped volume.
    /// </summary>
    private void SaveSoundSettings(bool enabled, double volume)
    {
        _prefs.SoundEnabled = enabled;
        _prefs.SoundVolume = SoundPolicy.ClampVolume(volume);
        _prefs.Save(_prefsPath);
        SoundSettingsChanged?.Invoke(_prefs.SoundEnabled, _prefs.SoundVolume);
        RebuildAll();
    }

    private void BuildSettingsCareTab()
    {
        // The unit is read once for this build; any change rebuilds the tab, so the captured value
        // stays current.
        var useOz = _prefs.UseOzUnit;
        // The goal changes in 250 ml steps, clamped to the planner's minimum and maximum. It is
        // displayed in the chosen unit, but the step is always in ml.
        var goal = SettingsStepper(WaterVolume.Formatted(_snap.DrinkGoalMl, useOz),
            () => ChangeReminderSettings(d => d with { DrinkGoalMl = Math.Max(NudgePlanner.MinDrinkGoalMl, d.DrinkGoalMl - 250) }),
            () => ChangeReminderSettings(d => d with { DrinkGoalMl = Math.Min(NudgePlanner.MaxDrinkGoalMl, d.DrinkGoalMl + 250) }));
        _detailStack.Children.Add(SettingsRow(WinL10n.Get("settings.drinkGoal"), WinL10n.Get("settings.drinkGoalSub"), goal));
        _detailStack.Children.Add(SettingsDivider());

        var units = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Two chips are built, for UseOzUnit false and true, each labelled with its unit symbol.
        foreach (var oz in new[] { false, true })
        {
            var chip = TodayChip(WaterVolume.UnitSymbol(oz), useOz == oz, () =>
            {
                // Re-choosing the current unit is a no-op.
                if (_prefs.UseOzUnit == oz) return;
                _prefs.UseOzUnit = oz;
                _prefs.Save(_prefsPath);
                WaterUnitChanged?.Invoke(oz);
                RebuildAll();
            });
            chip.Margin = new Thickness(4, 0, 0, 0);
            units.Children.Add(chip);
        }
        _detailStack.Children.Add(SettingsRow(WinL10n.Get("settings.waterUnit"), WinL10n.Get("settings.waterUnitSub"), units));
        _detailStack.Children.Add(SettingsDivider());

        var sitting = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The toggle flips the value in the draft rather than the snapshot directly, so it
        // composes with the other fields.
        var sitToggle = TogglePill(WinL10n.Get(_snap.SedentaryEnabled ? "common.on" : "common.off"), _snap.SedentaryEnabled, true,
            () => ChangeReminderSettings(d => d with { SedentaryEnabled = !d.SedentaryEnabled }));
        sitToggle.Margin = new Thickness(0, 0, 8, 0);
        sitting.Children.Add(sitToggle);
        // The reminder interval moves in 5-minute steps within 15–240 minutes; at 15, the minus
        // button leaves it at 15. The stepper is disabled and dimmed while the sedentary reminder
        // is off.
        var sitStepper = SettingsStepper(WinL10n.Format("common.minShort", _snap.SedentaryThreshold),
            () => ChangeReminderSettings(d => d with { SedentaryMinutes = Math.Max(15, d.SedentaryMinutes - 5) }),
            () => ChangeReminderSettings(d => d with { SedentaryMinutes = Math.Min(240, d.SedentaryMinutes + 5) }));
        sitStepper.IsEnabled = _snap.SedentaryEnabled;
        sitStepper.Opacity = _snap.SedentaryEnabled ? 1 : 0.45;
        sitting.Children.Add(sitStepper);
        _detailStack.Children.Add(SettingsRow(WinL10n.Get("settings.sedentary"), WinL10n.Get("settings.sedentarySub"), sitting));
        _detailStack.Children.Add(SettingsDivider());

        // Quiet hours move in half-hour steps and wrap around midnight.
        var sleep = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Both ends wrap through WrapMinute, so stepping 00:00 back gives 23:30, which is minute
        // 1410.
        sleep.Children.Add(SettingsStepper(ClockText(_snap.SleepStartMinute),
            () => ChangeReminderSettings(d => d with { SleepStartMinute = WrapMinute(d.SleepStartMinute - 30) }),
            () => ChangeReminderSettings(d => d with { SleepStartMinute = WrapMinute(d.SleepStartMinute + 30) })));
        var dash = Text("–", 13, FontWeights.Bold, Ink2);
        dash.Margin = new Thickness(6, 0, 6, 0);
        dash.VerticalAlignment = VerticalAlignment.Center;
        sleep.Children.Add(dash);
        sleep.Children.Add(SettingsStepper(ClockText(_snap.SleepEndMinute),
            () => ChangeReminderSettings(d => d with { SleepEndMinute = WrapMinute(d.SleepEndMinute - 30) }),
            () => ChangeReminderSettings(d => d with { SleepEndMinute = WrapMinute(d.SleepEndMinute + 30) })));
        _detailStack.Children.Add(SettingsRow(WinL10n.Get("settings.sleepHours"), WinL10n.Get("settings.sleepHoursSub"), sleep));
    }

    /// <summary>
    /// C#'s % keeps the sign of the dividend, so -30 % 1440 is -30. Adding 1440 and taking the
    /// modulo again gives 1410. The same formula maps 1470 to 30.
    /// </summary>
    private static int WrapMinute(int minute) => ((minute % 1440) + 1440) % 1440;

    /// <summary>
    /// The minute is wrapped before formatting, so 1410 shows as "23:30" and -30 shows the same.
    /// </summary>
    private static string ClockText(int minute) => $"{WrapMinute(minute) / 60:00}:{WrapMinute(minute) % 60:00}";

    /// <summary>
    /// Applies one change to the reminder settings shown and hands the whole draft to the App, which
    /// saves it through the planner and redraws the den from a fresh snapshot.
    /// </summary>
    private void ChangeReminderSettings(Func<ReminderSettingsDraft, ReminderSettingsDraft> change)
    {
        // The draft is seeded with all five reminder fields from the current snapshot, so one
        // click changes one field and passes the others through unchanged.
        var draft = change(new ReminderSettingsDraft(_snap.DrinkGoalMl, _snap.SedentaryEnabled, _snap.SedentaryThreshold,
            _snap.SleepStartMinute, _snap.SleepEndMinute));
        ReminderSettingsChanged?.Invoke(draft);
    }

    /// <summary>
    /// The tab shows the Pro hero card, then the device tiles, then either a pairing row or the
    /// follow-you toggle.
    /// </summary>
    private void BuildSettingsSyncProTab()
    {
        var hero = BuildProHeroCard();
        hero.Margin = new Thickness(0, 12, 0, 14);
        _detailStack.Children.Add(hero);

        _detailStack.Children.Add(Text(WinL10n.Get("settings.devicesTitle"), 14, FontWeights.Bold, Ink));
        var devices = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 6) };
        // The PC tile reads as "here" when the pet is on this PC and as "away" otherwise.
        var pc = BuildRealisticDeviceTile(true, WinL10n.Get("place.thisPc"),
            WinL10n.Get(_snap.IsOnPc ? "settings.deviceHere" : "settings.deviceAway"), _snap.IsOnPc, false, _snap.IsOnPc);
        pc.Margin = new Thickness(0, 0, 24, 0);
        devices.Children.Add(pc);
        // The phone counts as "here" only when paired and the pet is not on the PC. An unpaired
        // phone gets its own "not paired" label.
        var phoneHere = _snap.IsPaired && !_snap.IsOnPc;
        devices.Children.Add(BuildRealisticDeviceTile(false, WinL10n.Get("place.phone"),
            WinL10n.Get(!_snap.IsPaired ? "settings.deviceNotPaired" : phoneHere ? "settings.deviceHere" : "settings.deviceAway"),
            phoneHere, !_snap.IsPaired, phoneHere));
        _detailStack.Children.Add(devices);
        _detailStack.Children.Add(SettingsDivider());

        // When unpaired, only the connect row is shown, and the early return leaves out the
        // follow-you toggle.
        if (!_snap.IsPaired)
        {
            var pair = PillButton(WinL10n.Get("settings.pairBtnConnect"), Cocoa, OnInk, () => PairRequested?.Invoke(), 32).Button;
            _detailStack.Children.Add(SettingsRow(WinL10n.Get("pair.title"), _snap.DeviceSummary, pair));
            return;
        }

        // The follow-you toggle is added only once a phone is paired and uses the
        // request-the-opposite pattern.
        var follow = TogglePill(WinL10n.Get(_snap.FollowYouEnabled ? "common.on" : "common.off"), _snap.FollowYouEnabled, true,
            () => FollowYouToggled?.Invoke(!_snap.FollowYouEnabled));
        _detailStack.Children.Add(SettingsRow(WinL10n.Get("settings.followYou"), _snap.DeviceSummary, follow));
    }
}
