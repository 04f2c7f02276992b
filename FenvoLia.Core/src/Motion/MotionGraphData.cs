/*
 * Static tables describing a motion graph over eight pose hubs: which clip moves between which
 * hubs, which clips hold a hub, and which alternate clip names stand in for others. Edge lists
 * record a clip, a source and target hub, a mirror flag, and optional SettledExit and Rate values.
 * TrackerEdges merges the three edge lists into one. Holds maps clip names to the hub they keep,
 * V4Fallback maps clip names to alternate clip names, and DenTabOverrides carries replacement
 * SettledExit and Rate values per clip. All tables are filled once at type initialization and
 * exposed through read-only interfaces, with ordinal string keys.
 */
namespace FenvoLia.Core.Motion;

public static class MotionGraphData
{
    /// <summary>
    /// Value equality means two edges with the same clip and hubs but a different Mirror are
    /// distinct values; SettledExit and Rate stay null when an entry omits them.
    /// </summary>
    public readonly record struct MotionGraphEdge(String Clip, String From, String To, Boolean Mirror, Int32? SettledExit = null, Double? Rate = null);

    /// <summary>
    /// Carries only SettledExit and Rate, with no clip or hubs, because DenTabOverrides supplies
    /// the clip as its key.
    /// </summary>
    public readonly record struct DenTransitionOverride(Int32? SettledExit = null, Double? Rate = null);

    /// <summary>
    /// Every From, To and Holds value in this file is one of these eight names, spelled exactly,
    /// since the dictionaries compare ordinally.
    /// </summary>
    public static readonly IReadOnlyList<String> Hubs =
        ["H-sit", "H-standR", "H-standL", "H-loaf", "H-curl", "H-crouch", "H-hang", "H-fallAir"];

    /// <summary>
    /// A clip may appear twice, once per side: tr.sitToStandR runs H-sit to H-standR as authored
    /// and, with Mirror true, H-sit to H-standL. Some hub pairs also have more than one clip, e.g.
    /// H-standL to H-sit via tr.standLToSit and via mirrored tr.standRToSit.
    /// </summary>
    public static readonly IReadOnlyList<MotionGraphEdge> Edges =
    [
        new("tr.sitToStandR", "H-sit", "H-standR", Mirror: false, SettledExit: 138),
        new("tr.sitToStandR", "H-sit", "H-standL", Mirror: true, SettledExit: 138),
        new("tr.standRToSit", "H-standR", "H-sit", false),
        new("tr.standLToSit", "H-standL", "H-sit", false),
        new("tr.standRToSit", "H-standL", "H-sit", true),
        new("tr.sitToLoaf", "H-sit", "H-loaf", false),
        new("tr.loafToSit", "H-loaf", "H-sit", false),
        new("tr.loafToCurl", "H-loaf", "H-curl", false),
        new("tr.curlToSit", "H-curl", "H-sit", false),
        new("tr.turnR2L", "H-standR", "H-standL", Mirror: false, SettledExit: 56, Rate: 0.8),
        new("tr.turnR2L", "H-standL", "H-standR", Mirror: true, SettledExit: 56, Rate: 0.8),
        new("tr.sitToCrouch", "H-sit", "H-crouch", false),
        new("tr.standRToCrouch", "H-standR", "H-crouch", false),
        new("tr.standLToCrouch", "H-standL", "H-crouch", Mirror: false, SettledExit: 53),
        new("tr.standRToCrouch", "H-standL", "H-crouch", true),
        new("fall.land", "H-fallAir", "H-sit", false),
        new("hang.climb", "H-hang", "H-sit", false),
        new("hang.drop", "H-hang", "H-fallAir", false)
    ];

    /// <summary>
    /// Each jump-up clip leaves H-crouch for H-sit in both Mirror states, giving two edges with
    /// identical hubs that differ only in Mirror. Jump-down clips are instead mirrored only when
    /// they start from H-standL.
    /// </summary>
    public static readonly IReadOnlyList<MotionGraphEdge> ActionEdges =
    [
        new("jump.up.s", "H-crouch", "H-sit", Mirror: false),
        new("jump.up.s", "H-crouch", "H-sit", Mirror: true),
        new("jump.up.m", "H-crouch", "H-sit", Mirror: false),
        new("jump.up.m", "H-crouch", "H-sit", Mirror: true),
        new("jump.up.l", "H-crouch", "H-sit", Mirror: false),
        new("jump.up.l", "H-crouch", "H-sit", Mirror: true),
        new("jump.big", "H-crouch", "H-sit", Mirror: false),
        new("jump.big", "H-crouch", "H-sit", Mirror: true),
        new("jump.down.s", "H-standR", "H-sit", false),
        new("jump.down.s", "H-standL", "H-sit", true),
        new("jump.down.m", "H-standR", "H-sit", false),
        new("jump.down.m", "H-standL", "H-sit", true),
        new("jump.down.l", "H-standR", "H-sit", false),
        new("jump.down.l", "H-standL", "H-sit", true)
    ];

    /// <summary>
    /// The side convention is the reverse of Edges: sittostand reaches H-standL unmirrored and
    /// H-standR mirrored, which matches its Holds entry of H-standL. Some hub pairs have two clips
    /// here, such as wc and 33-window-climb-up for H-hang to H-sit.
    /// </summary>
    public static readonly IReadOnlyList<MotionGraphEdge> V4Transitions =
    [
        new("sittostand", "H-sit", "H-standL", Mirror: false),
        new("sittostand", "H-sit", "H-standR", Mirror: true),
        new("standtosit", "H-standL", "H-sit", Mirror: false),
        new("standtosit", "H-standR", "H-sit", Mirror: true),
        new("t5", "H-standR", "H-sit", false),
        new("t4", "H-standR", "H-standL", false),
        new("t4", "H-standL", "H-standR", true),
        new("sittoloaf", "H-sit", "H-loaf", false),
        new("loaftosit", "H-loaf", "H-sit", false),
        new("wake", "H-curl", "H-sit", false),
        new("fallland", "H-fallAir", "H-sit", false),
        new("j02l", "H-fallAir", "H-sit", false),
        new("wc", "H-hang", "H-sit", Mirror: false),
        new("33-window-climb-up", "H-hang", "H-sit", false)
    ];

    /// <summary>
    /// Static initializers run in textual order, so this field must stay below the three lists;
    /// placed above them, it would spread null fields and fail type initialization. The result is a
    /// new list in the order Edges, ActionEdges, V4Transitions, and it keeps every duplicate hub
    /// pair.
    /// </summary>
    public static readonly IReadOnlyList<MotionGraphEdge> TrackerEdges =
        [.. Edges, .. ActionEdges, .. V4Transitions];

    /// <summary>
    /// Indexer-style initialization means a repeated key would keep its later value instead of
    /// throwing. For transition clips the held hub is the unmirrored target: t5 (H-standR to H-sit)
    /// holds H-sit, and t4 (unmirrored to H-standL) holds H-standL.
    /// </summary>
    public static readonly IReadOnlyDictionary<String, String> Holds =
        new Dictionary<String, String>(StringComparer.Ordinal)
        {
            ["idle.sit.a"] = "H-sit", ["idle.sit.b"] = "H-sit", ["idle.sitTail"] = "H-sit",
            ["act.groom"] = "H-sit", ["act.knead"] = "H-sit", ["act.yawn"] = "H-sit",
            ["act.lookaround"] = "H-sit", ["act.pat"] = "H-sit", ["act.airplane"] = "H-sit",
            ["idle.stand"] = "H-standR", ["loco.walkR"] = "H-standR", ["loco.trotR"] = "H-standR",
            ["idle.loaf"] = "H-loaf",
            ["idle.curl"] = "H-curl",
            ["hang.loop"] = "H-hang",
            ["fall.air"] = "H-fallAir",
            ["loaftocurl"] = "H-curl", ["curl"] = "H-curl",
            ["sittoloaf"] = "H-loaf", ["loafidle"] = "H-loaf", ["loaftwitch"] = "H-loaf",
            ["wh"] = "H-hang", ["32-window-hang"] = "H-hang", ["31-ledge-hang-kick"] = "H-hang",
            ["fallair"] = "H-fallAir", ["j02"] = "H-fallAir", ["j06"] = "H-fallAir", ["j06f"] = "H-fallAir",
            ["standidle"] = "H-standR",
            ["sittostand"] = "H-standL", ["t4"] = "H-standL", ["walk"] = "H-standL",
            ["run"] = "H-standL", ["w1"] = "H-standL", ["wl"] = "H-standL", ["w2"] = "H-standL",
            ["slowblink"] = "H-sit", ["sitidle"] = "H-sit", ["sittail"] = "H-sit",
            ["groom"] = "H-sit", ["knead"] = "H-sit", ["yawn"] = "H-sit", ["stretch"] = "H-sit",
            ["lookaround"] = "H-sit", ["drink"] = "H-sit", ["pat"] = "H-sit", ["airplane"] = "H-sit",
            ["backturn"] = "H-sit", ["wake"] = "H-sit", ["reach"] = "H-sit", ["po"] = "H-sit",
            ["wp"] = "H-sit", ["t2"] = "H-sit", ["t3"] = "H-sit", ["t5"] = "H-sit",
            ["standtosit"] = "H-sit", ["loaftosit"] = "H-sit",
            ["fallland"] = "H-sit", ["j02l"] = "H-sit", ["j04"] = "H-sit", ["j05"] = "H-sit",
            ["j0a"] = "H-sit", ["j0b"] = "H-sit", ["j0h"] = "H-sit", ["j0m"] = "H-sit",
            ["j1"] = "H-sit", ["j2"] = "H-sit", ["j3"] = "H-sit", ["j3s"] = "H-sit",
            ["wc"] = "H-sit", ["33-window-climb-up"] = "H-sit",
            ["k1"] = "H-sit", ["k2"] = "H-sit", ["k3"] = "H-sit", ["k4"] = "H-sit", ["k5"] = "H-sit",
            ["ka1"] = "H-sit", ["ka5"] = "H-sit", ["kb1"] = "H-sit", ["kb5"] = "H-sit",
            ["kc1"] = "H-sit", ["kc5"] = "H-sit", ["tb1"] = "H-sit",
            ["wpeek"] = "H-sit", ["wpounce"] = "H-sit", ["wpush"] = "H-sit", ["wpush2"] = "H-sit",
            ["wrub"] = "H-sit", ["wstartle"] = "H-sit", ["wswat"] = "H-sit", ["wwatch"] = "H-sit"
        };

    /// <summary>
    /// Lists hang.loop, which appears in Holds, and hang.climb and hang.drop, which appear in
    /// Edges.
    /// </summary>
    public static readonly IReadOnlyList<String> PendingReview =
        ["hang.loop", "hang.climb", "hang.drop"];

    /// <summary>
    /// The mapping is many-to-one: jump.down.m and jump.down.l both give j2, and hang.drop shares
    /// fallair with fall.air. Some targets differ in kind from their key, e.g. the transition
    /// tr.standRToCrouch gives the hold clip standidle. Keys are ordinal, so casing must match
    /// exactly.
    /// </summary>
    public static readonly IReadOnlyDictionary<String, String> V4Fallback =
        new Dictionary<String, String>(StringComparer.Ordinal)
        {
            ["idle.sit.a"] = "slowblink", ["idle.sit.b"] = "sitidle", ["idle.sitTail"] = "sittail",
            ["idle.stand"] = "standidle", ["idle.loaf"] = "loafidle", ["idle.curl"] = "loaftocurl",
            ["tr.sitToStandR"] = "sittostand", ["tr.standRToSit"] = "t5", ["tr.standLToSit"] = "standtosit",
            ["tr.sitToLoaf"] = "sittoloaf", ["tr.loafToSit"] = "loaftosit",
            ["tr.loafToCurl"] = "loaftocurl", ["tr.curlToSit"] = "wake",
            ["tr.turnR2L"] = "t4", ["tr.sitToCrouch"] = "sittostand",
            ["tr.standRToCrouch"] = "standidle", ["tr.standLToCrouch"] = "standidle",
            ["loco.walkR"] = "walk", ["loco.trotR"] = "run",
            ["jump.up.s"] = "j0a", ["jump.up.m"] = "j0m", ["jump.up.l"] = "j0h", ["jump.big"] = "j1",
            ["jump.down.s"] = "j0b", ["jump.down.m"] = "j2", ["jump.down.l"] = "j2",
            ["fall.air"] = "fallair", ["fall.land"] = "fallland",
            ["hang.loop"] = "wh", ["hang.climb"] = "wc", ["hang.drop"] = "fallair",
            ["act.groom"] = "groom", ["act.knead"] = "knead", ["act.yawn"] = "yawn",
            ["act.stretch"] = "stretch", ["act.lookaround"] = "lookaround", ["act.drink"] = "drink",
            ["act.pat"] = "pat", ["act.airplane"] = "airplane", ["act.backturn"] = "backturn",
            ["act.wake"] = "wake", ["act.reach"] = "reach", ["act.po"] = "po", ["act.wp"] = "wp"
        };

    /// <summary>
    /// Keyed by clip only, so one entry covers both mirrored edges of that clip. Compared with
    /// Edges, tr.sitToStandR goes from SettledExit 138 with no Rate to 109 at 2.0, tr.turnR2L goes
    /// from 56 at 0.8 to 120 at 2.0, and tr.standLToSit gains 90 at 1.4 where it had neither.
    /// </summary>
    public static readonly IReadOnlyDictionary<String, DenTransitionOverride> DenTabOverrides =
        new Dictionary<String, DenTransitionOverride>(StringComparer.Ordinal)
        {
            ["tr.sitToStandR"] = new(SettledExit: 109, Rate: 2.0),
            ["tr.turnR2L"] = new(SettledExit: 120, Rate: 2.0),
            ["tr.standLToSit"] = new(SettledExit: 90, Rate: 1.4)
        };
}
