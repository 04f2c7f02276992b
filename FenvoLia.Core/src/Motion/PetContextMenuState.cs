/*
 * Derives which pet context-menu items are shown or clickable from pairing, phone, wand,
 * system-sequence and drag flags. Build is stateless, so callers re-evaluate it whenever any flag
 * changes.
 */
namespace FenvoLia.Core.Motion;

/// <summary>
/// 宠物右键菜单的可用状态（纯逻辑）。
/// <para>系统动作序列中或拖动中时，逗猫棒与隐藏不可用；转寄到手机须已配对、开启跟随且有手机设备。</para>
/// </summary>
public sealed record PetContextMenuState(
    bool CanTeaseWand,            // 可拿逗猫棒（逗猫棒未在进行中）
    bool CanLogDrink,             // 可记录喝水
    bool CanHidePet,              // 可隐藏宠物
    bool ShowSendToPhone,         // 显示「转寄到手机」
    bool CanSendToPhone)          // 「转寄到手机」可点
{
    /// <summary>手动逗猫棒持续秒数。</summary>
    public const double ManualWandSeconds = 10;

    /// <summary>
    /// 评估宠物右键菜单
    /// </summary>
    public static PetContextMenuState Build(bool paired, bool followYouEnabled, bool hasPhone,
        bool wandActive, bool inSystemSequence, bool dragging)
    {
        // 不在系统动作序列中且未在拖动
        bool drag = !inSystemSequence && !dragging;
        // 已配对 + 开启跟随 + 有手机设备
        bool send = paired && followYouEnabled && hasPhone;
        // Drink logging is blocked only by a system sequence, not by dragging. The phone item can
        // be visible yet disabled: when paired, following and with a phone but dragging, it shows
        // unclickable, and wand and hide are off.
        return new PetContextMenuState(
            drag && !wandActive, !inSystemSequence, drag,
            send, send && drag);
    }
}
