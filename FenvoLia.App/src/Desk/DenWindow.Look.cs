/*
 * Holds the den's shared styling and the builders that every DenWindow part uses to make its
 * controls. The palette is a set of static brushes, frozen once and reused by every window
 * instance. Text sets the den font and falls back to Ink when no colour is given. PillButton,
 * MiniRoundButton and ShelfCard wrap a styled Border in the store's BareButton, so all tiles click
 * the same way. PillButton also adds a press-squish scale animation, and Capsule keeps a border
 * rounded as its size changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using FenvoLia.App.Platform;
using FenvoLia.Core.Desk;

namespace FenvoLia.App.Desk;

/// <summary>
/// The den's shared look: the palette, the font and the small builders every DenWindow part uses.
/// </summary>
internal sealed partial class DenWindow
{
    /// <summary>
    /// Each palette entry is built through Hex, so it is an opaque, frozen brush. A frozen brush is
    /// immutable and can be shared across threads and windows without copying.
    /// </summary>
    private static readonly Brush Calm = Hex(255, 244, 224);
    private static readonly Brush Stage = Hex(221, 205, 193);
    private static readonly Brush StageNote = Hex(234, 218, 196);
    private static readonly Brush PillFill = Hex(241, 226, 202);
    private static readonly Brush Hairline = Hex(230, 214, 190);
    private static readonly Brush StretchPink = Hex(255, 201, 211);
    private static readonly Brush WaterBlue = Hex(180, 224, 247);
    private static readonly Brush TodayYellow = Hex(255, 213, 140);
    private static readonly Brush SitPurple = Hex(218, 205, 247);
    private static readonly Brush DoneGreen = Hex(198, 236, 197);
    private static readonly Brush Ink = Hex(28, 23, 20);
    private static readonly Brush Ink2 = Hex(92, 74, 58);
    private static readonly Brush Cocoa = Hex(110, 79, 56);
    private static readonly Brush OnInk = Hex(255, 244, 224);
    /// <summary>
    /// This one skips Hex because it needs an alpha channel, and Hex only builds opaque colours.
    /// </summary>
    private static readonly Brush MutedTag = Frozen(new SolidColorBrush(Color.FromArgb(0x24, 28, 23, 20)));
    /// <summary>
    /// One family list is used for every den text, so the first installed font in it wins.
    /// </summary>
    private static readonly FontFamily Font = new("Microsoft YaHei UI, Segoe UI");

    /// <summary>
    /// Builds an opaque colour from three bytes and returns it already frozen.
    /// </summary>
    private static Brush Hex(byte r, byte g, byte b) => Frozen(new SolidColorBrush(Color.FromRgb(r, g, b)));

    /// <summary>
    /// Freeze is called before the brush is handed out. After that, any attempt to change its
    /// colour throws, so the shared palette cannot be altered by a caller.
    /// </summary>
    private static Brush Frozen(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Every label gets the den font; a null foreground falls back to Ink.
    /// </summary>
    private static TextBlock Text(string t, double size, FontWeight weight, Brush? fg = null) =>
        new() { Text = t, FontSize = size, FontWeight = weight, Foreground = fg ?? Ink, FontFamily = Font };

    /// <summary>The store's chromeless button, which the den's tiles share.</summary>
    private static Button BareButton(UIElement content, string name, Action click) => ProStoreWindow.BareButton(content, name, click);

    /// <summary>A rounded pill with centred text; the label is returned too so callers can relabel it.</summary>
    private static (Button Button, TextBlock Label) PillButton(string label, Brush bg, Brush fg, Action click, double height = 36)
    {
        // The label is centred inside the pill so it stays in the middle when the button stretches
        // wider than the text.
        var text = Text(label, 13, FontWeights.Bold, fg);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
        // Setting the corner radius to half the height makes the ends semicircular; for the
        // default height of 36, the radius is 18.
        var pill = new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(height / 2),
            Padding = new Thickness(14, 0, 14, 0),
            Height = height,
            Child = text,
        };
        // The label text doubles as the button's name passed to BareButton.
        var button = BareButton(pill, label, click);
        // Stretch makes the pill border fill the button's width instead of shrinking to fit the
        // text.
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Each button gets its own scale transform, with its origin at the centre so a press
        // shrinks it toward its middle.
        var squish = new ScaleTransform(1, 1);
        button.RenderTransformOrigin = new Point(0.5, 0.5);
        button.RenderTransform = squish;
        // Preview events fire even though the button handles the mouse-down itself. Releasing the
        // button or leaving it restores full size; without the MouseLeave handler, dragging off
        // while pressed would leave the pill stuck at 0.95.
        button.PreviewMouseLeftButtonDown += (_, _) => AnimatePillScale(squish, 0.95);
        button.PreviewMouseLeftButtonUp += (_, _) => AnimatePillScale(squish, 1.0);
        button.MouseLeave += (_, _) => AnimatePillScale(squish, 1.0);
        // The label is returned alongside the button so callers can change its text later without
        // rebuilding it.
        return (button, text);
    }

    /// <summary>A 26 px round button holding one glyph, as used by the steppers.</summary>
    private static Button MiniRoundButton(string glyph, Action click, Brush bg, Brush fg)
    {
        var text = Text(glyph, 14, FontWeights.Bold, fg);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
        // A 26 px square with a radius of 13 renders as a circle.
        var round = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = bg, Child = text };
        return BareButton(round, glyph, click);
    }

    /// <summary>Keeps the border's corners at half its height, so it stays a capsule at any size.</summary>
    private static Border Capsule(Border border, double initialRadius = 14)
    {
        // The initial radius applies until the first layout pass reports a real size.
        border.CornerRadius = new CornerRadius(initialRadius);
        border.SizeChanged += (_, _) =>
        {
            // Nothing is done until the border has been measured; a zero size would produce a
            // radius of 0.
            if (border.ActualHeight <= 0 || border.ActualWidth <= 0) return;
            // Half of the smaller side, so a 60×20 border gets a radius of 10 and a 20×20 one
            // becomes a circle.
            var expected = Math.Min(border.ActualHeight, border.ActualWidth) * 0.5;
            // The radius is reassigned only when it differs by more than a quarter pixel, so small
            // size changes do not set a new value on every SizeChanged.
            if (Math.Abs(border.CornerRadius.TopLeft - expected) > 0.25)
                border.CornerRadius = new CornerRadius(expected);
        };
        return border;
    }

    /// <summary>Eases both axes of the scale to the target; jumps there when system animations are off.</summary>
    private static void AnimatePillScale(ScaleTransform scale, double to)
    {
        // When client-area animations are off, any running animation is cleared first. Clearing it
        // lets the directly set value show; a live animation would otherwise keep overriding it.
        if (!SystemParameters.ClientAreaAnimation)
        {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            scale.ScaleX = to;
            scale.ScaleY = to;
            return;
        }
        // A 140 ms cubic ease-out starts from the current animated value. The same animation is
        // used for both axes, so the X and Y scales stay in step.
        var anim = new DoubleAnimation(to, TimeSpan.FromMilliseconds(140))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    /// <summary>
    /// One shelf tile: the art on paper (dimmed while locked, or a glyph when there is no art), a
    /// fish price or a badge in its corner, then the name and the status line.
    /// </summary>
    private static UIElement ShelfCard(string title, string sub, bool active, bool unlocked, string? badge,
        ImageSource? image, DenResponsiveMetrics m, Action click,
        string? emptyGlyph = null, int? priceFish = null, string? priceSuffix = null)
    {
        // The art is 6 px narrower than the tile, matching the tile border's 3 px padding on each
        // side.
        var art = new Grid { Width = m.TileWidth - 6, Height = m.TileArtHeight, Background = Brushes.Transparent };
        if (image is not null)
        {
            // Locked items are drawn at 0.55 opacity.
            var img = new Image { Source = image, Stretch = Stretch.Uniform, Margin = new Thickness(10), Opacity = unlocked ? 1 : 0.55 };
            // High-quality scaling smooths the downscale that Uniform stretch applies to large
            // art.
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            art.Children.Add(img);
        }
        else if (emptyGlyph is not null)
        {
            // The glyph is used only when there is no image. If neither is given, the paper is
            // left empty.
            var glyph = Text(emptyGlyph, 30, FontWeights.Heavy, Ink2);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            art.Children.Add(glyph);
        }

        // The badge and price sit together in the top-right corner of the art.
        var corner = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8),
        };
        if (badge is not null)
        {
            // The badge is a capsule, dark with light text when the item is active and a muted
            // tint otherwise.
            corner.Children.Add(Capsule(new Border
            {
                Background = active ? Cocoa : MutedTag,
                Padding = new Thickness(8, 3, 8, 3),
                Child = Text(badge, 10.5, FontWeights.Bold, active ? OnInk : Ink2),
            }, 10));
        }
        // The price pill gets a 6 px left gap only when a badge sits before it.
        if (priceFish is int price)
        {
            var pricePill = FishPriceUi.BuildPriceBadge(price, null, priceSuffix, true, true);
            pricePill.Margin = new Thickness(badge is null ? 0 : 6, 0, 0, 0);
            corner.Children.Add(pricePill);
        }
        art.Children.Add(corner);

        // The art sits on a paper background with 17 px corners. The clip makes the image and
        // corner items follow the rounded shape.
        var artShell = new Border
        {
            Width = m.TileWidth - 6,
            Height = m.TileArtHeight,
            Background = CreatePaperBrush(),
            CornerRadius = new CornerRadius(17),
            Child = art,
        };
        TrayIconRenderer.ApplyRoundedClip(artShell, 17);
        // The active tile shows a Cocoa ring through the 3 px padding; inactive tiles show no
        // ring.
        var tile = new Border
        {
            Background = active ? Cocoa : Brushes.Transparent,
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(3),
            Child = artShell,
        };

        // The right and bottom margins space this tile from its neighbours.
        var stack = new StackPanel { Width = m.TileWidth, Margin = new Thickness(0, 0, 14, 14) };
        stack.Children.Add(tile);
        var name = Text(title, 13.5, FontWeights.Bold, Ink);
        name.Margin = new Thickness(2, 6, 2, 0);
        // A long name is cut with an ellipsis to keep one line, while the status line below wraps.
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(name);
        var subLabel = Text(sub, 11.5, FontWeights.Normal, Ink2);
        subLabel.Margin = new Thickness(2, 2, 2, 0);
        subLabel.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(subLabel);
        // The whole stack, art and text, is one button named after the title.
        return BareButton(stack, title, click);
    }
}
