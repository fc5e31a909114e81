namespace Dalrovan.Core.Safety;

/// <summary>
/// The places on this PC that the safety rules and the scanners are built from. The platform
/// layer fills it from the system's known folders.
/// </summary>
public sealed class UserFolders
{
    public required string Home { get; init; }
    public required string SystemDrive { get; init; }
    public required string WindowsDir { get; init; }
    public required string ProgramFiles { get; init; }
    public required string ProgramFilesX86 { get; init; }
    public required string ProgramData { get; init; }
    public required string LocalAppData { get; init; }
    public required string RoamingAppData { get; init; }
    public required string LocalLow { get; init; }
    public required string Temp { get; init; }
    public required string Desktop { get; init; }
    public required string Documents { get; init; }
    public required string Downloads { get; init; }
    public required string Pictures { get; init; }
    public required string Music { get; init; }
    public required string Videos { get; init; }

    /// <summary>OneDrive, Dropbox and the like: their folders hold placeholders, not local copies.</summary>
    public IReadOnlyList<string> CloudRoots { get; init; } = [];

    /// <summary>The file where apps' last launches are kept (read by the installed-apps list).</summary>
    public required string LaunchHistory { get; init; }
}
