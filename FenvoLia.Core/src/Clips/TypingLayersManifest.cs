/*
 * Reads a JSON layer manifest from a clips directory and turns it into read-only lookup tables of
 * per-clip layer sets and transition sequences. Load deserializes the file into the private DTO
 * classes and drops entries with missing fields or non-positive transition frame counts or rates.
 * By default it also drops entries whose referenced PNG files are absent. The remaining entries
 * become public records in ordinal-keyed dictionaries. Head data is also folded into a
 * TypingHeadLayerSpec, with defaults for the neutral range and named segments built by
 * headSegment. Any exception during reading or parsing yields null rather than a partial manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using FenvoLia.Core.Motion;

namespace FenvoLia.Core.Clips;

/// <summary>
/// <c>mochi_compositor_build.py --export-layers-dir</c> の <c>typing_layers.json</c> を読む
/// （ADR-031 薄オーバーレイ入力契約）。
/// 合成済み PNG 主系列は <c>clips/</c> に置き、重複を避けるためここには含めない。
/// Body mask / Tail / Head を読み込み、C# Renderer 側が前後関係を解釈する。
/// </summary>
public sealed class TypingLayersManifest
{
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON keys such as "loopFrom" bind to the PascalCase
    /// DTO properties; it does not affect dictionary keys such as segment names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Built from a four-element JSON array in the order X, Y, Width, Height.
    /// </summary>
    public sealed record RectInfo(double X, double Y, double Width, double Height);

    /// <summary>
    /// anchor（通常 loop 切り出し）から alternate segment の peak へ移る
    /// 一度きりの PNG 系列（relax_ack / stare_ack）。
    /// frames は [sourceFrom, sourceTo] の切り出しコピー。
    /// </summary>
    public sealed record TransitionInfo(
        string Id,
        string BaseClipId,
        string File,
        int SourceFrom,
        int SourceTo,
        int Frames,
        double Fps);

    /// <param name="WrapFrame">manifest の wrapFrame（未指定なら 0）。</param>
    public sealed record TailInfo(string File, RectInfo Rect, int Frames, double Fps, int WrapFrame);

    /// <summary>通常区間／segment に使う局所番号範囲を埋めて Renderer へ渡す。</summary>
    public sealed record HeadInfo(
        string File,
        RectInfo Rect,
        int Frames,
        double Fps,
        TypingHeadLayerSpec LayerSpec);

    /// <summary>
    /// One validated layer set; CanvasWidth and CanvasHeight are already clamped to at least 1 by
    /// Load.
    /// </summary>
    public sealed record SetInfo(
        string Id,
        string Set,
        int LoopFrom,
        int LoopTo,
        double CanvasWidth,
        double CanvasHeight,
        string BodyMaskFile,
        TailInfo Tail,
        HeadInfo Head);

    /// <summary>
    /// Both dictionaries use ordinal comparison, so lookups by clip id are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, SetInfo> _sets;
    private readonly Dictionary<string, TransitionInfo> _transitions;

    /// <summary>集合が空のとき true。</summary>
    public bool IsEmpty => _sets.Count == 0;

    private TypingLayersManifest(
        Dictionary<string, SetInfo> sets,
        Dictionary<string, TransitionInfo> transitions)
    {
        _sets = sets;
        _transitions = transitions;
    }

    /// <summary>
    /// An unknown id returns null instead of throwing.
    /// </summary>
    public SetInfo? GetSet(string clipId)
        => _sets.TryGetValue(clipId, out var s) ? s : null;

    /// <summary>例: "kdkbrd_relax_ack_n_to_alt"（無ければ null）。</summary>
    public TransitionInfo? GetTransition(string baseClipId)
        => _transitions.TryGetValue(baseClipId, out var t) ? t : null;

    /// <summary>
    /// <paramref name="requireFiles"/>（既定 true）: manifest が参照する PNG（mask / tail / head、
    /// および transition の再生本体）が実在するエントリだけ採用する。
    /// false はテストの合成 manifest 用。
    /// </summary>
    public static TypingLayersManifest? Load(
        string clipsDir, string manifestName = "typing_layers.json", bool requireFiles = true)
    {
        var manifestPath = Path.Combine(clipsDir, manifestName);
        // A missing manifest returns null, the same result as a parse failure or a manifest with
        // no usable sets.
        if (!File.Exists(manifestPath)) return null;

        try
        {
            var raw = JsonSerializer.Deserialize<RawFile>(File.ReadAllText(manifestPath), JsonOpts);
            // A manifest without sets is treated as absent even if it has valid transitions.
            if (raw?.Sets == null || raw.Sets.Count == 0) return null;

            var transitions = new Dictionary<string, TransitionInfo>(StringComparer.Ordinal);
            if (raw.Transitions != null)
            {
                // Transitions are stored under their JSON dictionary key, not under rt.BaseClipId,
                // so GetTransition matches against that key.
                foreach (var (key, rt) in raw.Transitions)
                {
                    // A transition with zero or negative Frames or Fps, or with no file name, is
                    // skipped without affecting other entries.
                    if (rt.Frames <= 0 || rt.Fps <= 0 || string.IsNullOrEmpty(rt.File)) continue;
                    if (requireFiles
                        && !File.Exists(Path.Combine(clipsDir, rt.File))) continue;
                    transitions[key] = new TransitionInfo(
                        Id: rt.Id,
                        BaseClipId: rt.BaseClipId,
                        File: rt.File,
                        SourceFrom: rt.SourceFrom,
                        SourceTo: rt.SourceTo,
                        Frames: rt.Frames,
                        Fps: rt.Fps);
                }
            }

            var sets = new Dictionary<string, SetInfo>(StringComparer.Ordinal);
            // Each set is validated on its own, so a bad entry is skipped while the others still
            // load.
            foreach (var s in raw.Sets)
            {
                // The pattern "is not { Length: 4 }" is also true for null, so a missing Tail,
                // Head or Rect skips the set before any Rect index is read.
                if (s.Tail?.Rect is not { Length: 4 }
                    || s.Head?.Rect is not { Length: 4 }
                    || string.IsNullOrEmpty(s.BodyMaskFile)
                    || string.IsNullOrEmpty(s.Tail.File)
                    || string.IsNullOrEmpty(s.Head.File)) continue;
                if (requireFiles
                    && (!File.Exists(Path.Combine(clipsDir, s.BodyMaskFile))
                        || !File.Exists(Path.Combine(clipsDir, s.Tail.File))
                        || !File.Exists(Path.Combine(clipsDir, s.Head.File)))) continue;
                // An explicit "neutral" segment takes precedence over the scalar NeutralFrame and
                // NeutralCount fields.
                var neutral = s.Head.Segments != null
                    && s.Head.Segments.TryGetValue("neutral", out var neutralRange)
                    ? neutralRange : null;
                // Example without a neutral segment: NeutralFrame absent and NeutralCount 4 give
                // neutralFrom 0 and neutralTo max(0, 3) = 3. NeutralFrame 3 with NeutralCount 4
                // gives 3..3, because the count is not offset by the start frame.
                var neutralFrom = neutral?.From ?? s.Head.NeutralFrame ?? 0;
                var neutralTo = neutral?.To
                    ?? Math.Max(neutralFrom, (s.Head.NeutralCount ?? 1) - 1);
                // Absent optional segments become null, P2NeutralFrame defaults to 0 and
                // HasP2Acting defaults to false.
                var headSpec = new TypingHeadLayerSpec(
                    s.Head.Fps,
                    s.Head.Frames,
                    neutralFrom,
                    neutralTo,
                    s.Head.P2NeutralFrame ?? 0,
                    s.Head.HasP2Acting ?? false,
                    headSegment("blink", s),
                    headSegment("blink2", s),
                    headSegment("glanceDown", s),
                    headSegment("glanceScreen", s),
                    headSegment("halfLid", s));
                // Duplicate set ids overwrite earlier entries, so the last one in the JSON list
                // wins.
                sets[s.Id] = new SetInfo(
                    Id: s.Id,
                    Set: s.Set,
                    LoopFrom: s.LoopFrom,
                    LoopTo: s.LoopTo,
                    CanvasWidth: Math.Max(1, s.CanvasWidth),
                    CanvasHeight: Math.Max(1, s.CanvasHeight),
                    BodyMaskFile: s.BodyMaskFile,
                    Tail: new TailInfo(
                        File: s.Tail.File,
                        Rect: new RectInfo(
                            s.Tail.Rect[0],
                            s.Tail.Rect[1],
                            s.Tail.Rect[2],
                            s.Tail.Rect[3]),
                        Frames: s.Tail.Frames,
                        Fps: s.Tail.Fps,
                        WrapFrame: s.Tail.WrapFrame ?? 0),
                    Head: new HeadInfo(
                        File: s.Head.File,
                        Rect: new RectInfo(
                            s.Head.Rect[0],
                            s.Head.Rect[1],
                            s.Head.Rect[2],
                            s.Head.Rect[3]),
                        Frames: s.Head.Frames,
                        Fps: s.Head.Fps,
                        LayerSpec: headSpec));
            }

            // If every set was filtered out, null is returned even when transitions were valid.
            return sets.Count > 0 ? new TypingLayersManifest(sets, transitions) : null;
        }
        catch
        {
            // Any exception, such as malformed JSON, an IO error or a type mismatch, is swallowed
            // and reported as null.
            return null;
        }
    }

    /// <summary>
    /// Returns null when the head, its segment map or the named entry is absent. Otherwise it
    /// copies the raw fields unchanged. The name lookup is case-sensitive because deserialized
    /// dictionaries use the default string comparer.
    /// </summary>
    private static TypingHeadSegmentSpec? headSegment(string name, RawSet set)
    {
        if (set.Head?.Segments is null ||
            !set.Head.Segments.TryGetValue(name, out var r)) return null;
        return new TypingHeadSegmentSpec(
            r.From, r.To, r.ActiveStart, r.ActiveEnd,
            r.PeakFrame, r.Exits, r.HoldFrom, r.HoldTo);
    }

    // ----- JSON DTO（Python 出力との契約。両端同時更新） -----
    private sealed class RawFile
    {
        /// <summary>
        /// These keys become the lookup keys used by GetTransition.
        /// </summary>
        public Dictionary<string, RawTransition>? Transitions { get; set; }
        public List<RawSet>? Sets { get; set; }
    }

    private sealed class RawTransition
    {
        public string Id { get; set; } = "";
        public string BaseClipId { get; set; } = "";
        public string File { get; set; } = "";
        public int SourceFrom { get; set; }
        public int SourceTo { get; set; }
        public int Frames { get; set; }
        public double Fps { get; set; }
    }

    private sealed class RawSegment
    {
        public int From { get; set; }
        public int To { get; set; }
        public int ActiveStart { get; set; }
        public int ActiveEnd { get; set; }
        public int? PeakFrame { get; set; }
        /// <summary>
        /// Passed through to TypingHeadSegmentSpec as is, including null.
        /// </summary>
        public int[]? Exits { get; set; }
        public int? HoldFrom { get; set; }
        public int? HoldTo { get; set; }
    }

    private sealed class RawTail
    {
        public string File { get; set; } = "";
        public double[]? Rect { get; set; }
        public int Frames { get; set; }
        public double Fps { get; set; }
        /// <summary>
        /// Null becomes WrapFrame 0 in TailInfo.
        /// </summary>
        public int? WrapFrame { get; set; }
    }

    private sealed class RawHead
    {
        public string File { get; set; } = "";
        public double[]? Rect { get; set; }
        public int Frames { get; set; }
        public double Fps { get; set; }
        public int? NeutralFrame { get; set; }
        public int? P2NeutralFrame { get; set; }
        public bool? HasP2Acting { get; set; }
        /// <summary>
        /// Used only when there is no "neutral" segment; null counts as 1, giving a single neutral
        /// frame.
        /// </summary>
        public int? NeutralCount { get; set; }
        public Dictionary<string, RawSegment>? Segments { get; set; }
    }

    private sealed class RawSet
    {
        public string Id { get; set; } = "";
        public string Set { get; set; } = "";
        public int LoopFrom { get; set; }
        public int LoopTo { get; set; }
        /// <summary>
        /// The value 272 applies only when the key is omitted from the JSON; an explicit 0 is later
        /// clamped to 1.
        /// </summary>
        public double CanvasWidth { get; set; } = 272;
        public double CanvasHeight { get; set; } = 272;
        public string BodyMaskFile { get; set; } = "";
        public RawTail? Tail { get; set; }
        public RawHead? Head { get; set; }
    }
}
