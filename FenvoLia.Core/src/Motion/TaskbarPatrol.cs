/*
 * Chooses a taskbar button for the pet to walk to and where it should stand beside it.
 * SelectTarget prefers the valid alerting button nearest the pet's foot that is not on its
 * per-button cooldown, and can fall back to any valid button when none qualifies. It then places
 * the pet a quarter body beside that button, clamped to the work area's safe range. Cooldowns
 * start only when the caller reports a visit through MarkVisited; selecting a target does not mark
 * it.
 */
namespace FenvoLia.Core.Motion;

public readonly record struct TaskbarButtonRect(
    string Key,
    double Left,
    double Top,
    double Right,
    double Bottom,
    bool IsAlerting)
{
    public double CenterX => (Left + Right) * 0.5;

    /// <summary>
    /// Width and Height clamp inverted edges to zero instead of going negative.
    /// </summary>
    public double Width => Math.Max(0, Right - Left);

    public double Height => Math.Max(0, Bottom - Top);
}

public readonly record struct TaskbarPatrolPlan(
    TaskbarButtonRect Target,
    double StandX,
    bool FaceRight);

public sealed class TaskbarPatrolPlanner
{
    public const double PerButtonCooldownSeconds = 45.0;
    public const double StandOffsetBodies = 0.25;
    public const double WorkEdgeMarginBodies = 0.72;

    private readonly Dictionary<string, double> _visitedAt = new(StringComparer.Ordinal);

    public TaskbarPatrolPlan? SelectTarget(
        IReadOnlyList<TaskbarButtonRect> buttons,
        double workLeft,
        double workRight,
        double petFootX,
        double petSizeDip,
        double nowSeconds,
        bool allowAnyWhenNoneAlerting = false)
    {
        if (buttons is null || buttons.Count == 0)
        {
            return null;
        }

        // A size of 1 or less, or any non-finite input, falls back to a default, so the distances
        // and offsets below stay finite.
        var pet = double.IsFinite(petSizeDip) && petSizeDip > 1.0
            ? petSizeDip
            : MotionParams.PetSizePt;
        var footX = double.IsFinite(petFootX) ? petFootX : (workLeft + workRight) * 0.5;
        var now = double.IsFinite(nowSeconds) ? nowSeconds : 0.0;

        TaskbarButtonRect? best = null;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < buttons.Count; i++)
        {
            var button = buttons[i];
            if (!IsValidButton(button, workLeft, workRight) || !button.IsAlerting || IsOnCooldown(button.Key, now))
            {
                continue;
            }

            var distance = Math.Abs(button.CenterX - footX);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = button;
            }
        }

        // The fallback first runs without buttons on cooldown and, only if that finds nothing,
        // runs again including them.
        if (best is null && allowAnyWhenNoneAlerting)
        {
            best = PickFallbackButton(buttons, workLeft, workRight, footX, pet, now, excludeOnCooldown: true)
                ?? PickFallbackButton(buttons, workLeft, workRight, footX, pet, now, excludeOnCooldown: false);
        }

        if (best is not { } target)
        {
            return null;
        }

        var (safeLeft, safeRight) = ScreenBoundsGuard.SafeHorizontalRange(workLeft, workRight, pet, WorkEdgeMarginBodies);

        // Pick the side of the target the pet approaches from.
        var standX = Math.Clamp(
            footX <= target.CenterX
                ? target.CenterX - StandOffsetBodies * pet
                : target.CenterX + StandOffsetBodies * pet,
            safeLeft,
            safeRight);

        // Example: a pet of 100, a foot at 200 and a target centre at 500 give a stand X of 475
        // before clamping, facing right toward the button. If the clamp pushes the stand point
        // past the centre, the facing flips.
        var faceRight = target.CenterX >= standX;
        return new TaskbarPatrolPlan(target, standX, faceRight);
    }

    public void MarkVisited(string key, double nowSeconds)
    {
        if (string.IsNullOrWhiteSpace(key) || !double.IsFinite(nowSeconds))
        {
            return;
        }

        _visitedAt[key] = nowSeconds;
    }

    /// <summary>
    /// A visit counts for 45 s per key; a key that is blank or was never visited is never on
    /// cooldown.
    /// </summary>
    public bool IsOnCooldown(string key, double nowSeconds)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        return _visitedAt.TryGetValue(key, out var visitedAt) &&
               nowSeconds - visitedAt < PerButtonCooldownSeconds;
    }

    public void Reset() => _visitedAt.Clear();

    /// <summary>
    /// A button qualifies when its key is non-blank, its edges are finite with positive width and
    /// height, and it overlaps the work range horizontally, at least in part.
    /// </summary>
    private static bool IsValidButton(TaskbarButtonRect button, double workLeft, double workRight) =>
        !string.IsNullOrWhiteSpace(button.Key) &&
        double.IsFinite(button.Left) &&
        double.IsFinite(button.Right) &&
        double.IsFinite(button.Top) &&
        double.IsFinite(button.Bottom) &&
        button.Right > button.Left &&
        button.Bottom > button.Top &&
        button.Right > workLeft &&
        button.Left < workRight;

    /// <summary>
    /// Prefers the nearest button at least 0.6 body from the foot, so the pet actually travels, and
    /// otherwise takes the farthest one. With a pet of 100 the minimum is 60: buttons 30 and 200
    /// away pick the 200 one, while buttons 20 and 50 away pick the 50 one.
    /// </summary>
    private TaskbarButtonRect? PickFallbackButton(
        IReadOnlyList<TaskbarButtonRect> buttons,
        double workLeft,
        double workRight,
        double footX,
        double pet,
        double now,
        bool excludeOnCooldown)
    {
        var minTravel = 0.6 * pet;
        TaskbarButtonRect? best = null;
        var bestDistance = double.MaxValue;
        TaskbarButtonRect? fallback = null;
        var fallbackDistance = -1.0;
        for (var i = 0; i < buttons.Count; i++)
        {
            var button = buttons[i];
            if (!IsValidButton(button, workLeft, workRight))
            {
                continue;
            }

            if (excludeOnCooldown && IsOnCooldown(button.Key, now))
            {
                continue;
            }

            var distance = Math.Abs(button.CenterX - footX);
            if (distance >= minTravel && distance < bestDistance)
            {
                bestDistance = distance;
                best = button;
            }

            // Both comparisons are strict, so ties go to the earlier button in the list.
            if (distance > fallbackDistance)
            {
                fallbackDistance = distance;
                fallback = button;
            }
        }

        return best ?? fallback;
    }
}
