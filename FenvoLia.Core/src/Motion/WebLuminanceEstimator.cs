/*
 * Turns raw pixel bytes into two scalar measures: the average perceived brightness of one image,
 * and the mean per-byte difference between two frames. Neither method keeps state. Both read a
 * strided subset of the buffer rather than every byte, so the work stays bounded as the buffer
 * grows.
 */
namespace FenvoLia.Core.Motion;

/// <summary>
/// 纯数值的亮度与连续帧差辅助。它接受平台读回的像素字节，不依赖具体屏幕、
/// Accessibility 或窗口截图接口；亮度使用 Rec. 709 BT.709 权重，忽略 Alpha。
/// </summary>
public static class WebLuminanceEstimator
{
    public static double MeanLuminance(ReadOnlySpan<byte> rgbBytes, int bytesPerPixel = 4, bool isBgra = false)
    {
        // Fewer than three channels, or less than one whole pixel, returns the neutral midpoint
        // 0.5 rather than 0.
        if (bytesPerPixel < 3 || rgbBytes.Length < bytesPerPixel) return 0.5;
        var pixelCount = rgbBytes.Length / bytesPerPixel;
        // Example: 1000 pixels gives stride 7 and reads 143 pixels; below 256 pixels the stride is
        // 1 and every pixel is read.
        var stride = Math.Max(1, pixelCount / 128);
        double sum = 0;
        var samples = 0;
        for (var p = 0; p < pixelCount; p += stride)
        {
            var o = p * bytesPerPixel;
            // With isBgra the red and blue offsets swap, and green stays at offset 1. Bytes after
            // the last whole pixel are never read.
            var r = rgbBytes[o + (isBgra ? 2 : 0)] / 255.0;
            var g = rgbBytes[o + 1] / 255.0;
            var b = rgbBytes[o + (isBgra ? 0 : 2)] / 255.0;
            sum += 0.2126 * r + 0.7152 * g + 0.0722 * b;
            samples++;
        }
        return samples <= 0 ? 0.5 : Math.Clamp(sum / samples, 0, 1);
    }

    public static double MeanFrameDifference(ReadOnlySpan<byte> frameA, ReadOnlySpan<byte> frameB)
    {
        var commonLength = Math.Min(frameA.Length, frameB.Length);
        if (commonLength <= 0) return 0;
        var stride = Math.Max(1, commonLength / 512);
        double sum = 0;
        var samples = 0;
        for (var i = 0; i < commonLength; i += stride)
        {
            // Raw bytes are compared without regard to channel, so alpha bytes count too, over the
            // shorter frame's length only. Example: 2048 common bytes gives stride 4 and 512
            // samples.
            sum += Math.Abs(frameA[i] - frameB[i]) / 255.0;
            samples++;
        }
        return samples <= 0 ? 0 : sum / samples;
    }
}
