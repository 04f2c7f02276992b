using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FenvoLia.App.Platform;
using Vortice.MediaFoundation;

namespace FenvoLia.App.Player;

/// <summary>
/// Plays frames <c>from..to</c> of a stacked-alpha clip (body on the top half, its matte on the
/// bottom half) into a <see cref="WriteableBitmap"/> that the window composites with its
/// stacked-alpha effect. Reversed ranges and ranges ending within <see cref="MaxMemoryFrames"/>
/// are decoded once through <see cref="SegmentCache"/> and held in memory, so they can play
/// backward and rewind; other ranges stream forward from a Media Foundation source reader on a
/// background thread.
/// </summary>
internal sealed class MfStackedPlayer : IAsyncDisposable
{
    /// <summary>Memory mode for forward ranges ending before this frame (SegmentCache.DecodeAllFrames' default cap).</summary>
    private const int MaxMemoryFrames = 91;
    /// <summary>Decoded frames waiting for the UI thread in streaming mode.</summary>
    private const int QueuedFrames = 3;

    private readonly string _path;
    private readonly int _from;
    private readonly int _loopFrom;
    private readonly bool _clearPreviousBitmap;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _worker;
    private bool _looping;
    private int _dir;
    /// <summary>Frames of play due but not yet stepped.</summary>
    private double _budget;

    // Memory mode: frame _from + i at index i; play steps _index toward _stop, a loop goes on at _wrapTo.
    private BitmapSource[]? _frames;
    private byte[]? _scratch;
    private int _index, _stop, _wrapTo;

    // Streaming mode: whole stacked frames with their absolute index.
    private readonly BlockingCollection<(int Index, byte[] Pixels)>? _queue;
    private int _stride;
    private bool _bottomUp;

    private volatile bool _opened;
    private volatile bool _finished;
    private volatile string? _error;

    public WriteableBitmap? Bitmap { get; private set; }
    /// <summary>Size of the stacked frame: the body and its matte, so twice the body height.</summary>
    public int Width { get; private set; }
    public int Height { get; private set; }
    public bool IsOpened => _opened;
    public bool IsReversed => _dir < 0;
    public bool IsMemoryMode { get; }
    public bool UsingGpu { get; private set; }
    /// <summary>Absolute frame on screen, -1 before the first.</summary>
    public int ShownFrame { get; private set; } = -1;
    public string? Error => _error;
    public bool Finished => _finished;

    /// <param name="to"><see cref="int.MaxValue"/> plays to the end of the clip.</param>
    /// <param name="clearPreviousBitmap">When false, the first frame is drawn into the previous
    /// player's bitmap if it has the same size, so the image keeps its source; when true that
    /// bitmap is let go and the player draws into its own.</param>
    /// <param name="loopWindowFrom">Where a loop starts again (defaults to <paramref name="from"/>).</param>
    public MfStackedPlayer(string path, bool loop, int from, int to, bool reverse,
        bool clearPreviousBitmap = false, int? loopWindowFrom = null)
    {
        _path = path;
        _looping = loop;
        _from = Math.Max(0, from);
        _loopFrom = Math.Max(_from, loopWindowFrom ?? _from);
        _clearPreviousBitmap = clearPreviousBitmap;
        _dir = reverse ? -1 : 1;
        // A source reader only reads forward, so a reversed range is always held in memory; an
        // open-ended one holds MaxMemoryFrames frames.
        IsMemoryMode = reverse || (to != int.MaxValue && to < MaxMemoryFrames);
        if (IsMemoryMode)
        {
            int last = to == int.MaxValue ? _from + MaxMemoryFrames - 1 : Math.Max(_from, to);
            _worker = Task.Run(() => LoadFrames(last));
            return;
        }
        _queue = new(QueuedFrames);
        MediaFactory.MFStartup();
        IMFSourceReader reader;
        try
        {
            reader = OpenReader();
            _opened = true;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            _finished = true;
            _queue.CompleteAdding();
            MediaFactory.MFShutdown();
            _worker = Task.CompletedTask;
            return;
        }
        _worker = Task.Factory.StartNew(() => Stream(reader, to), CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>Shows the first frame once it is decoded; false until then.</summary>
    public bool TryPresentFirstFrame(WriteableBitmap? previous, Action? presented)
    {
        if (_opened && _frames is not null)
        {
            Bitmap = Target(previous);
            ShowMemory(_index);
            if (_index == _stop && !_looping) _finished = true;
        }
        else if (_queue is not null && _queue.TryTake(out var f))
        {
            Bitmap = Target(previous);
            ShowStream(f.Index, f.Pixels);
        }
        else
        {
            if (_queue is { IsCompleted: true }) _finished = true;
            return false;
        }
        presented?.Invoke();
        return true;
    }

    /// <summary>
    /// Adds <paramref name="advance"/> frames of play and steps the frames now due; returns how
    /// many were stepped (0 when none is due).
    /// </summary>
    public int Present(double advance)
    {
        if (_finished || Bitmap is null) return 0;
        _budget += advance;
        int steps = 0;
        if (_frames is not null)
        {
            int i = _index;
            while (_budget >= 1 && !_finished)
            {
                _budget -= 1;
                if (i != _stop) i += _dir;
                else if (_looping) i = _wrapTo;
                steps++;
                if (i == _stop && !_looping) _finished = true;
            }
            if (steps > 0) ShowMemory(_index = i);
            return steps;
        }
        (int Index, byte[] Pixels)? last = null;
        while (_budget >= 1 && _queue!.TryTake(out var f))
        {
            _budget -= 1;
            steps++;
            if (last is { } skipped) ArrayPool<byte>.Shared.Return(skipped.Pixels);
            last = f;
        }
        if (last is { } shown) ShowStream(shown.Index, shown.Pixels);
        else if (_queue!.IsCompleted) _finished = true;
        // A decoder that fell behind doesn't bank play time to burst through later.
        _budget = Math.Min(_budget, QueuedFrames);
        return steps;
    }

    /// <summary>
    /// Plays toward absolute <paramref name="frame"/> (backward when it lies behind) and finishes
    /// there. False in streaming mode or when the frame is not held.
    /// </summary>
    public bool RewindTo(int frame)
    {
        int i = frame - _from;
        if (_frames is null || i < 0 || i >= _frames.Length) return false;
        _looping = false;
        _stop = i;
        _dir = i < _index ? -1 : 1;
        _budget = 0;
        _finished = i == _index;
        return true;
    }

    public ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _finished = true;
        // Once the decoder has stopped, the frames it left queued go back to the pool.
        return new ValueTask(_worker.ContinueWith(_ =>
        {
            while (_queue is not null && _queue.TryTake(out var f)) ArrayPool<byte>.Shared.Return(f.Pixels);
        }, TaskScheduler.Default));
    }

    private WriteableBitmap Target(WriteableBitmap? previous) =>
        !_clearPreviousBitmap && previous is not null && previous.Format == PixelFormats.Bgr32
            && previous.PixelWidth == Width && previous.PixelHeight == Height
            ? previous
            : new WriteableBitmap(Width, Height, 96, 96, PixelFormats.Bgr32, null);

    private void LoadFrames(int last)
    {
        try
        {
            UsingGpu = GpuDecode.Manager() is not null;
            var all = SegmentCache.DecodeAllFrames(_path, last + 1, _cts.Token);
            if (_cts.IsCancellationRequested) return;
            if (all.Length <= _from)
                throw new InvalidDataException($"{Path.GetFileName(_path)}: no frame {_from} ({all.Length} decoded)");
            var frames = all[_from..];
            Width = frames[0].PixelWidth;
            Height = frames[0].PixelHeight * 2;
            _index = _dir < 0 ? frames.Length - 1 : 0;
            _stop = _dir < 0 ? 0 : frames.Length - 1;
            _wrapTo = _dir < 0 ? frames.Length - 1 : Math.Min(_loopFrom - _from, frames.Length - 1);
            _frames = frames;
            _opened = true;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            _finished = true;
        }
    }

    /// <summary>Restacks a premultiplied body: its colour on top, its alpha below as the matte.</summary>
    private void ShowMemory(int i)
    {
        int stride = Width * 4, half = stride * (Height / 2);
        _scratch ??= new byte[stride * Height];
        _frames![i].CopyPixels(_scratch, stride, 0);
        for (int p = 0; p < half; p += 4)
            _scratch[half + p] = _scratch[half + p + 1] = _scratch[half + p + 2] = _scratch[p + 3];
        Bitmap!.WritePixels(new Int32Rect(0, 0, Width, Height), _scratch, stride, 0);
        ShownFrame = _from + i;
    }

    private void ShowStream(int index, byte[] pixels)
    {
        Bitmap!.WritePixels(new Int32Rect(0, 0, Width, Height), pixels, Width * 4, 0);
        ArrayPool<byte>.Shared.Return(pixels);
        ShownFrame = index;
    }

    /// <summary>A source reader giving RGB32 frames, opened as SegmentCache opens its own.</summary>
    private IMFSourceReader OpenReader()
    {
        var reader = SegmentCache.OpenRgb32Reader(_path, out var w, out var h, out _stride, out _bottomUp, out var gpu);
        Width = w;
        Height = h;
        UsingGpu = gpu;
        return reader;
    }

    /// <summary>Decodes frames from..to into the queue; a loop reopens the clip at the loop start.</summary>
    private void Stream(IMFSourceReader reader, int to)
    {
        try
        {
            int start = _from;
            while (true)
            {
                bool any = false;
                using (reader)
                {
                    int index = 0;
                    while (index <= to && !_cts.IsCancellationRequested)
                    {
                        using var sample = reader.ReadSample(SourceReaderIndex.FirstVideoStream,
                            SourceReaderControlFlag.None, out _, out var flags, out _);
                        if ((flags & SourceReaderFlag.EndOfStream) != 0) break;
                        if (sample is null) continue;
                        // The reader can't seek to an exact frame, so frames before the start are read and dropped.
                        if (index++ < start) continue;
                        var pixels = ArrayPool<byte>.Shared.Rent(Width * 4 * Height);
                        CopyFrame(sample, pixels);
                        _queue!.Add((index - 1, pixels), _cts.Token);
                        any = true;
                    }
                }
                if (_cts.IsCancellationRequested) break;
                if (!any) throw new InvalidDataException($"{Path.GetFileName(_path)}: no frame from {start}");
                if (!_looping) break;
                start = _loopFrom;
                reader = OpenReader();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _error = ex.Message; }
        finally
        {
            _queue!.CompleteAdding();
            MediaFactory.MFShutdown();
        }
    }

    private void CopyFrame(IMFSample sample, byte[] dest) =>
        SegmentCache.CopyRows(sample, dest, Width, Height, _stride, _bottomUp);
}
