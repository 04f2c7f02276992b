/*
 * Builds the WPF pieces that show the fish currency: a vector fish icon, a price badge, a balance
 * pill and a hover tooltip listing ways to earn fish. The badge and the pill both place the icon
 * beside bold text inside a gold border, and by default attach the tooltip. The tooltip reads the
 * earning ways for "windows" from FishRules and formats each one with WinL10n strings. MakeCapsule
 * keeps those borders rounded into pills as their size changes. Brushes and the font are static
 * and shared by every element built here.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using FenvoLia.Core.Fish;
using FenvoLia.Core.L10n;

namespace FenvoLia.App.Desk;

internal static class FishPriceUi
{
    /// <summary>
    /// Frozen by Hex, so this single instance can be shared across every element and thread.
    /// </summary>
    public static readonly Brush FishGold = Hex(245, 184, 92);

    private static readonly Brush Calm = Hex(255, 244, 224);
    private static readonly Brush Hairline = Hex(230, 214, 190);
    private static readonly Brush Ink = Hex(28, 23, 20);
    private static readonly Brush Ink2 = Hex(92, 74, 58);
    private static readonly Brush Cocoa = Hex(110, 79, 56);
    private static readonly Brush OnInk = Hex(255, 244, 224);
    /// <summary>
    /// A family list: WPF uses the first listed font that is installed.
    /// </summary>
    private static readonly FontFamily Font = new FontFamily("Microsoft YaHei UI, Segoe UI");

    /// <summary>
    /// Each call returns a new Path. Uniform stretch scales the geometry into width × height while
    /// keeping its proportions, and fill defaults to Ink.
    /// </summary>
    public static Path BuildFishIconPath(double width = 14, double height = 10, Brush? fill = null)
    {
        // F0 selects the even-odd fill rule, so the second closed figure, a circle drawn with two
        // arcs, is left unpainted inside the first.
        const string data =
            "F0 M 19,7 C 16.6,2.2 10.4,1.6 6.5,5.2 L 1.4,2.2 L 3.1,7 L 1.4,11.8 L 6.5,8.8 " +
            "C 10.4,12.4 16.6,11.8 19,7 Z M 14.8,5.15 A 1.05,1.05 0 1,0 14.8,7.25 A 1.05,1.05 0 1,0 14.8,5.15 Z";
        return new Path
        {
            Data = Geometry.Parse(data),
            Fill = fill ?? Ink,
            Width = width,
            Height = height,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Lays out an optional prefix, the icon, the amount and an optional suffix; whitespace-only
    /// affixes are skipped. Compact shrinks the font, icon and padding.
    /// </summary>
    public static Border BuildPriceBadge(int amount, string? prefix = null, string? suffix = null, bool compact = false, bool attachToolTip = true)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        double font = compact ? 10.5 : 12;
        if (!string.IsNullOrWhiteSpace(prefix))
        {
            var pre = MakeText(prefix, font, FontWeights.Bold, Ink);
            pre.Margin = new Thickness(0, 0, 4, 0);
            panel.Children.Add(pre);
        }
        var fish = BuildFishIconPath(compact ? 12 : 14, compact ? 8.5 : 10);
        fish.Margin = new Thickness(0, 0, compact ? 4 : 5, 0);
        panel.Children.Add(fish);
        panel.Children.Add(MakeText(amount.ToString(), font, FontWeights.Bold, Ink));
        if (!string.IsNullOrWhiteSpace(suffix))
        {
            var suf = MakeText(suffix, font, FontWeights.Bold, Ink);
            suf.Margin = new Thickness(4, 0, 0, 0);
            panel.Children.Add(suf);
        }
        var badge = new Border { Background = FishGold, Padding = compact ? new Thickness(7, 3, 7, 3) : new Thickness(10, 4, 10, 4), Child = panel };
        // The initial radius holds only until the first layout, after which MakeCapsule sets it to
        // half the smaller side.
        var pill = MakeCapsule(badge, compact ? 10 : 12);
        if (attachToolTip)
            AttachHowToEarnToolTip(pill);
        return pill;
    }

    public static Border BuildBalancePill(string text, bool compact = false, string? proTag = null, bool showInfoDot = false, bool attachToolTip = true)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var fish = BuildFishIconPath(compact ? 12.5 : 14, compact ? 9 : 10);
        fish.Margin = new Thickness(0, 0, compact ? 4 : 5, 0);
        panel.Children.Add(fish);
        panel.Children.Add(MakeText(text, compact ? 11 : 12, FontWeights.Bold, Ink));
        if (!string.IsNullOrWhiteSpace(proTag))
        {
            var badge = new Border
            {
                Background = Cocoa,
                Padding = new Thickness(6, 1.5, 6, 1.5),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.Child = MakeText(proTag, 9.5, FontWeights.ExtraBold, OnInk);
            var proCapsule = MakeCapsule(badge, compact ? 8 : 8);
            panel.Children.Add(proCapsule);
        }
        if (showInfoDot)
        {
            // Fifteen by fifteen with a 7.5 radius makes a circle; the fill's alpha of 36 leaves
            // it faint.
            var dot = new Border
            {
                Width = 15,
                Height = 15,
                CornerRadius = new CornerRadius(7.5),
                Background = new SolidColorBrush(Color.FromArgb(36, 28, 23, 20)),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            dot.Child = new TextBlock
            {
                Text = "?",
                FontSize = 10,
                FontWeight = FontWeights.ExtraBold,
                Foreground = Ink,
                FontFamily = Font,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(dot);
        }

        var pill = new Border { Background = FishGold, Padding = compact ? new Thickness(8, 3, 8, 3) : new Thickness(11, 5, 10, 5), Child = panel };
        var capsule = MakeCapsule(pill, compact ? 11 : 14);
        if (attachToolTip)
            AttachHowToEarnToolTip(capsule);
        return capsule;
    }

    /// <summary>
    /// Hover tooltip listing ways to earn only platform-available fish drops.
    /// </summary>
    public static void AttachHowToEarnToolTip(FrameworkElement target)
    {
        // Each call builds a fresh tooltip, so every badge and pill owns its own copy. It appears
        // after 160 ms, stays up to 12 s, and sits 6 DIPs below the target.
        target.ToolTip = BuildHowToEarnToolTip();
        ToolTipService.SetInitialShowDelay(target, 160);
        ToolTipService.SetShowDuration(target, 12000);
        ToolTipService.SetPlacement(target, PlacementMode.Bottom);
        ToolTipService.SetVerticalOffset(target, 6);
    }

    public static ToolTip BuildHowToEarnToolTip()
    {
        // The earning ways are read once, when the tooltip is built; the content is not refreshed
        // later.
        var ways = FishRules.GetEarningWays("windows");
        var panel = new StackPanel { Width = 280 };

        var title = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        var mini = BuildFishIconPath(15, 11);
        mini.Margin = new Thickness(0, 0, 6, 0);
        title.Children.Add(mini);
        title.Children.Add(MakeText(WinL10n.Get("fish.howToTitle"), 13, FontWeights.Bold, Ink));
        panel.Children.Add(title);

        foreach (var way in ways)
        {
            var (action, value) = FormatWay(way);
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
            var cap = MakeText(value, 11.5, FontWeights.SemiBold, Ink2);
            // The value is docked right and added first, so that the action text, as the
            // DockPanel's last child, fills the remaining width.
            DockPanel.SetDock(cap, Dock.Right);
            row.Children.Add(cap);
            var left = MakeText(action, 12, FontWeights.Bold, Ink);
            left.Margin = new Thickness(0, 0, 10, 0);
            row.Children.Add(left);
            panel.Children.Add(row);
        }

        panel.Children.Add(new Rectangle
        {
            Fill = Hairline,
            Height = 1.5,
            Margin = new Thickness(0, 4, 0, 7)
        });
        // The numbers 8 and 16 are fixed arguments to the summary string, not values read from the
        // earning rules.
        var summary = MakeText(WinL10n.Format("fish.howToCapSummary", 8, 16), 11.5, FontWeights.Normal, Ink2);
        summary.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(summary);

        var shell = new Border { Background = Calm, CornerRadius = new CornerRadius(16), Padding = new Thickness(14), Child = panel };
        // The transparent background, zero border and padding, and no shadow leave only the
        // rounded cream shell visible.
        return new ToolTip
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HasDropShadow = false,
            Content = shell
        };
    }

    private static (string Action, string Value) FormatWay(FishRules.EarningWay way)
    {
        // Stand and stretch show points with a maximum count. Any kind other than the three
        // matched, including an unknown one, falls through to the meet text.
        return way.Kind switch
        {
            "stand" => (WinL10n.Get("fish.howToWalkStand"), WinL10n.Format("fish.howToValTimes", way.Points, way.MaxCount)),
            "stretch" => (WinL10n.Get("fish.howToStretch"), WinL10n.Format("fish.howToValSets", way.Points, way.MaxCount)),
            "drinkGoal" => (WinL10n.Get("fish.howToDrink"), WinL10n.Format("fish.howToValOnce", way.Points)),
            _ => (WinL10n.Get("fish.howToMeet"), WinL10n.Format("fish.howToValOnce", way.Points))
        };
    }

    private static TextBlock MakeText(string text, double size, FontWeight weight, Brush fg) =>
        new()
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            Foreground = fg,
            FontFamily = Font,
            VerticalAlignment = VerticalAlignment.Center
        };

    /// <summary>
    /// Keeps the radius at half the smaller side, so a 24 × 80 border gets 12. Zero-size layouts
    /// keep the current radius, and changes of 0.25 or less are not reassigned.
    /// </summary>
    private static Border MakeCapsule(Border border, double initialRadius)
    {
        border.CornerRadius = new CornerRadius(initialRadius);
        border.SizeChanged += (_, _) =>
        {
            if (border.ActualHeight > 0 && border.ActualWidth > 0)
            {
                double expected = Math.Min(border.ActualHeight, border.ActualWidth) * 0.5;
                if (Math.Abs(border.CornerRadius.TopLeft - expected) > 0.25)
                    border.CornerRadius = new CornerRadius(expected);
            }
        };
        return border;
    }

    private static Brush Hex(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the brush read-only, which is what allows the static brushes above to be
        // shared.
        brush.Freeze();
        return brush;
    }
}
