using System.Buffers.Binary;
using FenvoLia.Core.Clips;
using K4os.Compression.LZ4;

namespace FenvoLia.Core.Tests;

public class ClipsTests
{
    // Three 2x1 BGRA frames.
    private static readonly byte[][] Frames =
    [
        [1, 2, 3, 255, 10, 20, 30, 255],
        [1, 2, 3, 255, 11, 21, 31, 128],
        [9, 9, 9, 9, 11, 21, 31, 128],
    ];

    /// <summary>Writes a .snugclip: 20-byte header, (offset,length) table, LZ4 blocks; frames after the first are XOR deltas.</summary>
    private static byte[] WriteClip(byte[][] frames, ushort width = 2, ushort height = 1, int? shortFrame = null)
    {
        var blocks = new List<byte[]>();
        for (var i = 0; i < frames.Length; i++)
        {
            // Frame 0 is stored raw; each later frame is XORed with the previous one. For example,
            // frame 1's second pixel gives 10^11, 20^21, 30^31 = 1, and 255^128 = 127.
            var raw = i == 0 ? frames[0] : frames[i].Select((b, k) => (byte)(b ^ frames[i - 1][k])).ToArray();
            // Cutting the block to 4 bytes makes it decode short of the 8-byte stride (2 px × 4
            // bytes).
            if (i == shortFrame) raw = raw[..4];
            var buf = new byte[LZ4Codec.MaximumOutputSize(raw.Length)];
            blocks.Add(buf[..LZ4Codec.Encode(raw, buf, LZ4Level.L00_FAST)]);
        }
        // Size is the 20-byte header, plus 8 bytes per table entry, plus the blocks. For three
        // frames that is 44 bytes before the data.
        var file = new byte[20 + 8 * blocks.Count + blocks.Sum(b => b.Length)];
        var h = file.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(h, SnugClipFormat.Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(h[4..], SnugClipFormat.Version);
        BinaryPrimitives.WriteUInt16LittleEndian(h[6..], SnugClipFormat.FlagPremultipliedBgra);
        BinaryPrimitives.WriteUInt16LittleEndian(h[8..], width);
        BinaryPrimitives.WriteUInt16LittleEndian(h[10..], height);
        // Offset 12 holds fps; bytes 14–15 stay zero, and the frame count goes at 16.
        BinaryPrimitives.WriteUInt16LittleEndian(h[12..], 30);
        BinaryPrimitives.WriteUInt32LittleEndian(h[16..], (uint)blocks.Count);
        // Table offsets count from the start of the data area, not from the start of the file.
        int offset = 0, dataStart = 20 + 8 * blocks.Count;
        for (var i = 0; i < blocks.Count; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(h[(20 + 8 * i)..], (uint)offset);
            BinaryPrimitives.WriteUInt32LittleEndian(h[(24 + 8 * i)..], (uint)blocks[i].Length);
            blocks[i].CopyTo(file, dataStart + offset);
            offset += blocks[i].Length;
        }
        return file;
    }

    [Fact]
    public void SnugClipRebuildsEachFrameFromTheDeltasForwardAndBackward()
    {
        using var dir = new TempDir();
        File.WriteAllBytes(dir["walk.snugclip"], WriteClip(Frames));
        var clip = SnugClip.Load(dir["walk.snugclip"]);
        Assert.Equal((2, 1, 30, 3, 8), (clip.Width, clip.Height, clip.Fps, clip.FrameCount, clip.Stride));

        // Seek returns how many frames it decoded: 3 from a fresh clip (0, 1, 2), 2 on going back
        // to frame 1, then 1 on stepping forward to 2.
        Assert.Equal(3, clip.Seek(2));
        Assert.Equal(Frames[2], clip.Pixels);
        Assert.Equal(2, clip.Seek(1)); // backwards restarts from frame 0
        Assert.Equal(Frames[1], clip.Pixels);
        Assert.Equal(1, clip.Seek(2));
        Assert.Equal(Frames[2], clip.Pixels);
        Assert.Throws<ArgumentOutOfRangeException>(() => clip.Seek(3));
        Assert.Throws<ArgumentOutOfRangeException>(() => clip.Seek(-1));
    }

    /// <summary>
    /// Each case damages one field: 19 bytes is one short of the header, 1,000,000 frames needs an
    /// 8 MB table, and offset 10,000 points past the data.
    /// </summary>
    [Theory]
    [InlineData("short")]
    [InlineData("magic")]
    [InlineData("version")]
    [InlineData("flags")]
    [InlineData("empty")]
    [InlineData("table")]
    [InlineData("range")]
    public void SnugClipRejectsDamagedHeaders(string damage)
    {
        var file = WriteClip(Frames);
        var h = file.AsSpan();
        switch (damage)
        {
            case "short": file = file[..19]; break;
            case "magic": h[0] ^= 0xFF; break;
            case "version": BinaryPrimitives.WriteUInt16LittleEndian(h[4..], 2); break;
            case "flags": BinaryPrimitives.WriteUInt16LittleEndian(h[6..], 0); break;
            case "empty": BinaryPrimitives.WriteUInt16LittleEndian(h[8..], 0); break;
            case "table": BinaryPrimitives.WriteUInt32LittleEndian(h[16..], 1_000_000); break;
            case "range": BinaryPrimitives.WriteUInt32LittleEndian(h[20..], 10_000); break;
        }
        Assert.Throws<InvalidDataException>(() => new SnugClip(file));
    }

    [Fact]
    public void SnugClipRefusesAFrameThatDecodesShortOfTheCanvas()
    {
        var clip = new SnugClip(WriteClip(Frames, shortFrame: 1));
        // Frame 0 decodes fine; the short block is only detected when Seek reaches it.
        clip.Seek(0);
        Assert.Throws<InvalidDataException>(() => clip.Seek(1));
    }

    private const string Index = """
        {"version":1,"sitPx":42,"clips":[
          {"id":"walk","file":"walk.snugclip","frames":24,"fps":30,"width":2,"height":1,"anchorX":0.5,"footY":1,"holdFrame":7},
          {"id":"fallair","file":"fall.snugclip","frames":10,"fps":30,"width":2,"height":1,"anchorX":0.5,"footY":1}]}
        """;

    [Fact]
    public void ResolverFindsASkinsOwnClipFolderAndTheIndexFindsItsClips()
    {
        using var dir = new TempDir();
        var defaultDir = Directory.CreateDirectory(dir["clips"]).FullName;
        File.WriteAllText(Path.Combine(defaultDir, "clips.json"), Index);
        var skinDir = Directory.CreateDirectory(Path.Combine(defaultDir, "my_cat")).FullName;
        // The skin's own index renames the walk clip, so the lookups below prove which folder was
        // used.
        File.WriteAllText(Path.Combine(skinDir, "clips.json"), Index.Replace("\"walk\"", "\"loco.walkR\""));

        // Surrounding spaces are trimmed, and "My.Cat" is found in the folder "my_cat".
        var own = SkinClipResolver.Resolve(" My.Cat ", defaultDir);
        Assert.Equal(new ResolvedSkinClips("My.Cat", "My.Cat", skinDir, false), own);
        var index = ClipIndex.Parse(File.ReadAllText(Path.Combine(own.ClipsDirectory, "clips.json")));
        Assert.Equal(42, index.SitPx);
        Assert.Equal("walk.snugclip", index["loco.walkR"]?.File);
        Assert.Null(index["walk"]);
        Assert.Equal(7, index["loco.walkR"]!.HoldFrame);

        // An empty id means the built-in skin itself, so it is not a fallback.
        Assert.Equal(new ResolvedSkinClips("builtin.77art", "builtin.77art", defaultDir, false), SkinClipResolver.Resolve("", defaultDir));
        // An unknown id keeps the requested id but resolves to the built-in clips, with IsFallback
        // set.
        Assert.Equal(new ResolvedSkinClips("custom.gone", "builtin.77art", defaultDir, true), SkinClipResolver.Resolve("custom.gone", defaultDir));
        Assert.Equal(new ResolvedSkinClips("toto", "builtin.77art", defaultDir, true), SkinClipResolver.Resolve("toto", defaultDir));
    }

    [Fact]
    public void ClipIndexRefusesAnEmptyOrDuplicatedCatalogue()
    {
        Assert.Throws<InvalidDataException>(() => ClipIndex.Parse("null"));
        // A duplicated clip id fails with ArgumentException, not InvalidDataException.
        Assert.Throws<ArgumentException>(() => ClipIndex.Parse(Index.Replace("\"fallair\"", "\"walk\"")));
    }
}
