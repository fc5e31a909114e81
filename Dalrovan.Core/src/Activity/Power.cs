/*
 * Holds stateless helpers over the activity data. Title gives the display wording for a
 * PowerImpact, and AppWatts gives one app's share of the package CPU wattage. FromTenthsKelvin
 * decodes a tenths-of-kelvin reading into rounded Celsius. NewPipeName and IsValidPipeName build
 * channel names from a fixed prefix plus a GUID in its 32-hex-digit N format and test incoming
 * text by length, prefix and characters. Nothing is cached between calls, so results depend only
 * on the arguments, apart from the fresh GUID in each new name.
 */
namespace Dalrovan.Core.Activity;

/// <summary>Pure helpers for the power data.</summary>
public static class Power
{
    /// <summary>The everyday wording for an impact level.</summary>
    public static string Title(this PowerImpact p) => p switch
    {
        PowerImpact.VeryLow => "Very low",
        PowerImpact.Low => "Low",
        PowerImpact.Moderate => "Moderate",
        PowerImpact.High => "High",
        _ => "Very high"
    };

    /// <summary>
    /// An app's power, estimated from its share of what the CPUs are drawing.
    /// The counter is for the whole package and the whole machine, so the only
    /// number that means anything per app is a share of it — and this is only
    /// ever given when the machine really is busy.
    /// </summary>
    public static double? AppWatts(double? cpuWatts, double appCpu, double busyCpu)
        => cpuWatts is { } watts && busyCpu > 0.0005
            ? watts * Math.Clamp(appCpu / busyCpu, 0, 1)
            : null;

    /// <summary>
    /// A CPU temperature from WMI's own encoding — tenths of a kelvin.
    /// Anything outside 0–125 °C is a sensor that isn't reporting, and the
    /// column stays blank for it rather than printing nonsense.
    /// </summary>
    public static double? FromTenthsKelvin(long tenths)
    {
        // Subtracting 2732 moves the zero to 273.2 K. For example, 3032 tenths gives (3032 - 2732)
        // / 10 = 30.0 °C.
        double celsius = (tenths - 2732) / 10.0;
        // Both bounds are exclusive, so a reading of exactly 0 °C or 125 °C also comes back null.
        // Values in range are rounded to one decimal.
        return celsius is > 0 and < 125 ? Math.Round(celsius, 1) : null;
    }

    /// <summary>
    /// Refuses anything that is not one of this app's own channel names — the
    /// text handed to the sampler from the outside, so a collision or a
    /// foreign pipe cannot be spliced in.
    /// </summary>
    public static bool IsValidPipeName(string name)
        => name is { Length: 41 } && name.StartsWith("dalrovan-", StringComparison.Ordinal)
            && name[9..].All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// A name only this app holds. Created by the app and handed to the sampler
    /// as an argument, so both ends mint through one place.
    /// </summary>
    public static string NewPipeName() => "dalrovan-" + Guid.NewGuid().ToString("N");
}
