namespace Dalrovan.Core.Storage;

public enum CompressionReason { StaleProject, UnusedApplication, LargeUnused }

/// <summary>A folder worth compressing, and why.</summary>
public sealed record CompressionCandidate(string Path, CompressionReason Reason, long Size, long EstimatedSaving, DateTime NewestModifiedUtc, int Files);
