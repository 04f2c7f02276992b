/*
 * Chooses the single pet action shared by the tray and the context menu, with its localized label
 * and enabled state, from pairing, the local presence view, the user's hide choice, system
 * sequence and drag.
 */
using FenvoLia.Core.L10n;
using FenvoLia.Core.Presence;

namespace FenvoLia.Core.Motion;

/// <summary>
/// 托盘与右键共用的宠物动作项：
/// 未配对 → 呼唤（不可用）；宠物在本机 → 暂隐 / 恢复；否则 → 呼唤（宠物正在赶来时不可用）。
/// </summary>
public sealed record TrayPetActionState(TrayPetActionKind Kind, string Label, bool Enabled)
{
    /// <summary>暂隐在系统动作序列中或拖动中不可用；恢复只在系统动作序列中不可用。</summary>
    public static TrayPetActionState Build(bool paired, FenvoLia.Core.Presence.LocalPetView view, bool userHidden,
        bool inSystemSequence = false, bool dragging = false)
    {
        // Without pairing, the call item appears but stays disabled whatever the other flags say.
        if (!paired) return new(TrayPetActionKind.CallHere, WinL10n.Get("tray.callOver"), false);
        if (view is FenvoLia.Core.Presence.LocalPetView.Here)
        {
            // A hidden pet offers show-again, blocked only by a system sequence. A visible pet
            // offers hide, which is also blocked while dragging.
            return userHidden
                ? new(TrayPetActionKind.ShowAgain, WinL10n.Get("tray.showAgain"), !inSystemSequence)
                : new(TrayPetActionKind.HideTemporarily, WinL10n.Get("tray.hideTemporarily"),
                      !inSystemSequence && !dragging);
        }
        // Any view other than Here offers call, disabled only while the view is Incoming.
        return new(TrayPetActionKind.CallHere, WinL10n.Get("tray.callOver"),
                   view is not FenvoLia.Core.Presence.LocalPetView.Incoming);
    }
}
