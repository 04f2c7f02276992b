using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace FenvoLia.App.Desk;

/// <summary>
/// A transient speech slip above the character. Borderless and transparent so it
/// carries the same paper language as the notes rather than looking like an OS
/// toast.
/// </summary>
internal sealed class PaperSlip : Window
{
    private static readonly Brush Note = Frozen(244, 236, 223);
    private static readonly Brush Ink = Frozen(28, 23, 20);
    /// <summary>
    /// Alpha 214 of 255, about 84%, makes the passive text fainter than Ink while sharing its
    /// color.
    /// </summary>
    private static readonly Brush SleepyInk = Frozen(214, 28, 23, 20);
    private static readonly Brush Cocoa = Frozen(110, 79, 56);
    private static readonly Brush OnInk = Frozen(255, 244, 224);

    private readonly TextBlock _text;
    private readonly Button _closeButton;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    // Set true only for passive speech (idle chatter, nudges, sub-task capture).
    private bool _sleepyMode;
    private int _sleepyGen;
    private bool _ghostPassThrough;
    [DllImport("user32.dll", EntryPoint = "GetWindowLong")] private static extern int GetWindowLong(nint hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong")] private static extern int SetWindowLong(nint hWnd, int index, int value);
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x00000020;

    public PaperSlip()
    {
        // Four seconds is the hold for explicit speech; Say resets to this value because SaySleepy
        // changes the interval.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        // The layout direction is read once at construction, so a later language change does not
        // flip an existing slip.
        FlowDirection = FenvoLia.Core.L10n.WinL10n.IsRightToLeft()
            ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        _text = new TextBlock
        {
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ink,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 236,
            VerticalAlignment = VerticalAlignment.Center
        };
        // An x that reads unmistakably as "close", framed by a rounded square
        // and drawn with a vector icon face rather than a typed glyph.
        _closeButton = new Button
        {
            Width = 24,
            Height = 24,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = Cursors.Hand,
            Template = CloseTemplate()
        };
        // The glyph-only content would go unread, so give the button a name.
        System.Windows.Automation.AutomationProperties.SetName(
            _closeButton, FenvoLia.Core.L10n.WinL10n.Get("slip.closeLabel"));
        _closeButton.Click += (_, _) => Dismiss();
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_text);
        row.Children.Add(_closeButton);
        var card = new Border
        {
            Background = Note,
            CornerRadius = new CornerRadius(22),
            Padding = new Thickness(16, 12, 16, 12),
            Child = row
        };
        Content = card;
        _timer.Tick += (_, _) => OnAutoDismissTick();
    }

    public void Say(string text, Rect pet, Rect workArea)
    {
        // Explicit speech: a fresh statement supersedes any pending transient
        // dismiss rather than racing it.
        _sleepyGen++;
        _sleepyMode = false;
        _text.FontSize = 17;
        _text.FontWeight = FontWeights.SemiBold;
        _text.Foreground = Ink;
        _closeButton.Visibility = Visibility.Visible;
        _text.Text = text;
        System.Windows.Automation.AutomationProperties.SetName(
            this, FenvoLia.Core.L10n.WinL10n.Format("slip.saysA11y", text));
        // A prior say() may still have a fade animation running on this
        // property, which silently overrides any plain Opacity write and
        // leaves the slip invisible but still hit-testable. Clear it first.
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        Show();
        // Forces a measure pass so ActualWidth and ActualHeight reflect the new text before they
        // drive placement.
        UpdateLayout();
        // Ends the bubble 48% of the way across the character, e.g. pet at x=500 and 100 wide with
        // a 200-wide bubble gives left 348, so the right edge lands at 548.
        double left = pet.Left - ActualWidth + pet.Width * 0.48;
        double top = pet.Top - ActualHeight - 2;
        // The Math.Max keeps the clamp range valid when the bubble is wider than the work area
        // minus margins; Math.Clamp throws if min exceeds max, so without it the bubble is pinned
        // to the left edge plus 8 instead.
        Left = Math.Clamp(left, workArea.Left + 8, Math.Max(workArea.Left + 8, workArea.Right - ActualWidth - 8));
        Top = Math.Clamp(top, workArea.Top + 8, Math.Max(workArea.Top + 8, workArea.Bottom - ActualHeight - 8));
        // Also reapplies the ghost state: on a non-ghost slip this animates opacity to 1 over 180
        // ms, and in ghost mode it fades to 0.08 and keeps the slip click-through.
        ApplyGhostVisual();
        _timer.Stop();
        _timer.Interval = TimeSpan.FromSeconds(4);
        _timer.Start();
    }

    /// <summary>
    /// A passive, low-stakes line the character tosses off on its own: smaller,
    /// fainter text and a hold before it quietly fades. Keeps the same
    /// window and positioning as <see cref="Say"/>; only the feel differs.
    /// </summary>
    public void SaySleepy(string text, Rect pet, Rect workArea, double holdSeconds = 2.8)
    {
        _sleepyGen++;
        _sleepyMode = true;
        _text.FontSize = 16;
        _text.FontWeight = FontWeights.Medium;
        _text.Foreground = SleepyInk;
        // Hidden rather than Collapsed keeps the button's 34 pixels of width reserved, so the text
        // wraps the same way in both speech styles.
        _closeButton.Visibility = Visibility.Hidden;
        _text.Text = text;
        System.Windows.Automation.AutomationProperties.SetName(
            this, FenvoLia.Core.L10n.WinL10n.Format("slip.saysA11y", text));
        BeginAnimation(OpacityProperty, null);
        // Starts transparent so the window appears already faded out and then eases in.
        Opacity = 0;
        Show();
        UpdateLayout();
        double left = pet.Left - ActualWidth + pet.Width * 0.48;
        double top = pet.Top - ActualHeight - 2;
        Left = Math.Clamp(left, workArea.Left + 8, Math.Max(workArea.Left + 8, workArea.Right - ActualWidth - 8));
        Top = Math.Clamp(top, workArea.Top + 8, Math.Max(workArea.Top + 8, workArea.Bottom - ActualHeight - 8));
        // Ghost mode uses a much lower target opacity so the bubble never
        // pops in visibly on pass-through. Non-ghost mode fades to full.
        double targetOpacity = _ghostPassThrough ? 0.08 : 1.0;
        DoubleAnimation anim = new(0, targetOpacity, TimeSpan.FromMilliseconds(450))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        // The From value of 0 makes the fade start from nothing even if an earlier animation was
        // holding opacity elsewhere.
        BeginAnimation(OpacityProperty, anim);
        _timer.Stop();
        // Caller hold times are kept between 2 and 3.5 seconds; e.g. 10 becomes 3.5 and 0 becomes
        // 2.
        _timer.Interval = TimeSpan.FromSeconds(Math.Clamp(holdSeconds, 2.0, 3.5));
        _timer.Start();
    }

    // Passive speech (SaySleepy) fades out quietly; explicit speech (Say)
    // is hidden at once.
    private void OnAutoDismissTick()
    {
        _timer.Stop();
        if (!_sleepyMode)
        {
            Hide();
            return;
        }
        // Snapshot of the generation so the completion handler can tell whether this fade is still
        // the current one.
        int gen = _sleepyGen;
        DoubleAnimation anim = new(0, TimeSpan.FromMilliseconds(520))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        // Runs only if no Say, SaySleepy or Dismiss came after this fade began; each of those
        // bumps _sleepyGen, so a stale fade finishing late cannot hide a newer line.
        anim.Completed += (_, _) => { if (gen == _sleepyGen && _sleepyMode) { _sleepyMode = false; Hide(); } };
        BeginAnimation(OpacityProperty, anim);
    }

    /// <summary>The bubble's visible bounds in DIP, or null when not shown.</summary>
    public Rect? VisibleBoundsDip()
    {
        // Sizes of 1 DIP or less count as not shown, which covers a window that is visible but not
        // yet laid out.
        if (!IsVisible || ActualWidth <= 1 || ActualHeight <= 1)
        {
            return null;
        }
        return new Rect(Left, Top, ActualWidth, ActualHeight);
    }

    /// <summary>
    /// During ghost mode the bubble stays visible at low opacity and click-
    /// through so the user can read where the character has gone.
    /// <paramref name="ghostOpacity"/> is supplied by the caller.
    /// </summary>
    public void SetGhostPassThrough(bool ghost, double ghostOpacity = 0.08)
    {
        // Repeated calls with the same state do nothing, so a new ghostOpacity only takes effect
        // on an actual state change.
        if (_ghostPassThrough == ghost) return;
        _ghostPassThrough = ghost;
        // Animate to low opacity for ghost, back to full for "returning".
        ApplyGhostVisual(ghostOpacity);
    }

    private void ApplyGhostVisual(double ghostOpacity = 0.08)
    {
        // Opacity crossfade.
        double targetOpacity = _ghostPassThrough ? ghostOpacity : 1.0;
        // Without a From value the fade begins at the current animated opacity, so switching
        // mid-fade continues smoothly instead of jumping.
        DoubleAnimation anim = new(targetOpacity, TimeSpan.FromMilliseconds(_ghostPassThrough ? 140 : 180));
        BeginAnimation(OpacityProperty, anim);

        // WS_EX_TRANSPARENT toggle so the slip is skipped by hit testing
        // while ghosted. Re-enable on "returning" so the bubble becomes
        // interactive as the character re-emerges.
        IntPtr handle = new WindowInteropHelper(this).Handle;
        // Before the first Show there is no native handle; only the opacity change applies then,
        // and Say re-applies the style once the window exists.
        if (handle == IntPtr.Zero) return;
        int ex = GetWindowLong(handle, GwlExStyle);
        // Only the transparent extended-style bit changes; every other extended style the window
        // already has is kept.
        int want = _ghostPassThrough ? (ex | WsExTransparent) : (ex & ~WsExTransparent);
        // Skips the native write when the bit is already in the wanted state.
        if (want != ex) SetWindowLong(handle, GwlExStyle, want);
    }

    public void Dismiss()
    {
        // Bumping the generation stops any in-flight passive fade from later hiding a slip shown
        // after this dismissal.
        _sleepyGen++;
        _sleepyMode = false;
        _timer.Stop();
        // Clear any pending fade-out before leaving so the next show is
        // opaque rather than resuming mid-transition.
        BeginAnimation(OpacityProperty, null);
        // Full opacity is only possible after the animation is cleared, since an active animation
        // overrides a local value.
        Opacity = 1;
        Hide();
    }

    private static Brush Frozen(byte a, byte r, byte g, byte b)
    {
        SolidColorBrush brush = new(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    private static ControlTemplate CloseTemplate()
    {
        // The rounded square sits under the icon as the tap affordance; the
        // stock Button chrome (beveled gray box) is suppressed.
        ControlTemplate template = new(typeof(Button));
        // A FrameworkElementFactory tree is used because the template is built in code with no
        // XAML.
        FrameworkElementFactory square = new(typeof(Border));
        square.SetValue(Border.BackgroundProperty, Cocoa);
        square.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        FrameworkElementFactory glyph = new(typeof(TextBlock));
        glyph.SetValue(TextBlock.TextProperty, "\uE711");
        glyph.SetValue(TextBlock.FontFamilyProperty,
            new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"));
        glyph.SetValue(TextBlock.FontSizeProperty, 10.0);
        glyph.SetValue(TextBlock.ForegroundProperty, OnInk);
        glyph.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        glyph.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        square.AppendChild(glyph);
        template.VisualTree = square;
        return template;
    }
    private static Brush Frozen(byte r, byte g, byte b)
    {
        SolidColorBrush brush = new(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
