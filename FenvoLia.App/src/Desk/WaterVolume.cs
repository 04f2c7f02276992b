using System.Globalization;

namespace FenvoLia.App.Desk;

/// <summary>
/// Water amounts are kept in millilitres; this shows them in the unit the user picked (ml or US fl oz)
/// and steps the log amount by one unit-sized notch (50 ml or 1 oz).
/// </summary>
internal static class WaterVolume
{
    private const double MlPerOz = 29.5735;
    private const int MlStep = 50;

    public static string UnitSymbol(bool useOz) => useOz ? "oz" : "ml";

    public static string NumberText(int ml, bool useOz) => useOz
        ? Math.Round(ml / MlPerOz).ToString("N0", CultureInfo.CurrentCulture)
        : ml.ToString("N0", CultureInfo.CurrentCulture);

    public static string Formatted(int ml, bool useOz) => NumberText(ml, useOz) + " " + UnitSymbol(useOz);

    /// <summary>Moves <paramref name="ml"/> by <paramref name="steps"/> notches on the unit's grid, never below one notch.</summary>
    public static int SteppedMl(int ml, int steps, bool useOz)
    {
        if (useOz)
        {
            var oz = Math.Max(1, (int)Math.Round(ml / MlPerOz) + steps);
            return (int)Math.Round(oz * MlPerOz);
        }
        var notches = Math.Max(1, (int)Math.Round(ml / (double)MlStep) + steps);
        return notches * MlStep;
    }
}
