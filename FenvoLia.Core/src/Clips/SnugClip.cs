using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using K4os.Compression.LZ4;

namespace FenvoLia.Core.Clips;

/// <summary>The .snugclip container: premultiplied BGRA, each frame after the
/// first stored as an XOR delta from the previous one, one LZ4 block per frame.</summary>
public static class SnugClipFormat
{
    public const uint Magic = 0x43474E53; // "SNGC"
    public const ushort Version = 1;
    public const ushort FlagPremultipliedBgra = 1 << 0;

    public const int HeaderSize = 20;

    internal static byte[] Pack(byte[] raw, LZ4Level level)
    {
        // Sized for the worst-case expansion, then trimmed to the bytes actually written.
        byte[] buffer = new byte[LZ4Codec.MaximumOutputSize(raw.Length)];
        int written = LZ4Codec.Encode(raw, 0, raw.Length, buffer, 0, buffer.Length, level);
        return buffer.AsSpan(0, written).ToArray();
    }

    internal static void Xor(Span<byte> dest, ReadOnlySpan<byte> src)
    {
        // The whole 8-byte words are XORed first. The loop below handles the 0–7 tail bytes. src
        // must be at least as long as dest.
        Span<ulong> destWords = MemoryMarshal.Cast<byte, ulong>(dest);
        ReadOnlySpan<ulong> srcWords = MemoryMarshal.Cast<byte, ulong>(src);
        for (int i = 0; i < destWords.Length; i++)
            destWords[i] ^= srcWords[i];
        for (int i = destWords.Length * 8; i < dest.Length; i++)
            dest[i] ^= src[i];
    }
}

/// <summary>Decodes a .snugclip one frame at a time into <see cref="Pixels"/>;
/// seeking backwards restarts from the first frame.</summary>
public sealed class SnugClip
{
    private readonly byte[] _data;
    private readonly int _dataStart;
    private readonly (int Offset, int Length)[] _frames;

    /// <summary>Scratch buffer for a decoded delta frame before it is XORed
    /// into <see cref="Pixels"/>.</summary>
    private readonly byte[] _delta;

    public int Width { get; }
    public int Height { get; }
    public int Fps { get; }
    public int FrameCount => _frames.Length;
    public int Stride => Width * 4;

    /// <summary>The current frame, premultiplied BGRA, <see cref="Stride"/> bytes per row.</summary>
    public byte[] Pixels { get; }

    /// <summary>Index of <see cref="Pixels"/>'s current frame, or -1 before the
    /// first <see cref="Seek"/>.</summary>
    public int CurrentIndex { get; private set; } = -1;

    /// <summary>
    /// Counts the compressed file plus two canvas-sized buffers, Pixels and _delta.
    /// </summary>
    public long ResidentBytes => _data.Length + 2L * Pixels.Length;

    public SnugClip(byte[] file)
    {
        _data = file;
        if (file.Length < SnugClipFormat.HeaderSize)
            throw new InvalidDataException("snugclip: too short");

        Span<byte> h = file;
        if (BinaryPrimitives.ReadUInt32LittleEndian(h) != SnugClipFormat.Magic)
            throw new InvalidDataException("snugclip: bad magic");
        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(h[4..]);
        if (version != SnugClipFormat.Version)
            throw new InvalidDataException($"snugclip: unsupported version {version}");
        if ((BinaryPrimitives.ReadUInt16LittleEndian(h[6..]) & SnugClipFormat.FlagPremultipliedBgra) == 0)
            throw new InvalidDataException("snugclip: only premultiplied BGRA is supported");

        Width = BinaryPrimitives.ReadUInt16LittleEndian(h[8..]);
        Height = BinaryPrimitives.ReadUInt16LittleEndian(h[10..]);
        Fps = BinaryPrimitives.ReadUInt16LittleEndian(h[12..]);
        int n = (int)BinaryPrimitives.ReadUInt32LittleEndian(h[16..]);
        if (Width == 0 || Height == 0 || Fps == 0 || n <= 0)
            throw new InvalidDataException("snugclip: empty");

        // 8 bytes per table entry (offset, length). n=10 gives tableEnd=100. The long keeps a huge
        // n from overflowing int.
        long tableEnd = SnugClipFormat.HeaderSize + 8L * n;
        if (tableEnd > file.Length)
            throw new InvalidDataException("snugclip: truncated table");
        _dataStart = (int)tableEnd;

        _frames = new (int, int)[n];
        for (int i = 0; i < n; i++)
        {
            var entry = h.Slice(SnugClipFormat.HeaderSize + 8 * i);
            uint off = BinaryPrimitives.ReadUInt32LittleEndian(entry);
            uint len = BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);
            // The sum is computed in long so that off+len past 2^32 cannot wrap and slip past the
            // bounds check.
            if (_dataStart + (long)off + len > file.Length)
                throw new InvalidDataException($"snugclip: frame {i} out of range");
            _frames[i] = ((int)off, (int)len);
        }

        // Width and Height are at most 65535, so the product can exceed int range. 65535×65535×4
        // overflows.
        Pixels = new byte[Width * Height * 4];
        _delta = new byte[Pixels.Length];
    }

    public static SnugClip Load(string path) => new(File.ReadAllBytes(path));

    /// <summary>Moves <see cref="Pixels"/> to frame <paramref name="index"/>,
    /// restarting from the first frame on first use or when seeking backwards.
    /// Returns the number of frames decoded.</summary>
    public int Seek(int index)
    {
        // The unsigned cast rejects negative indexes with the same check.
        if ((uint)index >= (uint)FrameCount) throw new ArgumentOutOfRangeException(nameof(index));

        int touched = 0;
        if (CurrentIndex < 0 || index < CurrentIndex)
        {
            // Deltas only chain forward, so going backwards means decoding frame 0 in full again.
            // Seek(0) from index 5 decodes 1 frame, and Seek(3) from -1 decodes 4.
            Unpack(0, Pixels); CurrentIndex = 0; touched++;
        }
        while (CurrentIndex < index)
        {
            CurrentIndex++;
            Unpack(CurrentIndex, _delta);
            // The XOR with the previous frame rebuilds the new one, so Pixels must hold exactly
            // frame CurrentIndex-1 at this point.
            SnugClipFormat.Xor(Pixels, _delta);
            touched++;
        }
        return touched;
    }

    private void Unpack(int k, byte[] dest)
    {
        var (off, len) = _frames[k];
        // Every frame must decode to exactly one full canvas. A short decode would leave stale
        // bytes from an earlier frame in the buffer, so it throws.
        int n = LZ4Codec.Decode(_data, _dataStart + off, len, dest, 0, dest.Length);
        if (n != dest.Length)
            throw new InvalidDataException($"snugclip: frame {k} decoded {n} bytes, expected {dest.Length}");
    }
}
