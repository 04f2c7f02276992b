using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FenvoLia.App.Player;
using FenvoLia.Core.Clips;
using Vortice.MediaFoundation;

namespace FenvoLia.App.Platform;

/// <summary>
/// Decodes a clip's body segments to frozen premultiplied BGRA sprite frames via one serial
/// Media Foundation source-reader pass per clip on the thread pool. On hit, the bitmap-frame
/// path shows the warmed bodies; segments are served from memory with zero further decode.
/// Whole clips, still frames and masked typing layers are cached the same way.
/// </summary>
internal static class SegmentCache
{
    public sealed record Segment(
        BitmapSource[] Frames, int Width, int Height, bool Reverse = false);

    /// <summary>Bumped by <see cref="ClearAll"/> so in-flight warmers never install old pixels after a clear.</summary>
    private static int _generation;

    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, Segment>> _cache = new();
    private static readonly ConcurrentDictionary<string, byte> _warming = new();
    private const int MaxCachedSegmentFrames = 90;
    private const int MaxCachedLoopFrames = 320;
    /// <summary>
    /// One whole probe clip cached under <see cref="WholeClipSegmentKey"/>. Whole clips longer
    /// than this stay on the shell-frame path.
    /// </summary>
    private const int MaxCachedWholeClipFrames = 260;

    /// <summary>Sentinel segment key for the whole-clip cache entry (never a real segment name).</summary>
    private const string WholeClipSegmentKey = "__full";

    /// <summary>
    /// Per-clip whole-clip warm generation: bumped by evict so an in-flight
    /// background full-decode can't install a clip we just evicted.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> _wholeClipGen = new();

    public static void ClearAll()
    {
        // The generation is bumped before clearing, so a warmer that finishes in between fails its
        // check and cannot add entries back.
        Interlocked.Increment(ref _generation);
        _cache.Clear();
        _wholeClipGen.Clear();
        _pinnedStills.Clear();
        _typingLayers.Clear();
    }

    /// <summary>
    /// Removes every cached clip whose id is not in <paramref name="keepClipIds"/>.
    /// </summary>
    public static void EvictExcept(params string[] keepClipIds)
    {
        var keep = new HashSet<string>(keepClipIds, StringComparer.Ordinal);
        // Enumerating a ConcurrentDictionary's keys is a snapshot, so removing entries inside the
        // loop is allowed.
        foreach (var id in _cache.Keys)
        {
            if (!keep.Contains(id))
                _cache.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Fire-and-forget: decode each body segment within the frame caps to frozen frames — at
    /// most once per clip. No-op for clips without segments; the player then keeps its placeholder.
    /// </summary>
    public static void WarmAsync(string clipId, ClipInfo clip, string path)
    {
        // Clips already cached are skipped; a clip that holds only the whole-clip entry does not
        // count as cached, so its segments are still warmed.
        if (clip.Segments is null
            || (_cache.TryGetValue(clipId, out var existing)
                && !(existing.Count == 1 && existing.ContainsKey(WholeClipSegmentKey)))) return;
        // Every body segment that fits its cap: "loop" has a larger cap than the others.
        var targets = clip.Segments
            .Where(kv => (kv.Value.To - kv.Value.From + 1) <= (kv.Key == "loop" ? MaxCachedLoopFrames : MaxCachedSegmentFrames))
            .ToList();
        // The in-flight marker is added only after the cheap checks, so a clip with no target
        // segments never occupies the marker.
        if (targets.Count == 0 || !_warming.TryAdd(clipId, 0)) return;
        // One serial decode pass covering every target body segment —
        // selected frames only, nothing else retained.
        var needed = new HashSet<int>();
        foreach (var (_, seg) in targets)
            for (int f = seg.From; f <= seg.To; f++) needed.Add(f);
        var gen = Volatile.Read(ref _generation);
        int maxFrame = needed.Max();
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                var decoded = DecodeSelected(path, needed, maxFrame);
                // This generation check runs before the dictionary is built, so work after a
                // ClearAll stops early; the second check just before installing narrows the window
                // while the dictionary was being built.
                if (Volatile.Read(ref _generation) != gen) return;
                var cache = new Dictionary<string, Segment>(targets.Count);
                foreach (var (name, seg) in targets)
                {
                    var frames = new List<BitmapSource>(seg.To - seg.From + 1);
                    for (int f = seg.From; f <= seg.To; f++)
                        if (decoded.Frames.TryGetValue(f, out var fr))
                            frames.Add(fr);
                    // A segment with no decoded frames (for example, past the end of the stream)
                    // is left out, so Get keeps returning null for it.
                    if (frames.Count > 0) cache[name] = new Segment(frames.ToArray(), decoded.Width, decoded.Height, seg.Reverse);
                }
                // This replaces the clip's entry but carries over a whole-clip frame set installed
                // before this line.
                if (Volatile.Read(ref _generation) == gen)
                    _cache.AddOrUpdate(clipId, cache, (_, prev) =>
                        prev.TryGetValue(WholeClipSegmentKey, out var whole)
                            ? new Dictionary<string, Segment>(cache) { [WholeClipSegmentKey] = whole }
                            : cache);
                ProbeLog.Write($"segment cache {clipId}: {cache.Count} segments, {decoded.Frames.Count} frozen sprites ({decoded.Width}x{decoded.Height})");
            }
            catch (Exception ex) { ProbeLog.Write($"segment cache {clipId} failed: {ex.Message}"); }
            finally { _warming.TryRemove(clipId, out var _); }
        });
    }

    /// <summary>
    /// Frozen frames + size for a clip's decoded segment, or <c>null</c> while that segment
    /// is cold.
    /// </summary>
    public static Segment? Get(string clipId, string segment) =>
        _cache.TryGetValue(clipId, out var segs) && segs.TryGetValue(segment, out var seg) ? seg : null;

    /// <summary>
    /// Fire-and-forget: one serial Media Foundation pass over the whole probe clip, decoding
    /// frozen body sprites — at most once per clip, on the thread pool. No-op for clips
    /// longer than <see cref="MaxCachedWholeClipFrames"/>, clips already cached, or when the
    /// pass is incomplete; the shell-frame path is the unchanged fallback.
    /// </summary>
    public static void WarmWholeClipAsync(string clipId, ClipInfo clip, string path)
    {
        if (clip.Frames <= 0 || clip.Frames > MaxCachedWholeClipFrames) return;
        if (GetWholeClip(clipId) is not null) return;
        // Append form of the clip id (":__full") can never collide with the segment warm key.
        var warmKey = clipId + ":" + WholeClipSegmentKey;
        if (!_warming.TryAdd(warmKey, 0)) return;
        var gen = Volatile.Read(ref _generation);
        var clipGen = _wholeClipGen.GetOrAdd(clipId, 0);
        int total = clip.Frames;
        ThreadPool.QueueUserWorkItem(state =>
        {
            try
            {
                var needed = new HashSet<int>(total);
                for (int f = 0; f < total; f++) needed.Add(f);
                var decoded = DecodeSelected(path, needed, total - 1);
                // Both the global and the per-clip generation must still match, so ClearAll or
                // EvictWholeClip called during the decode discards the result.
                if (Volatile.Read(ref _generation) != gen || _wholeClipGen.GetOrAdd(clipId, 0) != clipGen)
                    return;
                var frames = new List<BitmapSource>(total);
                for (int f = 0; f < total; f++)
                    if (decoded.Frames.TryGetValue(f, out var fr)) frames.Add(fr);
                // A whole clip is installed only when every frame from 0 to total-1 decoded; a
                // short stream leaves no entry at all.
                if (frames.Count != total)
                {
                    // Incomplete decode: never install a partial whole-clip entry (shell path serves).
                    ProbeLog.Write($"segment cache {clipId} (whole) incomplete: {frames.Count}/{total}, skipped");
                    return;
                }
                if (Volatile.Read(ref _generation) == gen && _wholeClipGen.GetOrAdd(clipId, 0) == clipGen)
                {
                    var seg = new Segment(frames.ToArray(), decoded.Width, decoded.Height);
                    // Add to the existing clip entry (segments may already be cached) rather than
                    // creating a whole-clip-only entry, so segment lookups stay valid too.
                    _cache.AddOrUpdate(clipId,
                        _ => new Dictionary<string, Segment>(1) { [WholeClipSegmentKey] = seg },
                        (_, prev) => new Dictionary<string, Segment>(prev) { [WholeClipSegmentKey] = seg });
                    ProbeLog.Write($"segment cache {clipId} (whole): {frames.Count} frozen sprites ({decoded.Width}x{decoded.Height})");
                }
            }
            catch (Exception ex) { ProbeLog.Write($"segment cache {clipId} (whole) failed: {ex.Message}"); }
            finally { _warming.TryRemove(warmKey, out _); }
        });
    }

    /// <summary>
    /// Drops this clip's whole-clip decode. Bumps the clip's warm generation so an in-flight
    /// decode can't reinstall it.
    /// </summary>
    public static void EvictWholeClip(string clipId)
    {
        // The counter starts at 1 for a clip never warmed, which differs from the default 0 that
        // WarmWholeClipAsync snapshots, so even a first-time evict cancels a pending install.
        _wholeClipGen.AddOrUpdate(clipId, 1, (_, g) => g + 1);
        if (_cache.TryGetValue(clipId, out var segs) && segs.ContainsKey(WholeClipSegmentKey))
        {
            // An entry holding only the whole clip is removed outright; otherwise a copy without
            // it replaces the entry, so readers never see a dictionary that is being changed.
            if (segs.Count <= 1) _cache.TryRemove(clipId, out _);
            else
            {
                var copy = new Dictionary<string, Segment>(segs);
                copy.Remove(WholeClipSegmentKey);
                _cache[clipId] = copy;
            }
        }
    }

    /// <summary>
    /// Frozen whole-clip frames + size, or null while cold — callers fall back to the
    /// shell-frame path.
    /// </summary>
    public static Segment? GetWholeClip(string clipId) => Get(clipId, WholeClipSegmentKey);

    /// <summary>
    /// Still-pose pin cache: one-frame decode at the exact frame — at most once per key, on the
    /// thread pool. Keyed "clipId#frame"; no-op when the decode fails.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Segment> _pinnedStills = new();
    private static readonly ConcurrentDictionary<string, byte> _warmingStills = new();

    public static void WarmStillFrameAsync(string clipId, int frame, string path)
    {
        // Still frames are keyed per clip and frame, separate from the segment cache, so
        // EvictExcept never drops them; only ClearAll does.
        string key = $"{clipId}#{frame}";
        if (_pinnedStills.ContainsKey(key) || !_warmingStills.TryAdd(key, 0)) return;
        var gen = Volatile.Read(ref _generation);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                var decoded = DecodeSelected(path, new HashSet<int> { frame }, frame);
                // Only ClearAll invalidates stills; there is no per-key eviction for them.
                if (Volatile.Read(ref _generation) == gen
                    && decoded.Frames.TryGetValue(frame, out var fr))
                {
                    _pinnedStills[key] = new Segment(new[] { fr }, decoded.Width, decoded.Height);
                    ProbeLog.Write($"still cache {key}: frozen sprite ({decoded.Width}x{decoded.Height})");
                }
            }
            catch (Exception ex) { ProbeLog.Write($"still cache {key} failed: {ex.Message}"); }
            finally { _warmingStills.TryRemove(key, out var _); }
        });
    }

    public static Segment? GetStillFrame(string clipId, int frame) =>
        _pinnedStills.TryGetValue($"{clipId}#{frame}", out var s) ? s : null;

    // ===== Typing layers =====
    // Decoded sprite layers kept under a caller-chosen key, either plain whole-clip frames or
    // loop frames pre-multiplied on the CPU by a mask's alpha channel.

    private static readonly ConcurrentDictionary<string, BitmapSource[]> _typingLayers = new();
    private static readonly ConcurrentDictionary<string, byte> _warmingLayers = new();

    public static void WarmTypingLayerAsync(string key, string mp4Path, int frameCount)
    {
        // The existence check comes before the marker is taken, so a missing file adds no
        // in-flight entry.
        if (frameCount <= 0 || _typingLayers.ContainsKey(key)
            || !File.Exists(mp4Path) || !_warmingLayers.TryAdd(key, 0)) return;
        var gen = Volatile.Read(ref _generation);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                var frames = DecodeAllFrames(mp4Path, frameCount);
                if (Volatile.Read(ref _generation) == gen && frames.Length > 0)
                {
                    _typingLayers[key] = frames;
                    ProbeLog.Write($"typing layer cache {key}: {frames.Length} frozen sprites");
                }
            }
            catch (Exception ex) { ProbeLog.Write($"typing layer cache {key} failed: {ex.Message}"); }
            finally { _warmingLayers.TryRemove(key, out var _); }
        });
    }

    /// <summary>
    /// Warm masked "loop" body frames under the key <c>body:{clipId}</c>. One serial pass,
    /// only loop frames kept.
    /// </summary>
    public static void WarmMaskedTypingLoopAsync(string clipId, ClipInfo clip, string mp4Path,
        string maskPngPath)
    {
        var key = "body:" + clipId;
        if (clip.Segments is null
            || !clip.Segments.TryGetValue("loop", out var loopSeg)
            || _typingLayers.ContainsKey(key)
            || !File.Exists(mp4Path) || !File.Exists(maskPngPath)
            || !_warmingLayers.TryAdd(key, 0)) return;
        var gen = Volatile.Read(ref _generation);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                var mask = ReadMaskAlphaBytes(maskPngPath, out int maskW, out int maskH);
                // An unreadable mask ends the warm with no layer installed, and the finally block
                // frees the key so a later call can retry.
                if (mask is null) return;
                var needed = new HashSet<int>();
                for (int f = loopSeg.From; f <= loopSeg.To; f++) needed.Add(f);
                var decoded = DecodeSelected(mp4Path, needed, loopSeg.To, maskAlpha: mask,
                    maskWidth: maskW, maskHeight: maskH);
                if (Volatile.Read(ref _generation) != gen) return;
                var frames = new List<BitmapSource>(loopSeg.To - loopSeg.From + 1);
                for (int f = loopSeg.From; f <= loopSeg.To; f++)
                    if (decoded.Frames.TryGetValue(f, out var fr)) frames.Add(fr);
                if (frames.Count > 0 && Volatile.Read(ref _generation) == gen)
                {
                    _typingLayers[key] = frames.ToArray();
                    ProbeLog.Write($"typing layer cache {key}: {frames.Count} masked body sprites");
                }
            }
            catch (Exception ex) { ProbeLog.Write($"typing layer cache {key} failed: {ex.Message}"); }
            finally { _warmingLayers.TryRemove(key, out var _); }
        });
    }

    /// <summary>Cached typing layer or null while cold.</summary>
    public static BitmapSource[]? GetTypingLayer(string key) =>
        _typingLayers.TryGetValue(key, out var f) && f.Length > 0 ? f : null;

    /// <summary>Drops every retained typing layer whose key is not in <paramref name="keepKeys"/>.</summary>
    public static void EvictTypingLayersExcept(params string[] keepKeys)
    {
        var keep = new HashSet<string>(keepKeys, StringComparer.Ordinal);
        foreach (var k in _typingLayers.Keys)
            if (!keep.Contains(k)) _typingLayers.TryRemove(k, out _);
    }

    /// <summary>
    /// This does not bump the generation, so a layer warm already in flight can still install after
    /// the clear.
    /// </summary>
    public static void ClearTypingLayers() => _typingLayers.Clear();

    private static byte[]? ReadMaskAlphaBytes(string pngPath, out int width, out int height)
    {
        width = 0; height = 0;
        try
        {
            using var fs = File.OpenRead(pngPath);
            var dec = new PngBitmapDecoder(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var conv = new FormatConvertedBitmap(dec.Frames[0], PixelFormats.Bgra32, null, 0);
            width = conv.PixelWidth;
            height = conv.PixelHeight;
            // The PNG is converted to Bgra32 first so that any source pixel format yields the
            // alpha channel at byte offset 3.
            var bgra = new byte[width * height * 4];
            conv.CopyPixels(bgra, width * 4, 0);
            var alpha = new byte[width * height];
            for (int i = 0; i < alpha.Length; i++)
                alpha[i] = bgra[i * 4 + 3];
            return alpha;
        }
        catch { return null; }
    }

    /// <summary>
    /// One-shot whole-clip decode: sequential, capped. Cancellable cooperatively (returns empty
    /// if cancelled).
    /// </summary>
    public static BitmapSource[] DecodeAllFrames(string path, int maxFrames = 91, CancellationToken ct = default)
    {
        // Cancellation is checked both before and after the decode; a cancelled pass returns an
        // empty array, never a partial one.
        if (maxFrames <= 0 || ct.IsCancellationRequested || !File.Exists(path)) return [];
        var needed = new HashSet<int>(maxFrames);
        for (int f = 0; f < maxFrames; f++) needed.Add(f);
        var decoded = DecodeSelected(path, needed, maxFrames - 1, ct);
        if (ct.IsCancellationRequested) return [];
        var list = new List<BitmapSource>(decoded.Frames.Count);
        for (int f = 0; f < maxFrames; f++)
            if (decoded.Frames.TryGetValue(f, out var bmp))
                list.Add(bmp);
        return list.ToArray();
    }

    /// <summary>
    /// A source reader on <paramref name="path"/> giving RGB32 frames, GPU-assisted when a device
    /// manager is available, with the frame size and row layout it reports.
    /// </summary>
    internal static IMFSourceReader OpenRgb32Reader(string path, out int w, out int h, out int stride,
        out bool bottomUp, out bool usingGpu)
    {
        using var attrs = MediaFactory.MFCreateAttributes(3);
        var dxgiMgr = GpuDecode.Manager();
        if (dxgiMgr is not null)
        {
            // D3D-manager accelerated decode when a device manager is available.
            attrs.Set(SourceReaderAttributeKeys.D3DManager, dxgiMgr);
            attrs.Set(SourceReaderAttributeKeys.EnableAdvancedVideoProcessing, 1u);
        }
        else
        {
            attrs.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u);
        }
        var reader = MediaFactory.MFCreateSourceReaderFromURL(path, attrs);
        try
        {
            using (var rgb = MediaFactory.MFCreateMediaType())
            {
                rgb.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                rgb.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, rgb);
            }

            using var cur = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);
            var size = cur.GetUInt64(MediaTypeAttributeKeys.FrameSize);
            // FrameSize packs width in the high 32 bits and height in the low 32 bits.
            w = (int)(size >> 32); h = (int)(size & 0xFFFFFFFF);
            try { stride = (int)cur.GetUInt32(MediaTypeAttributeKeys.DefaultStride); }
            catch { stride = w * 4; }
            bottomUp = stride < 0;
            stride = Math.Abs(stride);
            usingGpu = dxgiMgr is not null;
            return reader;
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    /// <summary>Copies one decoded frame into <paramref name="dest"/>, top row first.</summary>
    internal static void CopyRows(IMFSample sample, byte[] dest, int w, int h, int stride, bool bottomUp)
    {
        int rowBytes = w * 4;
        using var buffer = sample.ConvertToContiguousBuffer();
        buffer.Lock(out var data, out _, out var mfLen);
        try
        {
            // If the locked buffer is at least a full tightly packed frame, the real row
            // pitch is derived from its length; for example, 1,228,800 bytes over 480 rows
            // gives a 2,560-byte pitch for 640 pixels. Otherwise the reported default
            // stride is used.
            int srcStride = mfLen >= rowBytes * h ? mfLen / h : stride;
            for (int i = 0; i < h; i++)
            {
                // A negative default stride means the image is stored bottom-up, so rows
                // are copied in reverse to keep row 0 at the top.
                int di = bottomUp ? h - 1 - i : i;
                Marshal.Copy(data + di * srcStride, dest, i * rowBytes, rowBytes);
            }
        }
        finally { buffer.Unlock(); }
    }

    private sealed record Decoded(Dictionary<int, BitmapSource> Frames, int Width, int Height);

    /// <summary>
    /// One serial Media Foundation pass over a probe MOV/MP4: BGRA bodies occupy the top half of
    /// each frame; premultiply using the lower-half alpha. Kept frames are the <paramref name="needed"/>
    /// indices ≤ <paramref name="maxFrame"/> only.
    /// When <paramref name="maskAlpha"/> is supplied (same width as the frame and the height of
    /// its top half), the decoded BGRA and the mask's alpha are multiplied on the CPU at a
    /// fixed <c>(premul*m+127)/255</c> per pixel.
    /// </summary>
    private static Decoded DecodeSelected(string path, HashSet<int> needed, int maxFrame,
        CancellationToken ct = default, byte[]? maskAlpha = null, int maskWidth = 0, int maskHeight = 0)
    {
        // Every decode pairs its own MFStartup with MFShutdown in the finally block, so concurrent
        // warmers each keep Media Foundation started for the length of their pass.
        MediaFactory.MFStartup();
        try
        {
            using var reader = OpenRgb32Reader(path, out int w, out int h, out int stride, out bool bottomUp, out _);
            // An odd height drops its last row, because the top and bottom halves each take h / 2
            // rows.
            int halfH = h / 2;

            int rowBytes = w * 4;
            var row = new byte[rowBytes * h];
            int bandBytes = rowBytes * halfH;
            var band = new byte[bandBytes];

            var results = new Dictionary<int, BitmapSource>(needed.Count);
            int index = 0;
            while (index <= maxFrame && !ct.IsCancellationRequested)
            {
                using var sample = reader.ReadSample(SourceReaderIndex.FirstVideoStream,
                    SourceReaderControlFlag.None, out _, out var flags, out _);
                if ((flags & SourceReaderFlag.EndOfStream) != 0) break;
                // A null sample with no end-of-stream flag does not count as a frame, so the index
                // advances only on real samples.
                if (sample is null) continue;

                // The index counts every decoded sample, even skipped ones, so frame numbers match
                // positions in the stream; decoding cannot seek and must still walk through all
                // unneeded frames up to maxFrame.
                int yy = index++;
                if (!needed.Contains(yy)) continue;

                CopyRows(sample, row, w, h, stride, bottomUp);

                // The mask applies only when its size is exactly the frame width by the top-half
                // height; any other size is silently ignored and the frames come out unmasked
                // rather than failing.
                bool canMask = maskAlpha is not null && maskWidth == w && maskHeight == halfH;
                for (int y = 0; y < halfH; y++)
                {
                    int rgbBase = y * rowBytes;
                    int a1Base = (y + halfH) * rowBytes;
                    int maskRow = y * w;
                    for (int x = 0; x < rowBytes; x += 4)
                    {
                        // The alpha for a body pixel is read from the same column of the lower
                        // half, taking its byte at offset 2 (the R channel in BGRA order) as the
                        // matte value.
                        byte alpha = row[a1Base + x + 2];
                        byte r = row[rgbBase + x];
                        byte g = row[rgbBase + x + 1];
                        byte b = row[rgbBase + x + 2];
                        // Each colour channel is clamped to at most alpha so the result stays
                        // valid premultiplied data for Pbgra32; a channel above alpha would give
                        // an out-of-range colour once composited.
                        r = r < alpha ? r : alpha;
                        g = g < alpha ? g : alpha;
                        b = b < alpha ? b : alpha;
                        if (canMask)
                        {
                            int m = maskAlpha![maskRow + (x >> 2)];
                            // A fully transparent mask pixel forces the whole pixel, alpha
                            // included, to zero, and a mask of 255 leaves it unchanged, so only
                            // partial mask values pay for the multiply.
                            if (m == 0)
                            {
                                r = g = b = alpha = 0;
                            }
                            else if (m < 255)
                            {
                                // Adding 127 before dividing by 255 rounds to the nearest value
                                // instead of truncating; for example, channel 200 with mask 128
                                // gives (25600+127)/255 = 100.
                                r = (byte)((r * m + 127) / 255);
                                g = (byte)((g * m + 127) / 255);
                                b = (byte)((b * m + 127) / 255);
                                alpha = (byte)((alpha * m + 127) / 255);
                            }
                        }

                        band[rgbBase + x] = r;       // B  (Pbgra32: B,G,R,A)
                        band[rgbBase + x + 1] = g;   // G
                        band[rgbBase + x + 2] = b;   // R
                        band[rgbBase + x + 3] = alpha;
                    }
                }

                // The band buffer is reused for every frame, which is safe because
                // BitmapSource.Create copies the pixel array; Freeze then lets the bitmap cross
                // from the pool thread to the UI thread.
                var bmp = BitmapSource.Create(w, halfH, 96, 96, PixelFormats.Pbgra32, null, band, rowBytes);
                bmp.Freeze();
                results[yy] = bmp;
            }
            return new Decoded(results, w, halfH);
        }
        finally
        {
            // A shutdown failure is swallowed so it never hides the decode result or the original
            // exception.
            try { MediaFactory.MFShutdown(); } catch { }
        }
    }
}
