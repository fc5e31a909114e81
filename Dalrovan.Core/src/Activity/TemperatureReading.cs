namespace Dalrovan.Core.Activity;

/// <summary>A temperature reading in degrees Celsius from a named sensor.</summary>
public sealed record TemperatureReading(string Source, double Celsius);
