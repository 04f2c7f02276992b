namespace FenvoLia.Core.Motion;

/// <summary>
/// 动作升级的门禁：Pro、开发命令或电脑侧 ActionPack 买断任一成立即解锁；
/// 未解锁时打字条只给免费档的眼。
/// </summary>
public static class ActionUpgradePolicy
{
    /// <summary>
    /// 免费档（Base）允许的打字眼。
    /// </summary>
    public static readonly IReadOnlyList<string> BaseTypingPersonas =
        new[] { "o" };

    /// <summary>
    /// Holds the base key "o" too, so unlocking only widens the list and never removes the free
    /// persona.
    /// </summary>
    public static readonly IReadOnlyList<string> UpgradeTypingPersonas =
        new[] { "o", "a", "b", "c" };

    /// <summary>电脑侧 ActionPack 商品 id；老 id `pack.desktop` / `seasonal.v1` 仍兼容（已购买的不收窄）。</summary>
    public static readonly IReadOnlySet<string> ActionPackItemIds =
        new HashSet<string>(StringComparer.Ordinal) { "pack.actions.upgrade", "pack.desktop", "seasonal.v1" };

    /// <summary>购买证据含电脑侧 ActionPack SKU（任一即可）。</summary>
    public static bool HasOwnedActionPack(IReadOnlyCollection<string>? ownedItems)
    {
        // Null and empty both mean nothing owned, so the gate stays closed.
        if (ownedItems is null || ownedItems.Count == 0) return false;
        foreach (var item in ownedItems)
        {
            // Any single matching id unlocks; ids compare ordinally, so case must match exactly.
            if (ActionPackItemIds.Contains(item)) return true;
        }
        return false;
    }

    /// <summary>
    /// 电脑侧动作升级解锁 = Pro **或** 开发命令 **或** 电脑侧 ActionPack 买断。
    /// 退款即时生效 = 从 ownedItems 移除、此处返 false、门禁自然收窄。
    /// </summary>
    public static bool IsUpgradeUnlocked(bool isPro, bool devCommands = false,
        IReadOnlyCollection<string>? ownedItems = null)
        => isPro || devCommands || HasOwnedActionPack(ownedItems);

    /// <summary>行间跳跃的解锁——与 <see cref="IsUpgradeUnlocked"/> 同一门禁。</summary>
    public static bool CanUseTextLineHop(bool isPro, bool devCommands = false,
        IReadOnlyCollection<string>? ownedItems = null)
        => IsUpgradeUnlocked(isPro, devCommands, ownedItems);

    /// <summary>打字条允许的眼：已解锁给升级全集，否则只给免费档。</summary>
    public static IReadOnlyList<string> AllowedTypingPersonaKeys(bool isPro, bool devCommands = false,
        IReadOnlyCollection<string>? ownedItems = null)
        => IsUpgradeUnlocked(isPro, devCommands, ownedItems) ? UpgradeTypingPersonas : BaseTypingPersonas;

    /// <summary>key 是否可用：`o` 恒可用；其余须已解锁且属 a / b / c。</summary>
    public static bool IsTypingPersonaAllowed(string personaKey, bool isPro, bool devCommands = false,
        IReadOnlyCollection<string>? ownedItems = null)
    {
        // "o" is checked before the gate so it stays usable with no Pro status, no dev commands
        // and no purchase.
        if (string.Equals(personaKey, "o", StringComparison.Ordinal)) return true; // 免费档不锁
        if (!IsUpgradeUnlocked(isPro, devCommands, ownedItems)) return false;
        // Once unlocked, only these keys pass; any other key is refused even for Pro users.
        return personaKey == "a"
            || personaKey == "b"
            || personaKey == "c";
    }
}
