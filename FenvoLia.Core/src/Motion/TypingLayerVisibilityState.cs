namespace FenvoLia.Core.Motion;

/// <summary>Whether to draw the two-layer typing tail.</summary>
#if false // repeats Motion/TypingSemantics.cs, which is built
public enum TypingLayerVisibilityMode { Hidden, Layered, TransitionWithLiveTail, SingleFrame, TailFadeOnly }
#endif

/// <summary>Pure visibility decision.</summary>
public readonly record struct TypingLayerVisibilityState(
    TypingLayerVisibilityMode Mode,
    string? ActiveKeysClipId,
    double TailOpacity)
{
    /// <summary>
    /// Shared value for the off state with zero tail opacity.
    /// </summary>
    public static readonly TypingLayerVisibilityState Hidden =
        new(TypingLayerVisibilityMode.Hidden, null, 0);

    /// <summary>
    /// In TailFadeOnly the tail counts as hidden once opacity is at or below 0.001, so a fade that
    /// has finished stops drawing.
    /// </summary>
    public bool IsTailVisible => Mode switch
    {
        TypingLayerVisibilityMode.Layered or TypingLayerVisibilityMode.TransitionWithLiveTail => true,
        TypingLayerVisibilityMode.TailFadeOnly => TailOpacity > 0.001,
        _ => false
    };

    public bool IsHeadVisible => Mode == TypingLayerVisibilityMode.Layered;
    /// <summary>
    /// The body mask pairs with the live head and is shown only in full Layered mode.
    /// </summary>
    public bool IsBodyMaskActive => Mode == TypingLayerVisibilityMode.Layered;

    public bool IsFrameLayerVisible => Mode is TypingLayerVisibilityMode.Layered
        or TypingLayerVisibilityMode.TransitionWithLiveTail or TypingLayerVisibilityMode.SingleFrame;

    public bool IsTailFadeOnly => Mode == TypingLayerVisibilityMode.TailFadeOnly;
    public bool IsAnyLayerVisible => IsTailVisible || IsHeadVisible || IsFrameLayerVisible;
}
