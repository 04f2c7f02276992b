/*
 * Places the pet's furniture pieces as separate topmost windows standing on the floor of the
 * primary screen's area. Each piece's horizontal centre is stored as a fraction of the area's
 * width: loaded at construction, applied by Relayout, updated while dragging and saved when a drag
 * ends. Rebuild recreates the windows from the current selection. Nothing appears, and the perch
 * points stay null, until Show is called; SetHidden can hide everything again. The tree also
 * drives a pendulum ball on a 16 ms timer, an away note, a tree card and a rim slice drawn over
 * the pet. KeepStageAbove puts the stage window back above these windows after each of them is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FenvoLia.App.Platform;
using FenvoLia.Core.Desk;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Motion;

namespace FenvoLia.App.Desk;

/// <summary>
/// The pet's furniture on the desktop floor of the primary screen: the cat tree (perches, swinging
/// ball, tree card, away note), the mat she curls up on (her den) and up to two accessories, each
/// in its own small borderless window below the stage. Items are dragged sideways along the floor;
/// their places are kept in <c>furniture-layout.json</c> as fractions of the screen width.
/// </summary>
internal sealed class Furniture
{
    /// <summary>
    /// The kind decides right-click behaviour: the tree opens its card, while the mat and
    /// accessories open a menu.
    /// </summary>
    public enum ItemKind { Tree, Den, Accessory }

    /// <summary>What the tree card shows, supplied by the App when the card opens.</summary>
    public sealed record TreeCardSnapshot(
        bool IsAwayLane,
        bool IsTransferInProgress,
        bool IsInFlightCallHere,
        string DestinationLabel,
        string? PlaceCueOverride,
        bool IsPetCurrentlyOnTree,
        string CurrentSpotLabel);

    /// <summary>
    /// One furniture window. Key indexes the saved fractions and the ghost targets; W and H are
    /// fixed DIP sizes; Cx is the live centre x. Ghost records the click-through state already
    /// applied, so repeated requests for the same state are skipped.
    /// </summary>
    private sealed class Piece(string key, ItemKind kind, string? accessoryId, Window win, double w, double h)
    {
        public readonly string Key = key;
        public readonly ItemKind Kind = kind;
        public readonly string? AccessoryId = accessoryId;
        public readonly Window Win = win;
        public readonly double W = w, H = h;
        public double Cx;
        public bool Ghost;
    }

    /// <summary>
    /// Win32 extended-style index and bits that NewWindow and SetGhost combine on each window's
    /// handle.
    /// </summary>
    private const int GwlExStyle = -20, WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExNoActivate = 0x08000000;
    /// <summary>
    /// SetWindowPos flags that change z-order only, without moving, resizing or activating the
    /// window.
    /// </summary>
    private const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoActivate = 0x0010;
    /// <summary>
    /// A press that moves less than 4 DIP counts as a click, not a drag.
    /// </summary>
    private const double DragThresholdDip = 4;
    /// <summary>
    /// P/Invoke entry points for reading and writing extended styles and reordering windows.
    /// </summary>
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// Frozen brushes shared by the note and the tree card.
    /// </summary>
    private static readonly Brush Note = Frozen(Color.FromRgb(244, 236, 223));
    private static readonly Brush Ink = Frozen(Color.FromRgb(28, 23, 20));

    private readonly MainWindow _stage;
    /// <summary>
    /// Returns the DIP-to-physical factor; physical coordinates equal DIP multiplied by it.
    /// </summary>
    private readonly Func<double> _scale;
    private readonly string _layoutPath;
    /// <summary>
    /// Maps each piece key to its centre as a fraction of the area width. It outlives Rebuild, so a
    /// piece that is removed and re-added keeps its place.
    /// </summary>
    private readonly Dictionary<string, double> _fractions;
    private readonly List<Piece> _pieces = new();
    private readonly TreeBallPendulum _ball = new();
    private readonly TreeBallBrushDetector _brush = new();
    /// <summary>
    /// A monotonic clock that gives both the pendulum's time steps and the brush detector's
    /// timestamps.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Runs at about 60 steps per second, and only while the pendulum reports motion.
    /// </summary>
    private readonly DispatcherTimer _ballTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    /// <summary>
    /// The defaults apply until ApplySelection. A null mat means there is no den piece.
    /// </summary>
    private DesktopTreeStyle _tree = DesktopCatalog.ResolveTree(DesktopCatalog.DefaultTreeId);
    private DesktopMatStyle? _mat = DesktopCatalog.ResolveMat(DesktopCatalog.DefaultMatId);
    private List<DesktopAccessoryStyle> _accessories = new();
    /// <summary>
    /// Rotates the ball image; it is null when the current tree has no interactive ball.
    /// </summary>
    private RotateTransform? _ballTurn;
    /// <summary>
    /// Created on first use and reused; the card is replaced each time it opens.
    /// </summary>
    private Window? _card, _note, _rim;
    private TextBlock? _noteText;
    /// <summary>
    /// The primary screen's area in DIP. It is refreshed on each Relayout, and its bottom is the
    /// floor.
    /// </summary>
    private Rect _area;
    /// <summary>
    /// Visibility needs both _shown and not _hidden. _rimWanted keeps the last rim request so it
    /// can be reapplied after a drag or a visibility change.
    /// </summary>
    private bool _shown, _hidden, _petAway, _callInFlight, _rimWanted;
    private double _lastBallStep;
    /// <summary>
    /// The current left-button press: the piece, the x where it started, the last x applied, and
    /// whether the drag threshold was crossed. It is null when no press is active.
    /// </summary>
    private (Piece P, double StartX, double LastX, bool Moved)? _press;

    /// <summary>
    /// Building the furniture loads the saved layout and creates all windows, but they stay hidden
    /// until Show. Closing the stage stops the ball timer and closes every window this class owns.
    /// </summary>
    public Furniture(MainWindow stage, Func<double> scale, string dataDir)
    {
        _stage = stage;
        _scale = scale;
        _layoutPath = Path.Combine(dataDir, "furniture-layout.json");
        _fractions = LoadLayout(_layoutPath);
        _area = Screens.Primary(_scale());
        _ballTimer.Tick += (_, _) => StepBall();
        _stage.Closed += (_, _) =>
        {
            _ballTimer.Stop();
            DismissTreeCard();
            foreach (var p in _pieces) p.Win.Close();
            _note?.Close();
            _rim?.Close();
        };
        Rebuild();
    }

    public event Action<ItemKind, double>? Moved;
    public event Action? StyleChanged;
    public event Action? BallClicked;
    public event Action? BallBrushed;
    public event Action? CallPetHereRequested;
    public event Action? SummonPetToTreeRequested;
    public event Action? HideMatRequested;
    public event Action? OpenTreePickerRequested;
    public event Action? OpenMatPickerRequested;
    public event Action? OpenAccessoriesPickerRequested;
    public event Action<string>? RemoveAccessoryRequested;

    public Func<TreeCardSnapshot>? TreeCardSnapshotProvider { get; set; }
    /// <summary>While true, brushing the cursor past the ball only moves the baseline.</summary>
    public Func<bool>? SuppressBallBrush { get; set; }
    /// <summary>
    /// True only after the press has moved past the drag threshold.
    /// </summary>
    public bool IsDraggingFurniture => _press is { Moved: true };
    public bool IsTreeCardOpen => _card is not null;
    public bool HasInteractiveBall => _tree.HasInteractiveBall;
    /// <summary>
    /// A mid tier needs both of its perch coordinates.
    /// </summary>
    public bool HasMidTier => _tree.PerchMidU is not null && _tree.PerchMidV is not null;
    public bool HasDen => _mat is not null;
    /// <summary>
    /// The size is zero when no mat is chosen.
    /// </summary>
    public Size DenSize => _mat is { } m ? new Size(m.Width, m.Height) : new Size(0, 0);

    /// <summary>
    /// Rebuild adds the tree before anything else, so once the constructor has run there is always
    /// a tree piece to find.
    /// </summary>
    private Piece TreePiece => _pieces.First(p => p.Kind == ItemKind.Tree);
    private double Floor => _area.Bottom;

    public Rect TreeRect
    {
        // The tree is centred on its Cx and stands with its bottom on the floor.
        get { var t = TreePiece; return new Rect(t.Cx - t.W / 2, Floor - t.H, t.W, t.H); }
    }

    /// <summary>Where her feet go on top of the tree; null until the furniture is shown.</summary>
    public Point? TreeTop => _shown ? At(_tree.PerchTopU, _tree.PerchTopV) : null;

    /// <summary>
    /// Null until the furniture is shown, or when the tree has no mid tier.
    /// </summary>
    public Point? MidPerch => _shown && HasMidTier ? At(_tree.PerchMidU!.Value, _tree.PerchMidV!.Value) : null;

    /// <summary>The middle tier: the tree's width from the mid perch down to the floor, in physical pixels; null without a mid tier.</summary>
    public Rect? MidTreeRectPhysical
    {
        // DIP values are multiplied by the scale; at 1.5, a tree left edge of 100 DIP becomes 150
        // px. The height runs from the mid perch down to the tree's bottom.
        get { if (MidPerch is not { } m) return null; var r = TreeRect; var s = _scale(); return new Rect(r.Left * s, m.Y * s, r.Width * s, (r.Bottom - m.Y) * s); }
    }

    /// <summary>Where she sits on the mat: its centre on the floor.</summary>
    public Point DenSpot => new(_pieces.FirstOrDefault(p => p.Kind == ItemKind.Den)?.Cx ?? BaseX(), Floor);

    /// <summary>
    /// Maps fractions of the tree's box to desktop DIP: u = 0.5 with v = 0 is the top centre of the
    /// tree.
    /// </summary>
    private Point At(double u, double v) { var r = TreeRect; return new Point(r.Left + u * r.Width, r.Top + v * r.Height); }

    /// <summary>The floor spot at the tree's foot, inside the screen's safe range.</summary>
    public double BaseX()
    {
        // The tree's centre x, passed through ScreenBoundsGuard against the area's edges and the
        // pet's size.
        var r = TreeRect;
        return ScreenBoundsGuard.ClampFootX(r.Left + r.Width / 2, _area.Left, _area.Right, MainWindow.PetSizeDip, 0.72);
    }

    /// <summary>
    /// Yields the top perch before the mid perch, and nothing before Show.
    /// </summary>
    public IEnumerable<(Surfaces.Kind Kind, Point At)> Perches()
    {
        if (TreeTop is { } top) yield return (Surfaces.Kind.TreeTop, top);
        if (MidPerch is { } mid) yield return (Surfaces.Kind.TreeMid, mid);
    }

    public bool AtTreeTop(double x, double y) => Near(TreeTop, x, y);
    public bool AtMidPerch(double x, double y) => Near(MidPerch, x, y);
    public bool OnTree(double x, double y) => AtTreeTop(x, y) || AtMidPerch(x, y);

    /// <summary>
    /// A point counts as on a perch within 4 DIP vertically and within 0.6 of the pet's width
    /// horizontally.
    /// </summary>
    private static bool Near(Point? p, double x, double y) =>
        p is { } q && Math.Abs(y - q.Y) <= 4 && Math.Abs(x - q.X) <= 0.6 * MainWindow.PetSizeDip;

    /// <summary>
    /// Layout runs before the windows are shown, so they appear in place rather than at default
    /// positions.
    /// </summary>
    public void Show()
    {
        _shown = true;
        Relayout();
        SyncVisibility();
    }

    public void SetHidden(bool hidden)
    {
        // Repeating the current state does nothing. Hiding also closes an open tree card.
        if (_hidden == hidden) return;
        _hidden = hidden;
        if (hidden) DismissTreeCard();
        SyncVisibility();
    }

    /// <summary>
    /// The list is copied so later changes by the caller do not affect it. The card is closed
    /// because it describes the old tree. Rebuild replaces every window before StyleChanged is
    /// raised.
    /// </summary>
    public void ApplySelection(DesktopTreeStyle tree, DesktopMatStyle? mat, IReadOnlyList<DesktopAccessoryStyle> accessories)
    {
        _tree = tree;
        _mat = mat;
        _accessories = accessories.ToList();
        DismissTreeCard();
        Rebuild();
        StyleChanged?.Invoke();
    }

    // ── ball ──

    public void KickBall(double impulse) { if (!HasInteractiveBall) return; _ball.Kick(impulse); StartBall(); }

    /// <summary>
    /// Does nothing on a tree without an interactive ball, like KickBall.
    /// </summary>
    public void KickBallFromRecoil(double intensity, double direction)
    {
        if (!HasInteractiveBall) return;
        _ball.KickFromTreeRecoil(intensity, direction);
        StartBall();
    }

    /// <summary>
    /// The step time is reset only when the timer starts. Otherwise, the first step after an idle
    /// period would use the whole idle time as its time step.
    /// </summary>
    private void StartBall()
    {
        if (_ballTimer.IsEnabled) return;
        _lastBallStep = _clock.Elapsed.TotalSeconds;
        _ballTimer.Start();
    }

    /// <summary>
    /// Advances the pendulum by the real time elapsed since the last step, and stops the timer once
    /// the ball reports it has come to rest.
    /// </summary>
    private void StepBall()
    {
        var now = _clock.Elapsed.TotalSeconds;
        var active = _ball.Step(now - _lastBallStep);
        _lastBallStep = now;
        // The new angle is applied to the rotation on the ball image.
        if (_ballTurn is not null) _ballTurn.Angle = _ball.AngleDegrees;
        if (!active) _ballTimer.Stop();
    }

    /// <summary>The ball's centre in desktop DIP, swung by the pendulum's angle.</summary>
    private Point BallCenter()
    {
        // The pivot defaults to the tree's centre, and the rest point defaults to the pivot. The
        // detector swings the rest point about the pivot by the current angle.
        var r = TreeRect;
        double pu = _tree.BallPivotU ?? 0.5, pv = _tree.BallPivotV ?? 0.5;
        var (x, y) = TreeBallBrushDetector.BallCenter(r.Left + pu * r.Width, r.Top + pv * r.Height,
            r.Left + (_tree.BallRestU ?? pu) * r.Width, r.Top + (_tree.BallRestV ?? pv) * r.Height, _ball.AngleRadians);
        return new Point(x, y);
    }

    /// <summary>Feeds one cursor sample (physical pixels) to the brush detector; a fast stroke across the ball swings it.</summary>
    public void SampleBallBrushAtScreenPhys(int physX, int physY, bool overVisiblePet)
    {
        // Samples are ignored with no interactive ball, or while the furniture is not visible.
        if (!HasInteractiveBall || !_shown || _hidden) return;
        // Converts physical pixels to DIP. The scale is floored at 0.5 so a zero or tiny scale
        // cannot blow up the division.
        var s = Math.Max(0.5, _scale());
        double x = physX / s, y = physY / s, now = _clock.Elapsed.TotalSeconds;
        // While over the pet, during a furniture drag, or when the caller suppresses it, the
        // sample still updates the detector's tracking but never kicks the ball.
        if (overVisiblePet || IsDraggingFurniture || SuppressBallBrush?.Invoke() == true)
        {
            _brush.ObserveSuppressed(x, y, now);
            return;
        }
        var c = BallCenter();
        // The detector returns an impulse only for a stroke that qualifies, and that impulse
        // swings the ball.
        if (_brush.Sample(x, y, now, c.X, c.Y) is not { } impulse) return;
        KickBall(impulse);
        BallBrushed?.Invoke();
    }

    public void ResetBallBrushTracking() => _brush.ResetTracking();

    // ── ghosting (click-through while the cursor passes) ──

    public void SetGhostTargets(HashSet<string> keys, double opacity)
    {
        // Ghosts each piece whose key is in the set and restores every other piece.
        foreach (var p in _pieces) SetGhost(p, keys.Contains(p.Key), opacity);
    }

    public void SetGhostPassThrough(bool ghost, double opacity)
    {
        foreach (var p in _pieces) SetGhost(p, ghost, opacity);
    }

    /// <summary>
    /// Matching state returns at once, so frequent cursor samples do not touch window styles.
    /// Opacity is set even when the window has no handle yet.
    /// </summary>
    private static void SetGhost(Piece p, bool ghost, double opacity)
    {
        if (p.Ghost == ghost) return;
        p.Ghost = ghost;
        p.Win.Opacity = ghost ? opacity : 1;
        var h = new WindowInteropHelper(p.Win).Handle;
        if (h == 0) return;
        var ex = GetWindowLong(h, GwlExStyle);
        // Only the click-through bit is toggled; the tool-window and no-activate bits set at
        // creation are kept.
        SetWindowLong(h, GwlExStyle, ghost ? ex | WsExTransparent : ex & ~WsExTransparent);
    }

    /// <summary>Keys of the shown items whose bounds, padded, hold the cursor (physical pixels).</summary>
    public HashSet<string> GhostKeysAt(int physX, int physY, double padDip) =>
        _pieces.Where(p => Hit(p, physX, physY, padDip)).Select(p => p.Key).ToHashSet();

    /// <summary>
    /// Hidden windows never count as under the cursor.
    /// </summary>
    public bool IsCursorOverAnyWindow(int physX, int physY, double padDip) => _pieces.Any(p => Hit(p, physX, physY, padDip));

    /// <summary>
    /// The cursor is converted to DIP and tested against the window's position and the piece's
    /// size, padded on every side. At scale 2, a cursor at 400 px tests as 200 DIP.
    /// </summary>
    private bool Hit(Piece p, int physX, int physY, double pad)
    {
        if (!p.Win.IsVisible) return false;
        var s = Math.Max(0.5, _scale());
        double x = physX / s, y = physY / s;
        return x >= p.Win.Left - pad && x <= p.Win.Left + p.W + pad && y >= p.Win.Top - pad && y <= p.Win.Top + p.H + pad;
    }

    // ── away note and tree card ──

    public void SetPetAway(bool away)
    {
        // When she is back, any pending call is cleared too.
        _petAway = away;
        if (!away) _callInFlight = false;
        RefreshAwayNoteState();
    }

    /// <summary>A call-here from the card did not bring her: the note goes back to where she is.</summary>
    public void ResetAwayNoteIncoming()
    {
        // Clearing the pending call makes the note show her destination again instead of
        // "incoming".
        _callInFlight = false;
        RefreshAwayNoteState();
    }

    public void RefreshAwayNoteState()
    {
        // She counts as away when the App has marked her away or the snapshot puts her in the away
        // lane.
        var snap = TreeCardSnapshotProvider?.Invoke();
        bool away = _petAway || snap?.IsAwayLane == true;
        // The note is only hidden here, not closed, and is reused the next time it is needed.
        if (!away || !_shown || _hidden || TreeTop is null) { _note?.Hide(); return; }
        if (_note is null)
        {
            // The note is built once and is click-through. Sizing to content, with a re-placement
            // on each size change, keeps it centred when the text length changes.
            _noteText = new TextBlock { Foreground = Ink, FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxWidth = 160 };
            _note = NewWindow(new Border { Background = Note, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4, 8, 4), Child = _noteText }, clickThrough: true);
            _note.SizeToContent = SizeToContent.WidthAndHeight;
            _note.SizeChanged += (_, _) => PlaceNote();
        }
        // During a call or a transfer, the note shows the snapshot's cue or a default "incoming"
        // text; otherwise it names her destination.
        var incoming = _callInFlight || snap?.IsTransferInProgress == true;
        _noteText!.Text = incoming
            ? snap?.PlaceCueOverride ?? WinL10n.Get("place.incoming")
            : WinL10n.Format("den.stageAway", snap?.DestinationLabel ?? "");
        _note.Show();
        // The note is placed after Show so its measured size is known. The stage is then put back
        // above this topmost window.
        PlaceNote();
        KeepStageAbove();
    }

    /// <summary>
    /// Centres the note over the tree top, 6 DIP above it.
    /// </summary>
    private void PlaceNote()
    {
        if (_note is null || TreeTop is not { } top) return;
        _note.Left = top.X - _note.ActualWidth / 2;
        _note.Top = top.Y - _note.ActualHeight - 6;
    }

    public void DismissTreeCard()
    {
        // The field is cleared before Close. That way, the Deactivated handler raised while
        // closing sees a different card and does not dismiss again.
        var card = _card;
        _card = null;
        card?.Close();
    }

    private void OpenTreeCard()
    {
        DismissTreeCard();
        // Without a provider, a minimal snapshot is built from the local away flag.
        var s = TreeCardSnapshotProvider?.Invoke()
                ?? new TreeCardSnapshot(_petAway, false, false, WinL10n.Get("place.thisPc"), null, false, "");
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock
        {
            Text = s.IsAwayLane ? WinL10n.Format("den.stageAway", s.DestinationLabel) : s.DestinationLabel,
            FontWeight = FontWeights.SemiBold, FontSize = 13, Foreground = Ink,
        });
        // The second line uses the cue override first, then "incoming" for a pending call, then
        // her current spot. An empty result is left out.
        var sub = s.PlaceCueOverride ?? (_callInFlight || s.IsInFlightCallHere ? WinL10n.Get("place.incoming") : s.CurrentSpotLabel);
        if (!string.IsNullOrEmpty(sub))
            panel.Children.Add(new TextBlock { Text = sub, FontSize = 12, Foreground = Ink, Margin = new Thickness(0, 2, 0, 6) });
        // The call button appears only when she is away and nothing is already under way. Setting
        // the in-flight flag before raising the event makes the note read "incoming" immediately.
        if (s.IsAwayLane && !s.IsTransferInProgress && !_callInFlight && !s.IsInFlightCallHere)
            panel.Children.Add(CardButton(WinL10n.Get("tray.callOver"), () =>
            {
                _callInFlight = true;
                RefreshAwayNoteState();
                CallPetHereRequested?.Invoke();
            }));
        // Summoning is offered only when she is here but not already on the tree.
        if (!s.IsAwayLane && !s.IsPetCurrentlyOnTree)
            panel.Children.Add(CardButton(WinL10n.Get("furniture.summonToTree"), () => SummonPetToTreeRequested?.Invoke()));
        panel.Children.Add(CardButton(WinL10n.Get("den.catTrees"), () => OpenTreePickerRequested?.Invoke()));
        // The card takes activation so that clicking elsewhere deactivates it. The identity check
        // stops an older card's deactivation from closing a newer one.
        var card = NewWindow(new Border { Background = Note, CornerRadius = new CornerRadius(10), Child = panel }, clickThrough: false, activates: true);
        card.SizeToContent = SizeToContent.WidthAndHeight;
        card.Deactivated += (_, _) => { if (_card == card) DismissTreeCard(); };
        // The card is positioned on Loaded, when its size is known: centred over the tree and 8
        // DIP above it.
        card.Loaded += (_, _) =>
        {
            var r = TreeRect;
            card.Left = r.Left + r.Width / 2 - card.ActualWidth / 2;
            card.Top = r.Top - card.ActualHeight - 8;
        };
        _card = card;
        card.Show();
        card.Activate();
    }

    /// <summary>
    /// Every card button closes the card before running its action.
    /// </summary>
    private Button CardButton(string text, Action run)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Stretch };
        b.Click += (_, _) => { DismissTreeCard(); run(); };
        return b;
    }

    /// <summary>The slice of the tree-top rim in front of her feet, drawn above the stage while she sits up there.</summary>
    public void SetTreeTopRimFrontVisible(bool visible)
    {
        // The request is stored even when it cannot be met now, so later visibility changes and
        // tree drags can reapply it.
        _rimWanted = visible;
        // If the rim is unwanted, the furniture is not visible, or there is no tree top, an
        // existing rim is hidden.
        if (!visible || !_shown || _hidden || TreeTop is not { } top) { if (_rim?.IsVisible == true) _rim.Hide(); return; }
        if (_rim is null)
        {
            // The rim is owned by the stage, which needs the stage's window handle. Without one,
            // nothing happens until a later call. An owned window stays above its owner in
            // z-order.
            if (new WindowInteropHelper(_stage).Handle == 0) return;
            _rim = NewWindow(new Border(), clickThrough: true);
            _rim.Owner = _stage;
        }
        var r = TreeRect;
        // The rim is 0.9 pet widths wide, and tall enough for 6% of the tree's height but never
        // less than 6 DIP.
        double w = 0.9 * MainWindow.PetSizeDip, h = Math.Max(6, 0.06 * r.Height);
        // The rim uses the same art as the tree's base layer, so the slice matches what is drawn
        // beneath it. The viewbox below selects the part of the art under the rim, as fractions of
        // the tree's box.
        var art = TrayIconRenderer.LoadPropImage(_tree.HasInteractiveBall ? _tree.NoBallFile! : _tree.AssetFile);
        ((Border)_rim.Content).Background = art is null ? null : new ImageBrush(art)
        {
            ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
            Viewbox = new Rect((top.X - w / 2 - r.Left) / r.Width, (top.Y - r.Top) / r.Height, w / r.Width, h / r.Height),
        };
        // The rim's top edge sits at the perch height, so it covers her feet.
        _rim.Left = top.X - w / 2; _rim.Top = top.Y; _rim.Width = w; _rim.Height = h;
        _rim.Show();
    }

    // ── building, placing, dragging ──

    private void Rebuild()
    {
        // Rebuilding drops all old windows, any press in progress and the ball's motion.
        foreach (var p in _pieces) p.Win.Close();
        _pieces.Clear();
        _press = null;
        _ball.Reset();
        _ballTurn = null;
        var grid = new Grid();
        // With an interactive ball, the tree is drawn as the ball-less base plus a separate ball
        // layer that can rotate.
        grid.Children.Add(ArtImage(_tree.HasInteractiveBall ? _tree.NoBallFile! : _tree.AssetFile));
        if (_tree.HasInteractiveBall)
        {
            // The rotation centre is the ball pivot, scaled to the tree's DIP size.
            _ballTurn = new RotateTransform(0, _tree.BallPivotU!.Value * _tree.Width, _tree.BallPivotV!.Value * _tree.Height);
            var ball = ArtImage(_tree.BallFile!);
            ball.RenderTransform = _ballTurn;
            grid.Children.Add(ball);
        }
        // The keys "tree", "mat" and "acc:" plus the accessory id are what the layout file and the
        // ghost targets use.
        Add("tree", ItemKind.Tree, null, grid, _tree.Width, _tree.Height, DesktopCatalog.DefaultTreeX);
        if (_mat is { } m) Add("mat", ItemKind.Den, null, ArtImage(m.AssetFile), m.Width, m.Height, DesktopCatalog.DefaultMatX);
        foreach (var a in _accessories)
            Add("acc:" + a.Id, ItemKind.Accessory, a.Id, ArtImage(a.AssetFile), a.Width, a.Height, a.DefaultNormalizedX);
        // New windows stay hidden unless the furniture is already shown and not hidden.
        Relayout();
        SyncVisibility();
    }

    private void Add(string key, ItemKind kind, string? accessoryId, UIElement art, double w, double h, double defaultFraction)
    {
        // The default fraction is used only when no saved place exists for this key.
        var win = NewWindow(art, clickThrough: false);
        var p = new Piece(key, kind, accessoryId, win, w, h);
        if (!_fractions.ContainsKey(key)) _fractions[key] = defaultFraction;
        // The press records the start and last x in desktop DIP. Capturing the mouse keeps move
        // events coming after the cursor leaves this small window.
        win.MouseLeftButtonDown += (_, e) => { _press = (p, AbsX(win, e), AbsX(win, e), false); win.CaptureMouse(); e.Handled = true; };
        // Moves drag only the piece that was pressed, and only while the left button is held.
        win.MouseMove += (_, e) => { if (_press is { } d && d.P == p && e.LeftButton == MouseButtonState.Pressed) Drag(d, AbsX(win, e)); };
        win.MouseLeftButtonUp += (_, e) => Release(p, e.GetPosition(win));
        // Losing capture, for example to another window, ends the press and saves if it had moved.
        win.LostMouseCapture += (_, _) => { if (_press is { } d && d.P == p) { _press = null; if (d.Moved) SaveLayout(); } };
        // Handling the event stops the default context behaviour, so the piece's own menu or card
        // appears.
        win.MouseRightButtonUp += (_, e) => { e.Handled = true; OpenMenu(p); };
        _pieces.Add(p);
    }

    /// <summary>
    /// Adds the window's left edge to the local x. Local coordinates alone would shift as the
    /// window moves under the cursor.
    /// </summary>
    private static double AbsX(Window w, MouseEventArgs e) => w.Left + e.GetPosition(w).X;

    private void Drag((Piece P, double StartX, double LastX, bool Moved) d, double x)
    {
        // Under the threshold nothing happens. The first move past it closes the tree card.
        if (!d.Moved && Math.Abs(x - d.StartX) < DragThresholdDip) return;
        if (!d.Moved) DismissTreeCard();
        var p = d.P;
        // The centre moves by the cursor's change since the last move and is clamped so the whole
        // piece stays on screen. On a 0–1920 area, a 200-wide piece stays between 100 and 1820.
        var cx = Math.Clamp(p.Cx + x - d.LastX, _area.Left + p.W / 2, _area.Right - p.W / 2);
        var dx = cx - p.Cx;
        // LastX follows the cursor even when the piece is clamped at an edge, so moving back
        // starts moving it again at once.
        _press = (p, d.StartX, x, true);
        if (Math.Abs(dx) < 0.01) return;
        p.Cx = cx;
        // The fraction is measured from the area's left edge; a centre of 960 on a 1920-wide area
        // gives 0.5. Max guards against a zero width.
        _fractions[p.Key] = (cx - _area.Left) / Math.Max(1, _area.Width);
        Place(p);
        // Dragging the tree carries the away note and any wanted rim along with it.
        if (p.Kind == ItemKind.Tree) { PlaceNote(); if (_rimWanted) SetTreeTopRimFrontVisible(true); }
        // Listeners receive the kind and the DIP offset actually applied.
        Moved?.Invoke(p.Kind, dx);
    }

    private void Release(Piece p, Point local)
    {
        // A release counts only for the piece that received the press.
        if (_press is not { } d || d.P != p) return;
        _press = null;
        // Clearing the press first means the LostMouseCapture handler that follows finds nothing
        // and does not save twice.
        p.Win.ReleaseMouseCapture();
        // A drag is saved. A click on anything other than the tree does nothing.
        if (d.Moved) { SaveLayout(); return; }
        if (p.Kind != ItemKind.Tree) return;
        if (HasInteractiveBall)
        {
            var c = BallCenter();
            var r = TreeRect;
            // The click point is turned into desktop DIP through the tree's box and counts as a
            // hit within the detector's default radius of the ball's centre.
            if ((new Point(r.Left + local.X, r.Top + local.Y) - c).Length <= TreeBallBrushDetector.DefaultHitRadius)
            {
                // The click time is recorded with the brush detector before the kick.
                _brush.MarkExternalTrigger(_clock.Elapsed.TotalSeconds);
                // The ball is kicked away from the side clicked: left of centre gives -4.8, right
                // gives 4.8.
                KickBall(r.Left + local.X < c.X ? -4.8 : 4.8);
                BallClicked?.Invoke();
                return;
            }
        }
        // A click elsewhere on the tree opens its card.
        OpenTreeCard();
    }

    private void OpenMenu(Piece p)
    {
        // Right-clicking the tree opens the same card as a left-click, not a menu.
        if (p.Kind == ItemKind.Tree) { OpenTreeCard(); return; }
        var menu = new ContextMenu();
        void Item(string text, Action run) { var i = new MenuItem { Header = text }; i.Click += (_, _) => run(); menu.Items.Add(i); }
        if (p.Kind == ItemKind.Den)
        {
            Item(WinL10n.Get("den.catMats"), () => OpenMatPickerRequested?.Invoke());
            Item(WinL10n.Get("cat.mat.none"), () => HideMatRequested?.Invoke());
        }
        else
        {
            Item(WinL10n.Get("den.catAccessories"), () => OpenAccessoriesPickerRequested?.Invoke());
            Item(WinL10n.Get("furniture.putAway"), () => RemoveAccessoryRequested?.Invoke(p.AccessoryId!));
        }
        // The menu opens at the piece's window.
        menu.PlacementTarget = p.Win;
        menu.IsOpen = true;
    }

    private void Relayout()
    {
        // The area is re-read so changes of screen or scale take effect.
        _area = Screens.Primary(_scale());
        foreach (var p in _pieces)
        {
            // Max keeps the upper bound from falling below the lower one when a piece is wider
            // than the area, because Math.Clamp throws when its minimum exceeds its maximum.
            p.Cx = Math.Clamp(_area.Left + _fractions[p.Key] * _area.Width, _area.Left + p.W / 2, Math.Max(_area.Left + p.W / 2, _area.Right - p.W / 2));
            Place(p);
        }
        PlaceNote();
    }

    private void Place(Piece p)
    {
        // The window is centred on Cx with its bottom on the floor.
        p.Win.Left = p.Cx - p.W / 2;
        p.Win.Top = Floor - p.H;
        p.Win.Width = p.W;
        p.Win.Height = p.H;
    }

    private void SyncVisibility()
    {
        var show = _shown && !_hidden;
        foreach (var p in _pieces)
            if (show) p.Win.Show(); else p.Win.Hide();
        // Showing topmost windows can cover the stage, so the stage is put back on top.
        if (show) KeepStageAbove();
        // The note and rim are re-evaluated so they follow the new visibility.
        RefreshAwayNoteState();
        SetTreeTopRimFrontVisible(_rimWanted);
    }

    /// <summary>The furniture windows are topmost too; the stage is put back above them.</summary>
    private void KeepStageAbove()
    {
        // A handle of -1 (the topmost band) re-inserts the stage at the top of that band without
        // moving, sizing or activating it. Nothing happens before the stage has a handle.
        var h = new WindowInteropHelper(_stage).Handle;
        if (h != 0) SetWindowPos(h, -1, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
    }

    private static Window NewWindow(UIElement content, bool clickThrough, bool activates = false)
    {
        // The window is borderless, transparent, topmost and kept off the taskbar. WPF accepts
        // AllowsTransparency only with WindowStyle.None.
        var w = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, AllowsTransparency = true,
            Background = Brushes.Transparent, Topmost = true, ShowInTaskbar = false, ShowActivated = activates,
            Content = content,
        };
        // Styles are applied as soon as the handle exists, before the window is first shown.
        // Tool-window keeps it out of window switching, no-activate stops clicks from taking
        // focus, and transparent passes clicks through.
        w.SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(w).Handle;
            var ex = GetWindowLong(h, GwlExStyle) | WsExToolWindow;
            if (!activates) ex |= WsExNoActivate;
            if (clickThrough) ex |= WsExTransparent;
            SetWindowLong(h, GwlExStyle, ex);
        };
        return w;
    }

    /// <summary>
    /// Fill stretches the art to the piece's W and H, which the window is sized to.
    /// </summary>
    private static Image ArtImage(string file) => new() { Source = TrayIconRenderer.LoadPropImage(file), Stretch = Stretch.Fill };

    private static Dictionary<string, double> LoadLayout(string path)
    {
        try
        {
            // A missing file or a JSON null gives an empty layout. Read or parse errors are logged
            // and also give an empty layout.
            if (File.Exists(path) && JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(path)) is { } d)
                return d;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { ProbeLog.Write("furniture layout unreadable: " + e.Message); }
        return new Dictionary<string, double>();
    }

    private void SaveLayout()
    {
        try
        {
            // The data directory is created first, so the first save works on a fresh install.
            Directory.CreateDirectory(Path.GetDirectoryName(_layoutPath)!);
            // The whole dictionary is written, including places for items not currently shown.
            File.WriteAllText(_layoutPath, JsonSerializer.Serialize(_fractions));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { ProbeLog.Write("furniture layout not saved: " + e.Message); }
    }

    /// <summary>
    /// Returns an immutable brush that can be shared by every furniture window.
    /// </summary>
    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
}
