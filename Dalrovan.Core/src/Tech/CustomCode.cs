/*
 * Two immutable records compared by value; Value stays null unless given.
 */
namespace Dalrovan.Core.Tech;

public sealed record CustomStep(string? Task, string? Say);

public sealed record CustomWhen(string Kind, int? Value = null);
