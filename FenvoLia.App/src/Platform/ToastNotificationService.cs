using System.IO;
using FenvoLia.Core.Desk;
using FenvoLia.Core.L10n;
using Microsoft.Toolkit.Uwp.Notifications;

namespace FenvoLia.App.Platform;

/// <summary>
/// Windows toasts with the active pet as their picture. Clicking a toast opens the den; its buttons
/// log a glass of water, count a stand or pause reminders for an hour. Where toasts cannot be
/// shown the message goes to the tray balloon instead.
/// </summary>
internal sealed class ToastNotificationService : IDisposable
{
    private const string ActionKey = "action";
    private readonly Action<string> _balloon;
    private readonly Func<string> _activeSkinId;
    private readonly Action<Action> _dispatch;

    public event Action? QuickDrinkRequested;
    public event Action? StandRequested;
    public event Action? PauseHourRequested;
    public event Action? OpenDenRequested;

    public ToastNotificationService(Action<string> balloon, Func<string> activeSkinId, Action<Action> dispatch)
    {
        _balloon = balloon;
        _activeSkinId = activeSkinId;
        _dispatch = dispatch;
        ToastNotificationManagerCompat.OnActivated += OnActivated;
    }

    public void ShowInfo(string message) => Show(message);

    public void ShowDrinkConfirm(string message) => Show(message, ("tray.logWater", "drink"));

    public void ShowSedentaryNudge(string message) => Show(message, ("panel.stand", "stand"), ("panel.pauseHour", "pause"));

    /// <summary>Removes the notification registration, for the uninstaller.</summary>
    public static void TryUninstall()
    {
        try { ToastNotificationManagerCompat.Uninstall(); }
        catch (Exception e) { ProbeLog.Write("toast uninstall failed: " + e.Message); }
    }

    public void Dispose() => ToastNotificationManagerCompat.OnActivated -= OnActivated;

    private void Show(string message, params (string LabelKey, string Action)[] buttons)
    {
        try
        {
            var builder = new ToastContentBuilder().AddArgument(ActionKey, "den").AddText(message);
            var art = Path.Combine(AppContext.BaseDirectory, "Assets", DesktopCatalog.ResolveSkin(_activeSkinId()).AssetFile);
            if (File.Exists(art)) builder.AddAppLogoOverride(new Uri(art), ToastGenericAppLogoCrop.Circle);
            foreach (var (labelKey, action) in buttons)
                builder.AddButton(new ToastButton().SetContent(WinL10n.Get(labelKey)).AddArgument(ActionKey, action));
            builder.Show();
        }
        catch (Exception e)
        {
            // Toasts need a Windows 10 shell with notifications available; the balloon always works.
            ProbeLog.Write("toast failed: " + e.Message);
            _balloon(message);
        }
    }

    /// <summary>Raised on a background thread; the events are raised through the dispatcher.</summary>
    private void OnActivated(ToastNotificationActivatedEventArgsCompat e)
    {
        if (!ToastArguments.Parse(e.Argument).TryGetValue(ActionKey, out var action)) return;
        Action? handler = action switch
        {
            "drink" => QuickDrinkRequested,
            "stand" => StandRequested,
            "pause" => PauseHourRequested,
            "den" => OpenDenRequested,
            _ => null,
        };
        if (handler is not null) _dispatch(handler);
    }
}
