using System.Diagnostics;
using System.IO;
using System.Reflection;
using Velopack;
using Velopack.Sources;

namespace FenvoLia.App.Platform;

/// <summary>
/// Self-update through Velopack, from the release feed the relay serves under
/// <c>/v1/releases/windows/</c>. A check finds a newer release, the primary action downloads it and
/// then restarts into it. A copy not installed by Velopack (a dev run) reports Unpackaged.
/// </summary>
internal sealed class AppUpdater
{
    private readonly UpdateManager _manager;
    private UpdateInfo? _update;
    private int _busy;
    private volatile AppUpdateStatus _status;

    public AppUpdater(Uri relay, IFileDownloader? downloader)
    {
        _manager = new UpdateManager(new SimpleWebSource(new Uri(relay, "/v1/releases/windows/"), downloader));
        _status = new AppUpdateStatus(_manager.IsInstalled ? AppUpdateStateKind.Idle : AppUpdateStateKind.Unpackaged);
    }

    public AppUpdateStatus Status => _status;

    /// <summary>Raised on whatever thread the work ran on.</summary>
    public event Action<AppUpdateStatus>? StatusChanged;

    /// <summary>
    /// The version people see: the informational version without its build metadata, else the
    /// assembly version.
    /// </summary>
    public static string AssemblyMarketingVersion()
    {
        var asm = typeof(AppUpdater).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return !string.IsNullOrWhiteSpace(info) ? info.Split('+')[0] : asm.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    /// <summary>A new version waits and the user has not set it aside (a forced one cannot be set aside).</summary>
    public static bool HasUnreadBadge(AppUpdateStatus? status, string? dismissedVersion) =>
        status is { Kind: AppUpdateStateKind.Available or AppUpdateStateKind.ReadyToRestart }
        && !string.IsNullOrWhiteSpace(status.TargetVersion)
        && (status.ForceUpdate || !string.Equals(dismissedVersion, status.TargetVersion, StringComparison.OrdinalIgnoreCase));

    /// <summary>The tray strip shows an unread update, and a download under way.</summary>
    public static bool HasVisibleTrayStrip(AppUpdateStatus? status, string? dismissedVersion) =>
        status?.Kind == AppUpdateStateKind.Downloading || HasUnreadBadge(status, dismissedVersion);

    /// <summary>
    /// Looks for a newer release. Only a check the user asked for shows Checking and a failure;
    /// the periodic one stays quiet. A download under way or done is left alone.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool manual = false)
    {
        if (!_manager.IsInstalled || _status.Kind is AppUpdateStateKind.Downloading or AppUpdateStateKind.ReadyToRestart) return;
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            if (manual) Publish(new AppUpdateStatus(AppUpdateStateKind.Checking));
            if (_manager.UpdatePendingRestart is { } pending)
            {
                Publish(new AppUpdateStatus(AppUpdateStateKind.ReadyToRestart, pending.Version.ToString()));
                return;
            }
            _update = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (_update?.TargetFullRelease is not { } release)
            {
                Publish(new AppUpdateStatus(AppUpdateStateKind.UpToDate));
                return;
            }
            Publish(new AppUpdateStatus(AppUpdateStateKind.Available, release.Version.ToString(),
                Summarize(release.NotesMarkdown), ReleaseNotesUrl: WriteNotes(release)));
        }
        catch (Exception e)
        {
            ProbeLog.Write("update check failed: " + e.Message);
            if (manual) Publish(new AppUpdateStatus(AppUpdateStateKind.Error));
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    /// <summary>Downloads the release found by the last check, or restarts into one already downloaded.</summary>
    public async Task TriggerPrimaryUpdateAsync()
    {
        if (_status.Kind == AppUpdateStateKind.ReadyToRestart)
        {
            ApplyAndRestart();
            return;
        }
        if (_status.Kind != AppUpdateStateKind.Available || _update is not { } update) return;
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        var target = _status.TargetVersion;
        try
        {
            Publish(_status with { Kind = AppUpdateStateKind.Downloading, DownloadPercent = 0 });
            await _manager.DownloadUpdatesAsync(update, pct =>
            {
                if (_status.DownloadPercent != pct) Publish(_status with { DownloadPercent = pct });
            }).ConfigureAwait(false);
            Publish(new AppUpdateStatus(AppUpdateStateKind.ReadyToRestart, target));
        }
        catch (Exception e)
        {
            ProbeLog.Write("update download failed: " + e.Message);
            Publish(new AppUpdateStatus(AppUpdateStateKind.Error));
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    public event Action? ExitForRestart;

    /// <summary>Exits through the App's own shutdown, then applies the downloaded release and starts it.</summary>
    public void ApplyAndRestart()
    {
        if (_manager.UpdatePendingRestart is not { } pending) return;
        _manager.WaitExitThenApplyUpdates(pending, restart: true);
        ExitForRestart?.Invoke();
    }

    public void OpenReleaseNotes()
    {
        if (_status.ReleaseNotesUrl is { } url)
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void Publish(AppUpdateStatus status)
    {
        _status = status;
        StatusChanged?.Invoke(status);
    }

    /// <summary>The first non-heading line of the notes.</summary>
    private static string? Summarize(string? markdown) =>
        markdown?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#'))?.TrimStart('-', '*', ' ');

    /// <summary>The release's notes as a page under the data folder, for the browser.</summary>
    private static string? WriteNotes(VelopackAsset release)
    {
        if (string.IsNullOrWhiteSpace(release.NotesHTML)) return null;
        var path = Path.Combine(AppStore.Dir, "release-notes.html");
        File.WriteAllText(path, release.NotesHTML);
        return new Uri(path).AbsoluteUri;
    }
}
