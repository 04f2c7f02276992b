/*
 * Builds a WPF card for a staged interaction around a vase prop: paying one fish knocks the vase
 * over, the vase then dodges the cursor until a policy advances the stage, and finally cat grass
 * appears with a claim button. The persisted stage in `DesktopPreferences` is written as soon as
 * an action happens. A separate `_visualStage` catches up only when the matching animation reaches
 * that point. Async animation sequences are tied to a generation counter and a cancellation
 * source. Starting a new sequence, hiding the card or unloading it makes older sequences stop at
 * their next await. A separate static hook adds idle and hover tilting to a vase image on another
 * card.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using FenvoLia.App.Platform;
using FenvoLia.Core;
using FenvoLia.Core.Desk;
using FenvoLia.Core.L10n;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Application = System.Windows.Application;
using Path = System.Windows.Shapes.Path;


namespace FenvoLia.App.Desk
{
    /// <summary>
    /// Holds the shared palette, the reduced-motion check, the shelf tilt hook and the factory for
    /// the interactive panel. Mutable per-card state lives only in `InteractivePanelController`
    /// instances.
    /// </summary>
    internal static class LilyEasterEggUi
    {
        /// <summary>
        /// Every brush is frozen once at type initialisation, so all cards can share it without
        /// per-instance copies or change tracking.
        /// </summary>
        private static readonly Brush Stage = Hex(0xDD, 0xCD, 0xC1);
        private static readonly Brush TodayYellow = Hex(0xFF, 0xD5, 0x8C);
        private static readonly Brush DoneGreen = Hex(0xA8, 0xE0, 0xC0);
        private static readonly Brush Calm = Hex(0xFF, 0xF4, 0xE0);
        private static readonly Brush Ink = Hex(0x1C, 0x17, 0x14);
        private static readonly Brush Ink2 = Hex(0x5C, 0x4A, 0x3A);
        private static readonly Brush Cocoa = Hex(0x6E, 0x4F, 0x38);
        private static readonly Brush OnInk = Hex(0xFF, 0xF4, 0xE0);
        /// <summary>
        /// Alpha 0x20 is 32 of 255, laid over the `Stage` colour behind the badge.
        /// </summary>
        private static readonly Brush MutedTagBg = FreezeBrush(Color.FromArgb(0x20, 0x1C, 0x17, 0x14)); // ink 12% on stage
        /// <summary>
        /// WPF tries the families in order, so Segoe UI is used only where Microsoft YaHei UI is
        /// not installed.
        /// </summary>
        private static readonly FontFamily Font = new FontFamily("Microsoft YaHei UI, Segoe UI");

        /// <summary>
        /// Shorthand for an opaque, frozen solid brush built from RGB bytes.
        /// </summary>
        private static Brush Hex(byte r, byte g, byte b)
            => FreezeBrush(Color.FromRgb(r, g, b));

        /// <summary>
        /// Freezing makes the brush immutable, which is what lets the static fields be shared by
        /// every card.
        /// </summary>
        private static Brush FreezeBrush(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Read live on each access, so turning Windows client-area animation off mid-session takes
        /// effect at the next check rather than only at startup.
        /// </summary>
        internal static bool ReduceMotion => !SystemParameters.ClientAreaAnimation;

        /// <summary>
        /// The stage is checked once, at attach time. A card attached before the Claimed stage
        /// keeps tilting until it is rebuilt. Nothing is wired at all when motion is reduced at
        /// attach time, although `AnimateAngle` also re-checks it on every tilt.
        /// </summary>
        internal static void AttachShelfTiltHook(FrameworkElement hostCard, Image vaseImage, LilyEasterEggStage stage)
        {
            if (stage == LilyEasterEggStage.Claimed || ReduceMotion)
                return;

            // Assigning this replaces any `RenderTransform` the image already had, so callers
            // should not rely on one they set earlier.
            var rotate = new RotateTransform(0);
            // Pivot near the vase base (bottom edge of the ceramic)
            vaseImage.RenderTransformOrigin = new Point(0.5, 1.0);
            vaseImage.RenderTransform = rotate;

            // Goes to `angle` by 180 ms, then eases back to 0 by 520 ms. `BeginAnimation` replaces
            // a running animation, so a quick re-hover restarts the wobble from the current angle.
            // Negative values turn counter-clockwise in WPF, so hover tilts one way and the idle
            // tick the other.
            void AnimateAngle(double angle)
            {
                if (!hostCard.IsVisible || ReduceMotion) return;
                var anim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(520) };
                anim.KeyFrames.Add(new EasingDoubleKeyFrame(angle, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180)), new CubicEase { EasingMode = EasingMode.EaseOut }));
                anim.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520)), new CubicEase { EasingMode = EasingMode.EaseOut }));
                rotate.BeginAnimation(RotateTransform.AngleProperty, anim);
            }

            // A local captured by all the closures below; it is the only hover state and exists
            // once per attached card.
            bool hovered = false;
            hostCard.MouseEnter += (_, _) =>
            {
                hovered = true;
                AnimateAngle(-3.2);
            };
            // Leaving only clears the flag and lets the running wobble finish on its own.
            hostCard.MouseLeave += (_, _) => hovered = false;

            // One timer per attached card. It is not started here; `SyncTiltLifecycle` starts it
            // once the card is both loaded and visible.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            timer.Tick += (_, _) =>
            {
                // The timer stops itself when the card is hidden, and the `IsVisibleChanged`
                // handler restarts it when the card comes back.
                if (!hostCard.IsVisible) { timer.Stop(); return; }
                // The idle tilt is skipped while the pointer is over the card, so it cannot
                // override the hover tilt mid-animation.
                if (!hovered) AnimateAngle(3.2);
            };

            // Starts the timer only when the card is both loaded and visible. Otherwise it clears
            // the hover flag and returns the vase to upright.
            void SyncTiltLifecycle()
            {
                if (hostCard.IsLoaded && hostCard.IsVisible)
                {
                    if (!timer.IsEnabled) timer.Start();
                }
                else
                {
                    hovered = false;
                    timer.Stop();
                    // Passing null removes the animation clock. Without that, the animated value
                    // would keep masking the local `Angle = 0` set on the next line.
                    rotate.BeginAnimation(RotateTransform.AngleProperty, null);
                    rotate.Angle = 0;
                }
            }

            hostCard.Loaded += (_, _) => SyncTiltLifecycle();
            hostCard.IsVisibleChanged += (_, _) => SyncTiltLifecycle();
            // Does the same reset as the hidden branch, so an unloaded card leaves no running
            // timer holding the closures.
            hostCard.Unloaded += (_, _) =>
            {
                hovered = false;
                timer.Stop();
                rotate.BeginAnimation(RotateTransform.AngleProperty, null);
                rotate.Angle = 0;
            };
        }

        // MARK: - UI Construction

        internal static FrameworkElement BuildInteractivePanel(
            DesktopPreferences prefs, string prefsPath,
            string petName, string visitorName, int realFishBalance, bool catGrassPlaced, bool canPlaceCatGrass,
            Brush paperBrush,
            Action<string> onPreviewLine,
            Action onStagePersisted,
            Func<bool> onClaimCatGrass,
            Action onPlaceCatGrass)
        {
            // Only the event handlers the controller subscribes on its own elements keep it
            // reachable. Callers receive just the root element.
            var controller = new InteractivePanelController(prefs, prefsPath, petName, visitorName, realFishBalance, catGrassPlaced, canPlaceCatGrass, paperBrush, onPreviewLine, onStagePersisted, onClaimCatGrass, onPlaceCatGrass);
            return controller.Root;
        }

        /// <summary>
        /// Owns one card's UI and the whole interaction sequence. All of its members run on the UI
        /// thread, because they touch WPF elements and `DispatcherTimer`s directly, and the async
        /// beats resume on the dispatcher context.
        /// </summary>
        private sealed class InteractivePanelController
        {
            private const double StageW = 176;
            private const double StageH = 112;
            private const double VaseW = 56;
            private const double VaseH = 64;
            private const double GrassW = 64;
            private const double GrassH = 64;

            /// <summary>
            /// The outer yellow card border. Its visibility and load events drive the abort and
            /// resync logic.
            /// </summary>
            public FrameworkElement Root => _cardBorder;

            /// <summary>
            /// Dodging needs the card alive and visible, and the policy decides the rest from both
            /// the on-screen stage and the persisted stage. During beat 1 these two differ, which
            /// is why both are passed along with the two transition flags.
            /// </summary>
            private bool CanDodgeVase
                => !_disposed && _cardBorder.IsVisible
                   && FenvoLia.Core.Desk.LilyEasterEggPolicy.CanAcceptDodge(_visualStage, _prefs.ParsedLilyEasterEggStage, _isPlayingBeat1, _isTransitioningToBeat3);

            // MARK: - State

            private readonly FenvoLia.Core.Desk.DesktopPreferences _prefs;
            private readonly string _prefsPath;
            private readonly string _petName;
            private readonly string _visitorName;
            private readonly int _realBalance;
            private bool _catGrassPlaced;
            private readonly bool _canPlaceCatGrass;
            private readonly Action<string> _onPreviewLine;
            private readonly Action _onStagePersisted;
            private readonly Func<bool> _onClaimCatGrass;
            private readonly Action _onPlaceCatGrass;

            /// <summary>
            /// The stage the UI is currently drawing. It can trail
            /// `_prefs.ParsedLilyEasterEggStage`: `RunBeat1Async` persists the new stage first and
            /// assigns this only after the fall animation has played.
            /// </summary>
            private FenvoLia.Core.Desk.LilyEasterEggStage _visualStage;
            private bool _isPlayingBeat1;
            private bool _isTransitioningToBeat3;
            private bool _disposed;
            /// <summary>
            /// A temporary delta added to the real balance in the badge: -1 while the fish flies
            /// out during beat 1, then back to 0 for the refund. It is never persisted.
            /// </summary>
            private int _balanceOffset;
            /// <summary>
            /// Bumped by each new animation sequence and by every cancel. An async step continues
            /// only while the generation it captured is still current.
            /// </summary>
            private int _animGeneration;
            /// <summary>
            /// The vase centre in canvas coordinates, with (88, 66) as home. The image's top-left
            /// corner is always the centre minus half its size, giving (60, 34) at home.
            /// </summary>
            private double _vaseCenterX = 88;
            private double _vaseCenterY = 66;
            /// <summary>
            /// Starts at `MinValue` so the first dodge is never throttled.
            /// </summary>
            private DateTime _lastDodgeAt = DateTime.MinValue;
            /// <summary>
            /// Reset each time the anti-stuck timer starts. `HandleNotForSaleTap` measures how many
            /// seconds have passed since then.
            /// </summary>
            private DateTime _beat2EnteredAt = DateTime.UtcNow;
            /// <summary>
            /// Set by any dodge attempt, whether or not the policy lets it through. It stops the
            /// 10-second timer from showing the grab hint.
            /// </summary>
            private bool _hasAttemptedGrab;
            /// <summary>
            /// A tap counter owned by the policy: its previous value is passed in and the returned
            /// value is stored. It is not persisted.
            /// </summary>
            private int _notForSaleTaps;

            /// <summary>
            /// Replaced by each new sequence. The old source is cancelled and disposed first, so at
            /// most one is live at a time.
            /// </summary>
            private CancellationTokenSource? _animCts;
            private DispatcherTimer? _antiStuckTimer;

            /// <summary>
            /// All transforms are created once and reused. Resets clear their animations and local
            /// values rather than swapping in new instances.
            /// </summary>
            private readonly TranslateTransform _cardShakeTransform = new TranslateTransform();
            private readonly RotateTransform _vaseRotate = new RotateTransform(0);
            private readonly TranslateTransform _vaseShift = new TranslateTransform(0, 0);
            private readonly ScaleTransform _grassScale = new ScaleTransform(1, 1);
            private readonly TranslateTransform _grassShift = new TranslateTransform(0, 0);

            // UI Elements
            private readonly Border _cardBorder;
            private readonly Canvas _stageCanvas;
            private readonly Border _balanceHost;
            private readonly Border _priceHost;
            private readonly Image? _vaseImage;
            private readonly Image? _grassImage;
            private readonly Border _flyingFishPill;
            private readonly Border _confiscatedBadge;
            private readonly Border _refundedBadge;
            private readonly TextBlock _bodyText;
            private readonly TextBlock _grabHintText;
            private readonly TextBlock _safetyNoteText;
            private readonly ContentPresenter _actionHost;
            /// <summary>
            /// One entry per petal: where it starts on the canvas, how far it drifts, and how far
            /// it spins in degrees during `LaunchPetals`.
            /// </summary>
            private readonly List<(Path Node, double BaseLeft, double BaseTop, double DxTo, double DyTo, double SpinTo)> _petals
                = new List<(Path, double, double, double, double, double)>();
            private readonly TranslateTransform _buttonShakeTransform = new TranslateTransform();

            // MARK: - Construction

            public InteractivePanelController(
                FenvoLia.Core.Desk.DesktopPreferences prefs,
                string prefsPath,
                string petName,
                string visitorName,
                int realFishBalance,
                bool catGrassPlaced,
                bool canPlaceCatGrass,
                Brush paperBrush,
                Action<string> onPreviewLine,
                Action onStagePersisted,
                Func<bool> onClaimCatGrass,
                Action onPlaceCatGrass)
            {
                _prefs = prefs;
                _prefsPath = prefsPath;
                _petName = petName;
                _visitorName = visitorName;
                _realBalance = realFishBalance;
                _catGrassPlaced = catGrassPlaced;
                _canPlaceCatGrass = canPlaceCatGrass;
                _onPreviewLine = onPreviewLine;
                _onStagePersisted = onStagePersisted;
                _onClaimCatGrass = onClaimCatGrass;
                _onPlaceCatGrass = onPlaceCatGrass;
                _visualStage = prefs.ParsedLilyEasterEggStage;

                // Clipping hides the vase as it falls about 128 px down, and the petals as they
                // drift below the 112 px stage.
                _stageCanvas = new Canvas
                {
                    Width = 176,
                    Height = 112,
                    Background = paperBrush,
                    ClipToBounds = true
                };

                // Clamped at 0, so a negative balance or offset never shows a minus count.
                _balanceHost = new Border { Child = FishPriceUi.BuildPriceBadge(Math.Max(0, _realBalance)) };
                Canvas.SetLeft(_balanceHost, 7);
                Canvas.SetTop(_balanceHost, 7);
                _stageCanvas.Children.Add(_balanceHost);

                // The fixed price of 1 fish. The same value appears in the Initial body text and
                // in the redeem button label.
                _priceHost = new Border { Child = FishPriceUi.BuildPriceBadge(1) };
                Canvas.SetRight(_priceHost, 7);
                Canvas.SetTop(_priceHost, 7);
                _stageCanvas.Children.Add(_priceHost);

                // For example, the first petal starts at (72, 46) and ends at (48, 104), turned
                // -68°. That end point sits just inside the bottom edge before it fades.
                var petalDescs = new[]
                {
                    (cx: 72.0, cy: 46.0, dxTo: -24.0, dyTo: 58.0, spinTo: -68.0, w: 9.0, h: 13.0),
                    (cx: 94.0, cy: 42.0, dxTo: 22.0, dyTo: 64.0, spinTo: 75.0, w: 8.0, h: 12.0),
                    (cx: 84.0, cy: 52.0, dxTo: -10.0, dyTo: 66.0, spinTo: -42.0, w: 7.0, h: 11.0),
                    (cx: 104.0, cy: 50.0, dxTo: 30.0, dyTo: 54.0, spinTo: 96.0, w: 8.0, h: 12.0)
                };
                foreach (var p in petalDescs)
                {
                    // The petals stay collapsed and ignore hit-testing until `LaunchPetals`.
                    // Centring the render origin makes each one spin about its own middle.
                    var node = new Path
                    {
                        Data = Geometry.Parse("M 4.5,0 Q 9.5,3 8.5,8 Q 6.5,12.5 4.5,13 Q 2.5,12.5 0.5,8 Q -0.5,3 4.5,0 Z"),
                        Fill = OnInk,
                        Width = p.w,
                        Height = p.h,
                        Stretch = Stretch.Fill,
                        Visibility = Visibility.Collapsed,
                        IsHitTestVisible = false,
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        RenderTransform = new RotateTransform(0)
                    };
                    Canvas.SetLeft(node, p.cx);
                    Canvas.SetTop(node, p.cy);
                    _stageCanvas.Children.Add(node);
                    _petals.Add((node, p.cx, p.cy, p.dxTo, p.dyTo, p.spinTo));
                }

                // Vase Image
                var vaseBitmap = TrayIconRenderer.LoadPropImage("lily.png");
                if (vaseBitmap != null)
                {
                    // The rotation is applied first about the bottom-centre origin, then the
                    // shift. The fall therefore tips the vase over its base before it slides away.
                    var group = new TransformGroup();
                    group.Children.Add(_vaseRotate);
                    group.Children.Add(_vaseShift);
                    
                    var image = new Image
                    {
                        Source = vaseBitmap,
                        Width = 56,
                        Height = 64,
                        Stretch = Stretch.Uniform,
                        RenderTransformOrigin = new Point(0.5, 1.0),
                        RenderTransform = group,
                        Cursor = Cursors.Hand
                    };
                    _vaseImage = image;
                    RenderOptions.SetBitmapScalingMode(_vaseImage, BitmapScalingMode.HighQuality);
                    // At home this places the 56×64 image at left 60, top 34.
                    Canvas.SetLeft(_vaseImage, _vaseCenterX - 28);
                    Canvas.SetTop(_vaseImage, _vaseCenterY - 32);
                    
                    // Clicking runs the same dodge as a hover. Marking the event handled stops it
                    // bubbling on to the canvas and the card.
                    _vaseImage.MouseLeftButtonDown += (_, e) =>
                    {
                        if (!CanDodgeVase) return;
                        e.Handled = true;
                        // Passing the vase's own centre as the cursor means the candidate ordering
                        // falls back to "furthest from where the vase is now".
                        PerformVaseDodge(new Point(_vaseCenterX, _vaseCenterY));
                    };
                    
                    _stageCanvas.Children.Add(_vaseImage);
                }

                // Catgrass Image
                var grassBitmap = TrayIconRenderer.LoadPropImage("catgrass.png");
                // Loaded the same way as the vase and may also be absent. Its visibility is
                // switched by `SyncStaticUi` according to the stage.
                if (grassBitmap != null)
                {
                    var group = new TransformGroup();
                    group.Children.Add(_grassScale);
                    group.Children.Add(_grassShift);
                    
                    var image = new Image
                    {
                        Source = grassBitmap,
                        Width = 64,
                        Height = 64,
                        Stretch = Stretch.Uniform,
                        RenderTransformOrigin = new Point(0.5, 1.0),
                        RenderTransform = group
                    };
                    _grassImage = image;
                    RenderOptions.SetBitmapScalingMode(_grassImage, BitmapScalingMode.HighQuality);
                    // The grass never moves on the canvas. All of its motion goes through
                    // `_grassShift` and `_grassScale`, which makes a reset only a matter of
                    // clearing those two transforms.
                    Canvas.SetLeft(_grassImage, 56);
                    Canvas.SetTop(_grassImage, 40);
                    _stageCanvas.Children.Add(_grassImage);
                }

                // Animated from the balance side (left 20) to the price side (132) and back to
                // show the payment and the refund. It stays collapsed otherwise.
                _flyingFishPill = new Border
                {
                    Background = FishPriceUi.FishGold,
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(6, 3, 6, 3),
                    Visibility = Visibility.Collapsed,
                    IsHitTestVisible = false,
                    Child = FishPriceUi.BuildFishIconPath(12, 8.5, Ink)
                };
                Canvas.SetLeft(_flyingFishPill, 20);
                Canvas.SetTop(_flyingFishPill, 10);
                _stageCanvas.Children.Add(_flyingFishPill);

                // Dodge listener
                _stageCanvas.MouseMove += OnStageMouseMove;

                // Visual Housing Port
                var port = new Border
                {
                    Width = 176,
                    Height = 112,
                    Background = Stage,
                    CornerRadius = new CornerRadius(14),
                    Margin = new Thickness(0, 0, 14, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = _stageCanvas
                };
                // Clips the stage port to its 14 px rounded corners, so canvas content cannot poke
                // out of the corners.
                TrayIconRenderer.ApplyRoundedClip(port, 14);

                // Headline Wing
                var head = new StackPanel { Orientation = Orientation.Horizontal };
                head.Children.Add(MakeText(WinL10n.Get("den.lilyTitle"), 13.5, FontWeights.Bold, Ink));
                // Its visibility is set by `SyncStaticUi` from the confiscated check on the visual
                // stage.
                _confiscatedBadge = new Border
                {
                    Background = MutedTagBg,
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(7, 2, 7, 2),
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = MakeText(WinL10n.Get("den.lilyBadgeConfiscated"), 10.5, FontWeights.Bold, Ink2)
                };
                head.Children.Add(_confiscatedBadge);
                // Shown only briefly after beat 1 completes, for about 2.2 s.
                _refundedBadge = new Border
                {
                    Background = FishPriceUi.FishGold,
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(7, 2, 7, 2),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Visibility = Visibility.Collapsed,
                    Child = MakeText(WinL10n.Get("den.lilyRefunded"), 10.5, FontWeights.Bold, Ink)
                };
                head.Children.Add(_refundedBadge);

                // Empty at construction; `SyncStaticUi` fills it from the visual stage.
                _bodyText = MakeText("", 12.5, FontWeights.SemiBold, Ink);
                _bodyText.TextWrapping = TextWrapping.Wrap;
                _bodyText.Margin = new Thickness(0, 4, 0, 0);

                // Starts collapsed. The anti-stuck timer or the tap policy can show it, and a
                // dodge attempt or a stage change hides it again.
                _grabHintText = MakeText(WinL10n.Get("den.lilyHintGrab"), 11.5, FontWeights.Normal, Ink2);
                _grabHintText.TextWrapping = TextWrapping.Wrap;
                _grabHintText.Margin = new Thickness(0, 3, 0, 0);
                _grabHintText.Visibility = Visibility.Collapsed;

                _safetyNoteText = MakeText(WinL10n.Get("den.lilySafetyNote"), 11.5, FontWeights.Normal, Ink2);
                _safetyNoteText.TextWrapping = TextWrapping.Wrap;
                _safetyNoteText.Margin = new Thickness(0, 3, 0, 0);

                // The action control is swapped out on every sync. The shake transform sits on the
                // presenter, so it survives the swap.
                _actionHost = new ContentPresenter
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 8, 0, 0),
                    RenderTransform = _buttonShakeTransform
                };

                var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                info.Children.Add(head);
                info.Children.Add(_bodyText);
                info.Children.Add(_grabHintText);
                info.Children.Add(_safetyNoteText);
                info.Children.Add(_actionHost);

                var contentPanel = new DockPanel();
                DockPanel.SetDock(port, Dock.Left);
                contentPanel.Children.Add(port);
                contentPanel.Children.Add(info);

                // The shake moves only this inner wrapper, so the card background and padding stay
                // still while the content jitters.
                var shakeWrapper = new Border { Child = contentPanel, RenderTransform = _cardShakeTransform };

                _cardBorder = new Border
                {
                    Background = TodayYellow,
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(16, 14, 16, 14),
                    Margin = new Thickness(0, 14, 0, 0),
                    Child = shakeWrapper
                };

                // The constructor may run before the card is in a visual tree, so the timer is
                // retried once the card has loaded.
                _cardBorder.Loaded += (_, _) =>
                {
                    if (_cardBorder.IsVisible && !_disposed)
                        StartAntiStuckTimerIfNeeded();
                };
                // Hiding aborts every sequence and snaps the visuals back to rest. Showing
                // re-reads the persisted stage and rebuilds the UI, so the card catches up with
                // any stage change made while it was hidden.
                _cardBorder.IsVisibleChanged += (_, _) =>
                {
                    if (_disposed) return;
                    if (!_cardBorder.IsVisible)
                    {
                        CancelActiveAnimations();
                        ResetTransientVisualsAfterAbort();
                        return;
                    }
                    _visualStage = _prefs.ParsedLilyEasterEggStage;
                    SyncStaticUi();
                    StartAntiStuckTimerIfNeeded();
                };
                // `_disposed` is only ever set, never cleared, so a card that is unloaded and
                // loaded again ignores all interaction.
                _cardBorder.Unloaded += (_, _) =>
                {
                    _disposed = true;
                    CancelActiveAnimations();
                };

                // Draws the current persisted stage right away. If the card is not visible yet,
                // the timer start is a no-op.
                SyncStaticUi();
                StartAntiStuckTimerIfNeeded();
            }

            /// <summary>
            /// Invalidates any running sequence and returns the new generation with its token.
            /// Callers pass both to every `DelayAsync`.
            /// </summary>
            private (int gen, CancellationToken ct) BeginAnimationGeneration()
            {
                _animGeneration++;
                CancelAnimationCts();
                _animCts = new CancellationTokenSource();
                return (_animGeneration, _animCts.Token);
            }

            /// <summary>
            /// A Cancel exception is swallowed, so a failing registered callback cannot stop the
            /// source from being disposed and dropped.
            /// </summary>
            private void CancelAnimationCts()
            {
                if (_animCts == null) return;
                try { _animCts.Cancel(); } catch { }
                _animCts.Dispose();
                _animCts = null;
            }

            /// <summary>
            /// Bumps the generation as well, which also stops `RunButtonShakeAsync`, since that
            /// method watches the generation rather than the token. It resets no visuals; callers
            /// follow up with `ResetTransientVisualsAfterAbort` where that is needed.
            /// </summary>
            private void CancelActiveAnimations()
            {
                _animGeneration++;
                CancelAnimationCts();
                _antiStuckTimer?.Stop();
            }

            /// <summary>
            /// True only while the card is alive and visible, this generation is still the latest
            /// and its token has not been cancelled.
            /// </summary>
            private bool IsAnimationActive(int gen, CancellationToken ct)
                => !_disposed && gen == _animGeneration && !ct.IsCancellationRequested && _cardBorder.IsVisible;

            /// <summary>
            /// Returns false when the wait is cancelled or the sequence has gone stale. Callers
            /// then return immediately without restoring anything, and leave it to whoever
            /// cancelled them to reset the visuals.
            /// </summary>
            private async Task<bool> DelayAsync(int ms, int gen, CancellationToken ct)
            {
                try { await Task.Delay(ms, ct); }
                catch (OperationCanceledException) { return false; }
                return IsAnimationActive(gen, ct);
            }

            // MARK: - State Policy & Resets

            private void ClearGrassAnimations()
            {
                // Each animation has to be removed before the local reset. Otherwise the last held
                // value would keep overriding it.
                _grassShift.BeginAnimation(TranslateTransform.XProperty, null);
                _grassShift.BeginAnimation(TranslateTransform.YProperty, null);
                _grassShift.X = 0; _grassShift.Y = 0;
                _grassScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                _grassScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                _grassScale.ScaleX = 1; _grassScale.ScaleY = 1;
            }

            /// <summary>
            /// Returns every transient visual to rest: fish pill, badges, shakes, petals, vase
            /// position and transforms, grass. It then redraws from the persisted stage, which is
            /// the single source after an abort.
            /// </summary>
            private void ResetTransientVisualsAfterAbort()
            {
                _isPlayingBeat1 = _isTransitioningToBeat3 = false;
                _balanceOffset = 0;
                _flyingFishPill.BeginAnimation(Canvas.LeftProperty, null);
                _flyingFishPill.Visibility = Visibility.Collapsed;
                _refundedBadge.Visibility = Visibility.Collapsed;
                _cardBorder.Background = TodayYellow;
                _cardShakeTransform.X = 0;
                _buttonShakeTransform.X = 0;
                foreach (var p in _petals)
                {
                    p.Node.BeginAnimation(Canvas.LeftProperty, null);
                    p.Node.BeginAnimation(Canvas.TopProperty, null);
                    p.Node.BeginAnimation(UIElement.OpacityProperty, null);
                    p.Node.Visibility = Visibility.Collapsed;
                }

                if (_vaseImage != null)
                {
                    _vaseImage.BeginAnimation(UIElement.OpacityProperty, null);
                    _vaseImage.BeginAnimation(Canvas.LeftProperty, null);
                    _vaseImage.BeginAnimation(Canvas.TopProperty, null);
                    _vaseRotate.BeginAnimation(RotateTransform.AngleProperty, null);
                    _vaseRotate.Angle = 0;
                    _vaseShift.BeginAnimation(TranslateTransform.XProperty, null);
                    _vaseShift.BeginAnimation(TranslateTransform.YProperty, null);
                    _vaseShift.X = 0; _vaseShift.Y = 0;
                    // Restores home, matching the constructor's placement, so the next dodge
                    // measures its candidates from (88, 66).
                    _vaseCenterX = 88; _vaseCenterY = 66;
                    Canvas.SetLeft(_vaseImage, _vaseCenterX - 28);
                    Canvas.SetTop(_vaseImage, _vaseCenterY - 32);
                }
                ClearGrassAnimations();

                // Drops whatever stage the interrupted animation had been showing and trusts what
                // is saved.
                _visualStage = _prefs.ParsedLilyEasterEggStage;
                SyncStaticUi();
            }

            /// <summary>
            /// Rebuilds all stage-dependent UI from `_visualStage`, `_balanceOffset` and the beat
            /// flags. Calling it again with unchanged state gives the same result.
            /// </summary>
            private void SyncStaticUi()
            {
                bool showsGrass = FenvoLia.Core.Desk.LilyEasterEggPolicy.ShowsCatGrassArt(_visualStage);
                bool claimed = FenvoLia.Core.Desk.LilyEasterEggPolicy.IsConfiscated(_visualStage);

                _balanceHost.Child = FishPriceUi.BuildPriceBadge(Math.Max(0, _realBalance + _balanceOffset));
                // The price stays visible during beat 1 even after the stage has been persisted,
                // so the payment animation has a target.
                _priceHost.Visibility = (!claimed || _isPlayingBeat1) ? Visibility.Visible : Visibility.Collapsed;
                _confiscatedBadge.Visibility = claimed ? Visibility.Visible : Visibility.Collapsed;

                // During beat 1 the vase is left alone so its visibility and opacity stay under
                // the control of the fall sequence.
                if (_vaseImage != null && !_isPlayingBeat1)
                {
                    _vaseImage.Visibility = showsGrass ? Visibility.Collapsed : Visibility.Visible;
                    _vaseImage.Opacity = FenvoLia.Core.Desk.LilyEasterEggPolicy.InitialVaseOpacity(_visualStage);
                }
                if (_grassImage != null)
                    _grassImage.Visibility = showsGrass ? Visibility.Visible : Visibility.Collapsed;

                // Stages not listed here, in practice Claimed, fall through to the claimed text.
                _bodyText.Text = _visualStage switch
                {
                    FenvoLia.Core.Desk.LilyEasterEggStage.Initial => WinL10n.Format("den.lilyBodyInitial", 1),
                    FenvoLia.Core.Desk.LilyEasterEggStage.ConfiscatedFirst or FenvoLia.Core.Desk.LilyEasterEggStage.ConfiscatedSecond => WinL10n.Format("den.lilyBodyFirst", _petName),
                    FenvoLia.Core.Desk.LilyEasterEggStage.OfferCatGrass => WinL10n.Format("den.lilyBodySecond", _visitorName),
                    _ => WinL10n.Get("den.lilyBodyClaimed")
                };
                _safetyNoteText.Visibility = showsGrass ? Visibility.Visible : Visibility.Collapsed;

                // This only ever hides the hint, in stages without dodging. Showing it is up to
                // the timer and the tap policy.
                if (!FenvoLia.Core.Desk.LilyEasterEggPolicy.IsDodgeActive(_visualStage))
                    _grabHintText.Visibility = Visibility.Collapsed;

                // A fresh control is built on every sync, so the button's label and `IsEnabled`
                // always match the current flags.
                _actionHost.Content = BuildActionControl();
            }

            /// <summary>
            /// The Claimed stage gets either a one-time place-grass button or a static status pill.
            /// Every other stage gets the primary button, whose label depends on the stage.
            /// </summary>
            private UIElement BuildActionControl()
            {
                if (_visualStage == FenvoLia.Core.Desk.LilyEasterEggStage.Claimed)
                {
                    // Clicking updates local state before calling the callback, then resyncs. That
                    // swaps the button for the status pill, so it cannot be clicked twice.
                    if (!_catGrassPlaced && _canPlaceCatGrass)
                    {
                        return MakePillButton(WinL10n.Get("den.lilyBtnPlaceGrass"), () =>
                        {
                            _catGrassPlaced = true;
                            _onPlaceCatGrass();
                            SyncStaticUi();
                        });
                    }
                    var status = new Border
                    {
                        Background = Calm,
                        CornerRadius = new CornerRadius(14),
                        Padding = new Thickness(12, 6, 12, 6),
                        Child = MakeText(WinL10n.Get("den.lilyStatusClaimed"), 12, FontWeights.Bold, Ink2)
                    };
                    return status;
                }

                string title = _visualStage switch
                {
                    FenvoLia.Core.Desk.LilyEasterEggStage.Initial => WinL10n.Format("den.lilyBtnRedeem", 1),
                    FenvoLia.Core.Desk.LilyEasterEggStage.ConfiscatedFirst or FenvoLia.Core.Desk.LilyEasterEggStage.ConfiscatedSecond => WinL10n.Get("den.lilyBtnNotForSale"),
                    _ => WinL10n.Get("den.lilyBtnSwapCatGrass")
                };
                // Disabled while beat 1 or the cat-grass intro is playing. Because the control is
                // rebuilt on every sync, the button re-enables at the next `SyncStaticUi` after
                // those flags clear.
                var btn = MakePillButton(title, HandlePrimaryAction);
                btn.IsEnabled = !_isPlayingBeat1 && !_isTransitioningToBeat3;
                return btn;
            }

            /// <summary>
            /// Dispatches on the visual stage. Claimed has no case here, since that stage never
            /// gets this button.
            /// </summary>
            private void HandlePrimaryAction()
            {
                if (_disposed || !_cardBorder.IsVisible) return;
                switch (_visualStage)
                {
                    // Fire-and-forget: the task is discarded, and cancellation is handled through
                    // the generation checks inside the method.
                    case FenvoLia.Core.Desk.LilyEasterEggStage.Initial: _ = RunBeat1Async(); break;
                    case FenvoLia.Core.Desk.LilyEasterEggStage.ConfiscatedFirst:
                    case FenvoLia.Core.Desk.LilyEasterEggStage.ConfiscatedSecond: HandleNotForSaleTap(); break;
                    case FenvoLia.Core.Desk.LilyEasterEggStage.OfferCatGrass: _ = RunBeat3ClaimAsync(); break;
                }
            }

            /// <summary>
            /// Each call stops any previous timer and restarts the 10 s countdown. It also resets
            /// the entry time and the grab flag, which restarts the tap-duration clock used by the
            /// policy.
            /// </summary>
            private void StartAntiStuckTimerIfNeeded()
            {
                _antiStuckTimer?.Stop();
                if (_disposed || !_cardBorder.IsVisible || !FenvoLia.Core.Desk.LilyEasterEggPolicy.IsDodgeActive(_visualStage)) return;

                _beat2EnteredAt = DateTime.UtcNow;
                _hasAttemptedGrab = false;
                _antiStuckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
                _antiStuckTimer.Tick += (_, _) =>
                {
                    _antiStuckTimer?.Stop();
                    // Re-checked at tick time because the stage, the visibility or the grab flag
                    // may have changed during the 10 s.
                    if (!_disposed && _cardBorder.IsVisible && FenvoLia.Core.Desk.LilyEasterEggPolicy.IsDodgeActive(_visualStage) && !_hasAttemptedGrab)
                        _grabHintText.Visibility = Visibility.Visible;
                };
                _antiStuckTimer.Start();
            }

            // MARK: - Beat 1 Carafe Dodge Animation

            private async Task RunBeat1Async()
            {
                // Persists the new stage and a zero dodge count before any animation starts. A
                // hide mid-animation then resyncs to the advanced stage instead of replaying the
                // beat.
                if (_isPlayingBeat1 || _disposed || !_cardBorder.IsVisible) return;
                var persisted = FenvoLia.Core.Desk.LilyEasterEggPolicy.StageAfterBeat1(_prefs.ParsedLilyEasterEggStage);

                _prefs.ParsedLilyEasterEggStage = persisted;
                _prefs.LilyDodgeCount = 0;
                _prefs.Save(_prefsPath);
                _onStagePersisted();

                // Set before the generation starts so the sync below keeps the price visible and
                // disables the button.
                _isPlayingBeat1 = true;
                var (gen, ct) = BeginAnimationGeneration();

                SyncStaticUi();

                // The reduced-motion path shows the -1 and a dimmed vase for 220 ms, then the
                // refund and the new stage, with no movement at all.
                if (ReduceMotion)
                {
                    _balanceOffset = -1;
                    SyncStaticUi();
                    if (_vaseImage != null) _vaseImage.Opacity = 0.25;
                    if (!await DelayAsync(220, gen, ct)) return;
                    
                    _balanceOffset = 0;
                    _visualStage = persisted;
                    _isPlayingBeat1 = false;
                    _refundedBadge.Visibility = Visibility.Visible;
                    SyncStaticUi();
                    StartAntiStuckTimerIfNeeded();
                    _onPreviewLine(WinL10n.Format("den.lilyBodyFirst", _petName));
                    if (!await DelayAsync(2200, gen, ct)) return;
                    _refundedBadge.Visibility = Visibility.Collapsed;
                    return;
                }

                // The badge is updated directly rather than through `SyncStaticUi`, so the vase
                // visibility logic is not touched mid-sequence.
                _balanceOffset = -1;
                _balanceHost.Child = FishPriceUi.BuildPriceBadge(Math.Max(0, _realBalance + _balanceOffset));

                _flyingFishPill.Visibility = Visibility.Visible;
                Canvas.SetLeft(_flyingFishPill, 20);
                Canvas.SetTop(_flyingFishPill, 10);
                // The fish pill travels from x 20 to x 132 in 300 ms. The 310 ms wait lets it
                // arrive before the vase reacts.
                AnimateCanvasLeft(_flyingFishPill, 20, 132, 300, EasingMode.EaseInOut);
                if (!await DelayAsync(310, gen, ct)) return;

                if (_vaseImage != null)
                {
                    // A short hop: 14 px right and 24° of tilt over 110 ms, pivoting on the base.
                    AnimateDouble(_vaseShift, TranslateTransform.XProperty, 0, 14, 110, EasingMode.EaseOut);
                    AnimateDouble(_vaseRotate, RotateTransform.AngleProperty, 0, 24, 110, EasingMode.EaseOut);
                }
                if (!await DelayAsync(110, gen, ct)) return;

                if (_vaseImage != null)
                {
                    // The fall: the vase ends 34 px right and 128 px down, turned 82°. Since its
                    // top is at 34 on a 112 px stage, it ends fully below the clip. The fade at
                    // 380 ms finishes just before the motion does.
                    AnimateDouble(_vaseShift, TranslateTransform.XProperty, 14, 34, 410, EasingMode.EaseIn);
                    AnimateDouble(_vaseShift, TranslateTransform.YProperty, 0, 128, 410, EasingMode.EaseIn);
                    AnimateDouble(_vaseRotate, RotateTransform.AngleProperty, 24, 82, 410, EasingMode.EaseIn);
                    AnimateDouble(_vaseImage, UIElement.OpacityProperty, 1, 0, 380, EasingMode.EaseIn);
                }
                LaunchPetals();
                if (!await DelayAsync(360, gen, ct)) return;

                // A false result means the sequence was superseded during the shake, so nothing
                // more is done here.
                if (!await RunContentMicroShakeAsync(gen, ct)) return;

                // The fish goes back from 132 to 20, standing for the refund.
                AnimateCanvasLeft(_flyingFishPill, 132, 20, 330, EasingMode.EaseInOut);
                if (!await DelayAsync(340, gen, ct)) return;

                // The stage switches visually only at this point. The badge offset returns to 0,
                // so the balance shows unchanged.
                _flyingFishPill.Visibility = Visibility.Collapsed;
                _balanceOffset = 0;
                _visualStage = persisted;
                _refundedBadge.Visibility = Visibility.Visible;
                _onPreviewLine(WinL10n.Format("den.lilyBodyFirst", _petName));

                if (!await DelayAsync(240, gen, ct)) return;

                // Clears the petals and puts the vase back at home. The Y shift of 22→0 makes it
                // rise into place from 22 px lower as it fades in.
                foreach (var p in _petals) p.Node.Visibility = Visibility.Collapsed;
                _vaseCenterX = 88; _vaseCenterY = 66;

                if (_vaseImage != null)
                {
                    Canvas.SetLeft(_vaseImage, _vaseCenterX - 28);
                    Canvas.SetTop(_vaseImage, _vaseCenterY - 32);
                    _vaseRotate.BeginAnimation(RotateTransform.AngleProperty, null);
                    _vaseRotate.Angle = 0;
                    _vaseShift.BeginAnimation(TranslateTransform.XProperty, null);
                    _vaseShift.X = 0;
                    AnimateDouble(_vaseShift, TranslateTransform.YProperty, 22, 0, 260, EasingMode.EaseOut);
                    AnimateDouble(_vaseImage, UIElement.OpacityProperty, 0, 1, 240, EasingMode.EaseOut);
                }

                // Clearing the flag before the sync re-enables the button and hands vase
                // visibility back to `SyncStaticUi`. The anti-stuck countdown starts fresh for the
                // new stage.
                _isPlayingBeat1 = false;
                SyncStaticUi();
                StartAntiStuckTimerIfNeeded();

                // The refund badge hides after 2.2 s unless a newer sequence or a hide has taken
                // over by then.
                if (!await DelayAsync(2200, gen, ct)) return;
                _refundedBadge.Visibility = Visibility.Collapsed;
            }

            /// <summary>
            /// Euclidean distance of an offset.
            /// </summary>
            private static double Dist(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy);

            /// <summary>
            /// The pointer counts as reaching for the vase within 40 px of its centre. Each move
            /// inside that radius tries a dodge, subject to the 260 ms throttle.
            /// </summary>
            private void OnStageMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
            {
                if (!CanDodgeVase) return;
                var p = e.GetPosition(_stageCanvas);
                if (Dist(p.X - _vaseCenterX, p.Y - _vaseCenterY) <= 40)
                    PerformVaseDodge(p);
            }

            /// <summary>
            /// Throttles, records the attempt, and asks the policy whether this counts as a dodge.
            /// Only a counted dodge is persisted. It then either hands off to the cat-grass intro
            /// or moves the vase to a new spot.
            /// </summary>
            private void PerformVaseDodge(Point cursor)
            {
                if (!CanDodgeVase) return;
                var now = DateTime.UtcNow;
                // For example, moves at 0 ms and 100 ms give one dodge, and a move at 300 ms gives
                // a second. The attempt flag is set only after this throttle check.
                if ((now - _lastDodgeAt).TotalMilliseconds < 260) return;
                _lastDodgeAt = now;
                _hasAttemptedGrab = true;
                _grabHintText.Visibility = Visibility.Collapsed;

                // The policy works from the persisted stage and dodge count, not the visual stage.
                // The returned next values are saved before any visual change.
                var step = FenvoLia.Core.Desk.LilyEasterEggPolicy.RegisterDodge(_prefs.ParsedLilyEasterEggStage, _prefs.LilyDodgeCount);
                if (!step.DidDodge) return;
                _prefs.ParsedLilyEasterEggStage = step.NextStage;
                _prefs.LilyDodgeCount = step.NextDodges;
                _prefs.Save(_prefsPath);
                _onStagePersisted();

                // When the policy advances the stage, the intro animation replaces the dodge
                // animation for this step.
                if (step.AdvancedToOfferCatGrass)
                {
                    _ = RunBeat3IntroAsync();
                    return;
                }

                // With reduced motion the vase only blinks (opacity 1→0.45→1 over 260 ms) and its
                // centre does not change.
                if (ReduceMotion)
                {
                    if (_vaseImage != null)
                    {
                        var anim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(260) };
                        anim.KeyFrames.Add(new LinearDoubleKeyFrame(0.45, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120))));
                        anim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260))));
                        _vaseImage.BeginAnimation(UIElement.OpacityProperty, anim);
                    }
                    return;
                }

                // Five fixed spots around home. Spots within 36 px of the current centre are
                // dropped, and the rest are ordered by distance from the cursor, furthest first.
                // At home with the cursor at (100, 66), only (88, 74) is dropped and (42, 68) is
                // chosen, 58 px from the cursor.
                var candidates = new[]
                {
                    new Point(88 - 46, 68), new Point(88 + 46, 68),
                    new Point(88 - 36, 56), new Point(88 + 36, 56),
                    new Point(88, 74)
                }
                .Where(pt => Dist(pt.X - _vaseCenterX, pt.Y - _vaseCenterY) > 36)
                .OrderByDescending(pt => Dist(pt.X - cursor.X, pt.Y - cursor.Y));
                
                // Used only if every spot is filtered out. It jumps 44 px to the opposite side of
                // x 88 at y 66, so a centre at x 60 goes to 132.
                var next = candidates.FirstOrDefault(new Point(_vaseCenterX < 88 ? 88 + 44 : 88 - 44, 66));

                // The previous centre is kept so the canvas animations start from where the vase
                // is drawn now.
                var prevX = _vaseCenterX;
                var prevY = _vaseCenterY;
                _vaseCenterX = next.X;
                _vaseCenterY = next.Y;

                if (_vaseImage != null)
                {
                    AnimateCanvasLeft(_vaseImage, prevX - 28, _vaseCenterX - 28, 220, EasingMode.EaseOut);
                    AnimateCanvasTop(_vaseImage, prevY - 32, _vaseCenterY - 32, 220, EasingMode.EaseOut);
                    
                    // The vase leans 10° in the direction of travel and settles back to upright by
                    // 360 ms.
                    double sideTilt = _vaseCenterX >= prevX ? 10 : -10;
                    var rotAnim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(360) };
                    rotAnim.KeyFrames.Add(new EasingDoubleKeyFrame(sideTilt, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(140)), new CubicEase { EasingMode = EasingMode.EaseOut }));
                    rotAnim.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(360)), new CubicEase { EasingMode = EasingMode.EaseOut }));
                    _vaseRotate.BeginAnimation(RotateTransform.AngleProperty, rotAnim);
                }
            }

            // MARK: - Interactions & Micro Animations

            private void HandleNotForSaleTap()
            {
                // The policy decides from the persisted stage, the seconds since the countdown
                // last restarted, and the running tap count. It can show the hint, advance the
                // stage, or do neither.
                if (_isTransitioningToBeat3 || _disposed || !_cardBorder.IsVisible) return;
                var duration = (DateTime.UtcNow - _beat2EnteredAt).TotalSeconds;
                var step = FenvoLia.Core.Desk.LilyEasterEggPolicy.HandleNotForSaleTap(_prefs.ParsedLilyEasterEggStage, duration, _notForSaleTaps);
                _notForSaleTaps = step.NextFallbackTaps;
                if (step.ShowGrabHint)
                    _grabHintText.Visibility = Visibility.Visible;
                if (step.AdvancedToOfferCatGrass)
                {
                    // Advancing by tap resets the dodge count, the same way beat 1 does, before
                    // the intro runs.
                    _prefs.ParsedLilyEasterEggStage = step.NextStage;
                    _prefs.LilyDodgeCount = 0;
                    _prefs.Save(_prefsPath);
                    _onStagePersisted();
                    _ = RunBeat3IntroAsync();
                    return;
                }
                // A tap that does not advance only shakes the button, and only when motion is
                // allowed.
                if (!ReduceMotion)
                    _ = RunButtonShakeAsync();
            }

            private async Task RunBeat3IntroAsync()
            {
                // Entered both after an advancing dodge and after an advancing tap. The persisted
                // stage has already been saved by the caller, so this only has to catch the
                // visuals up.
                if (_disposed || !_cardBorder.IsVisible) return;
                // While this flag is set, further taps are ignored and the button renders disabled
                // at the next sync.
                _isTransitioningToBeat3 = true;
                _antiStuckTimer?.Stop();
                _grabHintText.Visibility = Visibility.Collapsed;
                
                var (gen, ct) = BeginAnimationGeneration();
                // The preview line is sent before the animation starts, so it appears even if the
                // sequence is aborted.
                _onPreviewLine(WinL10n.Format("den.lilyBodySecond", _visitorName));

                if (ReduceMotion)
                {
                    _visualStage = FenvoLia.Core.Desk.LilyEasterEggStage.OfferCatGrass;
                    _isTransitioningToBeat3 = false;
                    SyncStaticUi();
                    return;
                }

                if (_vaseImage != null)
                {
                    // The vase slides 120 px left while fading out over 220 ms. The visual stage
                    // flips at 210 ms, just before the fade completes.
                    AnimateDouble(_vaseShift, TranslateTransform.XProperty, 0, -120, 220, EasingMode.EaseIn);
                    AnimateDouble(_vaseImage, UIElement.OpacityProperty, 1, 0, 220, EasingMode.EaseIn);
                }
                if (!await DelayAsync(210, gen, ct)) return;

                _visualStage = FenvoLia.Core.Desk.LilyEasterEggStage.OfferCatGrass;
                _isTransitioningToBeat3 = false;
                SyncStaticUi();

                // Grass entrance: it slides in from 110 px right while flattened to 42% height,
                // then stretches 0.78→1.04, squashes to 1.06×0.93, and settles at 1×1. Each wait
                // is a little shorter than its step, so the steps overlap slightly.
                if (_grassImage != null)
                {
                    ClearGrassAnimations();
                    _grassShift.X = 110; _grassScale.ScaleX = 1; _grassScale.ScaleY = 0.42;
                    AnimateDouble(_grassShift, TranslateTransform.XProperty, 110, 0, 280, EasingMode.EaseOut);
                    if (!await DelayAsync(150, gen, ct)) return;

                    AnimateDouble(_grassScale, ScaleTransform.ScaleYProperty, 0.42, 0.78, 130, EasingMode.EaseOut);
                    if (!await DelayAsync(120, gen, ct)) return;

                    AnimateDouble(_grassScale, ScaleTransform.ScaleYProperty, 0.78, 1.04, 150, EasingMode.EaseOut);
                    if (!await DelayAsync(140, gen, ct)) return;

                    AnimateDouble(_grassScale, ScaleTransform.ScaleXProperty, 1, 1.06, 100, EasingMode.EaseOut);
                    AnimateDouble(_grassScale, ScaleTransform.ScaleYProperty, 1.04, 0.93, 100, EasingMode.EaseOut);
                    if (!await DelayAsync(105, gen, ct)) return;

                    AnimateDouble(_grassScale, ScaleTransform.ScaleXProperty, 1.06, 1, 180, EasingMode.EaseOut);
                    AnimateDouble(_grassScale, ScaleTransform.ScaleYProperty, 0.93, 1, 180, EasingMode.EaseOut);
                }
            }

            /// <summary>
            /// Marks the stage Claimed on screen, without writing prefs in this method. The
            /// callback's result becomes `_catGrassPlaced`, which decides whether the place-grass
            /// button appears.
            /// </summary>
            private async Task RunBeat3ClaimAsync()
            {
                if (_disposed || !_cardBorder.IsVisible) return;
                var (gen, ct) = BeginAnimationGeneration();
                // Starting the generation cancels any unfinished intro, whose grass squash is then
                // cleared below.
                _isTransitioningToBeat3 = false;
                ClearGrassAnimations();

                _catGrassPlaced = _onClaimCatGrass();
                _visualStage = FenvoLia.Core.Desk.LilyEasterEggStage.Claimed;
                SyncStaticUi();

                // The card flashes green, about 590 ms with motion or 600 ms without, and then
                // returns to yellow unless the sequence is superseded first.
                _cardBorder.Background = DoneGreen;
                if (!ReduceMotion && _grassImage != null)
                {
                    // A small hop: 18 px up, back down with a squash, then a settle.
                    AnimateDouble(_grassShift, TranslateTransform.YProperty, 0, -18, 150, EasingMode.EaseOut);
                    if (!await DelayAsync(155, gen, ct)) return;
                    
                    AnimateDouble(_grassShift, TranslateTransform.YProperty, -18, 0, 135, EasingMode.EaseIn);
                    AnimateDouble(_grassScale, ScaleTransform.ScaleXProperty, 1, 1.06, 135, EasingMode.EaseOut);
                    AnimateDouble(_grassScale, ScaleTransform.ScaleYProperty, 1, 0.93, 135, EasingMode.EaseOut);
                    if (!await DelayAsync(145, gen, ct)) return;
                    
                    AnimateDouble(_grassScale, ScaleTransform.ScaleXProperty, 1.06, 1, 180, EasingMode.EaseOut);
                    AnimateDouble(_grassScale, ScaleTransform.ScaleYProperty, 0.93, 1, 180, EasingMode.EaseOut);
                    if (!await DelayAsync(300, gen, ct)) return;
                }
                else
                {
                    if (!await DelayAsync(600, gen, ct)) return;
                }
                _cardBorder.Background = TodayYellow;
            }

            // MARK: - Animation Helpers

            private void LaunchPetals()
            {
                // Each petal restarts from its base position at full opacity. Over 780 ms it
                // drifts by its offsets, spins, and fades to 12% opacity. It stays at that held
                // value until the next reset collapses it.
                foreach (var p in _petals)
                {
                    p.Node.Visibility = Visibility.Visible;
                    p.Node.Opacity = 1;
                    Canvas.SetLeft(p.Node, p.BaseLeft);
                    Canvas.SetTop(p.Node, p.BaseTop);
                    AnimateCanvasLeft(p.Node, p.BaseLeft, p.BaseLeft + p.DxTo, 780, EasingMode.EaseOut);
                    AnimateCanvasTop(p.Node, p.BaseTop, p.BaseTop + p.DyTo, 780, EasingMode.EaseIn);
                    if (p.Node.RenderTransform is RotateTransform rt)
                        AnimateDouble(rt, RotateTransform.AngleProperty, 0, p.SpinTo, 780, EasingMode.EaseOut);
                    AnimateDouble(p.Node, UIElement.OpacityProperty, 1, 0.12, 780, EasingMode.EaseOut);
                }
            }

            /// <summary>
            /// A 64 ms side-to-side jolt of the card content. It returns false without re-centring
            /// if superseded, because the abort path zeroes the transform.
            /// </summary>
            private async Task<bool> RunContentMicroShakeAsync(int gen, CancellationToken ct)
            {
                _cardShakeTransform.X = -4.5;
                if (!await DelayAsync(32, gen, ct)) return false;
                _cardShakeTransform.X = 4.5;
                if (!await DelayAsync(32, gen, ct)) return false;
                _cardShakeTransform.X = 0;
                return true;
            }

            /// <summary>
            /// Takes no new generation and uses a token-free `Task.Delay`. Before each step it
            /// compares against the generation current at its start, so a newer sequence ends the
            /// shake within one 44 ms step, re-centred.
            /// </summary>
            private async Task RunButtonShakeAsync()
            {
                var gen = _animGeneration;
                var deltas = new[] { -6.0, 6.0, -4.0, 4.0, 0.0 };
                foreach (var d in deltas)
                {
                    if (_disposed || !_cardBorder.IsVisible || _isTransitioningToBeat3 || gen != _animGeneration)
                    {
                        _buttonShakeTransform.X = 0;
                        return;
                    }
                    _buttonShakeTransform.X = d;
                    await Task.Delay(44);
                }
            }

            /// <summary>
            /// Shared helpers: each starts a from→to `DoubleAnimation` with cubic easing. It
            /// replaces any animation already running on that property.
            /// </summary>
            private static void AnimateDouble(IAnimatable target, DependencyProperty prop,
                double from, double to, int ms, EasingMode mode)
            {
                var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms))
                {
                    EasingFunction = new CubicEase { EasingMode = mode }
                };
                target.BeginAnimation(prop, anim);
            }

            private static void AnimateCanvasLeft(UIElement target, double from, double to, int ms, EasingMode mode)
            {
                var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms))
                {
                    EasingFunction = new CubicEase { EasingMode = mode }
                };
                target.BeginAnimation(Canvas.LeftProperty, anim);
            }

            private static void AnimateCanvasTop(UIElement target, double from, double to, int ms, EasingMode mode)
            {
                var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms))
                {
                    EasingFunction = new CubicEase { EasingMode = mode }
                };
                target.BeginAnimation(Canvas.TopProperty, anim);
            }

            /// <summary>
            /// A plain `TextBlock` in the shared font. Wrapping and margins are set by callers.
            /// </summary>
            private static TextBlock MakeText(string content, double size, FontWeight weight, Brush fg)
            {
                return new TextBlock
                {
                    Text = content,
                    FontFamily = Font,
                    FontSize = size,
                    FontWeight = weight,
                    Foreground = fg
                };
            }

            /// <summary>
            /// The visible pill is a `Border` inside the button. Clicks go through `Click`, so
            /// disabling the button also blocks the action.
            /// </summary>
            private static Button MakePillButton(string label, Action onClick)
            {
                var ctxt = new Border
                {
                    Background = Cocoa,
                    CornerRadius = new CornerRadius(16),
                    Height = 32,
                    Padding = new Thickness(14, 0, 14, 0),
                    Child = new TextBlock
                    {
                        Text = label,
                        FontFamily = Font,
                        FontSize = 12,
                        FontWeight = FontWeights.Bold,
                        Foreground = OnInk,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                var btn = new Button
                {
                    Content = ctxt,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(0),
                    Cursor = Cursors.Hand,
                    Template = BuildBareButtonTemplate()
                };
                btn.Click += (_, _) => onClick();
                return btn;
            }

            /// <summary>
            /// The template is just a `ContentPresenter`. The button therefore draws only its
            /// content, with no chrome and no hover or disabled styling of its own.
            /// </summary>
            private static ControlTemplate BuildBareButtonTemplate()
            {
                var t = new ControlTemplate(typeof(Button));
                var content = new FrameworkElementFactory(typeof(ContentPresenter));
                t.VisualTree = content;
                return t;
            }
        }
    }
}
