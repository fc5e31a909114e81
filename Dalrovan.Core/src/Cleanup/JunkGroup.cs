using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Cleanup;

public enum JunkGroup { System, Application, Developer }

/// <summary>Where a category's scan stands; the first value is the state before any scan.</summary>
public enum CategoryStatus { NotScanned, Scanning, Scanned, Empty }

/// <summary>Fills one category with what a rule finds.</summary>
public delegate void Collector(CleanupContext ctx, JunkCategory category, ScanProgress progress, CancellationToken ct);
