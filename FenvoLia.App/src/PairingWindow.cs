/*
 * Shows a QR code for first-time pairing and polls the relay until the code is claimed, expires or
 * the window closes. StartRound rotates the store's key if nothing is paired yet, builds a link,
 * renders it and starts PollAsync with a fresh cancellation token. Any earlier round is cancelled
 * first, so at most one poll loop drives the UI. On a claim, the owner is saved, Paired fires and
 * the window closes after a short pause.
 */
using System.Net;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media.Imaging;
using FenvoLia.App.Desk;
using FenvoLia.App.Platform;
using FenvoLia.Core.Identity;
using FenvoLia.Core.L10n;
using FenvoLia.Core.Relay;
using QRCoder;

namespace FenvoLia.App;

/// <summary>
/// First-pair QR: one QR, a status line and a button for a new code. Closing the popup stops polling.
/// </summary>
public partial class PairingWindow : Window
{
    private readonly Uri _relay;
    private readonly AppStore _store;
    /// <summary>
    /// Token source of the current round; it is replaced by each StartRound and cancelled when the
    /// window closes.
    /// </summary>
    private CancellationTokenSource? _poll;
    /// <summary>
    /// How long one code is polled before it is shown as expired.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    public event Action? Paired;

    internal PairingWindow(Uri relay, AppStore store)
    {
        InitializeComponent();
        FlowDirection = WinL10n.IsRightToLeft() ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = WinL10n.Get("pair.title");
        Heading.Text = WinL10n.Get("pair.title");
        Hint.Text = WinL10n.Get("pair.hint");
        Status.Text = WinL10n.Get("pair.waiting");
        Again.Content = WinL10n.Get("pair.newCode");
        UseStandalone.Content = WinL10n.Get("pair.useStandalone");
        _relay = relay;
        _store = store;
        // Fitting and the first round wait for Loaded so that the window's DPI scale and layout
        // are available.
        Loaded += (_, _) =>
        {
            FitToScreen();
            StartRound();
        };
        DpiChanged += (_, _) => FitToScreen();
        Closed += (_, _) => _poll?.Cancel();
    }

    private void OnUseStandalone(object sender, RoutedEventArgs e) => Close();

    private void FitToScreen()
    {
        var wa = Screens.ActiveWorkArea(Screens.Scale(this));
        // Example: a work area 1000 high gives 1000 × 0.9 − 40 = 860; small screens never go below
        // 300.
        Fit.MaxHeight = Math.Max(300, wa.Height * 0.9 - 40);
        Fit.MaxWidth = Math.Max(300, wa.Width * 0.9);
        // Switching to Manual and back makes WPF size the window again against the new limits;
        // setting the same value twice would not.
        SizeToContent = SizeToContent.Manual;
        SizeToContent = SizeToContent.WidthAndHeight;
        // Forces layout now so ActualWidth and ActualHeight reflect the new size before centring.
        UpdateLayout();
        // Example: a work area at 0 that is 1920 wide and a window 400 wide gives Left = 760.
        Left = Math.Round(wa.Left + (wa.Width - ActualWidth) / 2);
        Top = Math.Round(wa.Top + (wa.Height - ActualHeight) / 2);
    }

    private void OnAgain(object sender, RoutedEventArgs e) => StartRound();

    // ── QR + poll ────────────────────────────────────────────────────

    private void StartRound()
    {
        // Ends the previous round's loop so it can no longer change the QR code or the status.
        _poll?.Cancel();
        _poll = new CancellationTokenSource();
        // Rotate the secret while nothing is bound to it.
        _store.RotateKeyIfUnpaired();
        var name = Environment.MachineName;
        var link = DevicePairing.NewLink(_store.Key, _store.DeviceId,
            name.Length > 32 ? name[..32] : name, "windows");
        Qr.Source = RenderQr(link.Uri);
        if (Environment.GetCommandLineArgs().Contains("--dev-log-pair"))
            ProbeLog.Write($"pair uri {link.Uri}");
        Qr.Opacity = 1;
        Status.Text = WinL10n.Get("pair.waiting");
        Again.Visibility = Visibility.Collapsed;
        // Not awaited; the loop reports only through the status line and the button.
        _ = PollAsync(link, _poll.Token);
    }

    private async Task PollAsync(DevicePairing.Link link, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + Lifetime;
        while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
        {
            // Zero means the normal 2 s pause; a non-zero value is a wait in seconds.
            double backoff = 0;
            try
            {
                // A null result means the code is not yet claimed, so the loop keeps polling.
                var claim = await PresenceRelayClient.ClaimLink(_relay, link.Code, null, ct);
                if (claim != null)
                {
                    // Item1 is stored as the owner; Item2 is only logged, as the device.
                    _store.SetOwner(claim.Value.Item1);
                    ProbeLog.Write($"paired owner={claim.Value.Item1} device={claim.Value.Item2}");
                    Status.Text = WinL10n.Get("pair.connected");
                    Paired?.Invoke();
                    // A beat of early success, then the popup gets out of the way.
                    await Task.Delay(800);
                    Close();
                    return;
                }
            }
            catch (OperationCanceledException) { return; }
            catch (RelayException ex) when (ex.Status == HttpStatusCode.TooManyRequests)
            {
                // The relay said stop.
                backoff = 30;
            }
            catch (Exception ex)
            {
                // A dead network is worth saying out loud.
                ProbeLog.Write($"pair poll error {ex.Message}");
                // Other errors do not end the loop; it retries after the normal pause.
                Status.Text = WinL10n.Get("pair.offline");
            }
            if (backoff == 0) { try { await Task.Delay(2000, ct); } catch (OperationCanceledException) { return; } }
            else
            {
                ProbeLog.Write("pair poll rate limited");
                Status.Text = WinL10n.Get("pair.rateLimited");
                // 30 s: the relay asked for silence.
                try { await Task.Delay((int)TimeSpan.FromSeconds(backoff).TotalMilliseconds, ct); }
                catch (OperationCanceledException) { return; }
            }
        }
        // A cancelled round leaves the UI to the newer round or to the closed window.
        if (ct.IsCancellationRequested) return;
        Qr.Opacity = 0.25;   // the expired code is dimmed
        Status.Text = DateTime.UtcNow >= deadline ? WinL10n.Get("pair.codeExpired") : WinL10n.Get("pair.codeFailed");
        Again.Visibility = Visibility.Visible;
    }

    private static BitmapImage RenderQr(string text)
    {
        using var gen = new QRCodeGenerator();
        // Error-correction level M lets a scanner recover roughly 15% of damaged modules.
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Eight pixels per module, with the foreground and background colours given as RGB bytes.
        var png = new PngByteQRCode(data).GetGraphic(8, new byte[] { 28, 23, 20 }, new byte[] { 255, 255, 255 });
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes the stream fully during EndInit, so the MemoryStream is not needed
        // afterwards; Freeze makes the image read-only.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(png);
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }
}
