/*
 * Plays short animations over a word on screen in a borderless, topmost, click-through window. A
 * start call cancels any running effect and bumps a generation counter. It then captures the
 * word's screen pixels plus a background colour, sizes the window around the word, and adds a
 * cover rectangle and a moving copy of the word. If the capture is skipped or fails, a soft shadow
 * ellipse moves instead. A 16 ms dispatcher timer samples a physics model each tick until it
 * reports done, and then calls Cancel. Queued starts and ticks stop as soon as the generation has
 * moved on.
 */
using FenvoLia.App.Desk;
using FenvoLia.Core.Motion;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Brushes = System.Windows.Media.Brushes;

namespace FenvoLia.App.Desk;

/// <summary>
/// 短命透明覆盖窗：截取屏幕上的词条并叠画掉落/拍击动画。
/// </summary>
internal sealed class WebPlayOverlay : IDisposable
{
    /// <summary>
    /// Win32 constants for SetWindowDisplayAffinity and the extended window style, applied once in
    /// EnsureWindow.
    /// </summary>
    private const uint WdaExcludeFromCapture = 0x0000_0011;
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    /// <summary>
    /// The window and canvas are created lazily by the first effect, reused by every later one, and
    /// released only in Dispose.
    /// </summary>
    private Window? _win;
    private Canvas? _canvas;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Generation counter that Cancel and each start increment. Deferred starts and timer ticks
    /// capture it and quit when it no longer matches, so a stale effect never draws over a newer
    /// one.
    /// </summary>
    private int _effectGen;
    private bool _disposed;

    /// <summary>
    /// True from the moment an effect's timer is created until Cancel clears it, including when a
    /// finished effect cancels itself.
    /// </summary>
    public bool IsAnimating => _timer != null;

    /// <summary>A word shot: the word's rect, which way it flies, how far it drops, when it comes back, how many swats.</summary>
    public readonly record struct WordShot(double Scale, WebElementRect Word, double DirectionX, double DropDistance, double RestoreDelay, int SwatCount);

    /// <summary>Starts the effect <paramref name="item"/> names on the shot's word; false once disposed.</summary>
    public bool TryApplyItem(TtsCueItem item, WordShot shot)
    {
        if (_disposed) return false;
        // Any item other than WordSwat, WordPushFall included, runs the drop effect. SwatCount is
        // used only by the swat and DropDistance/RestoreDelay only by the drop.
        if (item == TtsCueItem.WordSwat) StartWordSwat(shot.Scale, shot.Word, shot.DirectionX, shot.SwatCount);
        else StartWordDrop(shot.Scale, shot.Word, shot.DirectionX, shot.DropDistance, shot.RestoreDelay);
        return true;
    }

    public bool Cancel()
    {
        // Bumping the generation here makes any queued start or running tick handler see itself as
        // stale.
        _effectGen++;
        // Captured before hiding so the caller learns whether an effect was on screen; the
        // starters use this to decide whether to defer.
        var wasVisible = _win != null && _win.Visibility == Visibility.Visible;
        _timer?.Stop();
        _timer = null;
        _canvas?.Children.Clear();
        if (_win != null) _win.Visibility = Visibility.Hidden;
        return wasVisible;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Cancel();
        // Close exceptions are swallowed so Dispose always finishes and leaves the fields null.
        try { _win?.Close(); } catch { }
        _win = null;
        _canvas = null;
    }

    /// <summary>截取目标词条后播放掉落弹跳并归位。</summary>
    public void StartWordDrop(
        double scale,
        WebElementRect wordDip,
        double directionX,
        double bounceDropY,
        double restoreDelay)
    {
        if (_disposed) return;
        // Cancel already increments the generation, and the pre-increment here gives this call its
        // own value, so a deferred start queued earlier fails its check.
        var hadActive = Cancel();
        var gen = ++_effectGen;
        // When an effect was visible, the new start is queued at Render priority, so the cleared
        // and hidden frame gets a render pass before the screen is captured again.
        if (hadActive && _win != null)
            _win.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => StartWordDropCore(gen, scale, wordDip, bounceDropY, directionX, restoreDelay)));
        else
            StartWordDropCore(gen, scale, wordDip, bounceDropY, directionX, restoreDelay);
    }

    /// <summary>噼啪拍：一次词面截取后进行 1–3 段快速拍击并归位。</summary>
    public void StartWordSwat(
        double scale,
        WebElementRect wordDip,
        double directionX,
        int swatCount)
    {
        if (_disposed) return;
        var hadActive = Cancel();
        var gen = ++_effectGen;
        if (hadActive && _win != null)
            _win.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => StartWordSwatCore(gen, scale, wordDip, swatCount, directionX)));
        else
            StartWordSwatCore(gen, scale, wordDip, swatCount, directionX);
    }

    private void StartWordDropCore(
        int gen,
        double scale,
        WebElementRect wordDip,
        double bounceDropY,
        double directionX,
        double restoreDelay)
    {
        // The check is repeated because this may run later from the dispatcher queue, after
        // Dispose or another start.
        if (_disposed || _effectGen != gen) return;
        var (slice, cover) = CaptureWordSlice(scale, wordDip);
        // The scene leaves room around the word for the fall. For example, a word at (100, 50)
        // sized 60×20 with a 120 drop gives scene (20, 26) sized max(220, 300)=300 by max(260,
        // 380)=380. The word then sits at (80, 24) inside it.
        const double extraDrop = 260.0;
        var sceneLeft = wordDip.Left - 80;
        var sceneTop = wordDip.Top - 24;
        var sceneW = Math.Max(220, wordDip.Width + 240);
        var sceneH = Math.Max(260, bounceDropY + extraDrop);
        EnsureWindow(sceneLeft, sceneTop, sceneW, sceneH);
        if (_canvas == null || _win == null) return;

        // Convert the word's screen DIP position into canvas coordinates relative to the window's
        // top-left.
        var baseLeft = wordDip.Left - sceneLeft;
        var baseTop = wordDip.Top - sceneTop;
        Rectangle? coverRect = null;
        var translate = new TranslateTransform();
        // The rotation pivots on the word's centre in element-local space, and the translation is
        // applied after it, so the word spins in place while it moves.
        var rotate = new RotateTransform(0, wordDip.Width * 0.5, wordDip.Height * 0.5);
        var tg = new TransformGroup();
        tg.Children.Add(rotate);
        tg.Children.Add(translate);
        UIElement movingEl;

        if (slice != null)
        {
            // The opaque cover stays at the word's original spot to hide the real text underneath
            // while the captured copy moves away.
            coverRect = new Rectangle
            {
                Width = wordDip.Width,
                Height = wordDip.Height,
                Fill = new SolidColorBrush(cover)
            };
            Canvas.SetLeft(coverRect, baseLeft);
            Canvas.SetTop(coverRect, baseTop);
            _canvas.Children.Add(coverRect);

            var img = new System.Windows.Controls.Image
            {
                Source = slice,
                Width = wordDip.Width,
                Height = wordDip.Height,
                Stretch = Stretch.Fill,
                RenderTransform = tg
            };
            Canvas.SetLeft(img, baseLeft);
            Canvas.SetTop(img, baseTop);
            movingEl = img;
        }
        else
        {
            // Fallback when no slice exists: a faint radial shadow, centred vertically on the
            // word, moves instead.
            var blob = new Ellipse
            {
                Width = Math.Max(24, wordDip.Width * 0.72),
                Height = Math.Max(8, wordDip.Height * 0.45),
                Fill = new RadialGradientBrush(Color.FromArgb(64, 0, 0, 0), Color.FromArgb(0, 0, 0, 0)),
                RenderTransform = tg
            };
            Canvas.SetLeft(blob, baseLeft);
            Canvas.SetTop(blob, baseTop + wordDip.Height * 0.5);
            movingEl = blob;
        }

        _canvas.Children.Add(movingEl);
        _win.Visibility = Visibility.Visible;

        var startUtc = DateTime.UtcNow;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _timer.Tick += (_, _) =>
        {
            // A newer effect or a Cancel has changed the generation, so this tick stops its timer
            // instead of touching elements.
            if (_effectGen != gen) { _timer?.Stop(); return; }
            var t = (DateTime.UtcNow - startUtc).TotalSeconds;
            // Time is measured from the wall clock rather than counted in ticks, so a late or
            // skipped timer tick does not slow the animation.
            var s = WebWordDropPhysics.Sample(t, directionX, bounceDropY, restoreDelay);
            translate.X = s.OffsetX;
            translate.Y = s.OffsetY;
            rotate.Angle = s.AngleDegrees;
            movingEl.Opacity = s.Opacity;
            if (coverRect != null) coverRect.Opacity = s.CoverOpacity;
            // When the model reports done, Cancel stops the timer, clears the canvas and hides the
            // window.
            if (s.IsDone) Cancel();
        };
        _timer.Start();
    }

    private void StartWordSwatCore(
        int gen,
        double scale,
        WebElementRect wordDip,
        int swatCount,
        double directionX)
    {
        if (_disposed || _effectGen != gen) return;
        var (slice, cover) = CaptureWordSlice(scale, wordDip);
        // The swat scene is smaller than the drop's because the word only jolts: a 60×20 word gets
        // a max(140, 140)=140 by max(100, 80)=100 window, offset 40 left and 30 up.
        var sceneLeft = wordDip.Left - 40;
        var sceneTop = wordDip.Top - 30;
        var sceneW = Math.Max(140, wordDip.Width + 80);
        var sceneH = Math.Max(100, wordDip.Height + 60);
        EnsureWindow(sceneLeft, sceneTop, sceneW, sceneH);
        if (_canvas == null || _win == null) return;

        var baseLeft = wordDip.Left - sceneLeft;
        var baseTop = wordDip.Top - sceneTop;
        var translate = new TranslateTransform();
        var rotate = new RotateTransform(0, wordDip.Width * 0.5, wordDip.Height * 0.5);
        var tg = new TransformGroup();
        tg.Children.Add(rotate);
        tg.Children.Add(translate);
        if (slice != null)
        {
            var cr = new Rectangle { Width = wordDip.Width, Height = wordDip.Height, Fill = new SolidColorBrush(cover) };
            Canvas.SetLeft(cr, baseLeft);
            Canvas.SetTop(cr, baseTop);
            _canvas.Children.Add(cr);
            var img = new System.Windows.Controls.Image
            {
                Source = slice,
                Width = wordDip.Width,
                Height = wordDip.Height,
                Stretch = Stretch.Fill,
                RenderTransform = tg
            };
            Canvas.SetLeft(img, baseLeft);
            Canvas.SetTop(img, baseTop);
            _canvas.Children.Add(img);
        }
        else
        {
            var blob = new Ellipse
            {
                Width = Math.Max(26, wordDip.Width * 0.8),
                Height = Math.Max(8, wordDip.Height * 0.42),
                Fill = new RadialGradientBrush(Color.FromArgb(64, 0, 0, 0), Color.FromArgb(0, 0, 0, 0)),
                RenderTransform = tg
            };
            Canvas.SetLeft(blob, baseLeft);
            Canvas.SetTop(blob, baseTop + wordDip.Height * 0.6);
            _canvas.Children.Add(blob);
        }
        _win.Visibility = Visibility.Visible;
        // The hit count is clamped to 1–3, and only multi-hit swats have a 0.34 s spacing between
        // hits.
        var hits = Math.Clamp(swatCount, 1, 3);
        var hitGap = hits > 1 ? 0.34 : 0;
        var startUtc = DateTime.UtcNow;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _timer.Tick += (_, _) =>
        {
            if (_effectGen != gen) { _timer?.Stop(); return; }
            var elapsed = (DateTime.UtcNow - startUtc).TotalSeconds;
            // The current hit comes from elapsed time divided by the gap and is capped at the last
            // hit. With 3 hits at 0.5 s, hit 1 runs with local time 0.16 and lift 0.86. At 0.8 s,
            // hit 2 runs with local time 0.12 and lift 1.0.
            var hitIndex = hits > 1 ? Math.Min(hits - 1, (int)(elapsed / Math.Max(0.24, hitGap))) : 0;
            var localElapsed = elapsed - hitIndex * hitGap;
            // Each later hit strikes harder, starting at 0.72 and capped at 1.0.
            var lift = Math.Min(1.0, 0.72 + hitIndex * 0.14);
            var sample = WebWordSwatPhysics.Sample(localElapsed, directionX, lift);
            translate.X = sample.OffsetX;
            translate.Y = sample.OffsetY;
            // The tilt is clamped to ±8 degrees whatever the model returns.
            rotate.Angle = Math.Clamp(sample.AngleDegrees, -8, 8);
            // Only the last hit's completion ends the effect; earlier hits simply hand over when
            // the next gap starts.
            if (hitIndex == hits - 1 && sample.IsDone) Cancel();
        };
        _timer.Start();
    }

    private void EnsureWindow(double left, double top, double width, double height)
    {
        if (_win == null)
        {
            _canvas = new Canvas { Background = Brushes.Transparent, IsHitTestVisible = false };
            _win = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                IsHitTestVisible = false,
                Content = _canvas
            };
            // The extended styles can only be set once a native handle exists. The transparent
            // style lets clicks pass through, the tool-window style keeps the window out of
            // Alt+Tab, and the display affinity keeps the overlay out of screen captures.
            _win.SourceInitialized += (_, _) =>
            {
                var h = new WindowInteropHelper(_win).Handle;
                var ex = GetWindowLong(h, GwlExStyle);
                SetWindowLong(h, GwlExStyle, ex | WsExTransparent | WsExToolWindow);
                SetWindowDisplayAffinity(h, WdaExcludeFromCapture);
            };
            _win.Show();
        }
        // Every effect starts from an empty canvas, and the reused window is moved and resized to
        // the new scene.
        _canvas?.Children.Clear();
        _win.Left = left;
        _win.Top = top;
        _win.Width = width;
        _win.Height = height;
    }

    /// <summary>截取词条 DIP 矩形 → 纹理 + 页底色。</summary>
    private static (BitmapSource? Slice, Color Cover) CaptureWordSlice(
        double scale, WebElementRect wordDip)
    {
        // Words outside 8×6 to 640×320 DIP are not captured, and callers then draw the shadow
        // ellipse instead.
        if (wordDip.Width < 8 || wordDip.Height < 6 || wordDip.Width > 640 || wordDip.Height > 320)
            return (null, Colors.Transparent);
        // DIPs are converted to physical screen pixels: at scale 1.5, a 60×20 word at (100, 50)
        // becomes a 90×30 capture from pixel (150, 75).
        var px = (int)Math.Round(wordDip.Left * scale);
        var py = (int)Math.Round(wordDip.Top * scale);
        var pw = Math.Clamp((int)Math.Round(wordDip.Width * scale), 8, 1024);
        var ph = Math.Clamp((int)Math.Round(wordDip.Height * scale), 6, 512);
        try
        {
            using var bmp = new System.Drawing.Bitmap(
                pw, ph, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
                g.CopyFromScreen(px, py, 0, 0, new System.Drawing.Size(pw, ph));

            // 擦除区用截图左上角像素近似页底色。
            var c0 = bmp.GetPixel(0, 0);
            // Alpha is forced to 255 so the cover rectangle fully hides the word behind it.
            var cover = Color.FromArgb(255, c0.R, c0.G, c0.B);

            // The premultiplied ARGB layout in memory matches WPF's Pbgra32, so the locked bits
            // can be passed straight to BitmapSource.Create.
            var data = bmp.LockBits(
                new System.Drawing.Rectangle(0, 0, pw, ph),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                // A DPI of 96 × scale makes WPF size the bitmap back to the word's DIP size, for
                // example 90 px at 144 dpi gives 60 DIP.
                var src = BitmapSource.Create(pw, ph, 96 * scale, 96 * scale,
                    System.Windows.Media.PixelFormats.Pbgra32, null,
                    data.Scan0, data.Stride * ph, data.Stride);
                // The source is frozen so it is immutable and can be shared by WPF rendering.
                src.Freeze();
                return (src, cover);
            }
            finally
            {
                // The lock is released whether creation succeeds or throws.
                bmp.UnlockBits(data);
            }
        }
        catch
        {
            // Any capture failure is treated like an out-of-range word.
            return (null, Colors.Transparent);
        }
    }
}

/// <summary>The word effects a web play cues on the overlay.</summary>
internal enum TtsCueItem
{
    /// <summary>
    /// Cues the drop: the word falls, bounces and is later restored.
    /// </summary>
    WordPushFall,
    /// <summary>
    /// Cues the swat: one to three quick hits before the word settles back.
    /// </summary>
    WordSwat,
}
