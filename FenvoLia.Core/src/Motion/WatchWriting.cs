/*
 * Decides when the pet should come to watch the user write, and where it should stand. Observe
 * fires once after typing stops for a pause. The caller reports the outcome with CommitTriggered
 * or RecordSkipped, and both push back the next chance. ComputeWatchSpot turns a caret rectangle
 * and the window's horizontal edges into a standing point beside the caret.
 */
namespace FenvoLia.Core.Motion;

public readonly record struct WatchWritingSpot(
    double StandX,
    double StandFootY,
    bool FaceRight,
    double GazeNormalizedX,
    double GazeNormalizedY);

public sealed class WatchWritingPlanner
{
    public const double MaxPauseSeconds = 60.0;
    public const double FailureBackoffSeconds = 30.0;

    private double _lastKeyAt = double.NegativeInfinity;
    private bool _hasTyped;
    private double _cooldownUntil = double.NegativeInfinity;

    /// <summary>
    /// Skips unless the caret is confirmed not to be in a password field. An unknown status (null)
    /// also skips, and the style flag forces a skip.
    /// </summary>
    public static bool ShouldSkipCaretForPassword(bool? isPasswordConfirmed, bool hasEsPasswordStyle = false) =>
        isPasswordConfirmed != false || hasEsPasswordStyle;

    public bool Observe(
        double nowSeconds,
        bool keyActivityDetected,
        bool eligible,
        double pauseSeconds = 20.0,
        double cooldownSeconds = 300.0)
    {
        if (!double.IsFinite(nowSeconds))
        {
            return false;
        }

        if (keyActivityDetected)
        {
            _hasTyped = true;
            _lastKeyAt = nowSeconds;
            // Typing only arms the planner; it never fires while keys are still active.
            return false;
        }

        if (!_hasTyped)
        {
            return false;
        }

        var quiet = nowSeconds - _lastKeyAt;
        // The quiet time must fall between pause and 60 s. With a pause of 20 and the last key at
        // 100, any call from 120 to 160 can fire, and after 160 the typing is forgotten.
        if (quiet > MaxPauseSeconds)
        {
            _hasTyped = false;
            return false;
        }

        var pause = Math.Max(1.0, double.IsFinite(pauseSeconds) ? pauseSeconds : MotionParams.WatchWritingPauseSeconds);
        // An ineligible or cooling-down call leaves the typing armed, so the trigger can still
        // happen later in the same pause.
        if (quiet < pause || !eligible || nowSeconds < _cooldownUntil)
        {
            return false;
        }

        // Disarming means one pause fires at most once; new typing is needed to arm again.
        _hasTyped = false;
        return true;
    }

    public void CommitTriggered(double nowSeconds, double cooldownSeconds = 300.0)
    {
        if (!double.IsFinite(nowSeconds))
        {
            return;
        }

        _hasTyped = false;
        var cooldown = Math.Max(0.0, double.IsFinite(cooldownSeconds) ? cooldownSeconds : MotionParams.WatchWritingCooldownSeconds);
        // Max keeps a later deadline from being shortened; RecordSkipped shares this same
        // deadline.
        _cooldownUntil = Math.Max(_cooldownUntil, nowSeconds + cooldown);
    }

    public void RecordSkipped(double nowSeconds, double backoffSeconds = FailureBackoffSeconds)
    {
        if (!double.IsFinite(nowSeconds))
        {
            return;
        }

        _hasTyped = false;
        var backoff = Math.Max(0.0, double.IsFinite(backoffSeconds) ? backoffSeconds : FailureBackoffSeconds);
        _cooldownUntil = Math.Max(_cooldownUntil, nowSeconds + backoff);
    }

    public void Reset()
    {
        _hasTyped = false;
        _lastKeyAt = double.NegativeInfinity;
        _cooldownUntil = double.NegativeInfinity;
    }

    /// <summary>
    /// Stands 0.78 body to the right of the caret centre, else the same distance to the left, else
    /// on the caret itself. The stand point is kept between 0.45 body inside each window edge, or
    /// at the left limit when the window is narrower than that. Example: a pet of 100, a window
    /// from 0 to 1000 and a caret centre of 950 give a right candidate of 1028, which exceeds 955,
    /// so the left candidate 872 is used and the pet faces right.
    /// </summary>
    public static WatchWritingSpot? ComputeWatchSpot(
        double caretLeft,
        double caretTop,
        double caretRight,
        double caretBottom,
        double windowLeft,
        double windowRight,
        double petSizeDip)
    {
        if (!double.IsFinite(caretLeft) || !double.IsFinite(caretTop) ||
            !double.IsFinite(caretRight) || !double.IsFinite(caretBottom) ||
            !double.IsFinite(windowLeft) || !double.IsFinite(windowRight) ||
            !double.IsFinite(petSizeDip) || petSizeDip <= 0 || windowRight <= windowLeft)
        {
            return null;
        }

        var caretX = (caretLeft + caretRight) * 0.5;
        var offset = petSizeDip * 0.78;
        var minX = windowLeft + petSizeDip * 0.45;
        var maxX = Math.Max(minX, windowRight - petSizeDip * 0.45);
        var rightCandidate = caretX + offset;
        var leftCandidate = caretX - offset;
        double standX;
        if (rightCandidate <= maxX)
        {
            standX = Math.Max(minX, rightCandidate);
        }
        else if (leftCandidate >= minX)
        {
            standX = Math.Min(maxX, leftCandidate);
        }
        else
        {
            standX = Math.Clamp(caretX, minX, maxX);
        }

        // The foot sits at the caret's bottom, or 14 below its top when the caret box is shorter
        // than that.
        var footY = Math.Max(caretBottom, caretTop + 14.0);
        var faceRight = caretX >= standX;
        // Gaze X leans 0.55 toward the side the pet faces, while gaze Y is fixed.
        return new WatchWritingSpot(
            standX,
            footY,
            faceRight,
            faceRight ? 0.55 : -0.55,
            -0.45);
    }
}
