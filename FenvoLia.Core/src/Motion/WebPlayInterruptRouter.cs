/*
 * Maps a platform interrupt reason to a level: scruff or drop becomes Physical, a wand, a call or
 * a cleared selection becomes User, and every other reason falls back to System.
 */
namespace FenvoLia.Core.Motion;

/// <summary>
/// 桌面诱惑玩法的中断"归类器"：把平台层的中断原因译为
/// <see cref="InterruptLevel"/>。
/// </summary>
public static class WebPlayInterruptRouter
{
    public static InterruptLevel ToInterruptLevel(WebPlayInterruptReason reason) => reason switch
    {
        // 撸捏或拿起 = 物理意图。
        WebPlayInterruptReason.ScruffOrDrop => InterruptLevel.Physical,
        WebPlayInterruptReason.UserWandOrCall => InterruptLevel.User,
        WebPlayInterruptReason.SelectionCleared => InterruptLevel.User,
        // 其余撤销页面诱惑条件的原因
        _ => InterruptLevel.System
    };
}
