/*
 * Captures one moment of machine state as an immutable record whose CPU and network values are
 * cumulative counters, so utilisation comes from comparing two snapshots: with Δidle 300 and
 * Δkernel+Δuser 1000, CPU is 1 − 300/1000 = 70%. Battery, energy and power figures stay null when
 * unavailable, and the process and temperature lists default to empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Dalrovan.Core.Activity;

/// <summary>
/// A point-in-time snapshot of the machine's resources. Network figures are raw counters.
/// </summary>
public sealed record SystemSample
{
    /// <summary>
    /// This is the only required member, so an initializer may omit every counter, which then stays
    /// zero.
    /// </summary>
    public required DateTime TimeUtc { get; init; }

    /// <summary>Accumulated idle time across all logical processors. CPU% = 1 - Δidle/(Δkernel+Δuser).</summary>
    public long IdleTicks { get; init; }
    /// <summary>Accumulated kernel CPU time across all logical processors.</summary>
    public long KernelTicks { get; init; }
    /// <summary>Accumulated user CPU time across all logical processors.</summary>
    public long UserTicks { get; init; }
    /// <summary>Count of logical processors.</summary>
    public int LogicalProcessors { get; init; } = 1;

    public long MemoryTotal { get; init; }
    public long MemoryAvailable { get; init; }
    public long CommitTotal { get; init; }
    public long CommitLimit { get; init; }

    /// <summary>File cache size.</summary>
    public long SystemCache { get; init; }

    /// <summary>
    /// Being raw counters, a rate needs two samples: 5,000,000 then 6,000,000 bytes over 2 seconds
    /// of TimeUtc gives 500,000 bytes per second.
    /// </summary>
    public long NetReceived { get; init; }
    public long NetSent { get; init; }

    /// <summary>Battery snapshot — null on machines without a battery.</summary>
    public BatterySample? Battery { get; init; }

    /// <summary>Per-process samples for the interval.</summary>
    public IReadOnlyList<ProcessSample> Processes { get; init; } = Array.Empty<ProcessSample>();

    /// <summary>
    /// CPU energy estimate in joules for the interval. <c>null</c> when not available.
    /// </summary>
    public double? CpuEnergyJoules { get; init; }

    /// <summary>
    /// Battery discharge power in watts. <c>null</c> when not available.
    /// </summary>
    public double? BatteryDischargeWatts { get; init; }

    /// <summary>
    /// Temperature readings. Empty when none were available.
    /// </summary>
    public IReadOnlyList<TemperatureReading> Temperatures { get; init; } = Array.Empty<TemperatureReading>();
}
