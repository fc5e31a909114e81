/*
 * Wraps each drive report and each driver finding in a read-only object whose properties are
 * ready-made strings and flags for the health page. DriveCard formats the drive's identity,
 * verdict, findings and its NVMe or SATA counters. DriverRow maps a finding's severity to a dot
 * color and its fix kind to either a button or a note.
 */
using Dalrovan.Core.Activity;
using Dalrovan.Core.Health;
using Dalrovan.Core.Models;
using Dalrovan.Platform.Windows;

namespace Dalrovan.App.ViewModels;

/// <summary>What the drive page shows per drive: the report plus the plain-words assessment computed from it and the write-rate-derived years left, so the view binds without logic.</summary>
public sealed class DriveCard(DriveReport drive, double? yearsLeft)
{
    public DriveReport Drive { get; } = drive;
    public string Title => Drive.Name + " · " + Formatting.Bytes(Drive.Size);
    /// <summary>
    /// Absent parts come through as null and are dropped by OfType, so a non-SSD internal drive
    /// with no volumes shows only its bus.
    /// </summary>
    public string Detail => string.Join(" · ", new[] { Drive.Bus.ToString(), Drive.IsSolidState ? "SSD" : null, Drive.IsExternal ? "External" : null, Drive.Volumes.Count > 0 ? string.Join(" ", Drive.Volumes) : null }.OfType<string>());
    /// <summary>
    /// Assess runs again on every read of Verdict or Findings, because nothing is cached.
    /// </summary>
    public DriveVerdict Verdict => Drive.Assess().Verdict;
    public string VerdictText => DriveVerdicts.Title(Verdict);
    /// <summary>
    /// Each finding goes on its own line.
    /// </summary>
    public string Findings => string.Join("\n", Drive.Assess().Findings);

    /// <summary>The verdict's risk level, for the card's dot, so it agrees with what the text above says.</summary>
    public RiskLevel VerdictRisk => Verdict switch
    {
        DriveVerdict.Good => RiskLevel.Safe,
        DriveVerdict.Watch or DriveVerdict.Unknown => RiskLevel.Review,
        _ => RiskLevel.Advanced,
    };

    /// <summary>A NVMe drive's own counters as one line, omitted when absent.</summary>
    public string? Counters => Drive.Nvme is { } n
        ? $"Endurance used {n.PercentageUsed}% · spare blocks {n.AvailableSpare}% · {n.TemperatureCelsius} °C · {n.PowerOnHours:N0} hours on · "
        + $"{Formatting.Bytes((long)n.BytesWritten)} written · {n.UnsafeShutdowns:N0} unsafe shutdowns · {n.MediaErrors:N0} media errors"
        + (yearsLeft is { } y ? $"\nAt the current rate, the rated endurance lasts about {y:0.#} more years." : "")
        : null;

    /// <summary>A SATA drive's own observations as one line, where the PC could ask; omitted when absent.</summary>
    public string? SataCounters => Drive.Sata is { } s
        ? string.Join(" · ", new[]
        {
            s.TemperatureCelsius is { } t ? $"{t} °C" : null,
            s.PowerOnHours is { } h ? $"{h:N0} hours on" : null,
            s.ReadErrors is { } r ? $"{r:N0} uncorrectable read errors" : null,
            s.WriteErrors is { } w ? $"{w:N0} uncorrectable write errors" : null,
        }.OfType<string>())
        : null;
}

/// <summary>One driver finding for the page, with its fix label precomputed so the view binds without logic.</summary>
public sealed class DriverRow(DriverCheck.Finding f)
{
    public DriverCheck.Finding Finding { get; } = f;
    public string Title => Finding.Title;
    public string Detail => Finding.Detail;
    public string Label => Finding.FixLabel;
    /// <summary>
    /// Only these two fix kinds get a button; every other kind shows the label as a note, since
    /// HasNote is the exact opposite.
    /// </summary>
    public bool HasButton => Finding.Fix is DriverCheck.FixKind.InstallUpdate or DriverCheck.FixKind.OpenSettings;
    public bool HasNote => !HasButton;
    /// <summary>
    /// High and Medium each get their own color string; any other severity falls back to the third.
    /// </summary>
    public string Dot => Finding.Severity switch { DriverCheck.Severity.High => "#D13438", DriverCheck.Severity.Medium => "#CA5010", _ => "#8A8A8A" };
}
