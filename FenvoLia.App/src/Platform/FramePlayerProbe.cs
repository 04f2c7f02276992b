using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using K4os.Compression.LZ4;

namespace FenvoLia.App.Platform;

/// Throughput probe: how many frames per second can each strategy put on
/// screen.
internal sealed class FramePlayerProbe
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly double _fps;
    private readonly BitmapSource[]? _decoded;
    private readonly byte[][]? _png;
    private readonly byte[][]? _packed;
    private readonly byte[] _scratch;
    // lz4d mode only: the unpacked delta of the frame being advanced to.
    private readonly byte[] _delta;
    // lz4d mode only: which frame the scratch buffer holds, so the next one
    // is base ^ delta and no frame needs inflating on its own.
    private int _decodedIndex = -1;
    private readonly WriteableBitmap? _target;
    private int _lastIndex = -1;

    public string Mode { get; }
    public int FrameCount { get; }
    public int PixelWidth { get; }
    public int PixelHeight { get; }
    public long FramesShown { get; private set; }
    public long FramesSkipped { get; private set; }
    public bool FrameLocked { get; set; }

    public long ResidentBytes { get; }

    public FramePlayerProbe(string folder, string mode, double fps)
    {
        Mode = mode;
        _fps = fps;
        // Ordinal sort so frame order follows file names byte by byte, not culture rules; an empty
        // folder fails here rather than on a later divide by FrameCount.
        var all = Directory.GetFiles(folder, "*.png").OrderBy(f => f, StringComparer.Ordinal).ToArray();
        if (all.Length == 0) throw new InvalidOperationException("no frames in " + folder);
        // Step the source so the probe samples the run rather than its
        // first half: 278 frames become 55 at 12 fps.
        var step = 60.0 / fps;
        // Source assumed to be 60 fps: at 12 fps step is 5, so 278 files give floor(278/5) = 55
        // frames; Math.Min keeps a rounded index inside the array.
        var paths = Enumerable.Range(0, (int)Math.Floor(all.Length / step))
            .Select(i => all[Math.Min(all.Length - 1, (int)Math.Round(i * step))]).ToArray();
        FrameCount = paths.Length;

        switch (mode)
        {
            case "stream":
                _png = paths.Select(File.ReadAllBytes).ToArray();
                (PixelWidth, PixelHeight) = Size(DecodePng(_png[0]));
                ResidentBytes = _png.Sum(b => (long)b.Length);
                break;
            case "lz4d":
                (PixelWidth, PixelHeight) = Size(ToPbgra(DecodePng(File.ReadAllBytes(paths[0]))));
                var bytes = PixelWidth * 4 * PixelHeight;
                _scratch = new byte[bytes];
                _delta = new byte[bytes];
                var prev = new byte[bytes];
                _packed = new byte[paths.Length][];
                for (var i = 0; i < paths.Length; i++)
                {
                    // Even frames are XORed with the previous frame's pixels; the swap below makes
                    // prev hold this frame and gives the old buffer back as the next decode
                    // target.
                    ToPbgra(DecodePng(File.ReadAllBytes(paths[i]))).CopyPixels(_scratch, PixelWidth * 4, 0);
                    if (i == 0)
                    {
                        // Frame 0 is stored whole as the keyframe every delta chain starts from.
                        _packed[i] = PackLz4(_scratch);
                    }
                    else
                    {
                        for (var j = 0; j < bytes; j++) _delta[j] = (byte)(_scratch[j] ^ prev[j]);
                        _packed[i] = PackLz4(_delta);
                    }
                    (_scratch, prev) = (prev, _scratch);
                }
                _target = new WriteableBitmap(PixelWidth, PixelHeight, 96, 96, PixelFormats.Pbgra32, null);
                // Two full frame buffers stay resident in this mode: scratch for the current image
                // and delta for unpacking.
                ResidentBytes = _packed.Sum(b => (long)b.Length) + 2L * bytes;
                break;
            case "lz4" or "zlib":
                (PixelWidth, PixelHeight) = Size(ToPbgra(DecodePng(File.ReadAllBytes(paths[0]))));
                var stride = PixelWidth * 4;
                _scratch = new byte[stride * PixelHeight];
                // Transform once, pack every frame: the steady playback
                // loop is then only inflate + present, as it would be with
                // frames already stored this way.
                _packed = paths.Select(f =>
                {
                    ToPbgra(DecodePng(File.ReadAllBytes(f))).CopyPixels(_scratch, stride, 0);
                    return mode == "lz4" ? PackLz4(_scratch) : PackZlib(_scratch);
                }).ToArray();
                _target = new WriteableBitmap(PixelWidth, PixelHeight, 96, 96, PixelFormats.Pbgra32, null);
                ResidentBytes = _packed.Sum(b => (long)b.Length) + _scratch.Length;
                break;
            default:
                _decoded = paths.Select(f => DecodePng(File.ReadAllBytes(f))).ToArray();
                (PixelWidth, PixelHeight) = Size(_decoded[0]);
                // Decoded mode keeps every frame as raw 4-byte pixels, e.g. 55 frames at 100x100
                // count 2,200,000 bytes.
                ResidentBytes = (long)FrameCount * PixelWidth * PixelHeight * 4;
                break;
        }
    }

    /// The frame to present now, or null when nothing new is due.
    public ImageSource? NextFrame()
    {
        // Locked mode steps one frame per call regardless of time; otherwise the index follows
        // wall-clock time and wraps to loop the run.
        var index = FrameLocked ? (_lastIndex + 1) % FrameCount
            : (int)(_clock.Elapsed.TotalSeconds * _fps) % FrameCount;
        if (index == _lastIndex) return null;
        if (_lastIndex >= 0)
        {
            // Adding FrameCount keeps the gap positive across the wrap: going from 53 to 1 of 55
            // is a gap of 3, so two frames count as skipped.
            var gap = (index - _lastIndex + FrameCount) % FrameCount;
            if (gap > 1) FramesSkipped += gap - 1;
        }
        _lastIndex = index;
        FramesShown++;

        if (_decoded != null) return _decoded[index];
        if (_png != null) return DecodePng(_png[index]);
        // The packed modes all decode into the one scratch buffer and copy it into one shared
        // bitmap, so the returned image is overwritten on the next call.
        if (Mode == "lz4d") SeekDelta(index);
        else if (Mode == "lz4") UnpackLz4(_packed![index], _scratch);
        else UnpackZlib(_packed![index], _scratch);
        _target!.WritePixels(new Int32Rect(0, 0, PixelWidth, PixelHeight), _scratch, PixelWidth * 4, 0);
        return _target;
    }

    /// Advance the base ^ delta chain to `index`. A backwards jump rebuilds
    /// from the keyframe, so scrubbing costs at most one GOP.
    private void SeekDelta(int index)
    {
        // Deltas only go forward, so a backwards move or the first call restarts at frame 0;
        // wrapping from the last frame replays the whole chain.
        if (index < _decodedIndex || _decodedIndex < 0)
        {
            UnpackLz4(_packed![0], _scratch);
            _decodedIndex = 0;
        }
        while (_decodedIndex < index)
        {
            _decodedIndex++;
            UnpackLz4(_packed![_decodedIndex], _delta);
            XorInto(_scratch, _delta);
        }
    }

    /// 64-bit lanes: the chain unpack has to stay well under the frame
    /// budget, and this is the whole of the per-frame cost in delta mode.
    private static void XorInto(byte[] dest, byte[] delta)
    {
        var d = MemoryMarshal.Cast<byte, ulong>(dest.AsSpan());
        var s = MemoryMarshal.Cast<byte, ulong>(delta.AsSpan());
        for (var i = 0; i < d.Length; i++) d[i] ^= s[i];
        // Finishes the tail bytes when the length is not a multiple of 8; Pbgra rows are 4-byte
        // pixels, so at most 4 bytes remain.
        for (var i = d.Length * 8; i < dest.Length; i++) dest[i] ^= delta[i];
    }

    private static (int, int) Size(BitmapSource b) => (b.PixelWidth, b.PixelHeight);

    private static BitmapSource DecodePng(byte[] png)
    {
        using var mem = new MemoryStream(png, false);
        // OnLoad reads all pixels before the stream is disposed, and Freeze lets the frame be used
        // after that and on other threads.
        var frame = new PngBitmapDecoder(mem, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    }

    private static BitmapSource ToPbgra(BitmapSource b) =>
        b.Format == PixelFormats.Pbgra32 ? b : new FormatConvertedBitmap(b, PixelFormats.Pbgra32, null, 0);

    private static byte[] PackLz4(byte[] raw)
    {
        var dest = new byte[LZ4Codec.MaximumOutputSize(raw.Length)];
        var n = LZ4Codec.Encode(raw, 0, raw.Length, dest, 0, dest.Length, LZ4Level.L09_HC);
        // Trimmed to the encoded length so ResidentBytes counts the compressed size, not the
        // worst-case buffer.
        return dest.AsSpan(0, n).ToArray();
    }

    private static void UnpackLz4(byte[] packed, byte[] dest) =>
        LZ4Codec.Decode(packed, 0, packed.Length, dest, 0, dest.Length);

    private static byte[] PackZlib(byte[] raw)
    {
        using var buf = new MemoryStream();
        using (var z = new ZLibStream(buf, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw);
        return buf.ToArray();
    }

    private static void UnpackZlib(byte[] packed, byte[] dest)
    {
        using var z = new ZLibStream(new MemoryStream(packed, false), CompressionMode.Decompress);
        // ReadExactly throws if the stream ends before the whole frame is filled.
        z.ReadExactly(dest);
    }
}
