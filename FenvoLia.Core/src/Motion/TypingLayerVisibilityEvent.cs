/*
 * Defines the events that drive TypingLayerVisibilityReducer. Each static factory fixes the Kind
 * and fills only the fields that kind uses; the rest stay at their defaults (null clip, opacity 0,
 * both flags false). A caller builds an event with a factory and passes it, with the current
 * state, to Reduce to get the next state.
 */
namespace FenvoLia.Core.Motion;

/// <summary>typing 挂件层可见性事件；由 <see cref="TypingLayerVisibilityReducer"/> 归约为新状态。</summary>
public readonly record struct TypingLayerVisibilityEvent(
    TypingLayerVisibilityEventKind Kind,
    string? ClipId = null,
    double Opacity = 0,
    bool Immediate = false,
    bool KeepTailForFade = false)
{
    public static TypingLayerVisibilityEvent PresentLayered(string? keysClipId)
        => new(TypingLayerVisibilityEventKind.PresentLayered, keysClipId);

    public static TypingLayerVisibilityEvent PresentTransitionWithLiveTail(string? keysClipId)
        => new(TypingLayerVisibilityEventKind.PresentTransitionWithLiveTail, keysClipId);

    public static TypingLayerVisibilityEvent PresentSingleFrame()
        => new(TypingLayerVisibilityEventKind.PresentSingleFrame);

    /// <summary>
    /// The opacity is passed raw. The reducer ignores it unless the state is TailFadeOnly, treats a
    /// non-finite value as 0 and clamps it to 0..1.
    /// </summary>
    public static TypingLayerVisibilityEvent UpdateTailFade(double opacity)
        => new(TypingLayerVisibilityEventKind.UpdateTailFade, null, opacity);

    /// <summary>
    /// Only immediate false with keepTailForFade true lets the reducer keep a fading tail; every
    /// other pair hides the layer.
    /// </summary>
    public static TypingLayerVisibilityEvent ReleaseTyping(bool immediate, bool keepTailForFade)
        => new(TypingLayerVisibilityEventKind.ReleaseTyping, null, 0, immediate, keepTailForFade);

    public static TypingLayerVisibilityEvent SwitchToStageClip(string? clipId)
        => new(TypingLayerVisibilityEventKind.SwitchToStageClip, clipId);

    public static TypingLayerVisibilityEvent FinishToStatic()
        => new(TypingLayerVisibilityEventKind.FinishToStatic);

    public static TypingLayerVisibilityEvent EvictPool()
        => new(TypingLayerVisibilityEventKind.EvictPool);

    public static TypingLayerVisibilityEvent HidePet()
        => new(TypingLayerVisibilityEventKind.HidePet);

    public static TypingLayerVisibilityEvent SwitchSkin()
        => new(TypingLayerVisibilityEventKind.SwitchSkin);
}
