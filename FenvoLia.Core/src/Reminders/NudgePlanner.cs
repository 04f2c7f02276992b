using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using FenvoLia.Core.Presence;

namespace FenvoLia.Core.Reminders;

/// <summary>
/// Decision logic for the reminder nudges: a stretch reminder and a bedtime
/// reminder, sleep-hours suppression, pause/resume, honored Quiet Hours and
/// synced preferences. Instead of showing anything itself, Next() returns
/// which <see cref="Nudge"/> is due and the host UI decides how to show it.
///
/// Clock-driven: every decision takes the current time as a parameter.
/// </summary>
public sealed class NudgePlanner
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public const int DefaultSedentaryMinutes = 50;
    public const int DefaultDrinkGoalMl = 2000;
    public const int MinDrinkGoalMl = 500;
    public const int MaxDrinkGoalMl = 6000;

    /// <summary>Night window start/end (hour of day).</summary>
    public const int NightStartHour = 23;
    public const int NightEndHour = 5;

    /// <summary>Can be changed in Settings.</summary>
    public int SedentaryMinutes { get; set; } = DefaultSedentaryMinutes;

    public bool SedentaryEnabled { get; set; } = true;

    /// <summary>Default local sleep window: 23:00 to 05:00. Minute of day 0-1439 for reminder suppression.</summary>
    public int SleepStartMinute { get; set; } = (NightStartHour * 60);
    public int SleepEndMinute { get; set; } = (NightEndHour * 60);

    public int DrinkGoalMl { get; set; } = DefaultDrinkGoalMl;

    /// <summary>null = not paused. A future instant = paused.</summary>
    public DateTime? PausedUntil { get; private set; }

    public long LastModifiedAt => _lastSyncedModifiedAt;

    public bool IsPaused(DateTime now) => PausedUntil is { } until && now < until;

    public void PauseFor(TimeSpan span, DateTime now) => PausedUntil = now + span;

    public void PauseUntilTomorrow(DateTime now)
    {
        // Pauses until the next sleep-window end. With SleepEndMinute 300 at 22:00 the target is
        // 05:00 tomorrow; at 03:00 it is 05:00 today.
        var end = Math.Clamp(SleepEndMinute, 0, 1439);
        var target = now.Date.AddMinutes(end);
        if (target <= now)
            target = target.AddDays(1);
        PausedUntil = target;
    }

    public void Resume() => PausedUntil = null;

    public SyncedReminderPreferences ApplyLocalPreferences(bool sedentaryEnabled, int sedentaryMinutes, int sleepStartMinute, int sleepEndMinute, int drinkGoalMl, long nowMs)
    {
        SedentaryEnabled = sedentaryEnabled;
        // Stretch interval is kept within 15-240 minutes; sleep minutes within a day, 0-1439.
        SedentaryMinutes = Math.Clamp(sedentaryMinutes, 15, 240);
        SleepStartMinute = Math.Clamp(sleepStartMinute, 0, 1439);
        SleepEndMinute = Math.Clamp(sleepEndMinute, 0, 1439);
        DrinkGoalMl = Math.Clamp(drinkGoalMl, MinDrinkGoalMl, MaxDrinkGoalMl);
        // Turning stretch off also drops a stretch already waiting, so Next cannot deliver it.
        if (!SedentaryEnabled)
            _stretchPending = false;
        // Strictly increasing even if the clock runs backwards or two edits land in the same
        // millisecond, so every local change outranks the previous stamp and wins over an equal
        // remote copy.
        _lastSyncedModifiedAt = Math.Max(_lastSyncedModifiedAt + 1, nowMs);
        return ToSyncedPreferences();
    }

    public SyncedReminderPreferences ToSyncedPreferences() =>
        new(
            SedentaryEnabled,
            Math.Clamp(SedentaryMinutes, 15, 240),
            Math.Clamp(SleepStartMinute, 0, 1439),
            Math.Clamp(SleepEndMinute, 0, 1439),
            false,
            _lastSyncedModifiedAt);

    public void ApplyRemote(long? quietUntilMs, SyncedReminderPreferences? reminders, DateTime now)
    {
        // Equal stamps are accepted, so a remote copy of our own last write simply reapplies.
        // DrinkGoalMl is not synced and stays local.
        if (reminders is not null && reminders.ModifiedAt >= _lastSyncedModifiedAt)
        {
            _lastSyncedModifiedAt = reminders.ModifiedAt;
            SedentaryEnabled = reminders.SedentaryEnabled;
            SedentaryMinutes = Math.Clamp(reminders.SedentaryMinutes, 15, 240);
            SleepStartMinute = Math.Clamp(reminders.SleepStartMinute, 0, 1439);
            SleepEndMinute = Math.Clamp(reminders.SleepEndMinute, 0, 1439);
            if (!SedentaryEnabled)
                _stretchPending = false;
        }

        // A null quietUntilMs leaves the pause untouched; zero or negative clears it; an already
        // expired instant also clears it rather than keeping a past value.
        if (quietUntilMs is { } quietUntil)
        {
            if (quietUntil <= 0)
            {
                PausedUntil = null;
                return;
            }
            var expires = DateTimeOffset.FromUnixTimeMilliseconds(quietUntil).LocalDateTime;
            PausedUntil = expires > now ? expires : (DateTime?)null;
        }
    }

    /// <summary>
    /// Restores the reminder prefs, pause-until and last bedtime night from a
    /// local JSON file written by <see cref="Save"/>.
    /// </summary>
    public bool Load(string path, DateTime now)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;
        try
        {
            var stored = JsonSerializer.Deserialize<StoredPrefs>(File.ReadAllText(path), JsonOpts);
            if (stored is null)
                return false;
            SedentaryEnabled = stored.SedentaryEnabled;
            SedentaryMinutes = Math.Clamp(stored.SedentaryMinutes, 15, 240);
            SleepStartMinute = Math.Clamp(stored.SleepStartMinute, 0, 1439);
            SleepEndMinute = Math.Clamp(stored.SleepEndMinute, 0, 1439);
            // A missing or zero goal in older files falls back to the default; any positive value
            // is clamped into 500-6000.
            DrinkGoalMl = stored.DrinkGoalMl > 0
                ? Math.Clamp(stored.DrinkGoalMl, MinDrinkGoalMl, MaxDrinkGoalMl)
                : DefaultDrinkGoalMl;
            _lastSyncedModifiedAt = Math.Max(0, stored.ModifiedAt);
            // A stored pause that has already expired by load time is dropped, so IsPaused never
            // sees a stale instant.
            PausedUntil = stored.PausedUntilMs is { } pu && pu > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(pu).LocalDateTime is var puDt && puDt > now ? puDt : null
                : null;
            _bedtimeNight = DateOnly.TryParse(stored.BedtimeNight, out var bn) ? bn : null;
            return true;
        }
        catch
        {
            // An unreadable or malformed file reports false; fields assigned before the failure
            // keep their new values.
            return false;
        }
    }

    public void Save(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            var stored = new StoredPrefs(
                SedentaryEnabled,
                Math.Clamp(SedentaryMinutes, 15, 240),
                Math.Clamp(SleepStartMinute, 0, 1439),
                Math.Clamp(SleepEndMinute, 0, 1439),
                Math.Clamp(DrinkGoalMl, MinDrinkGoalMl, MaxDrinkGoalMl),
                PausedUntil is { } pu ? new DateTimeOffset(pu).ToUnixTimeMilliseconds() : null,
                _bedtimeNight?.ToString("yyyy-MM-dd"),
                _lastSyncedModifiedAt);
            // Writing to a unique temp file and then moving it over the target means a crash
            // mid-write leaves the previous file intact instead of a truncated one.
            var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(stored, JsonOpts));
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>True inside the 23:00-05:00 night window.</summary>
    public static bool IsNight(DateTime now) => now.Hour >= NightStartHour || now.Hour < NightEndHour;

    /// <summary>
    /// True while inside the configured sleep window. An empty window
    /// (start equal to end) never matches; a window crossing midnight wraps.
    /// </summary>
    public bool IsInSleepHours(DateTime now)
    {
        var minute = now.Hour * 60 + now.Minute;
        var start = Math.Clamp(SleepStartMinute, 0, 1439);
        var end = Math.Clamp(SleepEndMinute, 0, 1439);
        // Equal start and end means no sleep window at all, not a full day.
        if (start == end)
            return false;
        if (start < end)
            return minute >= start && minute < end;
        // Start after end wraps past midnight: 1380-300 matches 23:30 and 04:59 but not 05:00.
        return minute >= start || minute < end;
    }

    /// <summary>
    /// The night is keyed by the evening's date (the same value across
    /// 23:00-05:00).
    /// </summary>
    public static DateOnly NightOf(DateTime now) =>
        DateOnly.FromDateTime(now.Hour < NightEndHour ? now.Date.AddDays(-1) : now.Date);

    /// <summary>
    /// Keys a sleep night by the date it started, using the configured end rather than the fixed
    /// 05:00. With end 420 (07:00), 06:30 on the 2nd still belongs to the night of the 1st.
    /// </summary>
    private DateOnly SleepNightOf(DateTime now)
    {
        var end = Math.Clamp(SleepEndMinute, 0, 1439);
        var minute = now.Hour * 60 + now.Minute;
        return DateOnly.FromDateTime(minute < end ? now.Date.AddDays(-1) : now.Date);
    }

    private bool _stretchPending;
    private DateOnly? _bedtimeNight;
    private long _lastSyncedModifiedAt;

    /// <summary>Marks a stretch nudge as pending once the sedentary threshold is reached. Ignored while disabled or paused.</summary>
    public void SedentaryReached(DateTime now)
    {
        if (SedentaryEnabled && !IsPaused(now))
            _stretchPending = true;
    }

    /// <summary>Moving before the nudge lands cancels it.</summary>
    public void SedentaryReset() => _stretchPending = false;

    /// <summary>
    /// What's due now, highest priority first: bedtime (once per sleep night,
    /// inside the sleep window, while actively using) before stretch.
    /// </summary>
    public Nudge? Next(DateTime now, bool petHere, bool hidden, bool seriouslyUsing)
    {
        // Pending stretches are discarded during a pause rather than delivered on resume.
        if (IsPaused(now))
        {
            _stretchPending = false;
            return null;
        }
        // Hidden or absent keeps a pending stretch; it is delivered once the pet is visible again.
        if (hidden || !petHere)
            return null;

        // _bedtimeNight records the night already nudged, so bedtime fires at most once per sleep
        // night, and only while the user is actively using the machine inside the window.
        if (IsInSleepHours(now) && seriouslyUsing && _bedtimeNight != SleepNightOf(now))
        {
            _bedtimeNight = SleepNightOf(now);
            // A bedtime nudge also swallows any pending stretch so the two never stack.
            _stretchPending = false;
            return Nudge.Bedtime;
        }
        if (SedentaryEnabled && _stretchPending)
        {
            _stretchPending = false;
            return Nudge.Stretch;
        }
        return null;
    }

    /// <summary>
    /// True when the stretch reminder is off, inside the configured sleep
    /// window, or paused.
    /// </summary>
    public bool SuppressSedentary(DateTime now) => !SedentaryEnabled || IsInSleepHours(now) || IsPaused(now);

    /// <summary>
    /// Minutes left until the sedentary stretch nudge, based on this planner's
    /// own <see cref="SedentaryMinutes"/>; null while suppressed.
    /// </summary>
    public int? MinutesUntilStretch(double sedentarySeconds, DateTime now)
    {
        if (SuppressSedentary(now))
            return null;
        // Floor of 15 matches the clamp range used everywhere else, in case SedentaryMinutes was
        // set directly.
        var threshold = Math.Max(15, SedentaryMinutes) * 60d;
        // Rounds up and never returns below 1, even once the threshold is passed. With 50 minutes
        // and 2970 seconds sitting: ceil(30/60) = 1.
        return Math.Max(1, (int)Math.Ceiling((threshold - sedentarySeconds) / 60d));
    }

    private sealed record StoredPrefs(
        [property: JsonPropertyName("sedentaryEnabled")] bool SedentaryEnabled,
        [property: JsonPropertyName("sedentaryMinutes")] int SedentaryMinutes,
        [property: JsonPropertyName("sleepStartMinute")] int SleepStartMinute,
        [property: JsonPropertyName("sleepEndMinute")] int SleepEndMinute,
        [property: JsonPropertyName("drinkGoalMl")] int DrinkGoalMl,
        [property: JsonPropertyName("pausedUntilMs")] long? PausedUntilMs,
        [property: JsonPropertyName("bedtimeNight")] string? BedtimeNight,
        [property: JsonPropertyName("modifiedAt")] long ModifiedAt);
}
