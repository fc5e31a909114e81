namespace Dalrovan.Core.Activity;

/// <summary>One process at one sample; counters are null where the process couldn't be read.</summary>
public sealed record ProcessSample(int Pid, string Name, TimeSpan? CpuTime, long? ReadBytes, long? WriteBytes,
    long WorkingSet, bool IsOwn, string? Description);

/// <summary>A running process with what LeftRunning needs to recognise it.</summary>
public sealed record RunningProcess(int Pid, string Name, string CommandLine, long Memory, DateTime? StartedUtc, IReadOnlyList<int> Ports);
