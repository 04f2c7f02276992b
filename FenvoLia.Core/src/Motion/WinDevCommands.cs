namespace FenvoLia.Core.Motion;

/// <summary>
/// 开发菜单命令白名单。
/// 未知命令不执行、只流转——转发前先问这里。
/// </summary>
public static class WinDevCommands
{
    /// <summary>白名单全集；未知命令只流转不执行。</summary>
    public static readonly IReadOnlySet<string> Known = new HashSet<string>
    {
        // 基础命令
        "stretch", "bedtime", "lock", "unlock", "drink", "call", "panel", "play", "home",
        "say", "fetch", "pick",
        "exitenter", "floor", "settle", "sleep", "wake", "den", "perch", "stroll",
        // 窗口 / 桌面互动
        "mouse", "winhang", "windrop", "perchhop", "treeball", "winleave", "winpaw", "typing",
        "linehop", "uihop", "uihop.nearby", "uihop.down", "iconpush", "winshake",
        "progresswatch", "audioreact", "taskbarpatrol",
        // webplay（浏览器页面触发）
        "webplay.push", "webplay.swat", "webplay.imagenap", "webplay.watch", "webplay.pounce",
        "webplay.tabs", "webplay.gapnap", "webplay.startle", "webplay.blankwait", "webplay.inputwatch",
        "webplay.surf", "webplay.cornerrub", "webplay.linktease", "webplay.scrolltrack", "webplay.imagesniff",
        // v5.chain
        "v5.chain1", "v5.chain2", "v5.bigJump", "v5.fall", "v5.treeJump", "v5.windowShrink",
        // typing 细分（打字条 + 进程感知）
        "typing.smooth", "typing.mouseswitch", "typing.draghang", "typing.duringJump",
        "typing.afterPerchWindowGone", "typing.pauseResume", "typing.mouseNudge",
        "typing.sleepWake", "typing.sleepStay", "typing.stopSettle", "typing.switchWindow",
        "typing.layers.pauseTail", "typing.layers.burstFlick", "typing.layers.blink60",
        "typing.layers.handoff",
    };

    /// <summary>
    /// 白名单内的命令，或以 `clip:` 开头且后面带内容的命令，视为已知。
    /// </summary>
    public static bool IsKnown(string cmd) => Known.Contains(cmd) || cmd.StartsWith("clip:") && cmd.Length > 5;
}
