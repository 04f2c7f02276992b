/*
 * Builds the den window's panel for a locked pet skin or prop, and applies a selection to the pet
 * or the saved props. BuildLockedRedeemBar puts a paper-backed stage on the left and a price or
 * notice card plus a Pro entry row on the right. The stage uses the skin's art, or a prop asset
 * found by ResolveLockedPropAsset. The panel reads window fields such as _snap, _redeemBusy,
 * _redeemFeedback and _show77InLockedStage. The stage toggle and the close button change those
 * fields and then call RebuildAll, so the panel is rebuilt from scratch rather than updated in
 * place. EquipRedeemedSelection sends a skin choice out through SkinSelected, or writes a prop id
 * into _prefs, saves it and raises PropsChanged.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenvoLia.App.Platform;
using FenvoLia.Core;
using FenvoLia.Core.Desk;
using FenvoLia.Core.Fish;
using FenvoLia.Core.L10n;

namespace FenvoLia.App.Desk;

internal sealed partial class DenWindow : Window
{
    /// <summary>
    /// Returns the whole rounded bar: a fixed 220-wide stage column, a 16-wide gap and a star
    /// column for pricing. The content depends on whether the selection has a fish price (fishItem)
    /// and on the current snapshot and busy flags.
    /// </summary>
    private System.Windows.Controls.Border BuildLockedRedeemBar(LockedSelection sel)
    {
        // A null result means this item has no fish price, so the right side shows a plain locked
        // notice instead of the balance card and redeem button.
        var fishItem = FindAvailableFishItem(sel.ItemId);
        // isPet is true when SkinId is blank, which routes to the prop-image branch below; a
        // non-blank SkinId takes the skin-art branch.
        var isPet = string.IsNullOrWhiteSpace(sel.SkinId);
        // A blanket id counts as a mat whatever its PropKind, which picks the loaf layout when the
        // 77 companion is shown.
        var isMatProp = string.Equals(sel.PropKind, "mat", StringComparison.Ordinal) ||
                        string.Equals(sel.PropId, "blanket", StringComparison.Ordinal);

        // The stage is a single Grid cell that layers the bottom-aligned art (stageInner) under
        // the top-aligned caption row (stageContent); the later child is drawn on top.
        var stageCard = new Grid { Height = 204 };
        var paper = CreatePaperBrush();
        // The art never takes mouse input, so only the caption row's toggle button reacts to
        // clicks.
        var stageInner = new Grid
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(8, 0, 8, 8),
            IsHitTestVisible = false,
        };

        if (!isPet)
        {
            // Any SkinId not listed here, including an unknown one, falls back to pet_77.png.
            var artFile = sel.SkinId switch
            {
                "cat.toto" => "pet_toto.png",
                "cat.11" => "pet_11.png",
                "mochi" => "pet_mochi.png",
                "emoji" => "pet_distorted_face.png",
                _ => "pet_77.png",
            };
            // If the asset fails to load, no image is added and the stage shows only the paper and
            // caption.
            if (TrayIconRenderer.LoadAssetImage(artFile) is { } petArt)
            {
                stageInner.Children.Add(new System.Windows.Controls.Image
                {
                    Source = petArt,
                    MaxHeight = 136,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Bottom,
                });
            }
        }
        else
        {
            var propAsset = ResolveLockedPropAsset(sel);
            // propImage is null when the kind or id has no catalog match or the file fails to
            // load; the stage then stays empty in every layout.
            var propImage = propAsset is null ? null : TrayIconRenderer.LoadPropImage(propAsset);
            if (propImage is not null)
            {
                // Three layouts: a mat with the loaf pet sitting on it, a non-mat prop beside the
                // pet, or the prop alone at the largest bounds.
                if (_show77InLockedStage && isMatProp)
                {
                    stageInner.Children.Add(new System.Windows.Controls.Image
                    {
                        Source = propImage,
                        MaxWidth = 152,
                        MaxHeight = 104,
                        Stretch = Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Bottom,
                    });
                    // Added after the mat, so it is drawn over it; the 22-unit bottom margin lifts
                    // the loaf so it appears to rest on the mat rather than at its lower edge.
                    if (TrayIconRenderer.LoadAssetImage("pet_77_loaf.png") is { } loafBg)
                    {
                        stageInner.Children.Add(new System.Windows.Controls.Image
                        {
                            Source = loafBg,
                            MaxWidth = 112,
                            MaxHeight = 88,
                            Stretch = Stretch.Uniform,
                            VerticalAlignment = VerticalAlignment.Bottom,
                            Margin = new Thickness(0, 0, 0, 22),
                        });
                    }
                }
                else if (_show77InLockedStage)
                {
                    // The pet comes first, and its -16 right margin pulls the prop 16 units left
                    // so the two images overlap slightly.
                    var withKid = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Bottom,
                    };
                    if (TrayIconRenderer.LoadAssetImage("pet_77.png") is { } kidArt)
                    {
                        withKid.Children.Add(new System.Windows.Controls.Image
                        {
                            Source = kidArt,
                            MaxHeight = 96,
                            Stretch = Stretch.Uniform,
                            VerticalAlignment = VerticalAlignment.Bottom,
                            Margin = new Thickness(0, 0, -16, 0),
                        });
                    }
                    withKid.Children.Add(new System.Windows.Controls.Image
                    {
                        Source = propImage,
                        MaxWidth = 116,
                        MaxHeight = 122,
                        Stretch = Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Bottom,
                    });
                    stageInner.Children.Add(withKid);
                }
                else
                {
                    // Without the companion the prop gets larger limits (158x126) than in either
                    // combined layout.
                    stageInner.Children.Add(new System.Windows.Controls.Image
                    {
                        Source = propImage,
                        MaxWidth = 158,
                        MaxHeight = 126,
                        Stretch = Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Bottom,
                    });
                }
            }
        }

        stageCard.Children.Add(stageInner);

        var stageContent = new DockPanel
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(14, 12, 12, 0),
        };
        // The toggle appears only on the prop path. Its label names the mode a click switches to,
        // read from the current _show77InLockedStage.
        if (isPet)
        {
            var showStageBtn = PillButton(
                WinL10n.Get(_show77InLockedStage ? "den.stagePropOnly" : "den.stageWith77"),
                Cocoa,
                OnInk,
                () =>
                {
                    // Flipping the flag alone changes nothing on screen; RebuildAll recreates this
                    // bar so both the stage layout and the button label follow the new value.
                    _show77InLockedStage = !_show77InLockedStage;
                    RebuildAll();
                },
                26).Item1;
            showStageBtn.VerticalAlignment = VerticalAlignment.Top;
            // Docked children must be added before the caption, because the DockPanel's last child
            // fills the remaining width.
            DockPanel.SetDock(showStageBtn, Dock.Right);
            stageContent.Children.Add(showStageBtn);
        }

        var stageLine = Text(ResolveLockedStageKidLine(sel), 12.5, FontWeights.SemiBold, Ink);
        stageLine.TextWrapping = TextWrapping.Wrap;
        stageLine.Margin = new Thickness(0, 2, 8, 0);
        stageContent.Children.Add(stageLine);

        stageCard.Children.Add(stageContent);

        var stageSlot = new Border
        {
            Background = paper,
            CornerRadius = new CornerRadius(22),
            Child = stageCard,
        };
        stageSlot.ClipToBounds = true;
        // A Border's ClipToBounds clips to a square rectangle, so the rounded 22-radius clip is
        // rebuilt on every size change. Zero sizes before the first layout are skipped.
        stageSlot.SizeChanged += (_, _) =>
        {
            if (stageSlot.ActualWidth > 0 && stageSlot.ActualHeight > 0)
            {
                stageSlot.Clip = new RectangleGeometry(
                    new Rect(0, 0, stageSlot.ActualWidth, stageSlot.ActualHeight),
                    22,
                    22);
            }
        };

        var priceArea = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        var priceRowBig = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var bigClose = Text("×", 15, FontWeights.Bold, OnInk);
        bigClose.HorizontalAlignment = HorizontalAlignment.Center;
        bigClose.VerticalAlignment = VerticalAlignment.Center;
        var bigCloseBtn = new Border
        {
            Background = Cocoa,
            CornerRadius = new CornerRadius(13),
            Width = 26,
            Height = 26,
            Child = bigClose,
        };
        // Closing clears both the selection and any leftover redeem message before rebuilding, so
        // reopening an item starts with fresh text.
        var bigCloseHit = BareButton(bigCloseBtn, WinL10n.Get("common.close"), () =>
        {
            _lockedSelection = null;
            _redeemFeedback = null;
            RebuildAll();
        });
        DockPanel.SetDock(bigCloseHit, Dock.Right);
        priceRowBig.Children.Add(bigCloseHit);
        priceRowBig.Children.Add(Text(sel.DisplayName, 18, FontWeights.Heavy, Ink));
        priceArea.Children.Add(priceRowBig);

        if (fishItem is not null)
        {
            var price = fishItem.Price;
            var balance = _snap.Fish.Balance;
            // shortfall is never negative: price 120 with balance 150 gives 0, and price 120 with
            // balance 50 gives 70.
            var shortfall = Math.Max(0, price - balance);
            var earn = _snap.IsPro ? FishRules.DailyProCap : FishRules.DailyFreeCap;
            // Ceiling division by the daily earn cap. For example, with shortfall 70 and a cap of
            // 30, (70 + 29) / 30 = 3 days. Max keeps at least 1, though the day count is shown
            // only when shortfall is positive.
            var days = Math.Max(1, (shortfall + earn - 1) / earn);
            // Tapping needs no redeem in flight, a subscriber on RedeemWithFishRequested and an
            // unpaused fish state; interactive also requires the full price to be covered.
            var canTap = !_redeemBusy && RedeemWithFishRequested is not null && !_snap.Fish.Paused;
            var interactive = canTap && shortfall == 0;

            var priceCard = new StackPanel();
            var priceRowSmall = new DockPanel { LastChildFill = true };
            var priceBadge = FishPriceUi.BuildPriceBadge(price, null, null, true, true);
            priceBadge.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(priceBadge, Dock.Right);
            priceRowSmall.Children.Add(priceBadge);

            var priceTag = Text(WinL10n.Get("fish.tagHeading"), 11.5, FontWeights.Bold, Ink2);
            priceTag.VerticalAlignment = VerticalAlignment.Center;
            priceRowSmall.Children.Add(priceTag);
            priceCard.Children.Add(priceRowSmall);

            // The explicit LeftToRight keeps "balance / price" in that order even when the window
            // flows right to left.
            var balanceLine = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 2),
            };
            balanceLine.Children.Add(Text($"{balance}", 34, FontWeights.Black, Ink));
            var balanceMax = Text($" / {price}", 17, FontWeights.Black, Ink2);
            balanceMax.VerticalAlignment = VerticalAlignment.Bottom;
            balanceMax.Margin = new Thickness(2, 0, 0, 5);
            balanceLine.Children.Add(balanceMax);
            priceCard.Children.Add(balanceLine);

            // Text priority: a stored redeem message first, then the paused notice, then the
            // shortfall with its day estimate, and otherwise the ready line.
            var feedbackLine = Text(
                !string.IsNullOrWhiteSpace(_redeemFeedback)
                    ? _redeemFeedback!
                    : _snap.Fish.Paused
                        ? WinL10n.Get("fish.errPaused")
                        : shortfall > 0
                            ? WinL10n.Format("fish.shortfallDays", shortfall, days)
                            : WinL10n.Get("fish.readyShort"),
                12,
                FontWeights.SemiBold,
                Ink2);
            feedbackLine.TextWrapping = TextWrapping.Wrap;
            priceCard.Children.Add(feedbackLine);

            // The redeem button exists only when the balance covers the price and fish are not
            // paused. While a redeem is busy it stays visible with the "redeeming" label, but
            // disabled and at 0.45 opacity.
            if (shortfall == 0)
            {
                if (!_snap.Fish.Paused)
                {
                    var redeemButton = PillButton(
                        _redeemBusy ? WinL10n.Get("fish.redeeming") : WinL10n.Format("fish.redeemBtn", price),
                        Cocoa,
                        OnInk,
                        () =>
                        {
                            // Fire-and-forget: RedeemLockedSelectionAsync owns busy state and feedback,
                            // and this closure ignores the returned task.
                            _ = RedeemLockedSelectionAsync(sel);
                        },
                        36).Item1;
                    redeemButton.IsEnabled = interactive;
                    redeemButton.Opacity = interactive ? 1 : 0.45;
                    redeemButton.Margin = new Thickness(0, 10, 0, 0);
                    FishPriceUi.AttachHowToEarnToolTip(redeemButton);
                    priceCard.Children.Add(redeemButton);
                }
            }

            // The card turns green when the last redeem message was positive and stays yellow
            // otherwise, including when there is no message.
            priceArea.Children.Add(new Border
            {
                Background = _redeemFeedbackPositive ? DoneGreen : TodayYellow,
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 10),
                Child = priceCard,
            });
        }
        else
        {
            // Without a fish price the notice uses the stored redeem message if present. Otherwise
            // it uses petLockedNotice on the skin path (!isPet) and treeLockedNotice on the prop
            // path, both formatted with the display name.
            var lockedNotice = Text(
                !string.IsNullOrWhiteSpace(_redeemFeedback)
                    ? _redeemFeedback!
                    : !isPet
                        ? WinL10n.Format("den.petLockedNotice", sel.DisplayName)
                        : WinL10n.Format("den.treeLockedNotice", sel.DisplayName),
                12.5,
                FontWeights.SemiBold,
                Ink);
            lockedNotice.TextWrapping = TextWrapping.Wrap;
            priceArea.Children.Add(new Border
            {
                Background = _redeemFeedbackPositive ? DoneGreen : TodayYellow,
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 10),
                Child = lockedNotice,
            });
        }

        var proEntryRow = new DockPanel();
        var proCtaLabel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The call-to-action is docked right before the avatar stack and text column are added, so
        // the text column fills whatever width is left.
        proCtaLabel.Children.Add(Text(WinL10n.Get("den.proEntryCta") + " ›", 12.5, FontWeights.Bold, Cocoa));
        DockPanel.SetDock(proCtaLabel, Dock.Right);
        proEntryRow.Children.Add(proCtaLabel);
        var proPreview = BuildProPropAvatarStack(30);
        proPreview.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(proPreview, Dock.Left);
        proEntryRow.Children.Add(proPreview);
        var proTextCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        proTextCol.Children.Add(Text(WinL10n.Get("den.proEntryTitle"), 13, FontWeights.Bold, Ink));
        var proSub = Text(WinL10n.Get("den.proEntrySub"), 11.5, FontWeights.Normal, Ink2);
        proSub.TextWrapping = TextWrapping.Wrap;
        proTextCol.Children.Add(proSub);
        proEntryRow.Children.Add(proTextCol);

        var proEntryCard = new Border
        {
            Background = Calm,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 8, 12, 8),
            Child = proEntryRow,
        };
        // The whole Calm card acts as one button that raises OpenProStoreRequested. It is disabled
        // while a redeem is busy, and its content is stretched so the card spans the button's full
        // width.
        var proEntryBtn = BareButton(proEntryCard, WinL10n.Get("tray.openPro"), () => OpenProStoreRequested?.Invoke());
        proEntryBtn.IsEnabled = !_redeemBusy;
        proEntryBtn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        priceArea.Children.Add(proEntryBtn);

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(stageSlot, 0);
        Grid.SetColumn(priceArea, 2);
        content.Children.Add(stageSlot);
        content.Children.Add(priceArea);

        return new Border
        {
            Background = PillFill,
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(14, 14, 14, 14),
            Margin = new Thickness(0, 14, 0, 0),
            Child = content,
        };
    }

    /// <summary>
    /// Maps a selection to a prop asset file by searching the catalog list for its PropKind. It
    /// returns null for a blank PropId, an unrecognised kind or an id with no match.
    /// </summary>
    private static string? ResolveLockedPropAsset(LockedSelection sel)
    {
        if (string.IsNullOrWhiteSpace(sel.PropId))
        {
            return null;
        }

        return sel.PropKind switch
        {
            "tree" => DesktopCatalog.Trees.FirstOrDefault(t => t.Id == sel.PropId) is { } t ? t.AssetFile : null,
            "mat" => DesktopCatalog.Mats.FirstOrDefault(m => m.Id == sel.PropId) is { } m ? m.AssetFile : null,
            "wand" => DesktopCatalog.Wands.FirstOrDefault(w => w.Id == sel.PropId) is { } w ? w.AssetFile : null,
            "accessory" => DesktopCatalog.Accessories.FirstOrDefault(a => a.Id == sel.PropId) is { } a ? a.AssetFile : null,
            _ => null,
        };
    }

    /// <summary>
    /// Picks the caption above the stage, and the order of checks matters. A non-blank skin wins
    /// first. The specific mat1 id is tested before the general mat and blanket check, which would
    /// otherwise catch it. Tree and wand follow, and any other kind, even an unknown one, gets the
    /// accessory line.
    /// </summary>
    private static string ResolveLockedStageKidLine(LockedSelection sel)
    {
        if (!string.IsNullOrWhiteSpace(sel.SkinId))
        {
            return WinL10n.Get("den.stageLine.pet");
        }

        if (string.Equals(sel.PropId, "mat1", StringComparison.Ordinal))
        {
            return WinL10n.Get("den.stageLine.mat1");
        }

        if (string.Equals(sel.PropKind, "mat", StringComparison.Ordinal) ||
            string.Equals(sel.PropId, "blanket", StringComparison.Ordinal))
        {
            return WinL10n.Get("den.stageLine.mat");
        }

        if (string.Equals(sel.PropKind, "tree", StringComparison.Ordinal))
        {
            return WinL10n.Get("den.stageLine.tree");
        }

        if (string.Equals(sel.PropKind, "wand", StringComparison.Ordinal))
        {
            return WinL10n.Get("den.stageLine.wand");
        }

        return WinL10n.Get("den.stageLine.acc");
    }

    /// <summary>
    /// Uses the paper.jpg texture scaled to fill, cropping as needed; if that asset cannot be
    /// loaded it falls back to the shared Stage brush.
    /// </summary>
    private static Brush CreatePaperBrush()
    {
        if (TrayIconRenderer.LoadAssetImage("paper.jpg") is { } paper)
        {
            return new ImageBrush(paper) { Stretch = Stretch.UniformToFill };
        }

        return Stage;
    }

    /// <summary>
    /// Builds a row of three round paper chips previewing Pro props, each size by size. A chip
    /// whose image fails to load is left as an empty paper circle.
    /// </summary>
    private static System.Windows.Controls.StackPanel BuildProPropAvatarStack(double size)
    {
        var stack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };

        string[] props = ["tree4.png", "mat1.png", "yarn.png"];
        // One brush instance is created here and reused as the background of all three bubbles.
        Brush paper = CreatePaperBrush();
        for (var i = 0; i < props.Length; i++)
        {
            var chip = new Grid
            {
                Width = size,
                Height = size,
            };
            if (TrayIconRenderer.LoadPropImage(props[i]) is { } img)
            {
                chip.Children.Add(new System.Windows.Controls.Image
                {
                    Source = img,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(size * 0.16),
                });
            }

            var bubble = new Border
            {
                Width = size,
                Height = size,
                Background = paper,
                CornerRadius = new CornerRadius(size * 0.5),
                Margin = new Thickness(i == 0 ? 0 : -7, 0, 0, 0),
                Clip = new EllipseGeometry(
                    new System.Windows.Point(size * 0.5, size * 0.5),
                    size * 0.5,
                    size * 0.5),
                Child = chip,
            };
            stack.Children.Add(bubble);
        }

        return stack;
    }

    /// <summary>
    /// Applies a selection to the live pet or the saved props. A skin is only announced through
    /// SkinSelected and the preview line, with nothing written to _prefs here. A prop kind updates
    /// the matching _prefs field, saves to _prefsPath and then raises PropsChanged, so listeners
    /// see the saved value.
    /// </summary>
    private void EquipRedeemedSelection(LockedSelection sel)
    {
        // A skin takes precedence over any prop fields the selection also carries.
        if (!string.IsNullOrWhiteSpace(sel.SkinId))
        {
            _previewLine = WinL10n.Format("den.petSwitched", sel.DisplayName);
            SkinSelected?.Invoke(sel.SkinId!);
            return;
        }

        // A selection with neither skin nor prop id changes nothing, not even the preview line.
        if (string.IsNullOrWhiteSpace(sel.PropId))
        {
            return;
        }

        // An unrecognised PropKind falls through every case, leaving the prefs, the preview line
        // and the events unchanged.
        switch (sel.PropKind)
        {
            case "tree":
                _prefs.TreeId = sel.PropId;
                _prefs.Save(_prefsPath);
                _previewLine = WinL10n.Format("den.treeSwitched", sel.DisplayName);
                PropsChanged?.Invoke();
                break;
            case "mat":
                _prefs.MatId = sel.PropId;
                _prefs.Save(_prefsPath);
                _previewLine = WinL10n.Get("den.matSwitched");
                PropsChanged?.Invoke();
                break;
            case "wand":
                _prefs.WandId = sel.PropId;
                _prefs.Save(_prefsPath);
                _previewLine = WinL10n.Format("den.wandSwitched", sel.DisplayName);
                PropsChanged?.Invoke();
                break;
            case "accessory":
                // ToggleUnlockedAccessory receives the current accessory list, the id and
                // IsAccessoryUnlocked. A null result leaves the prefs unsaved and the preview line
                // unchanged, and PropsChanged is not raised.
                var next = DesktopCatalog.ToggleUnlockedAccessory(
                    _prefs.AccessoryIds,
                    sel.PropId,
                    IsAccessoryUnlocked);
                if (next != null)
                {
                    _prefs.AccessoryIds = next;
                    _prefs.Save(_prefsPath);
                    _previewLine = WinL10n.Format("den.accPlacedLine", sel.DisplayName);
                    PropsChanged?.Invoke();
                }
                break;
        }
    }
}
