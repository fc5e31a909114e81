/*
 * Records one reading of battery charge level, power source and capacities, and derives a health
 * fraction from the two capacities each time it is read.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Dalrovan.Core.Activity;

/// <summary>
/// Battery snapshot. <see cref="Health"/> is the ratio of full-charge capacity to design
/// capacity, capped at 1; it is <c>null</c> when either capacity is unknown or not positive.
/// </summary>
public sealed record BatterySample(
    int Percent,
    bool OnAC,
    bool Charging,
    TimeSpan? Remaining,
    long? DesignCapacity,
    long? FullChargeCapacity,
    int? CycleCount)
{
    public double? Health
    {
        get
        {
            // The negated pattern also matches null, so an unknown or zero design capacity never
            // reaches the division.
            if (DesignCapacity is not > 0 || FullChargeCapacity is not > 0)
                return null;

            // Design 50000 and full-charge 45000 give 0.9; full-charge 52000 gives 1.04, clamped
            // to 1.
            return Math.Min(1, (double)FullChargeCapacity / DesignCapacity!.Value);
        }
    }
};
