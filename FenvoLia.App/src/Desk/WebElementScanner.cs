/*
 * Builds a picture of the frontmost browser page from Windows UI Automation, for planners that
 * work in DIPs. ScanFrontmostWebWindowGeometry runs first. It finds the browser window and the app
 * windows in front of it, then collects tabs, page elements, merged text lines and possible video
 * players, all keyed back to their live automation elements. EnrichMediaVisualHintsAsync takes
 * that result and adds brightness and motion hints from screen captures. ProbeActiveSession and
 * ProbeReactiveSignals are lighter reads between or during scans. The instance keeps no state, so
 * each call depends only on its arguments and the screen at that moment.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using FenvoLia.App.Platform;
using FenvoLia.Core.Motion;

namespace FenvoLia.App.Desk;

/// <summary>
/// Reads the frontmost browser window's page through Windows UI Automation into the library's
/// <see cref="WebPageSnapshot"/>: text lines, images, videos, tabs, buttons, links, input boxes and
/// the scrollbar thumb, in DIPs. Runs off the UI thread; every call tolerates the page changing
/// or vanishing under it.
/// </summary>
internal sealed class WebElementScanner
{
    /// <summary>One scanned page: the snapshot the planners read and the live elements behind its rects.</summary>
    internal sealed record ScanResult(
        nint WindowHandle,
        double Scale,
        Rect WindowBoundsDip,
        WebPageSnapshot Snapshot,
        IReadOnlyDictionary<WebElementRect, AutomationElement> ElementsByRect,
        IReadOnlyList<WebElementRect> VideoCandidates,
        IReadOnlyDictionary<WebElementRect, string> TextByRect);

    /// <summary>Cheap signals read between scans and during a running play.</summary>
    internal readonly record struct Probe(
        bool IsSecureInput,
        double? VerticalScrollPercent = null,
        WebElementRect? SelectionBoundsDip = null,
        WebElementRect? TargetBoundsDip = null,
        WebElementRect? WindowBoundsDip = null);

    /// <summary>
    /// Matched against the lowercased process name of each window, so every entry must be
    /// lowercase.
    /// </summary>
    private static readonly string[] BrowserProcesses =
        { "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "iexplore", "librewolf", "waterfox", "arc" };
    /// <summary>
    /// Matched case-sensitively against the window title, which is why both capitalisations of
    /// "Private browsing" are listed.
    /// </summary>
    private static readonly string[] PrivateTitleMarks = { "InPrivate", "Incognito", "Private Browsing", "Private browsing" };
    // A frame difference above this between two captures 0.18 s apart counts as moving pictures.
    private const double AnimatingFrameDifference = 0.015;
    /// <summary>
    /// After sorting by area, only this many of the largest unlabelled video-shaped boxes are kept.
    /// </summary>
    private const int MaxVideoCandidates = 4;

    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(nint hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll")] private static extern bool CloseDesktop(nint desktop);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformationW(nint obj, int index, StringBuilder info, int length, out int needed);
    /// <summary>
    /// Read-only access is enough to query the desktop's name.
    /// </summary>
    private const uint DesktopReadObjects = 0x0001;
    private const int UoiName = 2;

    /// <summary>
    /// True while the secure desktop (UAC prompt, lock or sign-in screen) takes input: the input
    /// desktop cannot be opened, or is not the user's "Default" desktop.
    /// </summary>
    public static bool IsSecureDesktopActive()
    {
        nint desk = OpenInputDesktop(0, false, DesktopReadObjects);
        // A desktop that cannot be opened is treated as secure, so failing to check never counts
        // as the normal desktop.
        if (desk == 0) return true;
        try
        {
            var name = new StringBuilder(64);
            // The length argument is in bytes, so the UTF-16 capacity is doubled. If the query
            // fails, the result is false, meaning not secure. A name such as "Winlogon" returns
            // true.
            return GetUserObjectInformationW(desk, UoiName, name, name.Capacity * 2, out _)
                && !name.ToString().Equals("Default", StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseDesktop(desk); }
    }

    /// <summary>
    /// Scans the frontmost browser window's elements into a snapshot. Null when no browser window
    /// is on screen or its page cannot be read.
    /// </summary>
    public ScanResult? ScanFrontmostWebWindowGeometry(
        nint ownHwnd, double scale, WebGeoPoint petFoot, double petSize, WebGeoPoint cursorDip,
        WebGeoPoint? lastClick, double sinceClick, double sinceInput, double sinceTyping,
        double scrollRead, double scrollDelta, WebElementRect? perchedLine,
        bool hasVisualSlicePermission, bool bodyTypingWatchActive, double selectionStableSeconds)
    {
        // The deconstruction pattern fails on null, so a missing browser window ends the scan
        // here.
        if (FrontmostWebWindow(ownHwnd, scale) is not var (hwnd, bounds, covering)) return null;
        try
        {
            var root = AutomationElement.FromHandle(hwnd);
            // The page's document may be absent. Tabs are still collected from the whole window
            // below.
            var doc = FindDocument(root);
            var byRect = new Dictionary<WebElementRect, AutomationElement>();
            var elements = new List<WebElementRect>();
            var textFragments = new List<(WebElementRect Rect, AutomationElement El, string Text)>();
            var videoCandidates = new List<WebElementRect>();

            // Rects that are invalid or hidden behind a covering window are dropped. TryAdd keeps
            // the first element seen for a repeated rect, while the list itself may still hold the
            // duplicate.
            void Add(WebElementRect r, AutomationElement el)
            {
                if (!r.IsValid || IsCovered(r, covering)) return;
                elements.Add(r);
                byRect.TryAdd(r, el);
            }

            // Every property later read through Cached is fetched in bulk by the FindAll calls
            // inside the active scope. Reading an uncached property that way would throw.
            var cache = new CacheRequest();
            cache.Add(AutomationElement.BoundingRectangleProperty);
            cache.Add(AutomationElement.ControlTypeProperty);
            cache.Add(AutomationElement.LocalizedControlTypeProperty);
            cache.Add(AutomationElement.IsOffscreenProperty);
            cache.Add(AutomationElement.NameProperty);
            cache.Add(SelectionItemPattern.IsSelectedProperty);
            using (cache.Activate())
            {
                foreach (AutomationElement tab in root.FindAll(TreeScope.Descendants,
                             new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem)))
                {
                    // With ignoreDefaultValue set, a tab that doesn't support the property yields
                    // a non-bool sentinel, so it counts as unselected.
                    var selected = tab.GetCachedPropertyValue(SelectionItemPattern.IsSelectedProperty, true) is true;
                    Add(ToDip(tab.Cached.BoundingRectangle, scale, selected ? WebElementKind.ActiveTab : WebElementKind.Tab), tab);
                }
                if (doc is not null)
                {
                    foreach (AutomationElement el in doc.FindAll(TreeScope.Descendants, PageElementCondition))
                    {
                        // Elements scrolled out of view are skipped before any box is computed.
                        if (el.Cached.IsOffscreen) continue;
                        var type = el.Cached.ControlType;
                        var box = el.Cached.BoundingRectangle;
                        if (type == ControlType.Text)
                        {
                            var r = ToDip(box, scale, WebElementKind.TextLine);
                            // Text fragments are not added to the element list. They wait to be
                            // merged into lines, but each fragment's rect still maps to its
                            // element.
                            if (r.IsValid && !IsCovered(r, covering)) { textFragments.Add((r, el, el.Cached.Name)); byRect.TryAdd(r, el); }
                        }
                        else if (KindOf(type, el.Cached.LocalizedControlType) is { } kind)
                            Add(ToDip(box, scale, kind), el);
                        else if (type == ControlType.Group || type == ControlType.Custom || type == ControlType.Pane)
                        {
                            // A big, screen-shaped box with no role of its own may be a video player.
                            var r = ToDip(box, scale, WebElementKind.Video);
                            // A zero height gives aspect 0, which fails the range test below.
                            double aspect = r.Height > 0 ? r.Width / r.Height : 0;
                            // With petSize 100, a box needs at least 135 × 85 DIP and an aspect
                            // from 1.2 to 2.4. A 640 × 360 player (aspect about 1.78) qualifies,
                            // while a square 400 × 400 panel does not.
                            if (r.IsValid && r.Width >= petSize * 1.35 && r.Height >= petSize * 0.85
                                && aspect is >= 1.2 and <= 2.4 && !IsCovered(r, covering))
                            {
                                videoCandidates.Add(r);
                                byRect.TryAdd(r, el);
                            }
                        }
                    }
                }
            }

            // Each merged line keeps its fragments' text, left to right, and the first fragment's element.
            var textByRect = new Dictionary<WebElementRect, string>();
            // Merged lines enter the element list as-is. Their text and element come from
            // whichever fragments overlap them.
            foreach (var line in WebTextLineMerger.Merge(textFragments.Select(f => f.Rect), petSize))
            {
                elements.Add(line);
                var parts = textFragments.Where(f => Overlaps(f.Rect, line)).OrderBy(f => f.Rect.Left).ToList();
                // A merged line with no overlapping fragment stays in the list but gets no element
                // and no text.
                if (parts.Count == 0) continue;
                byRect.TryAdd(line, parts[0].El);
                // Blank fragment names are dropped before joining, so a line never gains doubled
                // spaces from them.
                textByRect.TryAdd(line, string.Join(" ", parts.Select(f => f.Text.Trim()).Where(t => t.Length > 0)));
            }

            // A candidate already overlapped by an element labelled Video through its localized
            // role is not offered again. The rest are ranked largest area first.
            var videos = videoCandidates
                .Where(c => !elements.Any(e => e.Kind == WebElementKind.Video && Overlaps(e, c)))
                .OrderByDescending(c => c.Width * c.Height).Take(MaxVideoCandidates).ToList();
            // The selection is read only when a document exists. Privacy and password state are
            // read now, at scan time.
            var snapshot = new WebPageSnapshot(
                bounds.Left, bounds.Top, bounds.Right, bounds.Bottom, elements, petFoot, petSize,
                doc is null ? null : SelectionOf(doc, scale), selectionStableSeconds, cursorDip, lastClick,
                sinceClick, sinceInput, sinceTyping, scrollRead, scrollDelta, perchedLine,
                IsPrivateWindow(hwnd), IsPasswordFocused(), bodyTypingWatchActive, hasVisualSlicePermission);
            return new ScanResult(hwnd, scale, bounds, snapshot, byRect, videos, textByRect);
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or COMException or InvalidOperationException)
        {
            // Only the exception type name is logged, and the whole scan yields null.
            ProbeLog.Write("webscan: page unreadable (" + ex.GetType().Name + ")");
            return null;
        }
    }

    /// <summary>
    /// Reads the screen under large images (brightness) and video candidates (two captures: moving
    /// or not). A moving candidate becomes a video; a requested play takes every candidate.
    /// </summary>
    public async Task<ScanResult?> EnrichMediaVisualHintsAsync(ScanResult scan, bool images, bool videos,
        bool manual, double petSize, CancellationToken ct)
    {
        // Copies are edited, so the scan passed in keeps its original elements and map.
        var elements = scan.Snapshot.Elements.ToList();
        var byRect = new Dictionary<WebElementRect, AutomationElement>(scan.ElementsByRect);
        void Replace(int i, WebElementRect r)
        {
            // A rect with a new hint is a different key, so its element is moved to the
            // replacement key.
            if (byRect.Remove(elements[i], out var el)) byRect.TryAdd(r, el);
            elements[i] = r;
        }

        if (images)
        {
            for (int i = 0; i < elements.Count; i++)
            {
                var e = elements[i];
                // Only large images are sampled. With petSize 100, that means at least 150 wide
                // and 100 tall.
                if (e.Kind != WebElementKind.Image || e.Width < petSize * 1.5 || e.Height < petSize) continue;
                // When the capture fails, the image keeps no brightness hint.
                if (Capture(e, scan.Scale) is { } px)
                    Replace(i, e with { BrightnessHint = WebLuminanceEstimator.MeanLuminance(px, 4, isBgra: true) });
            }
        }
        if (videos)
        {
            var targets = elements.Select((e, i) => (e, i)).Where(p => p.e.Kind == WebElementKind.Video).ToList();
            // All first captures are taken before a single wait, so every pair is about 0.18 s
            // apart and the delay is paid once.
            var first = targets.Select(t => Capture(t.e, scan.Scale)).ToList();
            var candFirst = scan.VideoCandidates.Select(c => Capture(c, scan.Scale)).ToList();
            // A cancelled token ends the method here with an exception, before any motion hint is
            // written.
            await Task.Delay(180, ct).ConfigureAwait(false);
            // targets holds each video's index in elements, so Replace updates the same slot.
            for (int k = 0; k < targets.Count; k++)
                Replace(targets[k].i, targets[k].e with { IsAnimatingHint = Moving(first[k], Capture(targets[k].e, scan.Scale)) });
            for (int k = 0; k < scan.VideoCandidates.Count; k++)
            {
                var c = scan.VideoCandidates[k];
                bool moving = Moving(candFirst[k], Capture(c, scan.Scale));
                // Still candidates are dropped unless the play was requested manually, in which
                // case they join with IsAnimatingHint false.
                if (!moving && !manual) continue;
                var video = c with { IsAnimatingHint = moving };
                if (scan.ElementsByRect.TryGetValue(c, out var el)) byRect.TryAdd(video, el);
                elements.Add(video);
            }
        }
        // The visual-slice flag is set true whatever the snapshot carried before.
        return scan with
        {
            Snapshot = scan.Snapshot with { Elements = elements, HasVisualSlicePermission = true },
            ElementsByRect = byRect,
        };
    }

    /// <summary>
    /// During a play: is the page still there, where is the target, is there a selection. The
    /// target is reported as the plan names it: <paramref name="planned"/> moved by however far its
    /// element has moved from <paramref name="scanBox"/>, its box at scan time.
    /// </summary>
    public Probe ProbeActiveSession(nint hwnd, AutomationElement? target, bool checkSelection, double scale,
        WebElementRect scanBox, WebElementRect planned)
    {
        // When the window's bounds cannot be read, the window is reported as gone and the
        // selection check below is skipped.
        var window = WindowGeometry.BoundsOf(hwnd, scale) is { } b
            ? new WebElementRect(b.Left, b.Top, b.Right, b.Bottom, WebElementKind.Window)
            : (WebElementRect?)null;
        WebElementRect? targetBounds = null, selection = null;
        try
        {
            // The element's current box is used only for its offset from scan time. The kind
            // passed to ToDip does not matter here.
            if (target is not null && !target.Current.IsOffscreen
                && ToDip(target.Current.BoundingRectangle, scale, WebElementKind.TextLine) is { IsValid: true } now)
            {
                // A target scanned at top 400 and now at top 250 gives dy = −150, so the planned
                // box is moved up by 150 DIP.
                double dx = now.Left - scanBox.Left, dy = now.Top - scanBox.Top;
                targetBounds = planned with { Left = planned.Left + dx, Top = planned.Top + dy, Right = planned.Right + dx, Bottom = planned.Bottom + dy };
            }
            if (checkSelection && window is not null && FindDocument(AutomationElement.FromHandle(hwnd)) is { } doc)
                selection = SelectionOf(doc, scale);
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or COMException or InvalidOperationException) { }
        // Scroll position is left null because this probe doesn't read it. Any automation failure
        // above leaves target and selection null.
        return new Probe(IsPasswordFocused(), null, selection, targetBounds, window);
    }

    /// <summary>Between scans: the page's scroll position and selection, and whether a password box has focus.</summary>
    public Probe ProbeReactiveSignals(nint ownHwnd, double scale)
    {
        bool secure = IsPasswordFocused();
        // With no browser in front, only the password state is reported.
        if (FrontmostWebWindow(ownHwnd, scale) is not var (hwnd, _, _)) return new Probe(secure);
        try
        {
            if (FindDocument(AutomationElement.FromHandle(hwnd)) is not { } doc) return new Probe(secure);
            // The percent is read only when the page scrolls vertically. Otherwise scroll stays
            // null.
            double? scroll = doc.TryGetCurrentPattern(ScrollPattern.Pattern, out var sp)
                && ((ScrollPattern)sp).Current.VerticallyScrollable
                ? ((ScrollPattern)sp).Current.VerticalScrollPercent : null;
            return new Probe(secure, scroll, SelectionOf(doc, scale));
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or COMException or InvalidOperationException)
        {
            return new Probe(secure);
        }
    }

    /// <summary>
    /// Limits the page walk to these roles. Group, Custom and Pane can only become a Video, either
    /// by localized role or as a video candidate.
    /// </summary>
    private static readonly System.Windows.Automation.Condition PageElementCondition = new OrCondition(
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Image),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Hyperlink),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ComboBox),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Thumb),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Group),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Custom),
        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Pane));

    private static WebElementKind? KindOf(ControlType type, string? localized)
    {
        if (type == ControlType.Image) return WebElementKind.Image;
        if (type == ControlType.Button) return WebElementKind.Button;
        if (type == ControlType.Hyperlink) return WebElementKind.Link;
        if (type == ControlType.Edit || type == ControlType.ComboBox) return WebElementKind.InputBox;
        // An element that matches none of these types and isn't named a video returns null, which
        // sends it to the unlabelled-box check.
        if (type == ControlType.Thumb) return WebElementKind.ScrollbarThumb;
        // Browsers expose <video> as a group whose localized role reads "video".
        if (localized?.Contains("video", StringComparison.OrdinalIgnoreCase) == true) return WebElementKind.Video;
        return null;
    }

    /// <summary>The first browser window front to back (other windows may cover part of it), with the windows in front of it.</summary>
    private static (nint Hwnd, Rect Bounds, List<WindowGeometry.Win> Covering)? FrontmostWebWindow(nint ownHwnd, double scale)
    {
        // Collects, in order, the visible windows that lie in front of the browser and may hide
        // parts of it.
        var front = new List<WindowGeometry.Win>();
        foreach (var w in WindowGeometry.Visible(scale))
        {
            // The app's own window is neither a browser nor a cover.
            if (w.Handle == ownHwnd) continue;
            if (IsBrowser(w.Handle)) return (w.Handle, w.Bounds, front);
            front.Add(w);
        }
        return null;
    }

    private static bool IsBrowser(nint hwnd)
    {
        // If the call fails, pid stays 0, and the lookup below then fails or names a process that
        // is not in the list.
        GetWindowThreadProcessId(hwnd, out uint pid);
        try
        {
            using var p = Process.GetProcessById((int)pid);
            // Lowercasing makes a name such as "MSEdge" match "msedge".
            return BrowserProcesses.Contains(p.ProcessName.ToLowerInvariant());
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
    }

    private static bool IsPrivateWindow(nint hwnd)
    {
        // Titles longer than 511 characters are cut off before the marks are searched.
        var title = new StringBuilder(512);
        GetWindowTextW(hwnd, title, title.Capacity);
        var t = title.ToString();
        return PrivateTitleMarks.Any(m => t.Contains(m, StringComparison.Ordinal));
    }

    private static bool IsPasswordFocused()
    {
        // No focused element, or one that vanishes while it is read, counts as not a password box.
        try { return AutomationElement.FocusedElement?.Current.IsPassword == true; }
        catch (Exception ex) when (ex is ElementNotAvailableException or COMException or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Returns the first Document descendant, or null when the window has none.
    /// </summary>
    private static AutomationElement? FindDocument(AutomationElement root) =>
        root.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document));

    /// <summary>The union of the selected text's boxes, null when nothing is selected.</summary>
    private static WebElementRect? SelectionOf(AutomationElement doc, double scale)
    {
        // A document without text support reports no selection.
        if (!doc.TryGetCurrentPattern(TextPattern.Pattern, out var tp)) return null;
        var ranges = ((TextPattern)tp).GetSelection();
        if (ranges.Length == 0) return null;
        Rect union = Rect.Empty;
        // Only the first selection range is measured. A collapsed range gives no boxes, so the
        // union stays empty.
        foreach (var r in ranges[0].GetBoundingRectangles()) union.Union(r);
        if (union.IsEmpty) return null;
        var sel = ToDip(union, scale, WebElementKind.TextLine);
        return sel.IsValid ? sel : null;
    }

    private static WebElementRect ToDip(Rect px, double scale, WebElementKind kind)
    {
        // An empty rect maps to the default WebElementRect.
        if (px.IsEmpty) return default;
        // A scale of zero or less is treated as 1. At scale 1.5, a 300 px left edge becomes 200
        // DIP.
        double k = scale > 0 ? scale : 1;
        return new WebElementRect(px.Left / k, px.Top / k, px.Right / k, px.Bottom / k, kind);
    }

    /// <summary>
    /// Strict comparisons mean rects that only share an edge do not overlap.
    /// </summary>
    private static bool Overlaps(WebElementRect a, WebElementRect b) =>
        a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;

    /// <summary>
    /// The rect is converted to a WPF Rect with width and height for the window-cover test.
    /// </summary>
    private static bool IsCovered(WebElementRect r, List<WindowGeometry.Win> covering) =>
        WindowGeometry.IsCoveredByAnyAppWindow(new Rect(r.Left, r.Top, r.Width, r.Height), covering);

    /// <summary>
    /// A failed capture on either side counts as not moving.
    /// </summary>
    private static bool Moving(byte[]? a, byte[]? b) =>
        a is not null && b is not null && WebLuminanceEstimator.MeanFrameDifference(a, b) > AnimatingFrameDifference;

    /// <summary>The screen pixels (BGRA) under a DIP rect; null when the screen cannot be read.</summary>
    private static byte[]? Capture(WebElementRect r, double scale)
    {
        // DIP rects go back to physical pixels and are truncated. At scale 1.25, left 101 DIP
        // becomes pixel 126.
        int x = (int)(r.Left * scale), y = (int)(r.Top * scale);
        // Both sizes are at least 1, because a zero-sized bitmap would throw.
        int w = Math.Max(1, (int)(r.Width * scale)), h = Math.Max(1, (int)(r.Height * scale));
        try
        {
            using var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
                g.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(w, h));
            var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // The buffer holds whole rows including stride padding, which is the layout the
                // luminance code receives.
                var bytes = new byte[data.Stride * h];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                return bytes;
            }
            finally { bmp.UnlockBits(data); }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or ArgumentException or ExternalException)
        {
            // An unreadable screen yields null, which leaves images without brightness and videos
            // not moving.
            return null;
        }
    }
}
