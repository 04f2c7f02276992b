using System;
using System.Collections.Generic;
using System.Linq;
using FenvoLia.Core.L10n;

namespace FenvoLia.Core.Desk
{
    /// <summary>
    /// Cosmetic catalog shared by the sidebar, desktop stage, and settings.
    /// </summary>
    public static class DesktopCatalog
    {
        /// <summary>最多同时佩戴两个配饰。</summary>
        public const int MaxAccessories = 2;

        /// <summary>
        /// Trees, mats and wands named by these three ids are free without Pro or purchase; see
        /// IsPropFreeDefault.
        /// </summary>
        public const string DefaultTreeId = "tree1";
        public const string DefaultMatId = "mat2";
        /// <summary>
        /// Stored as a mat id to mean "no mat"; ResolveMat returns null for it instead of falling
        /// back to the default mat.
        /// </summary>
        public const string NoMatId = "none";
        public const string DefaultWandId = "wand3";
        /// <summary>
        /// Easter-egg toy LILY.
        /// </summary>
        public const string LilyEasterEggId = "lily";
        public const string LilyAssetFile = "lily.png";

        /// <summary>
        /// Easter-egg toy 猫草. Not purchasable — unlocked only by its own flag.
        /// </summary>
        public const string CatGrassId = "catgrass";
        public const string CatGrassAssetFile = "catgrass.png";

        /// <summary>
        /// Fractions of the stage width where the tree and mat are placed by default.
        /// </summary>
        public const double DefaultTreeX = 0.88;
        public const double DefaultMatX = 0.62;

        /// <summary>「敬请期待」宠物的显示名；可含字面量名或 L10n key。</summary>
        public static string LocalizedComingSoonPetName(ComingSoonPetOption pet)
        {
            // Literal names such as "Toto" are shown as they are; all others are treated as
            // localization keys.
            return pet.IsLiteralName
                ? pet.NameKeyOrLiteral
                : WinL10n.Get(pet.NameKeyOrLiteral);
        }

        // builtin art first.
        public static readonly IReadOnlyList<DesktopSkinOption> Skins =
        [
            new DesktopSkinOption("builtin.77art", "77", "pet_77.png", true, false),
            new DesktopSkinOption("cat.toto", "Toto", "pet_toto.png", false, true),
            new DesktopSkinOption("cat.11", "11", "pet_11.png", false, true),
        ];

        /// <summary>
        /// Matching ignores case. A null, blank or unknown id falls back to Skins[0], the free
        /// built-in art, so callers always get a skin.
        /// </summary>
        public static DesktopSkinOption ResolveSkin(string? id)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                foreach (var skin in Skins)
                {
                    if (string.Equals(skin.Id, id, StringComparison.OrdinalIgnoreCase)) return skin;
                }
            }
            return Skins[0];
        }

        public static readonly IReadOnlyList<ComingSoonPetOption> AllComingSoonPets =
        [
            new ComingSoonPetOption("coming.toto", "Toto", true, "pet_toto.png", "char.toto"),
            new ComingSoonPetOption("coming.11", "11", true, "pet_11.png", "char.11"),
            new ComingSoonPetOption("coming.mochi", "den.comingPetMochi", false, "pet_mochi.png"),
            new ComingSoonPetOption("coming.emoji", "den.comingPetDistortedFace", false, "pet_distorted_face.png"),
        ];

        /// <summary>Pets not yet released as playable skins. Shown as "coming soon".</summary>
        public static readonly IReadOnlyList<ComingSoonPetOption> ComingSoonPets = AllComingSoonPets;

        /// <summary>
        /// An unknown id resolves to the built-in skin, so this is never true for ids outside the
        /// catalog.
        /// </summary>
        public static bool IsSkinComingSoon(string? id) => ResolveSkin(id).IsComingSoon;

        /// <summary>
        /// Ownership counts either the store item id mapped below or the skin id itself, both
        /// ignoring case. An unknown id resolves to the built-in skin, so only its own id would
        /// match.
        /// </summary>
        public static bool IsSkinOwnedDirectly(string id, IReadOnlyCollection<string>? ownedItems)
        {
            if (ownedItems is null || ownedItems.Count == 0) return false;

            var skin = ResolveSkin(id);
            // Only these two skins have a separate store item; the built-in skin maps to null and
            // can match only by its skin id.
            var expectedItemId = skin.Id switch
            {
                "cat.toto" => "char.toto",
                "cat.11" => "char.11",
                _ => null
            };

            return ownedItems.Any(item =>
                (expectedItemId != null && string.Equals(item, expectedItemId, StringComparison.OrdinalIgnoreCase)) ||
                string.Equals(item, skin.Id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Coming-soon wins over Pro and free status; after that, Pro or a free default unlocks
        /// everything, and only then is ownership checked.
        /// </summary>
        public static bool IsSkinUnlocked(string id, bool isPro, IReadOnlyCollection<string>? ownedItems = null)
        {
            var skin = ResolveSkin(id);
            if (skin.IsComingSoon) return false;
            if (skin.IsFreeDefault || isPro) return true;
            return IsSkinOwnedDirectly(skin.Id, ownedItems);
        }

        // ---------------- Trees ----------------
        public static readonly IReadOnlyList<DesktopTreeStyle> Trees =
        [
            new DesktopTreeStyle("tree1", "剑麻双层", "tree1.png", 247, 320, 0.325, 0.115,
                0.7, 0.495, "tree1_noball.png", "tree1_ball.png", 0.46, 0.196, 0.459, 0.344),
            new DesktopTreeStyle("tree2", "原木小树", "tree2.png", 211, 360, 0.5, 0.12),
            new DesktopTreeStyle("tree3", "纸箱塔", "tree3.png", 216, 330, 0.65, 0.10,
                0.48, 0.33),
            new DesktopTreeStyle("tree4", "矮剑麻", "tree4.png", 170, 225, 0.5, 0.17),
        ];

        // ---------------- Mats ----------------
        public static readonly IReadOnlyList<DesktopMatStyle> Mats =
        [
            new DesktopMatStyle("mat1", "毛毡球垫", "mat1.png", 150, 107),
            new DesktopMatStyle("mat2", "毛毡猫洞", "mat2.png", 150, 130),
            new DesktopMatStyle("mat3", "编织篮", "mat3.png", 160, 115),
        ];
        // ---------------- Wands ----------------
        public static readonly IReadOnlyList<DesktopWandStyle> Wands =
        [
            new DesktopWandStyle("wand1", "羽毛", "wand1.png", 115, 78, 0.86, 0.75),
            new DesktopWandStyle("wand2", "毛毡小鱼", "wand2.png", 95, 89, 0.25, 0.79),
            new DesktopWandStyle("wand3", "缎带", "wand3.png", 112, 74, 0.24, 0.40),
            new DesktopWandStyle("wand4", "毛毡老鼠", "wand4.png", 110, 79, 0.24, 0.70),
        ];

        // ---------------- Box accessories (cosmetic only) ----------------
        public static readonly IReadOnlyList<DesktopAccessoryStyle> Accessories =
        [
            new DesktopAccessoryStyle("box", "纸箱", "box.png", 120, 110, 0.4),
            new DesktopAccessoryStyle("scratcher", "猫抓板", "scratcher.png", 140, 63, 0.22),
            new DesktopAccessoryStyle("yarn", "毛线球", "yarn.png", 62, 63, 0.32),
            new DesktopAccessoryStyle("bowl", "食碗", "bowl.png", 84, 64, 0.46),
            new DesktopAccessoryStyle("blanket", "毛毯", "blanket.png", 130, 107, 0.16),
            new DesktopAccessoryStyle("catgrass", "猫草", "catgrass.png", 78, 74, 0.27),
        ];

        /// <summary>
        /// Ids are compared exactly and case-sensitively, unlike the skin lookup.
        /// </summary>
        public static DesktopAccessoryStyle? FindAccessory(string? id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            foreach (var a in Accessories)
            {
                if (a.Id == id) return a;
            }
            return null;
        }

        /// <summary>
        /// Keeps catalog order of first appearance, drops unknown ids and exact duplicates, and
        /// stops at two. For ["yarn","x","yarn","box","bowl"] the result is ["yarn","box"].
        /// </summary>
        public static List<string> SanitizeAccessories(IEnumerable<string>? ids)
        {
            var result = new List<string>(MaxAccessories);
            if (ids is null) return result;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in ids)
            {
                if (FindAccessory(raw) is null) continue;
                if (!seen.Add(raw)) continue;
                result.Add(raw);
                if (result.Count >= MaxAccessories) break;
            }
            return result;
        }

        /// <summary>
        /// Wear/unwear an accessory. Intrinsic catalog rule: at most two.
        /// </summary>
        public static List<string>? ToggleAccessory(IEnumerable<string>? current, string id)
        {
            // An unknown id leaves the worn set unchanged apart from sanitizing.
            if (FindAccessory(id) is null) return SanitizeAccessories(current);
            var list = SanitizeAccessories(current);
            // Removing is always allowed, even when the list is full.
            if (list.Contains(id))
            {
                list.Remove(id);
                return list;
            }
            // Null means "cannot add: both slots are taken", which differs from an unchanged list.
            if (list.Count >= MaxAccessories) return null;
            list.Add(id);
            return list;
        }

        /// <summary>
        /// Host-facing toggle: enforces both the two catalog slots and per-id
        /// unlock state. A locked accessory is never added (returns null). An
        /// unknown id returns the sanitized current list. When adding, worn
        /// items that are locked are dropped; if two remain, returns null.
        /// </summary>
        public static List<string>? ToggleUnlockedAccessory(IEnumerable<string>? current, string id, Func<string, bool> isUnlocked)
        {
            // Same order as ToggleAccessory, so removal is never blocked by unlock state.
            if (FindAccessory(id) is null) return SanitizeAccessories(current);
            var list = SanitizeAccessories(current);
            if (list.Contains(id))
            {
                list.Remove(id);
                return list;
            }
            // The unlock check runs only when adding, so a locked item can still be taken off.
            if (!isUnlocked(id)) return null;
            // Drop currently-worn items that are no longer unlocked (cap is two).
            list = list.Where(isUnlocked).ToList();
            // Checked after the filter, so a slot held by a locked item frees up. For worn
            // ["box","yarn"] with yarn locked, adding "bowl" gives ["box","bowl"].
            if (list.Count >= MaxAccessories) return null;
            list.Add(id);
            return list;
        }

        // Free defaults: no purchase needed. `none` = explicit "no mat".
        public static bool IsPropFreeDefault(string? id) =>
            id is DefaultTreeId or DefaultMatId or DefaultWandId or NoMatId;

        /// <summary>
        /// Cat grass is unlocked only by its flag, under either its bare id or its store id; Pro,
        /// free defaults and purchases never unlock it.
        /// </summary>
        public static bool IsPropUnlocked(string id, bool isPro, IReadOnlyCollection<string>? ownedItems = null, bool catGrassUnlocked = false)
        {
            if (string.Equals(id, CatGrassId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(id, $"furn.mac.{CatGrassId}", StringComparison.OrdinalIgnoreCase))
                return catGrassUnlocked;
            // Free defaults and Pro are checked before ownership, so an empty owned list still
            // unlocks them.
            if (IsPropFreeDefault(id) || isPro) return true;
            if (ownedItems is null || ownedItems.Count == 0) return false;
            // A purchase matches as "furn.mac." plus the prop id, or through the "furn.mac.all"
            // bundle, ignoring case.
            var itemId = $"furn.mac.{id}";
            foreach (var owned in ownedItems)
            {
                if (string.Equals(owned, itemId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(owned, "furn.mac.all", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static DesktopTreeStyle ResolveTree(string? id)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                foreach (var tree in Trees)
                {
                    if (tree.Id == id) return tree;
                }
            }
            return Trees[0];
        }

        /// <summary>
        /// Unknown or blank ids fall back to Mats[1], which is DefaultMatId "mat2"; keep that index
        /// and the constant in step.
        /// </summary>
        public static DesktopMatStyle? ResolveMat(string? id)
        {
            if (id == NoMatId) return null;
            if (!string.IsNullOrWhiteSpace(id))
            {
                foreach (var mat in Mats)
                {
                    if (mat.Id == id) return mat;
                }
            }
            return Mats[1];
        }

        public static DesktopWandStyle ResolveWand(string? id)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                foreach (var wand in Wands)
                {
                    if (wand.Id == id) return wand;
                }
            }
            // Wands[2] is DefaultWandId "wand3"; keep that index and the constant in step.
            return Wands[2];
        }

        /// <summary>
        /// Any unrecognised or null value falls back to Paw. Several spellings are accepted for
        /// ActivePet, but IconStyleKey writes only "activePet".
        /// </summary>
        public static DesktopIconStyle ParseIconStyle(string? raw) => raw?.ToLowerInvariant() switch
        {
            "near" => DesktopIconStyle.Near,
            "activepet" or "active_pet" or "active-pet" => DesktopIconStyle.ActivePet,
            _ => DesktopIconStyle.Paw,
        };

        public static string IconStyleKey(DesktopIconStyle style) => style switch
        {
            DesktopIconStyle.Near => "near",
            DesktopIconStyle.ActivePet => "activePet",
            _ => "paw",
        };

        public static string IconStyleTitle(DesktopIconStyle style) => style switch
        {
            DesktopIconStyle.Near => WinL10n.Get("icon.near"),
            DesktopIconStyle.ActivePet => WinL10n.Get("icon.activePet"),
            _ => WinL10n.Get("icon.paw"),
        };

        public static string LocalizedTreeName(string? id) => WinL10n.Get("cat.tree." + ResolveTree(id).Id);

        public static string LocalizedMatName(string? id)
        {
            // "none" gets its own label; everything else is named from the mat id it resolves to.
            return id == NoMatId ? WinL10n.Get("cat.mat.none") : WinL10n.Get("cat.mat." + (ResolveMat(id)?.Id ?? DefaultMatId));
        }

        public static string LocalizedWandName(string? id) => WinL10n.Get("cat.wand." + ResolveWand(id).Id);

        public static string LocalizedAccessoryName(string id)
        {
            var a = FindAccessory(id);
            // Unknown ids are shown as their raw id rather than a localized name.
            if (a is null) return id;
            return WinL10n.Get("cat.acc." + a.Id);
        }
    }

#if false // repeats Desk/DesktopIconStyle.cs, which is built
    public enum DesktopIconStyle
    {
        Paw,
        Near,
        ActivePet,
    }
#endif
}
