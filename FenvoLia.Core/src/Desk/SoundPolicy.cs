/*
 * Decides whether a sound cue may play and scales the loudness of 16-bit PCM WAV data.
 * ScalePcm16Wav copies the input, checks the RIFF/WAVE header, and walks the chunks to find the
 * fmt fields and the data body. It then multiplies each sample by the clamped volume. Any input it
 * does not recognize is returned as an unchanged copy.
 */
using System.Buffers.Binary;
using System.Text;

namespace FenvoLia.Core.Desk;

/// <summary>
/// 効果音の方針。
/// 本クラスは ON/OFF・音量・再生可否の判定＋既存 WAV の音量適用（PCM16 のみ対象）。
/// 新素材の追加・ミキシングは行わない。
/// </summary>
public static class SoundPolicy
{
    public const double DefaultVolume = 0.65;

    /// <summary>
    /// Unknown cue kinds fall back to the pat sound.
    /// </summary>
    public static string FileNameFor(SoundCueKind kind) => kind switch
    {
        SoundCueKind.Pat => "pat.wav",
        SoundCueKind.Drink => "drink.wav",
        SoundCueKind.Stretch => "stretch.wav",
        SoundCueKind.Ball => "ball.wav",
        SoundCueKind.Unbox => "unbox.wav",
        _ => "pat.wav",
    };

    /// <summary>
    /// NaN and infinity become the default volume; for example, 1.5 clamps to 1 and −0.2 clamps to
    /// 0.
    /// </summary>
    public static double ClampVolume(double volume) =>
        double.IsNaN(volume) || double.IsInfinity(volume)
            ? DefaultVolume
            : Math.Clamp(volume, 0, 1);

    /// <summary>OFF・音量 0・全画面/発表中・静音時間・睡眠時間・ロック中は音を出さない。</summary>
    public static bool ShouldPlay(
        bool enabled,
        double volume,
        bool fullscreenOrPresenting,
        bool quietTime,
        bool inSleepHours,
        bool isLocked)
    {
        if (!enabled)
        {
            return false;
        }

        // A volume at or below 0.005 counts as silent.
        if (ClampVolume(volume) <= 0.005)
        {
            return false;
        }

        if (fullscreenOrPresenting || quietTime || inSleepHours || isLocked)
        {
            return false;
        }

        return true;
    }

    /// <summary>PCM16 WAV の data チャンクを音量係数で乗算（1.0 なら原本コピー）。</summary>
    public static byte[] ScalePcm16Wav(ReadOnlySpan<byte> wavBytes, double volume)
    {
        // ToArray copies the input, so the result never shares memory with it, even on the early
        // returns.
        var bytes = wavBytes.ToArray();
        var v = ClampVolume(volume);
        // Near-full volume needs no scaling; 44 bytes is the size of a minimal canonical WAV
        // header.
        if (v >= 0.999 || bytes.Length < 44)
        {
            return bytes;
        }

        if (!(bytes[0] == (byte)'R'
            && bytes[1] == (byte)'I'
            && bytes[2] == (byte)'F'
            && bytes[3] == (byte)'F'
            && bytes[8] == (byte)'W'
            && bytes[9] == (byte)'A'
            && bytes[10] == (byte)'V'
            && bytes[11] == (byte)'E'))
        {
            return bytes;
        }

        var offset = 12;
        ushort audioFormat = 0;
        ushort bitsPerSample = 0;
        var dataStart = -1;
        var dataLength = 0;
        // Each chunk starts with a 4-byte ASCII id and a little-endian 32-bit size.
        while (offset + 8 <= bytes.Length)
        {
            var id = Encoding.ASCII.GetString(bytes, offset, 4);
            var size = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset + 4, 4));
            if (size < 0)
            {
                break;
            }

            var bodyStart = offset + 8;
            // The body length is clipped to the bytes actually present, for truncated files.
            var bodyLen = Math.Min(size, bytes.Length - bodyStart);
            if (id == "fmt " && bodyLen >= 16)
            {
                audioFormat = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(bodyStart, 2));
                // In the fmt body, audioFormat is at offset 0 (1 means PCM) and bits per sample is
                // at offset 14.
                bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(bodyStart + 14, 2));
            }
            else if (id == "data")
            {
                dataStart = bodyStart;
                dataLength = bodyLen;
                break;
            }

            // Chunk bodies are padded to an even length; for example, a size of 17 advances 8 + 17
            // + 1 = 26 bytes.
            offset = bodyStart + size + (size & 1);
        }

        if (audioFormat != 1 || bitsPerSample != 16 || dataStart < 0 || dataLength < 2)
        {
            return bytes;
        }

        // An odd trailing byte in the data body is left untouched.
        var end = dataStart + (dataLength & ~1);
        for (var i = dataStart; i < end; i += 2)
        {
            var sample = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(i, 2));
            // Example: a sample of 20000 at volume 0.5 becomes 10000; the clamp keeps any rounded
            // result inside the Int16 range.
            var scaled = (short)Math.Clamp(
                (int)Math.Round(sample * v),
                short.MinValue,
                short.MaxValue);
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i, 2), scaled);
        }

        return bytes;
    }
}
