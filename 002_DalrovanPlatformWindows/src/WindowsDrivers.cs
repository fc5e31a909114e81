namespace Dalrovan.Platform.Windows;

/// <summary>One driver offered by Windows Update, identified by its update id.</summary>
public sealed record WuDriver(string Id, string Title, string HardwareId, string Model);

/// <summary>What one driver's install ended as.</summary>
public sealed record DriverInstallResult(string Id, string Title, bool Ok, string Message);
