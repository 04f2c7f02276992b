namespace FenvoLia.App.Desk;

/// <summary>
/// The reminder settings as edited in the den's Care tab; the App hands them to the planner, which
/// clamps and saves them.
/// </summary>
internal sealed record ReminderSettingsDraft(
    int DrinkGoalMl,
    bool SedentaryEnabled,
    int SedentaryMinutes,
    int SleepStartMinute,
    int SleepEndMinute);
