/*
 * Declares the web play vocabulary as plain enums with implicit numbering: page element kinds,
 * fifteen play kinds, variants for each kind and interrupt reasons.
 */
using System.Drawing;
using FenvoLia.Core.Avatar;

namespace FenvoLia.Core.Motion;

/// <summary>
/// Numbering is implicit, so TextLine is zero and Window, declared last, is ten.
/// </summary>
public enum WebElementKind
{
    TextLine,
    Image,
    Video,
    Tab,
    ActiveTab,
    Button,
    Link,
    InputBox,
    ScrollbarThumb,
    ParagraphGap,
    // The browser window a play runs in, as the session guard compares it.
    Window
}

public enum WebPlayKind
{
    Push,
    Swat,
    ImageNap,
    Watch,
    Pounce,
    Tabs,
    GapNap,
    Startle,
    BlankWait,
    InputWatch,
    Surf,
    CornerRub,
    LinkTease,
    ScrollTrack,
    ImageSniff
}

/// <summary>
/// Variants are grouped by play kind in WebPlayKind order, two per kind except three for swat.
/// Nothing in the enum itself ties a variant to its kind.
/// </summary>
public enum WebPlayVariant
{
    // push
    PushGlanceFirst,
    PushHesitateThenPush,
    // swat
    SwatSingle,
    SwatCombo,
    SwatThenSniff,
    // imageNap
    ImageNapCozy,
    ImageNapPeekEdge,
    // watch
    WatchTrackAndSquint,
    WatchTapScreen,
    // pounce
    PounceHitLoaf,
    PounceMissGroom,
    // tabs
    TabsHopToActive,
    TabsHopAndLook,
    // gapNap
    GapNapCurl,
    GapNapLoafBreathe,
    // startle
    StartleRecoil,
    StartleGlanceBack,
    // blankWait
    BlankWaitAlert,
    BlankWaitYawn,
    // inputWatch
    InputWatchSit,
    InputWatchPeek,
    // surf
    SurfRideAndHop,
    SurfSteadyBalance,
    // cornerRub
    CornerRubCheek,
    CornerRubDouble,
    // linkTease
    LinkTeaseTap,
    LinkTeaseStare,
    // scrollTrack
    ScrollTrackWatch,
    ScrollTrackSwatStop,
    // imageSniff
    ImageSniffAndSit,
    ImageSniffAndRub
}

public enum WebPlayInterruptReason
{
    ScruffOrDrop,
    UserWandOrCall,
    TargetGoneOrScrolled,
    FullscreenOrMeeting,
    SelectionCleared,
    UserInteraction
}
