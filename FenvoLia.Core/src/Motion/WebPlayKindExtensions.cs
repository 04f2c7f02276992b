/*
 * Links each WebPlayKind to its "webplay.*" command string and back, and looks up its autonomous
 * weight and cooldown in MotionParams. Each mapping is its own switch, so adding a kind means
 * updating all four. Otherwise it would be named "webplay.push", fail to parse, and get weight 1.0
 * and a 60 s cooldown.
 */
namespace FenvoLia.Core.Motion;

public static class WebPlayKindExtensions
{
    /// <summary>
    /// Every named kind gets a distinct string that TryParseCommand maps back to the same kind. An
    /// undefined enum value falls back to the Push string.
    /// </summary>
    public static string CommandName(this WebPlayKind kind)
    {
        return kind switch
        {
            WebPlayKind.Push => "webplay.push",
            WebPlayKind.Swat => "webplay.swat",
            WebPlayKind.ImageNap => "webplay.imagenap",
            WebPlayKind.Watch => "webplay.watch",
            WebPlayKind.Pounce => "webplay.pounce",
            WebPlayKind.Tabs => "webplay.tabs",
            WebPlayKind.GapNap => "webplay.gapnap",
            WebPlayKind.Startle => "webplay.startle",
            WebPlayKind.BlankWait => "webplay.blankwait",
            WebPlayKind.InputWatch => "webplay.inputwatch",
            WebPlayKind.Surf => "webplay.surf",
            WebPlayKind.CornerRub => "webplay.cornerrub",
            WebPlayKind.LinkTease => "webplay.linktease",
            WebPlayKind.ScrollTrack => "webplay.scrolltrack",
            WebPlayKind.ImageSniff => "webplay.imagesniff",
            _ => "webplay.push"
        };
    }

    /// <summary>
    /// The input is trimmed and lower-cased invariantly first, so " WebPlay.Swat " parses as Swat.
    /// Null or an unknown text returns false and sets kind to Push, so callers must check the
    /// return value rather than the out value.
    /// </summary>
    public static bool TryParseCommand(string? command, out WebPlayKind kind)
    {
        switch (command?.Trim().ToLowerInvariant())
        {
            case "webplay.push":
                kind = WebPlayKind.Push;
                return true;
            case "webplay.swat":
                kind = WebPlayKind.Swat;
                return true;
            case "webplay.imagenap":
                kind = WebPlayKind.ImageNap;
                return true;
            case "webplay.watch":
                kind = WebPlayKind.Watch;
                return true;
            case "webplay.pounce":
                kind = WebPlayKind.Pounce;
                return true;
            case "webplay.tabs":
                kind = WebPlayKind.Tabs;
                return true;
            case "webplay.gapnap":
                kind = WebPlayKind.GapNap;
                return true;
            case "webplay.startle":
                kind = WebPlayKind.Startle;
                return true;
            case "webplay.blankwait":
                kind = WebPlayKind.BlankWait;
                return true;
            case "webplay.inputwatch":
                kind = WebPlayKind.InputWatch;
                return true;
            case "webplay.surf":
                kind = WebPlayKind.Surf;
                return true;
            case "webplay.cornerrub":
                kind = WebPlayKind.CornerRub;
                return true;
            case "webplay.linktease":
                kind = WebPlayKind.LinkTease;
                return true;
            case "webplay.scrolltrack":
                kind = WebPlayKind.ScrollTrack;
                return true;
            case "webplay.imagesniff":
                kind = WebPlayKind.ImageSniff;
                return true;
            default:
                kind = WebPlayKind.Push;
                return false;
        }
    }

    public static bool IsCoreFive(this WebPlayKind kind)
    {
        // This is a numeric range test, so it is true for every value whose number lies between
        // Push and Pounce inclusive. The result therefore depends on the enum's declared order,
        // not on a list of names.
        return kind is >= WebPlayKind.Push and <= WebPlayKind.Pounce;
    }

    /// <summary>自律的に遊びを選ぶ際の基礎重み。</summary>
    public static double BaseAutonomousWeight(this WebPlayKind kind)
    {
        // Undefined enum values get a neutral weight of 1.0 instead of throwing.
        return kind switch
        {
            WebPlayKind.Push => MotionParams.WebPlayWeightPush,
            WebPlayKind.Swat => MotionParams.WebPlayWeightSwat,
            WebPlayKind.ImageNap => MotionParams.WebPlayWeightImageNap,
            WebPlayKind.Watch => MotionParams.WebPlayWeightWatch,
            WebPlayKind.Pounce => MotionParams.WebPlayWeightPounce,
            WebPlayKind.Tabs => MotionParams.WebPlayWeightTabs,
            WebPlayKind.GapNap => MotionParams.WebPlayWeightGapNap,
            WebPlayKind.Startle => MotionParams.WebPlayWeightStartle,
            WebPlayKind.BlankWait => MotionParams.WebPlayWeightBlankWait,
            WebPlayKind.InputWatch => MotionParams.WebPlayWeightInputWatch,
            WebPlayKind.Surf => MotionParams.WebPlayWeightSurf,
            WebPlayKind.CornerRub => MotionParams.WebPlayWeightCornerRub,
            WebPlayKind.LinkTease => MotionParams.WebPlayWeightLinkTease,
            WebPlayKind.ScrollTrack => MotionParams.WebPlayWeightScrollTrack,
            WebPlayKind.ImageSniff => MotionParams.WebPlayWeightImageSniff,
            _ => 1.0
        };
    }

    public static double DefaultCooldownSeconds(this WebPlayKind kind)
    {
        // Undefined enum values get a 60-second cooldown.
        return kind switch
        {
            WebPlayKind.Push => MotionParams.WebPlayCooldownPush,
            WebPlayKind.Swat => MotionParams.WebPlayCooldownSwat,
            WebPlayKind.ImageNap => MotionParams.WebPlayCooldownImageNap,
            WebPlayKind.Watch => MotionParams.WebPlayCooldownWatch,
            WebPlayKind.Pounce => MotionParams.WebPlayCooldownPounce,
            WebPlayKind.Tabs => MotionParams.WebPlayCooldownTabs,
            WebPlayKind.GapNap => MotionParams.WebPlayCooldownGapNap,
            WebPlayKind.Startle => MotionParams.WebPlayCooldownStartle,
            WebPlayKind.BlankWait => MotionParams.WebPlayCooldownBlankWait,
            WebPlayKind.InputWatch => MotionParams.WebPlayCooldownInputWatch,
            WebPlayKind.Surf => MotionParams.WebPlayCooldownSurf,
            WebPlayKind.CornerRub => MotionParams.WebPlayCooldownCornerRub,
            WebPlayKind.LinkTease => MotionParams.WebPlayCooldownLinkTease,
            WebPlayKind.ScrollTrack => MotionParams.WebPlayCooldownScrollTrack,
            WebPlayKind.ImageSniff => MotionParams.WebPlayCooldownImageSniff,
            _ => 60.0
        };
    }
}
