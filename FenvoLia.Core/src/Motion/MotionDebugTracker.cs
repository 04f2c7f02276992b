/*
 * Keeps debug data for jumps and falls. Each Record call stores the snapshot as Latest, appends a
 * rounded trace entry to a bounded queue that drops its oldest entry when full, then raises
 * Updated. SampleArcPoints builds a polyline of the arc on its own, with no recorded state. The
 * trace can be copied out as an array or serialized to JSON.
 */
using System.Text.Json;

namespace FenvoLia.Core.Motion;

/// <summary>调试面板抛物线上的一个采样点（世界坐标）。</summary>
public readonly record struct DebugPoint(double X, double Y);

/// <summary>最近一段位移（跳跃 / 落体）的调试快照。</summary>
public sealed record MotionDebugSnapshot(
    string KindLabel,
    string PhaseLabel,
    string? ClipId,
    double? Frame,
    double StartX,
    double StartY,
    double ApexY,
    double TargetX,
    double TargetY,
    double FootX,
    double FootY,
    double DyBodies,
    double? AirProgress,
    bool FacingRight,
    IReadOnlyList<DebugPoint> ArcPoints)
{
    public string SummaryLine()
    {
        // A non-empty ClipId with Frame 3.6 gives "id f=4". A ClipId without Frame gives just the
        // id. A null or empty ClipId gives "procedural".
        var frame = ClipId is { Length: > 0 } id
            ? Frame is { } f ? $"{id} f={f:0}" : id
            : "procedural";
        var tText = AirProgress is { } t ? $" t={t:0.00}" : "";
        var lr = FacingRight ? "R" : "L";
        // The three format sections give "+1.50" for 1.5, "-0.50" for -0.5 and "0.00" for zero.
        return $"{KindLabel} · {PhaseLabel} · {frame} · dy={DyBodies:+0.00;-0.00;0.00}身{tText} · {lr}";
    }
}

/// <summary>供「跳跃调试」导出 JSON 的一帧脚印采样。</summary>
public sealed record MotionDebugTraceEntry(
    double T,
    string Kind,
    string Phase,
    string? ClipId,
    double? Frame,
    double FootX,
    double FootY,
    double TargetX,
    double TargetY,
    double? AirProgress,
    bool FacingRight);

/// <summary>全角色共用的跳跃 / 落下调试快照（开发工具，非玩法能力）。</summary>
public sealed class MotionDebugTracker
{
    public const int DefaultCapacity = 120;
    private readonly int _capacity;
    private readonly Queue<MotionDebugTraceEntry> _trace = new();

    public MotionDebugTracker(int capacity = DefaultCapacity)
    {
        // A capacity below 1 is raised to 1, so the trace always keeps at least the newest entry.
        _capacity = Math.Max(1, capacity);
    }

    public MotionDebugSnapshot? Latest { get; private set; }

    public int TraceCount => _trace.Count;

    public event Action<MotionDebugSnapshot>? Updated;

    public IReadOnlyList<MotionDebugTraceEntry> TraceSnapshot() => _trace.ToArray();

    public static IReadOnlyList<DebugPoint> SampleArcPoints(
        double startX, double startY,
        double targetX, double targetY,
        double arcHeight,
        int samples = 12)
    {
        // Fewer than 2 samples become 2. The array holds count+1 points so both endpoints are
        // included; the default 12 yields 13 points at t = 0, 1/12, … 1.
        var count = Math.Max(2, samples);
        var pts = new DebugPoint[count + 1];
        for (var i = 0; i <= count; i++)
        {
            var t = (double)i / count;
            var x = startX + (targetX - startX) * t;
            var y = JumpGeometry.SampleArcY(startY, targetY, arcHeight, t);
            pts[i] = new DebugPoint(x, y);
        }

        return pts;
    }

    public void Record(MotionDebugSnapshot snapshot, double elapsedSeconds)
    {
        Latest = snapshot;
        // Dequeuing before enqueuing keeps the count at or below capacity.
        if (_trace.Count >= _capacity) _trace.Dequeue();
        _trace.Enqueue(new MotionDebugTraceEntry(
            Math.Round(elapsedSeconds, 4),
            snapshot.KindLabel,
            snapshot.PhaseLabel,
            snapshot.ClipId,
            snapshot.Frame,
            Math.Round(snapshot.FootX, 2),
            Math.Round(snapshot.FootY, 2),
            Math.Round(snapshot.TargetX, 2),
            Math.Round(snapshot.TargetY, 2),
            snapshot.AirProgress is { } u ? Math.Round(u, 3) : null,
            snapshot.FacingRight));
        // This fires last, so handlers see the updated Latest and trace.
        Updated?.Invoke(snapshot);
    }

    public void Clear()
    {
        // Clear does not raise Updated.
        Latest = null;
        _trace.Clear();
    }

    public string ExportTraceJson() => JsonSerializer.Serialize(_trace.ToArray(), Json);

    /// <summary>
    /// Names are camelCase, and null ClipId, Frame or AirProgress fields are left out of the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
