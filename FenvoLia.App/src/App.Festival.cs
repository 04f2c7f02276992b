using System.Windows.Threading;
using FenvoLia.App.Desk;
using FenvoLia.Core.Festival;

namespace FenvoLia.App;

/// <summary>
/// The seasonal overlay: started at launch and re-checked hourly, it runs while the library's
/// festival policy puts today (raised by this season's event progress) at ambient decor or later.
/// </summary>
public partial class App
{
    private FestivalOverlay? _festival;
    private DispatcherTimer? _festivalTimer;

    private void StartFestivalOverlay()
    {
        _festival = new FestivalOverlay();
        _festivalTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        _festivalTimer.Tick += (_, _) => ConfigureFestivalOverlay();
        _festivalTimer.Start();
        // A shake off her perch sprays from her foot, in the overlay's coordinates.
        _playground!.WindowShaken += (x, y) =>
        {
            var area = Screens.Primary(Screens.Scale(_stage));
            _festival?.TriggerWindowShake(x - area.Left, y - area.Top);
        };
        ConfigureFestivalOverlay();
    }

    private void ConfigureFestivalOverlay()
    {
        if (_quitting || _festival is null || _stage is null) return;
        var today = DateTime.Now;
        var (season, natural) = FestivalWarmupPolicy.NaturalSeasonAndPhase(today.Month, today.Day);
        // The season's event (ids event.xmas… / event.cny…, as the den's festival shelf reads them)
        // carries the progress that can raise the phase; the App has no secret-code entry.
        var prefix = season == FestivalSeason.Christmas ? "event.xmas" : "event.cny";
        var progress = _fish?.FestivalEvents?.FirstOrDefault(p => p.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        var coopPercent = progress is { TargetDays: > 0 } ? progress.ProgressDays * 100 / progress.TargetDays : 0;
        var phase = FestivalWarmupPolicy.ResolvedPhase(natural, coopPercent, false);
        _festival.Configure(season, phase, Screens.Primary(Screens.Scale(_stage)));
    }

    private void StopFestivalOverlay()
    {
        _festivalTimer?.Stop();
        _festivalTimer = null;
        _festival?.Dispose();
        _festival = null;
    }
}
