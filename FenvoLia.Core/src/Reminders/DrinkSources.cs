/*
 * Holds a fixed catalog of drink kinds, each with a factor that turns a logged volume into counted
 * intake, a default volume and a pet line. Resolve maps free text to an entry by id, built-in
 * label or WinL10n label, and falls back to the first entry.
 */
using FenvoLia.Core.L10n;

namespace FenvoLia.Core.Reminders;

public sealed record DrinkSourceOption(
    string Id,
    string Label,
    double Factor,
    int DefaultMl,
    string PetLine)
{
    /// <summary>
    /// Negative input clamps to 0 before scaling, then rounds to an int; for example 300 ml of
    /// coffee at factor 0.8 counts as 240.
    /// </summary>
    public int EffectiveMl(int rawMl) => (int)Math.Round(Math.Max(0, rawMl) * Factor);

    public string LocalizedLabel => WinL10n.Get($"drink.{Id}.label");

    public string LocalizedPetLine => WinL10n.Get($"drink.{Id}.line");
}

public static class DrinkSources
{
    /// <summary>
    /// Order matters: All[0] (water) is what Resolve returns for blank or unmatched input, and an
    /// earlier entry wins when several match.
    /// </summary>
    public static readonly IReadOnlyList<DrinkSourceOption> All =
    [
        new(
            Id: "water",
            Label: "水",
            Factor: 1.0,
            DefaultMl: 250,
            PetLine: "咕咚咕咚，你喝一口，我舔一口。"),
        new(
            Id: "coffee",
            Label: "咖啡",
            Factor: 0.8,
            DefaultMl: 300,
            PetLine: "咖啡我也凑过来闻闻，等会记得补口水。"),
        new(
            Id: "protein",
            Label: "蛋白粉",
            Factor: 0.85,
            DefaultMl: 350,
            PetLine: "摇摇杯好响，练完记得喝水。"),
        new(
            Id: "tea",
            Label: "茶",
            Factor: 0.95,
            DefaultMl: 250,
            PetLine: "热茶香香的，小心烫嘴。"),
        new(
            Id: "electrolyte",
            Label: "电解质",
            Factor: 1.1,
            DefaultMl: 350,
            PetLine: "电解质补得很快，今天稳了。"),
    ];

    public static DrinkSourceOption Resolve(string? idOrLabel)
    {
        if (string.IsNullOrWhiteSpace(idOrLabel))
        {
            return All[0];
        }

        var text = idOrLabel.Trim();
        foreach (var source in All)
        {
            // Matching is case-insensitive on the trimmed text, and the localized label is looked
            // up again through WinL10n on every iteration.
            if (string.Equals(source.Id, text, StringComparison.OrdinalIgnoreCase)
                || string.Equals(source.Label, text, StringComparison.OrdinalIgnoreCase)
                || string.Equals(source.LocalizedLabel, text, StringComparison.OrdinalIgnoreCase))
            {
                return source;
            }
        }

        return All[0];
    }
}
