/*
 * Runs an eight-rep stretch routine in a WPF window. A sprite follows a timed ease curve on one
 * rotation axis per move, and the user confirms each rep. The constructor builds the whole visual
 * tree in code, enters the Ready phase and starts decoding three axis videos on a background task.
 * Decoded frame arrays are posted back to the UI thread and stored in _frames, which every display
 * method reads. Begin switches to Active and starts a 16 ms ticker that turns elapsed time into an
 * angle and then into a frame index. Each confirmed rep advances _reps, which selects the next
 * Routine entry, and the eighth rep completes the set and raises SetCompleted once; RebuildCardUi
 * must follow every phase or count change because the captions and buttons are derived from _phase
 * and _reps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FenvoLia.App.Platform;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Ellipse = System.Windows.Shapes.Ellipse;
using FlowDirection = System.Windows.FlowDirection;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;

namespace FenvoLia.App.Desk;

/// <summary>
/// Guided stretch routine: follow-along sprite frames, localized hints and a
/// rep counter card.
/// </summary>
internal sealed class StretchWindow : Window
{
    /// <summary>
    /// One step of the routine. PeakDeg is the signed angle the ease curve reaches on Axis, MoveKey
    /// is the localization key for the card caption, and LineKey is the key for the hint shown over
    /// the stage.
    /// </summary>
    private sealed record StretchMove(
        int Id,
        Axis Axis,
        double PeakDeg,
        string MoveKey,
        string LineKey);

    /// <summary>
    /// Keys into _frames. Each axis has its own decoded frame array, in which index 45 is the
    /// straight pose and the ends are the extremes of that rotation.
    /// </summary>
    private enum Axis
    {
        Pitch,
        Yaw,
        Roll,
    }

    /// <summary>
    /// Order matters because _reps indexes this array directly: rep 0 plays move 0 and rep 7 plays
    /// move 7. Paired entries share a sign so the same direction is done twice before the routine
    /// switches.
    /// </summary>
    private static readonly StretchMove[] Routine =
    [
        new(0, Axis.Pitch, -20, "stretch.move.down", "stretch.line.move0"),
        new(1, Axis.Pitch, -20, "stretch.move.down", "stretch.line.move1"),
        new(2, Axis.Pitch, 20, "stretch.move.up", "stretch.line.move2"),
        new(3, Axis.Pitch, 20, "stretch.move.up", "stretch.line.move3"),
        new(4, Axis.Yaw, -26, "stretch.move.turnL", "stretch.line.move4"),
        new(5, Axis.Yaw, 26, "stretch.move.turnR", "stretch.line.move5"),
        new(6, Axis.Roll, -22, "stretch.move.tiltL", "stretch.line.move6"),
        new(7, Axis.Roll, 22, "stretch.move.tiltR", "stretch.line.move7"),
    ];

    /// <summary>
    /// Equals Routine.Length, so each move is played exactly once per set and _reps stays a valid
    /// index while the phase is Active.
    /// </summary>
    private const int GoalReps = 8;

    /// <summary>Center “ready” frame (straight body) for the idle stage.</summary>
    private const int CenterIndex = 45;

    /// <summary>Per-rep ease timing: down 0.9 → hold 0.9 → up 0.8 → rest 1.0.</summary>
    private const double LeadOut = 0.9;
    private const double LeadHold = 0.9;
    private const double LeadBack = 0.8;
    private const double LeadRest = 1.0;
    /// <summary>
    /// One full lead cycle lasts 0.9 + 0.9 + 0.8 + 1.0 = 3.6 seconds, after which LeadAngle starts
    /// over.
    /// </summary>
    private const double LeadCycle = LeadOut + LeadHold + LeadBack + LeadRest;

    /// <summary>Decoded video frames per rotation axis (indices 0–90).</summary>
    private readonly Dictionary<Axis, BitmapSource[]> _frames = new();

    /// <summary>Last-resort sprite if the bundled follow videos are missing.</summary>
    private readonly BitmapSource? _fallbackCat = LoadImage(Path.Combine(AppContext.BaseDirectory, "Assets", "pet_77.png"));

    /// <summary>
    /// All brushes are frozen so that these static instances can be shared by every window.
    /// </summary>
    private static readonly Brush Stage = Frozen(0xDD, 0xCD, 0xC1);
    private static readonly Brush StretchPink = Frozen(0xFF, 0xC9, 0xD3);
    private static readonly Brush DoneGreen = Frozen(0xC6, 0xEC, 0xC5);
    private static readonly Brush Ink = Frozen(0x1C, 0x17, 0x14);
    private static readonly Brush Ink2 = Frozen(0x5C, 0x4A, 0x3A);
    private static readonly Brush Cocoa = Frozen(0x6E, 0x4F, 0x38);
    private static readonly Brush OnInk = Frozen(0xFF, 0xF4, 0xE0);
    private static readonly FontFamily Font = new("Microsoft YaHei UI, Segoe UI");

    private readonly Image _catImage;
    private readonly TextBlock _lineText;
    private readonly Border _tagCard;
    private readonly TextBlock _heroNum;
    private readonly TextBlock _heroCaption;
    private readonly TextBlock _statusCaption;
    private readonly StackPanel _buttonsHost;

    private readonly DispatcherTimer _ticker;
    private readonly DispatcherTimer _lineTimer;
    private readonly DispatcherTimer _flashTimer;

    /// <summary>
    /// Moves Ready → Active → Completed, and ResetToReady returns it to Ready for another set.
    /// </summary>
    private Phase _phase;
    private int _reps;
    /// <summary>
    /// Start of the current move; TickAnimation measures the ease curve from this instant, so each
    /// rep begins the curve again at zero.
    /// </summary>
    private DateTime _moveStartedUtc = DateTime.UtcNow;
    /// <summary>
    /// MinValue makes the first RecordRep always pass the 0.35 s debounce.
    /// </summary>
    private DateTime _lastRepUtc = DateTime.MinValue;
    private bool _hasRecordedCompletion;
    /// <summary>
    /// Read by the background decode task, so it is volatile to make the UI thread's write visible
    /// there without locking.
    /// </summary>
    private volatile bool _closed;
    /// <summary>
    /// Cancels in-flight decoding when the window closes; its token is also passed to Task.Run and
    /// to the decoder.
    /// </summary>
    private readonly CancellationTokenSource _decodeCts = new();

    /// <summary>Raised when the 8-rep routine completes.</summary>
    public event Action? SetCompleted;

    public StretchWindow()
    {
        Title = FenvoLia.Core.L10n.WinL10n.Get("today.stretchTogether");
        // The window follows the UI language's reading direction, but the stage grid below
        // overrides it back to left-to-right.
        FlowDirection = FenvoLia.Core.L10n.WinL10n.IsRightToLeft() ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        FontFamily = Font;
        Width = 440;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.SingleBorderWindow;
        ShowInTaskbar = true;
        Background = Stage;

        // Roughly 60 updates per second, enough for smooth frame stepping.
        _ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        // A hint line stays visible this long after each Speak call and then clears.
        _lineTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // The green completion flash lasts this long before the card returns to pink.
        _flashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };

        var paperPath = Path.Combine(AppContext.BaseDirectory, "Assets", "paper.jpg");
        var paper = LoadImage(paperPath);
        var stageHost = new Grid { ClipToBounds = true };
        // The paper texture is optional; without it the plain stage colour fills the background.
        if (paper is not null)
        {
            stageHost.Children.Add(new Image
            {
                Source = paper,
                Stretch = Stretch.UniformToFill,
                IsHitTestVisible = false,
            });
        }
        else
        {
            stageHost.Background = Stage;
        }

        var card = new Grid();
        // Row 0 takes all remaining height for the stage, and row 1 sizes to the rep card.
        card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Forced left-to-right so a right-to-left language does not mirror the sprite frames;
        // _lineText sets its own direction back to match the language.
        var stage = new Grid { FlowDirection = FlowDirection.LeftToRight };
        var stageCenter = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 28, 0, 4),
        };

        // A soft blurred ellipse drawn before the sprite, so it sits behind the cat as a ground
        // shadow.
        var catBg = new Ellipse
        {
            Width = 152,
            Height = 18,
            Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(36, 0x1C, 0x17, 0x14)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 12),
            Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 10 },
            IsHitTestVisible = false,
        };
        stageCenter.Children.Add(catBg);

        // Starts on the fallback sprite (null if that file is absent) until decoded frames arrive.
        _catImage = new Image
        {
            Width = 296,
            Height = 258,
            Stretch = Stretch.Uniform,
            Source = _fallbackCat,
            IsHitTestVisible = false,
        };
        // High-quality scaling keeps the downscaled video frames from looking jagged.
        RenderOptions.SetBitmapScalingMode(_catImage, BitmapScalingMode.HighQuality);
        stageCenter.Children.Add(_catImage);
        stage.Children.Add(stageCenter);

        _lineText = new TextBlock
        {
            FontFamily = Font,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = Ink,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 320,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(24, 20, 24, 0),
            FlowDirection = FenvoLia.Core.L10n.WinL10n.IsRightToLeft() ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        stage.Children.Add(_lineText);

        Grid.SetRow(stage, 0);
        card.Children.Add(stage);

        var meta = new StackPanel();

        var heroRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        _heroNum = new TextBlock
        {
            FontFamily = Font,
            FontSize = 72,
            FontWeight = FontWeights.Black,
            Foreground = Ink,
            LineHeight = 76,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        };
        _heroCaption = new TextBlock
        {
            FontFamily = Font,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = Ink,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8, 0, 0, 8),
        };
        heroRow.Children.Add(_heroNum);
        heroRow.Children.Add(_heroCaption);
        meta.Children.Add(heroRow);

        _statusCaption = new TextBlock
        {
            FontFamily = Font,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ink2,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        meta.Children.Add(_statusCaption);

        _buttonsHost = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        meta.Children.Add(_buttonsHost);

        _tagCard = new Border
        {
            Background = StretchPink,
            CornerRadius = new CornerRadius(32),
            Padding = new Thickness(24, 22, 24, 20),
            Margin = new Thickness(16),
            Child = meta,
        };
        Grid.SetRow(_tagCard, 1);
        card.Children.Add(_tagCard);

        stageHost.Children.Add(card);
        Content = stageHost;

        _ticker.Tick += (_, _) => TickAnimation();
        // One-shot: the timer stops itself and clears the hint. Speak restarts it for the next
        // line.
        _lineTimer.Tick += (_, _) =>
        {
            _lineTimer.Stop();
            _lineText.Text = "";
        };
        // One-shot: it restores the pink card once the completion flash has shown for 600 ms.
        _flashTimer.Tick += (_, _) =>
        {
            _flashTimer.Stop();
            _tagCard.Background = StretchPink;
        };
        PreviewKeyDown += OnWindowKeyDown;
        // _closed is set before cancelling so that the decode loop and any queued dispatcher
        // callbacks see it and stop touching the window. Clearing _frames and the image source
        // drops references to the decoded bitmaps.
        Closed += (_, _) =>
        {
            _closed = true;
            _decodeCts.Cancel();
            _decodeCts.Dispose();
            _ticker.Stop();
            _lineTimer.Stop();
            _flashTimer.Stop();
            _frames.Clear();
            _catImage.Source = null;
        };

        // Must run after every control and timer above exists, because it stops the timers and
        // writes to the card. No frames are loaded yet, so it shows the fallback sprite.
        ResetToReady();
        // Called last so the window is fully built before any decoded frames are posted back.
        PreloadAxesAsync();
    }

    public void OpenCentered(Rect workArea)
    {
        // Before the first Show the actual size is 0, so the requested Width and Height are used
        // instead.
        double w = ActualWidth > 0 ? ActualWidth : Width;
        double h = ActualHeight > 0 ? ActualHeight : Height;
        // Centers in the work area but never places the edge before its left or top. For example,
        // a 1920-wide area at 0 with a 440-wide window gives Left = 740, and a window wider than
        // the area snaps to workArea.Left.
        Left = Math.Max(workArea.Left, Math.Round(workArea.Left + (workArea.Width - w) / 2));
        Top = Math.Max(workArea.Top, Math.Round(workArea.Top + (workArea.Height - h) / 2));
        if (!IsVisible)
        {
            Show();
        }

        // Restores the window from minimized, so repeated calls bring an existing window back
        // rather than opening another.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    /// <summary>Decode each axis off the UI thread so the window appears instantly.</summary>
    private void PreloadAxesAsync()
    {
        var followDir = Path.Combine(AppContext.BaseDirectory, "Assets", "Follow");
        (Axis Axis, string File)[] targets =
        [
            (Axis.Pitch, "follow_pitch.mp4"),
            (Axis.Yaw, "follow_yaw.mp4"),
            (Axis.Roll, "follow_roll.mp4"),
        ];
        // The token is captured now because the closed handler disposes _decodeCts.
        CancellationToken ct = _decodeCts.Token;
        // Fire-and-forget: the result is discarded, and failures are caught and logged per file
        // inside the loop.
        _ = Task.Run(() =>
        {
            foreach ((Axis axis, string file) in targets)
            {
                // Checked between files so that closing the window stops the remaining axes from
                // being decoded.
                if (_closed || ct.IsCancellationRequested)
                {
                    return;
                }

                var path = Path.Combine(followDir, file);
                // A missing video leaves that axis absent from _frames; ShowCenterFrame and
                // ShowFrame then fall back or keep the current image.
                if (!File.Exists(path))
                {
                    continue;
                }

                try
                {
                    // Requests 91 frames to match the 0–90 range that MapAngleToIndex produces.
                    var decoded = SegmentCache.DecodeAllFrames(path, 91, ct);
                    if (decoded.Length == 0 || _closed || ct.IsCancellationRequested)
                    {
                        continue;
                    }

                    // _frames and _catImage belong to the UI thread, so the store runs through the
                    // dispatcher. _closed is checked again because the window may close while the
                    // callback is queued.
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        if (_closed)
                        {
                            return;
                        }

                        _frames[axis] = decoded;
                        // While idle, the Yaw center frame wins. Pitch is shown only if Yaw has
                        // not arrived, and Roll never changes the idle image. During Active the
                        // next tick picks up the new frames by itself.
                        if (_phase != Phase.Active && axis == Axis.Yaw)
                        {
                            ShowFrame(Axis.Yaw, CenterIndex);
                        }
                        else if (_phase != Phase.Active
                                 && !_frames.ContainsKey(Axis.Yaw)
                                 && axis == Axis.Pitch)
                        {
                            ShowFrame(Axis.Pitch, CenterIndex);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // A failure on one axis is logged and the loop goes on to the next file.
                    ProbeLog.Write($"stretch follow decode {file} failed: {ex.Message}");
                }
            }
        }, ct);
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        if (e.Key is Key.Enter or Key.Space)
        {
            // Auto-repeat from a held key is swallowed so that holding Enter or Space cannot count
            // reps or re-trigger actions.
            if (e.IsRepeat)
            {
                e.Handled = true;
                return;
            }

            // Space only records a rep. In Ready or Completed it is left unhandled and falls
            // through to normal key processing.
            if (e.Key == Key.Space && _phase == Phase.Active)
            {
                RecordRep();
                e.Handled = true;
                return;
            }

            // Enter follows the primary button of the current phase: start in Ready, record a rep
            // in Active, and close in Completed.
            if (e.Key == Key.Enter)
            {
                switch (_phase)
                {
                    case Phase.Ready:
                        Begin();
                        break;
                    case Phase.Active:
                        RecordRep();
                        break;
                    default:
                        Close();
                        break;
                }

                e.Handled = true;
            }
        }
    }

    private void ResetToReady()
    {
        _ticker.Stop();
        _flashTimer.Stop();
        _phase = Phase.Ready;
        _reps = 0;
        // Clearing this lets SetCompleted fire again when the user chooses to go again after a
        // finished set.
        _hasRecordedCompletion = false;
        _tagCard.Background = StretchPink;
        ShowCenterFrame(Axis.Yaw);
        Speak(FenvoLia.Core.L10n.WinL10n.Get("stretch.line.ready"));
        RebuildCardUi();
    }

    private void Begin()
    {
        // Guards against starting twice; the reps and timers of a running set are left untouched.
        if (_phase != Phase.Ready)
        {
            return;
        }

        _phase = Phase.Active;
        BeginMove();
        _ticker.Start();
        RebuildCardUi();
    }

    private void RecordRep()
    {
        // Ignores reps outside the Active phase or beyond the goal, for example a queued button
        // click that arrives after CompleteSet.
        if (_phase != Phase.Active || _reps >= GoalReps)
        {
            return;
        }

        DateTime now = DateTime.UtcNow;
        // Debounces at 0.35 s, so a click and a key press close together, or a double click, count
        // as a single rep.
        if ((now - _lastRepUtc).TotalSeconds < 0.35)
        {
            return;
        }

        _lastRepUtc = now;
        _reps++;
        // The eighth rep goes straight to CompleteSet without starting a ninth move.
        if (_reps >= GoalReps)
        {
            CompleteSet();
            return;
        }

        BeginMove();
        RebuildCardUi();
    }

    private void BeginMove()
    {
        // The clamp keeps the index valid even if _reps ever exceeded the routine length.
        StretchMove move = Routine[Math.Clamp(_reps, 0, Routine.Length - 1)];
        _moveStartedUtc = DateTime.UtcNow;
        // The sprite jumps to the straight pose at once, so the new move starts from center even
        // before the first tick.
        ShowCenterFrame(move.Axis);
        Speak(FenvoLia.Core.L10n.WinL10n.Get(move.LineKey));

    }

    private void CompleteSet()
    {
        _ticker.Stop();
        _phase = Phase.Completed;
        ShowCenterFrame(Axis.Yaw);
        Speak(FenvoLia.Core.L10n.WinL10n.Get("stretch.line.done"));
        _tagCard.Background = DoneGreen;
        // Stop followed by Start restarts the full 600 ms interval if a flash was already running.
        _flashTimer.Stop();
        _flashTimer.Start();
        RebuildCardUi();
        // The flag makes the event fire once per set, even if CompleteSet were reached again
        // before ResetToReady.
        if (!_hasRecordedCompletion)
        {
            _hasRecordedCompletion = true;
            SetCompleted?.Invoke();
        }
    }

    // ---- animation ----

    private void TickAnimation()
    {
        // Drives the cat purely from the wall clock as long as a rep is running.
        if (_phase != Phase.Active || _reps >= GoalReps)
        {
            return;
        }

        // The curve loops every 3.6 s for as long as the user has not yet confirmed the rep.
        StretchMove move = Routine[Math.Clamp(_reps, 0, Routine.Length - 1)];
        double elapsed = (DateTime.UtcNow - _moveStartedUtc).TotalSeconds;
        double deg = LeadAngle(elapsed, move.PeakDeg);
        ShowFrame(move.Axis, MapAngleToIndex(deg, move.Axis));
    }

    /// <summary>Ease-in/out lead-follow curve: down, hold, up, rest loop.</summary>
    private static double LeadAngle(double elapsed, double peak)
    {
        // Smoothstep: 0 → 0, 0.5 → 0.5 and 1 → 1, with zero slope at both ends, so the motion
        // starts and stops gently.
        static double Ease(double x)
        {
            double t = Math.Clamp(x, 0.0, 1.0);
            return t * t * (3.0 - 2.0 * t);
        }

        // Max guards against a negative elapsed time if the clock steps back, and the modulo
        // repeats the cycle. Example: elapsed 4.0 gives t = 0.4, which lands in the out segment
        // again.
        double t = Math.Max(0, elapsed) % LeadCycle;
        if (t < LeadOut)
        {
            // Example: t = 0.45 with peak -20 gives Ease(0.5) = 0.5, so the angle is -10.
            return peak * Ease(t / LeadOut);
        }

        t -= LeadOut;
        if (t < LeadHold)
        {
            return peak;
        }

        t -= LeadHold;
        if (t < LeadBack)
        {
            // Mirrors the out segment, moving from peak back to 0 over LeadBack.
            return peak * (1.0 - Ease(t / LeadBack));
        }

        // The rest segment holds the straight pose until the cycle repeats.
        return 0;
    }

    private static int MapAngleToIndex(double deg, Axis axis)
    {
        // Each per-axis limit is larger than that axis's peak in Routine, so the curve never
        // reaches the last frame.
        double max = axis switch
        {
            Axis.Pitch => 22.0,
            Axis.Yaw => 28.0,
            Axis.Roll => 24.0,
            _ => 24.0,
        };
        double normalized = Math.Clamp(deg / max, -1.0, 1.0);
        // Maps -max…+max onto frames 0…90 with 45 at center. Example: Pitch at -10 gives -10/22 ≈
        // -0.455, and 45 - 20.45 ≈ 24.55 rounds to 25. Yaw at 26 gives 45 + 41.79, which rounds to
        // 87.
        return Math.Clamp((int)Math.Round(45.0 + normalized * 45.0), 0, 90);
    }

    private void ShowCenterFrame(Axis axis)
    {
        // Tries the requested axis first, then Yaw, then Pitch, then the fallback sprite. If none
        // is available the current image stays.
        if (_frames.ContainsKey(axis))
        {
            ShowFrame(axis, CenterIndex);
        }
        else if (_frames.ContainsKey(Axis.Yaw))
        {
            ShowFrame(Axis.Yaw, CenterIndex);
        }
        else if (_frames.ContainsKey(Axis.Pitch))
        {
            ShowFrame(Axis.Pitch, CenterIndex);
        }
        else if (_fallbackCat is not null)
        {
            _catImage.Source = _fallbackCat;
        }
    }

    private void ShowFrame(Axis axis, int index)
    {
        // Does nothing when the axis is not loaded, so the previous image stays on screen until
        // its frames arrive.
        if (!_frames.TryGetValue(axis, out BitmapSource[]? frames) || frames.Length == 0)
        {
            return;
        }

        // Clamps again in case the decoder returned fewer than 91 frames.
        var idx = Math.Clamp(index, 0, frames.Length - 1);
        _catImage.Source = frames[idx];
    }

    // ---- card UI ----

    private void Speak(string text)
    {
        // Restarting the timer gives every new line a full four seconds before the line timer
        // clears it.
        _lineText.Text = text;
        _lineTimer.Stop();
        _lineTimer.Start();
    }

    private void RebuildCardUi()
    {
        // Shows progress as a fraction, for example "3/8" after three reps.
        _heroNum.Text = $"{_reps}/{GoalReps}";

        // The bounds check keeps Routine[_reps] valid; outside Active the caption falls back to
        // the unit label.
        if (_phase == Phase.Active && _reps < Routine.Length)
        {
            _heroCaption.Text = FenvoLia.Core.L10n.WinL10n.Get(Routine[_reps].MoveKey);
            _statusCaption.Text = FenvoLia.Core.L10n.WinL10n.Get("stretch.activeHint");
            _statusCaption.Visibility = Visibility.Visible;
        }
        else
        {
            _heroCaption.Text = FenvoLia.Core.L10n.WinL10n.Get("stretch.unit");
            _statusCaption.Text = _phase == Phase.Ready ? FenvoLia.Core.L10n.WinL10n.Get("stretch.leadHint") : "";
            _statusCaption.Visibility = _phase == Phase.Ready ? Visibility.Visible : Visibility.Collapsed;
        }

        // Buttons are recreated on every call, and clearing first stops them from piling up across
        // phase changes.
        _buttonsHost.Children.Clear();
        switch (_phase)
        {
            case Phase.Ready:
                _buttonsHost.Children.Add(PrimaryPill(FenvoLia.Core.L10n.WinL10n.Get("stretch.btn.start"), Begin));
                _buttonsHost.Children.Add(LinkButton(FenvoLia.Core.L10n.WinL10n.Get("stretch.btn.rollUp"), Close));
                break;
            case Phase.Active:
                _buttonsHost.Children.Add(PrimaryPill(FenvoLia.Core.L10n.WinL10n.Get("stretch.btn.doneOne"), RecordRep));
                _buttonsHost.Children.Add(LinkButton(FenvoLia.Core.L10n.WinL10n.Get("stretch.btn.rollUp"), Close));
                break;
            case Phase.Completed:
                _buttonsHost.Children.Add(PrimaryPill(FenvoLia.Core.L10n.WinL10n.Get("stretch.btn.rollUp"), Close));
                // "Again" runs ResetToReady, which zeroes the reps and re-arms the completion
                // event for a new set.
                _buttonsHost.Children.Add(LinkButton(FenvoLia.Core.L10n.WinL10n.Get("stretch.btn.again"), ResetToReady));
                break;
        }
    }

    // ---- chrome helpers ----

    private static Button PrimaryPill(string label, Action onClick)
    {
        // The visual pill is a Border inside a template-less button, so its rounded shape and
        // colour are not overridden by default button chrome.
        var pill = new Border
        {
            Background = Cocoa,
            CornerRadius = new CornerRadius(22),
            Height = 46,
            Child = new TextBlock
            {
                Text = label,
                FontFamily = Font,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = OnInk,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var b = new Button
        {
            Content = pill,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Template = BareTemplate(),
        };
        // The callback is captured per button, and these buttons are discarded on the next
        // RebuildCardUi.
        b.Click += (_, _) => onClick();

        return b;
    }

    private static Button LinkButton(string label, Action onClick)
    {
        var b = new Button
        {
            Content = new TextBlock
            {
                Text = label,
                FontFamily = Font,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = Ink,
                TextDecorations = System.Windows.TextDecorations.Underline,
            },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 12, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = BareTemplate(),
        };
        b.Click += (_, _) => onClick();

        return b;
    }

    /// <summary>
    /// Builds a template holding only a stretched ContentPresenter, which removes the default
    /// button border, background and hover or pressed visuals. A new template is made on each call.
    /// </summary>
    private static ControlTemplate BareTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Stretch);
        t.VisualTree = presenter;
        return t;
    }

    private static BitmapImage? LoadImage(string path)
    {
        // A missing file returns null rather than throwing, and callers treat null as "use the
        // plain fallback".
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole image during EndInit, so the file is not held open
            // afterwards.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            // Freezing makes the bitmap immutable so it can be shared, as the static-field
            // initializers do with _fallbackCat and the paper image.
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            // Any decode or IO error is swallowed and reported as null, the same as a missing
            // file.
            return null;
        }
    }

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        // Frozen brushes are immutable and can be used from any thread, which the static brush
        // fields rely on.
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private enum Phase
    {
        Ready,
        Active,
        Completed,
    }
}
