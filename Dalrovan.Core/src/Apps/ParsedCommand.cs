namespace Dalrovan.Core.Apps;

/// <summary>
/// How an app's uninstaller should be run.
/// </summary>
/// <param name="Executable">The program to run.</param>
/// <param name="Arguments">Its arguments, exactly as Windows recorded them.</param>
public sealed record ParsedCommand(string Executable, string Arguments)
{
    /// <summary>The command as shown to the user: the quoted executable and its arguments.</summary>
    public string Display => Arguments.Length == 0
        ? $"\"{Executable}\""
        : $"\"{Executable}\" {Arguments}";

    /// <summary>The executable's file name without its directory.</summary>
    public string FileName => Executable.Split('\\', '/').Last();
}
