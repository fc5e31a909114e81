/*
 * Immutable trigger record compared by value; Min and Max stay null when omitted.
 */
namespace Dalrovan.Core.Tech;

public sealed record RunbookTrigger(string Kind, string Title, int? Min = null, int? Max = null);
