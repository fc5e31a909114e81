/*
 * Wraps one AppActivity as a row in the Apps grid. Display columns are formatted strings, and the
 * Sort* properties hand the grid the raw numbers so ordering is numeric rather than textual. Every
 * value is read from App on each get and none is cached.
 */
using Dalrovan.Core.Activity;
using Dalrovan.Core.Models;

namespace Dalrovan.App.ViewModels;

/// <summary>A process-tree group row in the Apps tab: what it is, who's running, and how loudly.</summary>
public sealed class AppActivityRow(AppActivity a)
{
    public AppActivity App { get; } = a;

    public string Title   => App.Title;
    public string Name    => App.Name;
    /// <summary>
    /// The P1 format multiplies by 100, so a Cpu of 0.125 shows as 12.5% (the exact spacing depends
    /// on culture).
    /// </summary>
    public string Cpu     => $"{App.Cpu:P1}";
    public string Memory  => Formatting.Bytes(App.Memory);

    /// <summary>Disk I/O rate, or an em-dash when this group isn't touching disk.</summary>
    public string Disk    => App.DiskPerSec >= 1024 ? Formatting.Bytes((long)App.DiskPerSec) + "/s" : "—";

    /// <summary>Estimated draw in watts, or the qualitative impact as a fallback.</summary>
    public string Power   => App.Watts is { } w ? $"{w:0.0} W" : Dalrovan.Core.Activity.Power.Title(App.Impact);
    /// <summary>Numeric key for the Power sort: watts when measured, otherwise CPU share.</summary>
    public double SortPower => App.Watts ?? App.Cpu;
    public int Processes  => App.Processes;
    public string Owner   => App.IsOwn ? "You" : "Windows / other";

    /// <summary>
    /// These mirror Cpu and Memory as numbers. Sorting the strings would put "9.0%" after "10.0%".
    /// </summary>
    public double SortCpu    => App.Cpu;
    public long SortMemory   => App.Memory;
}
