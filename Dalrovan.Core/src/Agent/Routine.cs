/*
 * Holds one recurring habit and turns its timing into card text; Hour is zero-padded, so 9 prints
 * "09:00", and any other Repeats value names Weekday.
 */
namespace Dalrovan.Core.Agent;

public sealed record Routine(string Key, string Title, RoutineRepeat Repeats, int Hour, DayOfWeek Weekday, int Times, DateTime LastSeenUtc)
{
    /// <summary>Plain English for the card: "most Mondays around 09:00".</summary>
    public string Summary => Repeats switch
    {
        RoutineRepeat.Daily => $"most days around {Hour:00}:00",
        RoutineRepeat.Weekdays => $"most weekdays around {Hour:00}:00",
        _ => $"most {Weekday}s around {Hour:00}:00",
    };
}
