/*
 * Converts bytes to and from unpadded URL-safe base64. Encode formats into a stack or pooled
 * buffer through EncodeToSpan, which trims the trailing '=' and swaps '+' and '/' for '-' and '_'.
 * Decode undoes the swap, restores the padding and hands the text to Convert.FromBase64String.
 */
using System.Buffers;

namespace FenvoLia.Core.Identity;

/// <summary>base64 无 padding URL 安全编码（设备身份 v2）。</summary>
public static class B64Url
{
    public static string Encode(ReadOnlySpan<byte> data)
    {
        // 空输入直接返回空串
        if (data.IsEmpty) return string.Empty;
        // This is the padded base64 length, which is enough room before the padding is trimmed;
        // for example 32 bytes gives (34 / 3) * 4 = 44 chars.
        var maxLen = (data.Length + 2) / 3 * 4;
        char[]? rented = null;
        // 不超过 256 个字符走栈，否则从 ArrayPool 租用。
        Span<char> buf = maxLen <= 256 ? stackalloc char[maxLen] : (rented = ArrayPool<char>.Shared.Rent(maxLen)).AsSpan(0, maxLen);
        try
        {
            var n = EncodeToSpan(data, buf);
            return new string(buf[..n]);
        }
        finally
        {
            // The pooled array goes back only when one was rented, so the stack path returns
            // nothing.
            if (rented is not null) ArrayPool<char>.Shared.Return(rented);
        }
    }

    /// <summary>内部：把 data 编码为无 padding base64url 写入 destination；返回写入字符数。
    /// 用 ReadOnlySpan&lt;byte&gt; → Span&lt;char&gt; 的无分配链路（配合 stackalloc / ArrayPool）。</summary>
    internal static int EncodeToSpan(ReadOnlySpan<byte> data, Span<char> destination)
    {
        // The caller must size destination to at least the padded length so the conversion fits;
        // the bool result is not checked.
        Convert.TryToBase64Chars(data, destination, out var written);
        while (written > 0 && destination[written - 1] == '=') written--;
        for (var i = 0; i < written; i++)
        {
            var c = destination[i];
            if (c == '+') destination[i] = '-';
            else if (c == '/') destination[i] = '_';
        }
        return written;
    }

    public static byte[] Decode(string text)
    {
        var t = text.Replace('-', '+').Replace('_', '/');
        // Pads the length up to a multiple of 4: 43 chars gets (4 - 3) % 4 = 1 '=', while 44 chars
        // gets (4 - 0) % 4 = 0. Malformed text makes FromBase64String throw FormatException.
        t = t.PadRight(t.Length + (4 - t.Length % 4) % 4, '=');
        return Convert.FromBase64String(t);
    }
}
