// Stand-in for the Vortice.MediaFoundation package (bindings of Windows Media Foundation), which
// these machines lack. It holds only what FenvoLia calls and decodes nothing: attribute stores
// work, but opening a source reader fails with the HRESULT Media Foundation gives when no media
// source or decoder is present, so the callers' own fallbacks run. On Windows, swap in the real
// Vortice.MediaFoundation package.
using System.Runtime.InteropServices;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    private const int MF_E_PLATFORM_NOT_INITIALIZED = unchecked((int)0xC00D36B0);
    private const int MF_E_UNSUPPORTED_BYTESTREAM_TYPE = unchecked((int)0xC00D36C4);
    private const int HRESULT_FILE_NOT_FOUND = unchecked((int)0x80070002);
    private static int _started;

    /// <summary>
    /// This only counts calls, unlike the real MFStartup, which starts the Media Foundation
    /// platform and can fail.
    /// </summary>
    public static void MFStartup() => Interlocked.Increment(ref _started);

    public static void MFShutdown() => Interlocked.Decrement(ref _started);

    public static IMFAttributes MFCreateAttributes(int initialSize) => new(initialSize);

    public static IMFMediaType MFCreateMediaType() => new();

    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes)
    {
        if (Volatile.Read(ref _started) <= 0)
            throw new COMException("Media Foundation is not started.", MF_E_PLATFORM_NOT_INITIALIZED);
        if (!File.Exists(url))
            throw new COMException("The system cannot find the file specified.", HRESULT_FILE_NOT_FOUND);
        throw new COMException("The byte stream type of the given URL is unsupported: no media source or decoder is installed.",
            MF_E_UNSUPPORTED_BYTESTREAM_TYPE);
    }
}

/// <summary>A key/value attribute store, as IMFAttributes keeps one.</summary>
public class IMFAttributes(int initialSize) : IDisposable
{
    private const int MF_E_ATTRIBUTENOTFOUND = unchecked((int)0xC00D36E6);
    private readonly Dictionary<Guid, object?> _items = new(initialSize);

    public void Set<T>(Guid guidKey, T value) => _items[guidKey] = value;

    /// <summary>
    /// Anything Convert can turn into a number is returned, unlike IMFAttributes, which fails when
    /// the stored type differs.
    /// </summary>
    public uint GetUInt32(Guid guidKey) => Convert.ToUInt32(Get(guidKey));

    public ulong GetUInt64(Guid guidKey) => Convert.ToUInt64(Get(guidKey));

    private object Get(Guid guidKey) => _items.TryGetValue(guidKey, out var v) && v is not null
        ? v : throw new COMException("The requested attribute was not found.", MF_E_ATTRIBUTENOTFOUND);

    public void Dispose() => _items.Clear();
}

public class IMFMediaType() : IMFAttributes(0);

/// <summary>Wraps the native manager that GpuDecode creates through mfplat.</summary>
public class IMFDXGIDeviceManager(nint nativePointer)
{
    public nint NativePointer { get; } = nativePointer;
}

public interface IMFSourceReader : IDisposable
{
    void SetCurrentMediaType(SourceReaderIndex readerIndex, IMFMediaType mediaType);
    IMFMediaType GetCurrentMediaType(SourceReaderIndex readerIndex);
    IMFSample? ReadSample(SourceReaderIndex readerIndex, SourceReaderControlFlag controlFlags,
        out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp);
}

public interface IMFSample : IDisposable
{
    IMFMediaBuffer ConvertToContiguousBuffer();
}

public interface IMFMediaBuffer : IDisposable
{
    void Lock(out nint buffer, out int maxLength, out int currentLength);
    void Unlock();
}

public enum SourceReaderIndex
{
    FirstVideoStream = unchecked((int)0xFFFFFFFC),
}

public enum SourceReaderControlFlag
{
    None = 0,
}

[Flags]
public enum SourceReaderFlag
{
    EndOfStream = 0x2,
}

public static class SourceReaderAttributeKeys
{
    public static readonly Guid D3DManager = new("EC822DA2-E1E9-4B29-A0D8-563C719F5269");
    public static readonly Guid EnableAdvancedVideoProcessing = new("0F81DA2C-B537-4672-A8B2-A681B17307A3");
    public static readonly Guid EnableVideoProcessing = new("FB394F3D-CCF1-42EE-BBB3-F9B845D5681D");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");
    public static readonly Guid Subtype = new("F7E34C9A-42E8-4714-B74B-CB29D72C35E5");
    public static readonly Guid FrameSize = new("1652C33D-D6B2-4012-B834-72030849A37D");
    public static readonly Guid DefaultStride = new("644B4E48-1E02-4516-B0EB-C01CA9D49AC6");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71");
}

public static class VideoFormatGuids
{
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00AA00389B71");
}
