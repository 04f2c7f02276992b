/*
 * Names two nudges: Stretch is zero, Bedtime is one.
 */
namespace FenvoLia.Core.Reminders;

public enum Nudge
{
    Stretch,
    Bedtime
}
