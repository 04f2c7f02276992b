/*
 * Rate-limits keyboard polling and turns successive key scans into two counters. Tick advances
 * when any key newly goes down since the previous scan, and NonModifierTick when that key is not
 * Shift, Ctrl or Alt. Callers ask ShouldPoll, then pass the scan to ObservePoll; mouse activity
 * reported to either is held in a pending flag until ObservePoll consumes it. The first
 * ObservePoll only records baseline key states and the input tick, without counting. A changed
 * last-input tick also counts as a non-modifier press when raw mouse input is registered and no
 * mouse activity or key state was seen.
 */
namespace FenvoLia.Core.Motion;

/// <summary>
/// キー集合（VK 0..255）を一定間隔で<b>ポーリング</b>し、
/// 押下の立ち上がりごとにカウントする。
/// </summary>
public sealed class KeyboardPollFilter
{
    public const double MinPollIntervalSeconds = 0.016166666666666666;

    /// <summary>
    /// Holds key state from the previous scan, indexed by virtual-key code. Codes outside 0..255
    /// are skipped.
    /// </summary>
    private readonly bool[] _prevDown = new bool[256];
    private bool _initialized;
    private double _lastPollAt = double.NegativeInfinity;
    private bool _pendingMouseActivity;
    private uint _prevFallbackInputTick;

    public uint Tick { get; private set; }

    public uint NonModifierTick { get; private set; }

    /// <summary>前回ポーリングから最小間隔が経過したか。マウス操作は次回の観測用に記録する。</summary>
    public bool ShouldPoll(double nowSeconds, bool anyMouseActivity)
    {
        if (anyMouseActivity)
        {
            _pendingMouseActivity = true;
        }

        if (!double.IsFinite(nowSeconds))
        {
            return false;
        }

        if (!_initialized)
        {
            // Before the baseline scan, polling is allowed at once.
            return true;
        }

        if (nowSeconds < _lastPollAt)
        {
            // A clock that moved backwards allows an immediate poll instead of waiting for it to
            // catch up.
            return true;
        }

        return nowSeconds - _lastPollAt >= MinPollIntervalSeconds;
    }

    /// <summary>一回分のキー状態走査を取り込み、現在の Tick を返す。</summary>
    public uint ObservePoll(
        double nowSeconds,
        ReadOnlySpan<(int VkCode, bool IsDown, bool WasDownWhenPolled)> keyStates,
        uint lastAnyInputTick,
        bool anyMouseActivity,
        bool rawMouseRegistered)
    {
        var hadPendingMouseActivity = anyMouseActivity || _pendingMouseActivity;
        _pendingMouseActivity = false;

        if (double.IsFinite(nowSeconds))
        {
            _lastPollAt = nowSeconds;
        }

        var keyboardContentChanged = false;
        var anyNonModifier = false;
        var observedPressRise = false;
        var observedKeyUp = false;

        for (var i = 0; i < keyStates.Length; i++)
        {
            var (vk, isDown, wasDownWhenPolled) = keyStates[i];
            if ((uint)vk >= (uint)_prevDown.Length)
            {
                continue;
            }

            var prev = _prevDown[vk];
            if (isDown)
            {
                // Any key currently down sets this, not only a newly pressed one.
                observedPressRise = true;
            }

            if (prev && !isDown)
            {
                observedKeyUp = true;
            }

            // wasDownWhenPolled catches a press released before this scan, so a brief tap still
            // counts once. Nothing counts before the baseline exists.
            if (_initialized && !prev && (isDown || wasDownWhenPolled))
            {
                keyboardContentChanged = true;
                // Shift / Ctrl / Alt 以外
                if (vk != 0x10 && vk != 0x11 && vk != 0x12)
                {
                    anyNonModifier = true;
                }
            }

            _prevDown[vk] = isDown;
        }

        if (!_initialized)
        {
            _initialized = true;
            _prevFallbackInputTick = lastAnyInputTick;
            return Tick;
        }

        // Any key held or released, pending mouse activity, or a zero or unchanged input tick
        // blocks this fallback count.
        if (!keyboardContentChanged
            && rawMouseRegistered
            && !hadPendingMouseActivity
            && !observedPressRise
            && !observedKeyUp
            && lastAnyInputTick != 0
            && lastAnyInputTick != _prevFallbackInputTick)
        {
            keyboardContentChanged = true;
            anyNonModifier = true;
        }

        // The input tick is recorded on every scan, so each change is counted at most once.
        _prevFallbackInputTick = lastAnyInputTick;
        if (keyboardContentChanged)
        {
            Tick++;
        }

        if (anyNonModifier)
        {
            NonModifierTick++;
        }

        return Tick;
    }
}
