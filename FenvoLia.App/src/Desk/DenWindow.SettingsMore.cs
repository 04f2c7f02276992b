/*
 * Builds parts of the den dashboard's Settings view as WPF element trees: a device tile that
 * layers scaled artwork under a clipped screen scene, the Pro membership card, and the "More" tab,
 * plus small row, divider, toggle, stepper and wrap-panel helpers. The builders read _snap and
 * _prefs once, at build time, and store those values in the elements they create.
 * BuildSettingsMoreTab appends its sections to _detailStack in a fixed order, with dividers
 * between them. Clicks leave the window through events such as LanguageChanged, MetricsToggled and
 * OpenProStoreRequested, and the language combo and share button then call RebuildAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using FenvoLia.Core.L10n;
using FenvoLia.App.Platform;

namespace FenvoLia.App.Desk
{
    /// <summary>
    /// The den dashboard window.
    /// </summary>
    internal sealed partial class DenWindow : Window
    {
        /// <summary>
        /// Returns a centered column: the tile, a bold label and a status row. A dimmed tile fades
        /// the whole column to 0.55 opacity. isHere adds a small dot before the status and draws
        /// the status in Ink instead of Ink2. Every size below is an artwork pixel measure
        /// multiplied by tileScale, so the laptop and phone tiles keep the artwork's proportions.
        /// </summary>
        private static StackPanel BuildRealisticDeviceTile(
            bool isWindowsLaptop, string label, string status,
            bool isHere, bool dimmed, bool showCat)
        {
            // Realistic tile = the device artwork cropped to the tile, with
            // the screen content (wallpaper, icons, cat) drawn inside a
            // rounded clip at the screen's offset in the artwork.
            string deviceAsset = isWindowsLaptop ? "device_windows.png" : "device_phone.png";
            // Full artwork size in pixels. The image is drawn at this size times tileScale, and
            // the tile only shows a window of it.
            double artW = isWindowsLaptop ? 1264 : 896;
            double artH = isWindowsLaptop ? 848 : 1200;
            double screenX0 = isWindowsLaptop ? 170 : 252;
            double screenY0 = isWindowsLaptop ? 164 : 220;
            double cropW = isWindowsLaptop ? 925 : 392;
            double cropH = isWindowsLaptop ? 543 : 808;
            double frameLeft = isWindowsLaptop ? 110 : 23;
            double frameTop = isWindowsLaptop ? 33 : 18;
            double screenW = isWindowsLaptop ? 704 : 347;
            double screenH = isWindowsLaptop ? 413 : 766;
            // Laptop worked example: screenH 413 × 0.18886 = 78.0. Phone worked example: cropH 808
            // × 0.09653 = 78.0.
            double tileScale = isWindowsLaptop ? 0.18886198547215496 : 0.09653465346534654;
            // Laptop tile comes out about 174.7 × 102.6; phone tile about 37.8 × 78.0.
            double tileW = cropW * tileScale;
            double tileH = cropH * tileScale;
            double screenW2 = screenW * tileScale;
            double screenH2 = screenH * tileScale;
            // The corner is scaled with everything else: about 0.15 on the laptop and about 4.31
            // on the phone.
            double corner = (isWindowsLaptop ? 0.8 : 44.6) * tileScale;

            // ClipToBounds trims the oversized artwork image down to the cropW × cropH window.
            var tile = new Canvas
            {
                Width = tileW,
                Height = tileH,
                ClipToBounds = true
            };
            // When the artwork does not load, the tile is left without a device body, but the
            // screen scene and the label are still built.
            var deviceImage = TrayIconRenderer.LoadAssetImage(deviceAsset);
            if (deviceImage != null)
            {
                var img = new Image
                {
                    Source = deviceImage,
                    Width = artW * tileScale,
                    Height = artH * tileScale,
                    Stretch = Stretch.Fill
                };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                // The negative offsets place artwork pixel (screenX0, screenY0) at the tile's
                // top-left corner, so the visible crop starts there.
                Canvas.SetLeft(img, -screenX0 * tileScale);
                Canvas.SetTop(img, -screenY0 * tileScale);
                tile.Children.Add(img);
            }
            // The screen content: no bezel and no device body.
            var screen = new Canvas
            {
                Width = screenW2,
                Height = screenH2,
                Background = Stage,
                ClipToBounds = true
            };
            // Each layer below is added only when its asset loads, so a missing file just drops
            // that layer. Children stack in the order they are added: wallpaper, icons, window,
            // taskbar, cat.
            if (isWindowsLaptop)
            {
                var wall = TrayIconRenderer.LoadAssetImage("desk_wallpaper_win.png");
                if (wall != null)
                {
                    var wallImg = new Image
                    {
                        Source = wall,
                        Width = screenW2,
                        Height = screenH2,
                        Stretch = Stretch.UniformToFill
                    };
                    RenderOptions.SetBitmapScalingMode(wallImg, BitmapScalingMode.HighQuality);
                    screen.Children.Add(wallImg);
                }
                // Two desktop folder icons down the left edge.
                double iconH = screenH2 * 0.13;
                // Worked example for the laptop: iconH = 78 × 0.13 ≈ 10.1, so iconW ≈ 12.2.
                double iconW = iconH * 1.2019;
                var folder = TrayIconRenderer.LoadAssetImage("desk_folder_win.png");
                if (folder != null)
                {
                    // The two icon rows start at 13% and 32% of the screen height.
                    foreach (double rowRatio in new[] { 0.13, 0.32 })
                    {
                        var icon = new Image
                        {
                            Source = folder,
                            Width = iconW,
                            Height = iconH,
                            Stretch = Stretch.Uniform
                        };
                        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
                        // Centers each icon on a vertical line at 13% of the screen width.
                        Canvas.SetLeft(icon, screenW2 * 0.13 - iconW / 2);
                        Canvas.SetTop(icon, screenH2 * rowRatio);
                        screen.Children.Add(icon);
                    }
                }
                // Laptop example: winW ≈ 59.8, winH ≈ 41.3, left ≈ 61.2, top ≈ 24.2. The cat
                // placement further down reuses these values.
                double winW = screenW2 * 0.45;
                double winH = winW / 1.448;
                double winLeft = screenW2 * 0.46;
                double winTop = screenH2 * 0.31;
                var window = TrayIconRenderer.LoadAssetImage("desk_window_win.png");
                if (window != null)
                {
                    var win = new Image
                    {
                        Source = window,
                        Width = winW,
                        Height = winH,
                        Stretch = Stretch.Fill
                    };
                    RenderOptions.SetBitmapScalingMode(win, BitmapScalingMode.HighQuality);
                    Canvas.SetLeft(win, winLeft);
                    Canvas.SetTop(win, winTop);
                    screen.Children.Add(win);
                }
                // Taskbar along the bottom of the screen.
                double chrome = Math.Max(3.6, screenH2 * 0.075);
                // Both brushes are frozen because they are created once and never changed
                // afterwards.
                var taskbarColor = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xF4, 0xE0));
                taskbarColor.Freeze();
                var taskbar = new Border
                {
                    Width = screenW2,
                    Height = chrome,
                    Background = taskbarColor
                };
                var taskbarRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // With chrome = max(3.6, 78 × 0.075) = 5.85, dotSize = max(2.2, 3.28) = 3.28. The
                // floors keep the taskbar and its dots visible if the screen is very small.
                double dotSize = Math.Max(2.2, chrome * 0.56);
                var dotBrush = new SolidColorBrush(Color.FromArgb(0x5A, 0x1C, 0x17, 0x14));
                dotBrush.Freeze();
                // Five square dots, centered horizontally and vertically inside the taskbar.
                for (int d = 0; d < 5; d++)
                {
                    taskbarRow.Children.Add(new Border
                    {
                        Width = dotSize,
                        Height = dotSize,
                        CornerRadius = new CornerRadius(1),
                        Background = dotBrush,
                        Margin = new Thickness(1.5, 0, 1.5, 0)
                    });
                }
                taskbar.Child = taskbarRow;
                // Pins the taskbar's bottom edge to the screen's bottom edge. It is added after
                // the window, so it draws on top of it.
                Canvas.SetTop(taskbar, screenH2 - chrome);
                screen.Children.Add(taskbar);
                // The cat sitting on top of the open window.
                if (showCat)
                {
                    var catSprite = TrayIconRenderer.LoadAssetImage("desk_sit_77.png");
                    if (catSprite != null)
                    {
                        // Laptop example: catH ≈ 21.1 and catW ≈ 24.0.
                        double catH = screenH2 * 0.27;
                        double catW = catH * 1.1403508771929824;
                        var cat = new Image
                        {
                            Source = catSprite,
                            Width = catW,
                            Height = catH,
                            Stretch = Stretch.Uniform
                        };
                        RenderOptions.SetBitmapScalingMode(cat, BitmapScalingMode.HighQuality);
                        // Centers the cat just left of the window's midpoint. In the laptop
                        // example, left ≈ 61.2 + 28.7 − 12.0 ≈ 77.9.
                        Canvas.SetLeft(cat, winLeft + winW * 0.48 - catW * 0.5);
                        // Raises the cat so that 88% of its height sits above a line just below
                        // the window's top edge. In the laptop example, top ≈ 24.2 + 0.9 − 18.5 ≈
                        // 6.6, so the cat's bottom ends at about 27.6, inside the window image.
                        Canvas.SetTop(cat, winTop + winH * 0.022 - catH * 0.88);
                        screen.Children.Add(cat);
                    }
                }
            }
            else
            {
                // Phone: a paper wallpaper and the sitting cat.
                var paper = TrayIconRenderer.LoadAssetImage("paper.jpg");
                if (paper != null)
                {
                    var paperImg = new Image
                    {
                        Source = paper,
                        Width = screenW2,
                        Height = screenH2,
                        Stretch = Stretch.UniformToFill
                    };
                    RenderOptions.SetBitmapScalingMode(paperImg, BitmapScalingMode.HighQuality);
                    screen.Children.Add(paperImg);
                }

                if (showCat)
                {
                    var phoneCat = TrayIconRenderer.LoadAssetImage("shuttle_sit_77.png");
                    if (phoneCat != null)
                    {
                        // Phone example: the screen is about 33.5 × 73.9, which gives catH ≈ 55.9
                        // and catW ≈ 31.5.
                        double catH = screenH2 * 0.757;
                        double catW = catH * 0.5633802816901409;
                        var cat = new Image
                        {
                            Source = phoneCat,
                            Width = catW,
                            Height = catH,
                            Stretch = Stretch.Uniform
                        };
                        RenderOptions.SetBitmapScalingMode(cat, BitmapScalingMode.HighQuality);
                        // Nearly centered: left ≈ 16.75 − 16.3 ≈ 0.5. The top is at 14.6.
                        Canvas.SetLeft(cat, screenW2 / 2 - catW * 0.517);
                        Canvas.SetTop(cat, screenH2 * 0.197);
                        screen.Children.Add(cat);
                    }
                }
                // A realistic pill-shaped dynamic island pinned near the
                // top of the screen.
                double islandW = screenW2 * 0.3;
                // Phone example: islandW ≈ 10.0 and islandH = max(2, 2.37) = 2.37. A corner radius
                // of half the height gives fully rounded ends. The island is added last, so it
                // draws above the cat.
                double islandH = Math.Max(2, screenH2 * 0.032);
                var island = new Border
                {
                    Width = islandW,
                    Height = islandH,
                    CornerRadius = new CornerRadius(islandH / 2),
                    Background = Ink
                };
                // Centered horizontally and set 2% of the screen height down from the top.
                Canvas.SetLeft(island, (screenW2 - islandW) / 2);
                Canvas.SetTop(island, screenH2 * 0.02);
                screen.Children.Add(island);
            }
            // The Border's CornerRadius alone does not clip its child. ApplyRoundedClip is called
            // so that the wallpaper and sprites are cut to the rounded screen shape.
            var screenClip = new Border
            {
                Width = screenW2,
                Height = screenH2,
                CornerRadius = new CornerRadius(corner),
                Child = screen
            };
            TrayIconRenderer.ApplyRoundedClip(screenClip, corner);
            // The screen is offset by frameLeft/frameTop inside the tile, which is artwork pixel
            // (screenX0 + frameLeft, screenY0 + frameTop).
            Canvas.SetLeft(screenClip, frameLeft * tileScale);
            Canvas.SetTop(screenClip, frameTop * tileScale);
            tile.Children.Add(screenClip);

            // The opacity is set on the wrapper, so dimming fades the tile, label and status
            // together.
            var wrap = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = dimmed ? 0.55 : 1.0
            };
            wrap.Children.Add(tile);
            var nameText = Text(label, 12.5, FontWeights.Bold, Ink);
            nameText.HorizontalAlignment = HorizontalAlignment.Center;
            nameText.Margin = new Thickness(0, 8, 0, 2);
            wrap.Children.Add(nameText);
            var statusRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            if (isHere)
            {
                statusRow.Children.Add(new Ellipse { Width = 5, Height = 5, Fill = Ink, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            }
            statusRow.Children.Add(Text(status, 11, FontWeights.SemiBold, isHere ? Ink : Ink2));
            wrap.Children.Add(statusRow);
            return wrap;
        }

        /// The Snugby Pro hero panel atop the Settings view — a yellow card
        /// (green when Pro is active) with the membership status,
        /// perks, and the Open Pro button.
        private Border BuildProHeroCard()
        {
            // The DockPanel fills its last child by default. The header goes in first (top), then
            // the CTA (bottom), then the content column, which takes the remaining space between
            // them. Changing this order changes the layout.
            var body = new DockPanel();

            // Header row — "SNUGBY PRO" + the Active badge when Pro.
            var header = new DockPanel { LastChildFill = false };
            // The header sets LastChildFill to false, so the badge docks to the right instead of
            // stretching across the header.
            header.Margin = new Thickness(0, 0, 0, 10);
            var eyebrow = Text(WinL10n.Get("common.snugbyPro").ToUpperInvariant(), 11.5, FontWeights.Heavy, Ink);
            eyebrow.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(eyebrow, Dock.Left);
            header.Children.Add(eyebrow);
            // The Active badge appears only when _snap.IsPro was true at build time.
            if (_snap.IsPro)
            {
                var badgeLabel = new Border { Background = Calm, Padding = new Thickness(9, 3, 9, 3),
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                badgeLabel.Child = Text(WinL10n.Get("settings.proActiveBadge"), 11, FontWeights.Heavy, Ink);
                // Capsule wraps the padded label with radius 11.
                var badge = Capsule(badgeLabel, 11);
                DockPanel.SetDock(badge, Dock.Right);
                header.Children.Add(badge);
            }
            DockPanel.SetDock(header, Dock.Top);
            body.Children.Add(header);

            // CTA row (docked bottom) — View the plans, or Open Pro.
            var cta = PillButton(
                WinL10n.Get(_snap.IsPro ? "settings.proViewPlans" : "tray.openPro"),
                Cocoa, OnInk, () => OpenProStoreRequested?.Invoke(), 40).Button;
            // The CTA stretches across the card, and the same store event fires whether the label
            // is the Pro or the non-Pro one.
            cta.HorizontalAlignment = HorizontalAlignment.Stretch;
            cta.Margin = new Thickness(0, 14, 0, 0);
            // The CTA must be docked and added before the column so that the column, added last,
            // fills the remaining space.
            DockPanel.SetDock(cta, Dock.Bottom);
            body.Children.Add(cta);

            // Content column — title, gentle blurb, perk bullets.
            var column = new StackPanel();
            column.Children.Add(Text(WinL10n.Get("common.snugbyPro"), 18, FontWeights.Heavy, Ink));
            var blurb = Text(WinL10n.Get(_snap.IsPro ? "settings.proSubActive" : "settings.proSubInactive"),
                12, FontWeights.SemiBold, Ink2);
            blurb.TextWrapping = TextWrapping.Wrap;
            blurb.Margin = new Thickness(0, 6, 0, 14);
            column.Children.Add(blurb);
            // The three perk rows come out in this order. Each one is a Calm 16px circle holding a
            // 5px Ink dot, followed by the localized text.
            foreach (var perkKey in new[] { "settings.proPerkProps", "settings.proPerkFish", "settings.proPerkSync" })
            {
                var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 7) };
                var dotHost = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = Calm,
                    Margin = new Thickness(0, 0, 8, 0) };
                dotHost.Child = new Ellipse { Width = 5, Height = 5, Fill = Ink, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center };
                line.Children.Add(dotHost);
                var perk = Text(WinL10n.Get(perkKey), 12, FontWeights.Bold, Ink);
                perk.VerticalAlignment = VerticalAlignment.Center;
                line.Children.Add(perk);
                column.Children.Add(line);
            }
            // The column is added last, so it becomes the DockPanel's filling child.
            body.Children.Add(column);

            // The card's colour follows IsPro as it was at build time: DoneGreen when active,
            // TodayYellow otherwise.
            return new Border
            {
                Background = _snap.IsPro ? DoneGreen : TodayYellow,
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(18),
                Child = body
            };
        }

        /// The Settings "More" tab: Language + the keyboard-shortcuts
        /// explainer/replay + the update settings + share + health metrics
        /// + the build stamp.
        private void BuildSettingsMoreTab()
        {
            // ── Language — the whole UI localization.
            var langCombo = new ComboBox
            {
                MinWidth = 172, Height = 32, VerticalAlignment = VerticalAlignment.Center,
                FontFamily = Font, FontSize = 12.5, Foreground = Ink,
                Background = PillFill, BorderBrush = Hairline, BorderThickness = new Thickness(1)
            };
            // langOptions and the combo's Items are parallel lists. Index i of Items shows the
            // native name for langOptions[i].Code, and index 0 is always "system".
            var langOptions = new List<(string Code, string Native)>
            {
                ("system", WinL10n.Get("settings.languageSystem"))
            };
            // Adds one entry per supported language code, in WinL10n.SupportedLanguages order.
            langOptions.AddRange(WinL10n.SupportedLanguages.Select(code =>
                (code, WinL10n.NativeLanguageName(code))));
            foreach (var (_, native) in langOptions)
            {
                langCombo.Items.Add(native);
            }
            // A null or blank stored language counts as "system".
            var activeLangCode = string.IsNullOrWhiteSpace(_prefs.Language) ? "system" : _prefs.Language!;
            var langIndex = langOptions.FindIndex(x =>
                string.Equals(x.Code, activeLangCode, StringComparison.OrdinalIgnoreCase));
            // A stored code that is not in the list selects index 0, "system". The selection is
            // set before the handler is attached, so this first assignment does not save or
            // rebuild.
            langCombo.SelectedIndex = langIndex >= 0 ? langIndex : 0;
            // Picking "system" stores the literal code "system", not null.
            langCombo.SelectionChanged += (_, _) =>
            {
                // Guards against an index of −1 and any out-of-range index, because the handler
                // indexes into langOptions.
                if (langCombo.SelectedIndex < 0 || langCombo.SelectedIndex >= langOptions.Count) return;
                var code = langOptions[langCombo.SelectedIndex].Code;
                // The comparison ignores case, so picking the language that is already stored does
                // nothing: no save, no event and no rebuild.
                if (string.Equals(_prefs.Language, code, StringComparison.OrdinalIgnoreCase)) return;
                // The preference is saved before LanguageChanged fires and before RebuildAll runs.
                _prefs.Language = code;
                _prefs.Save(_prefsPath);
                LanguageChanged?.Invoke(code);
                RebuildAll();
            };
            _detailStack.Children.Add(SettingsRow(WinL10n.Get("settings.language"), WinL10n.Get("settings.languageSub"), langCombo));
            _detailStack.Children.Add(SettingsDivider());

            // ── Keyboard — explainer + replay the onboarding tour.
            var shortcutsRow = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
            shortcutsRow.Children.Add(Text(WinL10n.Get("settings.shortcutsTitle"), 14, FontWeights.Bold, Ink));
            var shortcutsBody = Text(WinL10n.Get("settings.shortcutsBody"), 12.5, FontWeights.Normal, Ink2);
            shortcutsBody.TextWrapping = TextWrapping.Wrap;
            shortcutsBody.Margin = new Thickness(0, 4, 0, 10);
            shortcutsRow.Children.Add(shortcutsBody);
            var replayButton = PillButton(WinL10n.Get("settings.onboardingBtn"), StageNote, Ink, () => ReplayOnboardingRequested?.Invoke(), 30).Button;
            replayButton.HorizontalAlignment = HorizontalAlignment.Left;
            shortcutsRow.Children.Add(replayButton);
            _detailStack.Children.Add(shortcutsRow);
            _detailStack.Children.Add(SettingsDivider());

            // ── Updates.
            var updateCard = BuildUpdateSettingsCard();
            // A top margin is applied only when the update card is a Border. Any other element
            // returned is added without a margin.
            if (updateCard is Border updateBorder)
            {
                updateBorder.Margin = new Thickness(0, 12, 0, 6);
            }
            _detailStack.Children.Add(updateCard);
            _detailStack.Children.Add(SettingsDivider());

            // ── Share — copy the install link for a friend.
            var recommendButton = PillButton(
                WinL10n.Get(_recommendCopied ? "tray.linkCopied" : "tray.recommend"),
                _recommendCopied ? DoneGreen : PillFill, Ink,
                () =>
                {
                    // The flag is set before RebuildAll. The rebuilt button then reads it and
                    // shows the copied label on DoneGreen.
                    _recommendCopied = true;
                    RecommendCopiedRequested?.Invoke();
                    RebuildAll();
                }, 32).Button;
            _detailStack.Children.Add(SettingsRow(WinL10n.Get("settings.shareTitle"), WinL10n.Get("settings.shareSub"), recommendButton));
            _detailStack.Children.Add(SettingsDivider());

            // ── Health metrics — on/off toggle.
            var metricsToggle = TogglePill(
                WinL10n.Get(_snap.MetricsEnabled ? "common.on" : "common.off"), _snap.MetricsEnabled, true,
                () => MetricsToggled?.Invoke(!_snap.MetricsEnabled));
            // The toggle reports the opposite of _snap.MetricsEnabled as it was at build time. Its
            // label and fill come from the same snapshot value. This section has no divider after
            // it, because the build stamp follows.
            _detailStack.Children.Add(SettingsRow(WinL10n.Get("tray.metrics"), WinL10n.Get("settings.metricsSub"), metricsToggle));

            // ── Build stamp — small, low-contrast.
            var stamp = Text(WinL10n.Format("settings.buildStamp", _snap.BuildStamp), 11.5, FontWeights.SemiBold, Ink2);
            // The build stamp is appended last, so it closes the tab.
            stamp.Margin = new Thickness(0, 16, 0, 4);
            _detailStack.Children.Add(stamp);
        }

        /// <summary>
        /// Lays out the title and subtitle on the left and a control on the right. The subtitle
        /// wraps before reaching the control.
        /// </summary>
        private static UIElement SettingsRow(string title, string subtitle, UIElement trailing)
        {
            var row = new DockPanel { Margin = new Thickness(0, 12, 0, 12) };
            // The trailing control is docked right and added first, so the text stack, added last,
            // fills the width that remains.
            DockPanel.SetDock(trailing, Dock.Right);
            row.Children.Add(trailing);
            // The 16px right margin keeps the text from touching the trailing control.
            var text = new StackPanel { Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(Text(title, 14, FontWeights.Bold, Ink));
            var subTb = Text(subtitle, 12, FontWeights.Normal, Ink2);
            subTb.TextWrapping = TextWrapping.Wrap;
            subTb.Margin = new Thickness(0, 2, 0, 0);
            text.Children.Add(subTb);
            row.Children.Add(text);
            return row;
        }

        private static Rectangle SettingsDivider()
        {
            // A 1px Hairline rule that stretches the full width of its container.
            return new Rectangle { Fill = Hairline, Height = 1, HorizontalAlignment = HorizontalAlignment.Stretch };
        }

        /// On/off pill.
        private static Button TogglePill(string label, bool on, bool enabled, Action click)
        {
            // When on, the pill uses Cocoa with OnInk text; when off, PillFill with Ink text. The
            // height is fixed at 32.
            var t = PillButton(label, on ? Cocoa : PillFill, on ? OnInk : Ink, click, 32);
            t.Button.IsEnabled = enabled;
            // A disabled pill ignores clicks and is faded to 0.45.
            t.Button.Opacity = enabled ? 1 : 0.45;
            return t.Button;
        }

        /// Stepper row: `[−] [value] [+]` capsule. pillBg overrides the
        /// capsule fill, btnBg the −/+ button fill.
        private static Border SettingsStepper(string valueText, Action onMinus, Action onPlus,
            Brush? pillBg = null, Brush? btnBg = null)
        {
            // Without pillBg the capsule uses PillFill. Without btnBg both buttons use Calm.
            var bg = pillBg ?? PillFill;
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var resolvedBtnBg = btnBg ?? Calm;
            row.Children.Add(MiniRoundButton("−", onMinus, resolvedBtnBg, Ink));
            var valueTb = Text(valueText, 12.5, FontWeights.Bold, Ink);
            // MinWidth 56 keeps the buttons from shifting when the value text changes length.
            valueTb.MinWidth = 56;
            valueTb.TextAlignment = TextAlignment.Center;
            valueTb.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(valueTb);
            row.Children.Add(MiniRoundButton("+", onPlus, resolvedBtnBg, Ink));
            // Radius 16 on a 32-high capsule gives fully rounded ends. The 3px padding insets the
            // buttons from the capsule edge.
            var capsule = new Border
            {
                Background = bg, CornerRadius = new CornerRadius(16), Padding = new Thickness(3),
                Height = 32, Child = row
            };
            return capsule;
        }

        /// Horizontal wrap panel for a shelf.
        private static WrapPanel NewShelfWrap()
        {
            // Children flow left to right and wrap onto new lines when the width runs out.
            return new WrapPanel { Orientation = Orientation.Horizontal };
        }
    }
}
