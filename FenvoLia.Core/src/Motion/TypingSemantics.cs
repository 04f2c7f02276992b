/*
 * Declares the typing vocabulary as seven plain enums: events, input mode, phases, layer
 * visibility modes and events, head modes and loop phases. All but TypingEvent pin explicit values
 * starting at zero.
 */
namespace FenvoLia.Core.Motion;

public enum TypingEvent
{
    ComeOver,
    PawsOn,
    StrikeRight,
    StrikeLeft,
    TapKey,
    MousePress,
    PushLeft,
    PushRight,
    ToMouse,
    ToKeys,
    PawsRest,
    Retract,
    Aborted,
    ReminderNow
}

public enum TypingMode
{
    /// <summary>
    /// Keys is zero, so a defaulted TypingMode reads as Keys.
    /// </summary>
    Keys = 0,
    Mouse = 1
}

public enum TypingPhase
{
    /// <summary>
    /// Off is zero, so a defaulted TypingPhase reads as Off.
    /// </summary>
    Off = 0,
    Approach = 1,
    Settle = 2,
    Keys = 3,
    Mouse = 4,
    Rest = 5,
    Switching = 6,
    Leaving = 7,
    Cooldown = 8
}

public enum TypingLayerVisibilityMode
{
    /// <summary>
    /// Hidden is zero, so a defaulted visibility mode hides the layer.
    /// </summary>
    Hidden = 0,
    Layered = 1,
    TransitionWithLiveTail = 2,
    SingleFrame = 3,
    TailFadeOnly = 4
}

public enum TypingLayerVisibilityEventKind
{
    PresentLayered = 0,
    PresentTransitionWithLiveTail = 1,
    PresentSingleFrame = 2,
    UpdateTailFade = 3,
    ReleaseTyping = 4,
    SwitchToStageClip = 5,
    FinishToStatic = 6,
    EvictPool = 7,
    HidePet = 8,
    SwitchSkin = 9
}

public enum TypingHeadMode
{
    NeutralDrift = 0,
    Blink = 1,
    GlanceDown = 2,
    GlanceScreen = 3,
    HalfLidEnter = 4,
    HalfLidHold = 5,
    HalfLidBlink = 6,
    HalfLidExit = 7,
    Reversing = 8,
    Rejoining = 9,
    Unavailable = 10
}

public enum TypingLoopPhase
{
    Typing = 0,
    Settling = 1,
    HoverWait = 2
}
