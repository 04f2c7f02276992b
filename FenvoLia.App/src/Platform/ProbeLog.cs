using System.Collections.Concurrent;
using System.Globalization;
using System.IO;

namespace FenvoLia.App.Platform;

/// <summary>
/// The diagnostic log: timestamped lines appended to <c>probe.log</c> under <see cref="AppStore.Dir"/>
/// by a background writer, so callers on the UI thread never wait on the disk.
/// </summary>
internal static class ProbeLog
{
    private static readonly BlockingCollection<string> Pending = new();
    private static int _unwritten;
    private static readonly Thread Writer = StartWriter();

    public static string FilePath => Path.Combine(AppStore.Dir, "probe.log");

    public static void Write(string message)
    {
        _ = Writer;
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message;
        Interlocked.Increment(ref _unwritten);
        Pending.Add(line);
    }

    /// <summary>Waits up to <paramref name="timeoutMs"/> for the queued lines to reach the file.</summary>
    public static void Flush(int timeoutMs)
    {
        var until = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < until)
        {
            if (Volatile.Read(ref _unwritten) <= 0) return;
            Thread.Sleep(10);
        }
    }

    private static Thread StartWriter()
    {
        var thread = new Thread(Run) { IsBackground = true, Name = "ProbeLog" };
        thread.Start();
        return thread;
    }

    private static void Run()
    {
        foreach (var first in Pending.GetConsumingEnumerable())
        {
            try
            {
                Directory.CreateDirectory(AppStore.Dir);
                using var writer = new StreamWriter(FilePath, append: true);
                writer.WriteLine(first);
                var written = 1;
                while (Pending.TryTake(out var next)) { writer.WriteLine(next); written++; }
                writer.Flush();
                Interlocked.Add(ref _unwritten, -written);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Lines that could not be written are dropped; Flush then waits only for newer ones.
                Volatile.Write(ref _unwritten, Pending.Count);
            }
        }
    }
}
