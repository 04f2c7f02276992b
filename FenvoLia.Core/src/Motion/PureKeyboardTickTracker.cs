/*
 * Turns repeated key-state snapshots into a counter that rises by one for each snapshot with at
 * least one key going from up to down. The first call after construction or Reset only records
 * states and returns false, so keys already held at that point never count as presses. A key
 * missing from a snapshot keeps its last recorded state.
 */
namespace FenvoLia.Core.Motion;

public sealed class PureKeyboardTickTracker
{
    private readonly Dictionary<int, bool> _wasDown = new();
    private bool _initialized;
    public uint Tick { get; private set; }

    public bool Observe(ReadOnlySpan<(int virtualKey, bool isDown, bool isToggle)> states)
    {
        var changed = false;
        for (var i = 0; i < states.Length; i++)
        {
            var (key, isDown, isToggle) = states[i];
            var wasDown = _wasDown.TryGetValue(key, out var previous) && previous;
            _wasDown[key] = isDown;
            if (!_initialized)
            {
                continue;
            }

            // Any new press is a potential shortcut start.
            if (isDown && !wasDown)
            {
                changed = true;
            }
        }

        if (!_initialized)
        {
            _initialized = true;
            return false;
        }

        if (changed)
        {
            Tick++;
        }

        return changed;
    }

    /// <summary>
    /// Tick is left unchanged here, so it keeps rising across resets.
    /// </summary>
    public void Reset()
    {
        _wasDown.Clear();
        _initialized = false;
    }
}
