/*
 * Builds the den's shelves of picture cards for pets, trees, mats and accessories, plus a
 * coming-soon pet row and a Lily card, and adds them to _detailStack or to a held accessories
 * host. Each card comes from ShelfCard with a click handler. The handler takes one of three paths:
 * it stages a fish-priced locked item in _lockedSelection, sets a locked notice, or applies the
 * choice. Applying a prop choice saves _prefs, raises PropsChanged and calls RebuildAll. All
 * builders read the shared _snap and _prefs and write the same notice, feedback and preview
 * fields, so each click leaves one consistent message state. Accessories are capped at two active
 * items and can be repopulated in place without a full rebuild.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenvoLia.App;
using FenvoLia.App.Platform;
using FenvoLia.Core.Avatar;
using FenvoLia.Core.Desk;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Fish;

namespace FenvoLia.App.Desk;

internal sealed partial class DenWindow : Window
{
    /// <summary>
    /// Lists unlocked and purchasable catalog skins, then installed custom avatar packs, then an
    /// optional coming-soon section with its own divider, heading and wrap.
    /// </summary>
    private void BuildPetsShelf(DenResponsiveMetrics m)
    {
        var wrap = NewShelfWrap();
        foreach (var skin in DesktopCatalog.Skins)
        {
            // Coming-soon skins are skipped here because they are listed separately in the
            // coming-soon section below.
            if (skin.IsComingSoon)
            {
                continue;
            }

            var unlocked = DesktopCatalog.IsSkinUnlocked(skin.Id, _snap.IsPro, _snap.OwnedItems);
            var active = string.Equals(_snap.ActiveSkinId, skin.Id, StringComparison.OrdinalIgnoreCase);
            // The active skin is "staged" when the stage reports a different effective skin. For
            // example, active "a" with StageEffectiveSkinId "b" gives the fallback subtitle
            // instead of the current-pet one.
            var staged = active && !string.IsNullOrWhiteSpace(_snap.StageEffectiveSkinId)
                         && !string.Equals(_snap.StageEffectiveSkinId, skin.Id, StringComparison.OrdinalIgnoreCase);

            var fishItemId = FishCatalogDefaults.CanonicalCharacterItemId(skin.Id);
            // The fish item is only looked up for locked skins that map to a canonical character
            // item. When no available item is found, the card falls back to the Pro-or-single
            // wording and the Pro badge.
            var fishItem = !unlocked && fishItemId != null ? FindAvailableFishItem(fishItemId) : null;

            // Subtitle precedence: unlocked and staged gives the fallback text. Unlocked and
            // active gives the free or regular current text. Unlocked and inactive gives the tap
            // text. Locked with a fish item shows its price, and any other locked skin shows the
            // Pro text.
            var sub = unlocked
                ? staged
                    ? WinL10n.Get("den.petStageFallback")
                    : WinL10n.Get(active
                        ? (skin.IsFreeDefault ? "den.petCurrentFree" : "den.petCurrent")
                        : "den.petOwnedTap")
                : fishItem != null
                    ? WinL10n.Format("fish.subPriceAndPro", fishItem.Price)
                    : WinL10n.Get("den.petProOrSingle");
            // Badge precedence: an active skin shows "in use". Unlocked skins show no badge.
            // Locked skins with a fish price also show none, since the price goes in through
            // priceFish. Only locked skins without a fish item get the Pro badge.
            var badge = active ? WinL10n.Get("common.inUse") : unlocked ? null : fishItem != null ? null : WinL10n.Get("common.proBadge");
            wrap.Children.Add(ShelfCard(skin.DisplayName, sub, active, unlocked, badge, TrayIconRenderer.LoadAssetImage(skin.AssetFile), m, () =>
            {
                // A locked tap never switches skins. It either stages a redeemable selection with
                // fresh redeem feedback, or clears the selection and shows a locked notice, and
                // then rebuilds.
                if (!unlocked)
                {
                    if (fishItem != null && fishItemId != null)
                    {
                        _lockedSelection = new LockedSelection(fishItemId, skin.DisplayName, skin.Id, null, null);
                        _redeemFeedback = null;
                        _redeemFeedbackPositive = false;
                        _lockedNotice = null;
                    }
                    else
                    {
                        _lockedSelection = null;
                        _redeemFeedback = null;
                        _redeemFeedbackPositive = false;
                        _lockedNotice = WinL10n.Format("den.petLockedNotice", skin.DisplayName);
                    }

                    RebuildAll();
                    return;
                }

                // Any staged locked selection is dropped before switching, so it does not outlive
                // a successful skin change.
                ClearLockedSelection();
                _previewLine = WinL10n.Format("den.petSwitched", skin.DisplayName);
                SkinSelected?.Invoke(skin.Id);
            }, priceFish: fishItem?.Price));
        }

        var installedPets = _snap.CustomAvatars;
        if (installedPets is { Count: > 0 })
        {
            foreach (var pack in installedPets)
            {
                // Custom packs use the id form "custom." + PackId. CurrentPetDisplayName matches
                // this same form.
                var skinId = "custom." + pack.PackId;
                var active = string.Equals(_snap.ActiveSkinId, skinId, StringComparison.OrdinalIgnoreCase);
                var title = string.IsNullOrWhiteSpace(pack.CatName)
                    ? WinL10n.Get("den.customPetDefault")
                    : pack.CatName;
                // Custom packs are always passed as unlocked, get the custom badge unless active,
                // and show the image of the first catalog skin.
                wrap.Children.Add(ShelfCard(
                    title,
                    WinL10n.Get(active ? "den.customPetCurrent" : "den.customPetTap"),
                    active,
                    true,
                    WinL10n.Get(active ? "common.inUse" : "den.customBadge"),
                    TrayIconRenderer.LoadAssetImage(DesktopCatalog.Skins[0].AssetFile),
                    m,
                    () =>
                    {
                        // This click only clears the locked notice. It leaves _lockedSelection and
                        // the redeem feedback as they are and then raises SkinSelected with the
                        // custom id.
                        _lockedNotice = null;
                        _previewLine = WinL10n.Format("den.petSwitched", title);
                        SkinSelected?.Invoke(skinId);
                    }));
            }
        }

        _detailStack.Children.Add(wrap);

        // When there are no coming-soon pets, the section, including its divider and heading, is
        // not added at all.
        if (DesktopCatalog.ComingSoonPets.Count == 0)
        {
            return;
        }

        var divider = SettingsDivider();
        divider.Margin = new Thickness(0, 4, 0, 14);
        _detailStack.Children.Add(divider);
        _detailStack.Children.Add(Text(WinL10n.Get("den.comingSoonTitle"), 14, FontWeights.Bold, Ink));
        var intro = Text(WinL10n.Get("den.comingSoonSub"), 12, FontWeights.Normal, Ink2);
        intro.TextWrapping = TextWrapping.Wrap;
        intro.Margin = new Thickness(0, 2, 0, 12);
        _detailStack.Children.Add(intro);

        // The coming-soon title string serves as both the card subtitle and the badge text for
        // every card in this row.
        var comingSoonBadge = WinL10n.Get("den.comingSoonTitle");
        var fishRedeemSuffix = WinL10n.Get("fish.redeemSuffix");
        var soonWrap = NewShelfWrap();
        foreach (var pet in DesktopCatalog.ComingSoonPets)
        {
            var petName = DesktopCatalog.LocalizedComingSoonPetName(pet);
            // A price is shown only for pets with a catalog item id, using the current fish
            // catalog. When DisplayPrice yields null, the card shows the coming-soon badge instead
            // of a price and redeem suffix.
            var price = pet.CatalogItemId != null
                ? FishCatalogDefaults.DisplayPrice(pet.CatalogItemId, _snap.FishCatalog)
                : null;
            soonWrap.Children.Add(ShelfCard(
                petName,
                comingSoonBadge,
                active: false,
                unlocked: false,
                badge: price == null ? comingSoonBadge : null,
                TrayIconRenderer.LoadAssetImage(pet.AssetFile),
                m,
                () =>
                {
                    // Tapping a coming-soon pet only changes the preview line and refreshes the
                    // header and view. No skin or preference is changed.
                    _lockedNotice = null;
                    _previewLine = WinL10n.Format("den.comingSoonTapLine", petName);
                    UpdateStageHeaderText();
                    RebuildAll();
                },
                priceFish: price,
                priceSuffix: price != null ? fishRedeemSuffix : null));
        }

        _detailStack.Children.Add(soonWrap);
    }

    /// <summary>
    /// Builds one card per catalog tree, and a tap applies it as the single saved TreeId.
    /// </summary>
    private void BuildTreesShelf(DenResponsiveMetrics m)
    {
        var wrap = NewShelfWrap();
        foreach (var tree in DesktopCatalog.Trees)
        {
            var unlocked = DesktopCatalog.IsPropUnlocked(tree.Id, _snap.IsPro, _snap.OwnedItems);
            // A saved TreeId marks a card as in use only while that tree is unlocked.
            var selected = unlocked && _prefs.TreeId == tree.Id;
            var treeName = DesktopCatalog.LocalizedTreeName(tree.Id);
            var fishItemId = FishCatalogDefaults.CanonicalPropItemId(tree.Id);
            var fishItem = !unlocked ? FindAvailableFishItem(fishItemId) : null;
            // The free-default label wins over "unlocked", so a free default tree never shows the
            // generic unlocked text.
            var sub = DesktopCatalog.IsPropFreeDefault(tree.Id)
                ? WinL10n.Get("common.freeDefault")
                : unlocked
                    ? WinL10n.Get("common.unlocked")
                    : fishItem != null
                        ? WinL10n.Format("fish.subPriceAndPro", fishItem.Price)
                        : WinL10n.Get("common.proOnly");
            var badge = selected ? WinL10n.Get("common.inUse") : unlocked ? null : fishItem != null ? null : WinL10n.Get("common.proBadge");
            wrap.Children.Add(ShelfCard(treeName, sub, selected, unlocked, badge, TrayIconRenderer.LoadPropImage(tree.AssetFile), m, () =>
            {
                if (!unlocked)
                {
                    if (fishItem != null)
                    {
                        // A locked tree is staged with no skin id, the kind "tree" and the tree
                        // id, so the redeem flow knows which prop it targets.
                        _lockedSelection = new LockedSelection(fishItemId, treeName, null, "tree", tree.Id);
                        _redeemFeedback = null;
                        _redeemFeedbackPositive = false;
                        _lockedNotice = null;
                    }
                    else
                    {
                        _lockedSelection = null;
                        _redeemFeedback = null;
                        _redeemFeedbackPositive = false;
                        _lockedNotice = WinL10n.Format("den.treeLockedNotice", treeName);
                    }

                    RebuildAll();
                    return;
                }

                ClearLockedSelection();
                // The preference is written to _prefsPath before PropsChanged is raised and the
                // view is rebuilt.
                _prefs.TreeId = tree.Id;
                _prefs.Save(_prefsPath);
                _previewLine = WinL10n.Format("den.treeSwitched", treeName);
                PropsChanged?.Invoke();
                RebuildAll();
            }, priceFish: fishItem?.Price));
        }

        _detailStack.Children.Add(wrap);
    }

    /// <summary>
    /// Builds a leading "none" card that hides the mat, followed by one card per catalog mat. This
    /// works like the tree shelf, except the choice goes to MatId.
    /// </summary>
    private void BuildMatsShelf(DenResponsiveMetrics m)
    {
        var wrap = NewShelfWrap();
        // The literal "none" is the MatId meaning no mat. The first card sets it and has no image,
        // only the "-" glyph.
        var noneSelected = _prefs.MatId == "none";
        wrap.Children.Add(ShelfCard(
            WinL10n.Get("cat.mat.none"),
            WinL10n.Get("cat.mat.noneSub"),
            noneSelected,
            unlocked: true,
            badge: noneSelected ? WinL10n.Get("common.inUse") : null,
            null,
            m,
            () =>
            {
                _lockedNotice = null;
                _prefs.MatId = "none";
                _prefs.Save(_prefsPath);
                _previewLine = WinL10n.Get("den.matHiddenLine");
                PropsChanged?.Invoke();
                RebuildAll();
            },
            emptyGlyph: "-"));

        foreach (var mat in DesktopCatalog.Mats)
        {
            var unlocked = DesktopCatalog.IsPropUnlocked(mat.Id, _snap.IsPro, _snap.OwnedItems);
            var selected = unlocked && _prefs.MatId == mat.Id;
            var matName = DesktopCatalog.LocalizedMatName(mat.Id);
            var fishItemId = FishCatalogDefaults.CanonicalPropItemId(mat.Id);
            var fishItem = !unlocked ? FindAvailableFishItem(fishItemId) : null;
            var sub = DesktopCatalog.IsPropFreeDefault(mat.Id)
                ? WinL10n.Get("common.freeDefault")
                : unlocked
                    ? WinL10n.Get("common.unlocked")
                    : fishItem != null
                        ? WinL10n.Format("fish.subPriceAndPro", fishItem.Price)
                        : WinL10n.Get("common.proOnly");
            var badge = selected ? WinL10n.Get("common.inUse") : unlocked ? null : fishItem != null ? null : WinL10n.Get("common.proBadge");
            wrap.Children.Add(ShelfCard(matName, sub, selected, unlocked, badge, TrayIconRenderer.LoadPropImage(mat.AssetFile), m, () =>
            {
                if (!unlocked)
                {
                    if (fishItem != null)
                    {
                        _lockedSelection = new LockedSelection(fishItemId, matName, null, "mat", mat.Id);
                        _redeemFeedback = null;
                        _redeemFeedbackPositive = false;
                        _lockedNotice = null;
                    }
                    else
                    {
                        _lockedSelection = null;
                        _redeemFeedback = null;
                        _redeemFeedbackPositive = false;
                        // Locked mats reuse the tree locked-notice text key, formatted with the
                        // mat name.
                        _lockedNotice = WinL10n.Format("den.treeLockedNotice", matName);
                    }

                    RebuildAll();
                    return;
                }

                ClearLockedSelection();
                _prefs.MatId = mat.Id;
                _prefs.Save(_prefsPath);
                _previewLine = WinL10n.Get("den.matSwitched");
                PropsChanged?.Invoke();
                RebuildAll();
            }, priceFish: fishItem?.Price));
        }

        _detailStack.Children.Add(wrap);
    }

    /// <summary>
    /// Accessory unlocking also takes CatGrassUnlocked from prefs, unlike trees and mats.
    /// </summary>
    private bool IsAccessoryUnlocked(string id) =>
        DesktopCatalog.IsPropUnlocked(id, _snap.IsPro, _snap.OwnedItems, _prefs.CatGrassUnlocked);

    /// <summary>
    /// Only saved accessory ids that are currently unlocked count toward the two-item limit. An id
    /// that lost its unlock stays in prefs but does not use a slot.
    /// </summary>
    private int ActiveUnlockedAccessoryCount() =>
        _prefs.AccessoryIds.Count(IsAccessoryUnlocked);

    private void BuildAccessoriesShelf(DenResponsiveMetrics m)
    {
        // The host is kept in a field so RefreshAccessoriesShelfInPlace can refill it later
        // without rebuilding the whole detail stack.
        _accessoriesShelfHost = new StackPanel();
        PopulateAccessoriesShelf(_accessoriesShelfHost, m);
        _detailStack.Children.Add(_accessoriesShelfHost);
    }

    /// <summary>Refresh accessory tiles in place.</summary>
    private void RefreshAccessoriesShelfInPlace()
    {
        // This does nothing unless the accessories category is showing and its host has already
        // been built.
        if (_category != DesktopDenCategory.Accessories || _accessoriesShelfHost == null)
        {
            return;
        }

        // Unmeasured sizes fall back in steps. For example, ActualWidth 0 with Width NaN fails
        // both comparisons, so metrics are computed for 980 by 720.
        var width = ActualWidth > 0 ? ActualWidth : Width > 0 ? Width : 980;
        var height = ActualHeight > 0 ? ActualHeight : Height > 0 ? Height : 720;
        var m = DesktopWindowLayout.ComputeMetrics(width, height);
        PopulateAccessoriesShelf(_accessoriesShelfHost, m);
        // The sidebar is rebuilt as well, so it matches the refilled shelf.
        RebuildSidebar();
    }

    private void PopulateAccessoriesShelf(StackPanel host, DenResponsiveMetrics m)
    {
        // The host is cleared first, so repeated refreshes replace the tiles instead of adding to
        // them.
        host.Children.Clear();
        var active = ActiveUnlockedAccessoryCount();
        // The tip shows the active count against the fixed limit of 2, for example "1 of 2".
        var tip = Text(WinL10n.Format("den.accTip", active, 2), 12.5, FontWeights.SemiBold, Ink2);
        tip.Margin = new Thickness(0, 0, 0, 10);
        host.Children.Add(tip);

        var wrap = NewShelfWrap();
        foreach (var acc in DesktopCatalog.Accessories)
        {
            // The cat grass accessory stays hidden until the prefs flag unlocks it.
            if (string.Equals(acc.Id, "catgrass", StringComparison.OrdinalIgnoreCase) && !_prefs.CatGrassUnlocked)
                continue;

            var unlocked = IsAccessoryUnlocked(acc.Id);
            var selected = unlocked && _prefs.AccessoryIds.Contains(acc.Id);
            // An accessory is "full" when it is unlocked, not placed, and two accessories are
            // already active. For example, with two placed, a third unlocked one shows the full
            // subtitle.
            var full = unlocked && !selected && active >= 2;
            var accName = DesktopCatalog.LocalizedAccessoryName(acc.Id);
            var fishItemId = FishCatalogDefaults.CanonicalPropItemId(acc.Id);
            var fishItem = !unlocked ? FindAvailableFishItem(fishItemId) : null;
            // Locked accessories show a price or the Pro text. Full ones show the limit text. An
            // unplaced cat grass shows its own subtitle, and the rest show placed or ready.
            var sub = !unlocked
                ? fishItem != null
                    ? WinL10n.Format("fish.subPriceAndPro", fishItem.Price)
                    : WinL10n.Get("common.proOnly")
                : full
                    ? WinL10n.Format("den.accFullSub", 2)
                    : string.Equals(acc.Id, "catgrass", StringComparison.OrdinalIgnoreCase) && !selected
                        ? WinL10n.Get("den.lilyCatGrassSub")
                        : WinL10n.Get(selected ? "den.accPlacedSub" : "den.accReadySub");
            var badge = selected ? WinL10n.Get("common.inUse") : unlocked ? null : fishItem != null ? null : WinL10n.Get("common.proBadge");
            wrap.Children.Add(ShelfCard(accName, sub, selected, unlocked, badge, TrayIconRenderer.LoadPropImage(acc.AssetFile), m, () =>
            {
                // Every accessory tap closes the Lily panel before anything else happens.
                _showLilyPanel = false;
                if (!unlocked)
                {
                    if (fishItem != null)
                    {
                        _lockedSelection = new LockedSelection(fishItemId, accName, null, "accessory", acc.Id);
                        _redeemFeedback = null;
                        _redeemFeedbackPositive = false;
                        _lockedNotice = null;
                    }
                    else
                    {
                        _lockedSelection = null;
                        _redeemFeedback = null;
                        _redeemFeedbackPositive = false;
                        _lockedNotice = WinL10n.Format("den.treeLockedNotice", accName);
                    }

                    RebuildAll();
                    return;
                }

                // A null result is handled as the limit case. The preview line says the shelf is
                // full, only the header is refreshed, and prefs stay unchanged.
                var next = DesktopCatalog.ToggleUnlockedAccessory(_prefs.AccessoryIds, acc.Id, IsAccessoryUnlocked);
                if (next == null)
                {
                    _previewLine = WinL10n.Get("den.accFullLine");
                    UpdateStageHeaderText();
                    return;
                }

                ClearLockedSelection();
                // The pre-toggle state chooses the message: a placed item reports removal, and an
                // unplaced one reports placement.
                var wasSelected = selected;
                _prefs.AccessoryIds = next;
                _prefs.Save(_prefsPath);
                _previewLine = WinL10n.Format(wasSelected ? "den.accRemovedLine" : "den.accPlacedLine", accName);
                PropsChanged?.Invoke();
                RebuildAll();
            }, priceFish: fishItem?.Price));
        }

        // The Lily card is always appended as the last tile of the accessories wrap.
        wrap.Children.Add(BuildLilyShelfCard(m));
        host.Children.Add(wrap);
    }

    /// <summary>
    /// Returns the name of the custom pack whose "custom." id matches the active skin and that has
    /// a non-blank name. Otherwise it returns the display name of the resolved catalog skin.
    /// </summary>
    private string CurrentPetDisplayName()
    {
        var custom = _snap.CustomAvatars;
        if (custom is { Count: > 0 })
        {
            foreach (var pack in custom)
            {
                if (string.Equals(_snap.ActiveSkinId, "custom." + pack.PackId, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(pack.CatName))
                {
                    return pack.CatName;
                }
            }
        }

        return DesktopCatalog.ResolveSkin(_snap.ActiveSkinId).DisplayName;
    }

    /// <summary>
    /// Returns "77" when the pet name equals "Toto" ignoring case; otherwise returns the name
    /// unchanged.
    /// </summary>
    private static string LilyVisitorName(string petName) =>
        string.Equals(petName, "Toto", StringComparison.OrdinalIgnoreCase) ? "77" : petName;

    /// <summary>
    /// Builds the Lily card by hand rather than through ShelfCard. Its badge, subtitle, dimmed art
    /// and pill depend on the saved easter-egg stage, and a tap opens the Lily panel.
    /// </summary>
    private UIElement BuildLilyShelfCard(DenResponsiveMetrics m)
    {
        var stage = _prefs.ParsedLilyEasterEggStage;
        // Both confiscated stages (ConfiscatedFirst and ConfiscatedSecond) dim the art and replace the one-fish
        // price pill with the confiscated pill.
        var inited = LilyEasterEggPolicy.IsConfiscated(stage);
        // The current pet name fills the confiscated subtitle.
        var petName = CurrentPetDisplayName();

        var badge = inited ? WinL10n.Get("den.lilyBadgeConfiscated") : WinL10n.Format("den.lilyBadgePrice", 1);
        // Any stage not listed here falls through to the claimed subtitle.
        var sub = stage switch
        {
            LilyEasterEggStage.Initial => WinL10n.Format("den.lilySubPrice", 1),
            LilyEasterEggStage.ConfiscatedFirst or LilyEasterEggStage.ConfiscatedSecond => WinL10n.Format("den.lilySubConfiscated", petName),
            LilyEasterEggStage.OfferCatGrass => WinL10n.Get("den.lilySubOfferGrass"),
            _ => WinL10n.Get("den.lilySubClaimed")
        };

        // The art area is a transparent grid inside a paper-brush shell, so the image and the pill
        // can overlap in one cell.
        var cardSurface = CreatePaperBrush();
        var art = new Grid
        {
            Width = m.TileWidth - 6,
            Height = m.TileArtHeight,
            Background = Brushes.Transparent
        };

        var bmp = TrayIconRenderer.LoadPropImage("lily.png");
        Image? lilyImage = null;
        // When the image fails to load, the card shows no art, and no tilt hook is attached below.
        if (bmp != null)
        {
            // In the confiscated stages the art is dimmed to 0.78 opacity.
            lilyImage = new Image
            {
                Source = bmp,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(10),
                Opacity = inited ? 0.78 : 1
            };
            RenderOptions.SetBitmapScalingMode(lilyImage, BitmapScalingMode.HighQuality);
            art.Children.Add(lilyImage);
        }

        if (inited)
        {
            // The brush is frozen after creation, which makes it read-only in WPF.
            var pillBrush = new SolidColorBrush(Color.FromArgb(0x24, 0x1C, 0x17, 0x14));
            pillBrush.Freeze();
            var confiscatedPill = new Border
            {
                Background = pillBrush,
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8),
                Child = Text(badge, 10.5, FontWeights.Bold, Ink2)
            };
            art.Children.Add(Capsule(confiscatedPill, 10));
        }
        else
        {
            // The not-confiscated card shows a one-fish price pill in the top-right corner of the
            // art.
            var pricePill = FishPriceUi.BuildPriceBadge(
                1,
                null,
                null,
                true,
                true);
            pricePill.HorizontalAlignment = HorizontalAlignment.Right;
            pricePill.VerticalAlignment = VerticalAlignment.Top;
            pricePill.Margin = new Thickness(8);
            art.Children.Add(pricePill);
        }

        var artShell = new Border
        {
            Width = m.TileWidth - 6,
            Height = m.TileArtHeight,
            Background = cardSurface,
            CornerRadius = new CornerRadius(17),
            Child = art
        };
        // The clip radius of 17 matches the shell's CornerRadius, so the art is cut to the same
        // rounded shape.
        TrayIconRenderer.ApplyRoundedClip(artShell, 17);

        // The tile takes the Cocoa background while the Lily panel is open, marking the card as
        // selected.
        var tile = new Border
        {
            Background = _showLilyPanel ? Cocoa : Brushes.Transparent,
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(3),
            Child = artShell
        };

        var title = WinL10n.Get("den.lilyTitle");
        var stack = new StackPanel
        {
            Width = m.TileWidth,
            Margin = new Thickness(0, 0, 14, 14)
        };
        stack.Children.Add(tile);
        var nameLabel = Text(title, 13.5, FontWeights.Bold, Ink);
        nameLabel.Margin = new Thickness(2, 6, 2, 0);
        nameLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(nameLabel);
        var subLabel = Text(sub, 11.5, FontWeights.Normal, Ink2);
        subLabel.Margin = new Thickness(2, 2, 2, 0);
        subLabel.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(subLabel);

        // A tap drops any staged locked selection, opens the Lily panel and rebuilds. The
        // accessory handlers above close it again.
        var btn = BareButton(stack, title, () =>
        {
            ClearLockedSelection();
            _showLilyPanel = true;
            RebuildAll();
        });
        // The tilt hook needs the image element, so it is attached only when the bitmap loaded.
        if (lilyImage is not null)
        {
            LilyEasterEggUi.AttachShelfTiltHook(btn, lilyImage, stage);
        }

        return btn;
    }
}
