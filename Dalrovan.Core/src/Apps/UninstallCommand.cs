/*
 * Plans how one installed app is removed: Store apps by a validated package name, MSI products by
 * Product Code through the System32 msiexec, anything else by its recorded uninstaller, or not at
 * all. Parse splits the registry's UninstallString into executable and argument text without a
 * shell. ProductCode pulls a braced GUID from a key name or from argument text. Plan combines
 * these into one UninstallPlan, whose Kind, Command and Description serve both the confirmation
 * and the run.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Dalrovan.Core.Apps;

/// <summary>
/// The plan for removing one app, chosen before anything starts so the confirmation can
/// say exactly what will happen.
/// </summary>
public enum UninstallKind
{
    /// <summary>
    /// Run msiexec /x with the Product Code. The recorded parameters are discarded whole.
    /// </summary>
    WindowsInstaller,

    /// <summary>Remove the Store package for the signed-in user.</summary>
    StorePackage,

    /// <summary>
    /// Run the app's own uninstaller as recorded — its own steps appear.
    /// </summary>
    Executable,

    /// <summary>Nothing to remove automatically; say so and point at Settings.</summary>
    None,
}

/// <summary>
/// The removal a row resolved to — everything the confirmation panel and the runner need.
/// </summary>
/// <param name="Kind">How it will run.</param>
/// <param name="Command">What it will run, or null for <see cref="UninstallKind.None"/> and Store packages.</param>
/// <param name="Description">Plain words for the confirmation.</param>
public sealed record UninstallPlan(UninstallKind Kind, ParsedCommand? Command, string Description)
{
    /// <summary>No uninstaller to run.</summary>
    public static readonly UninstallPlan None = new(UninstallKind.None, null,
        "This app has no uninstaller registered with Windows.");
}

/// <summary>
/// Turns the UninstallString Windows registered at install time into something we can
/// run without a shell, and plans the removal: MSI products go through Windows Installer
/// by Product Code, Store apps go through the registered package, and everything else
/// runs as recorded.
/// </summary>
public static partial class CommandLine
{
    /// <summary>
    /// Matches a braced 8-4-4-4-12 hex GUID anywhere in the text, in either case; ProductCode
    /// upper-cases the first match.
    /// </summary>
    [GeneratedRegex(@"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}")]
    private static partial Regex ProductCodeRegex();

    /// <summary>
    /// The characters a package name may hold. This is the guard that makes the package
    /// name safe to build a command line from: without it the name could smuggle `&amp;`
    /// into the child process's command line.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9.\-_~]{3,250}$")]
    private static partial Regex PackageNameRegex();

    /// <summary>
    /// Split a command line into an executable and its raw argument string. Environment
    /// variables in the executable are expanded.
    /// </summary>
    public static ParsedCommand? Parse(string? raw, Func<string, string>? expand = null)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        expand ??= Environment.ExpandEnvironmentVariables;

        var s = raw.Trim();
        string exe, args;
        if (s.StartsWith('"'))
        {
            var close = s.IndexOf('"', 1);
            if (close < 0)
            {
                // An opening quote with no closing quote gives no command rather than a guessed
                // split.
                return null;
            }

            exe = s.Substring(1, close - 1);
            args = s.Substring(close + 1).Trim();
        }
        else
        {
            // An unquoted path behaves like a quoted one that closed at the executable's
            // true end: find the extension and everything after it is arguments.
            var ext = System.Text.RegularExpressions.Regex.Match(s, @"\.(exe|com|bat|cmd)(?=\s|$|,)",
                RegexOptions.IgnoreCase);
            if (ext.Success)
            {
                var cut = ext.Index + ext.Length;
                exe = s.Substring(0, cut);
                // A comma right after the extension is dropped, so x.exe,arg yields the arguments
                // arg.
                args = s.Substring(cut).TrimStart(',').Trim();
            }
            else
            {
                // With no recognised extension, the first space ends the executable.
                var sp = s.IndexOf(' ');
                exe = sp < 0 ? s : s.Substring(0, sp);
                args = sp < 0 ? "" : s.Substring(sp + 1).Trim();
            }
        }

        // A quoted executable value is commonly "%SystemRoot%\..." — expand it. Leaving
        // it in place is silent: File.Exists is false and the row reads already-gone.
        exe = expand(exe.Trim());
        // Only the executable is expanded; the arguments stay as recorded. An executable that is
        // empty after trimming and expansion, such as from empty quotes, gives null.
        return exe.Length > 0 ? new ParsedCommand(exe, args) : null;
    }

    /// <summary>
    /// The braced MSI Product Code inside any text, in upper case.
    /// </summary>
    public static string? ProductCode(string? text)
    {
        if (text is null)
        {
            return null;
        }

        var m = ProductCodeRegex().Match(text);
        return m.Success ? m.Value.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Whether this package name holds only the characters safe enough to build a command
    /// line with.
    /// </summary>
    public static bool IsValidPackageName(string? name) => name is not null
        && PackageNameRegex().IsMatch(name);

    /// <summary>
    /// The plan for one app — the single place the decision lives, so the confirmation
    /// panel and the executor cannot disagree about what will run.
    /// </summary>
    public static UninstallPlan Plan(InstalledApp app, string system32, Func<string, string>? expand = null)
    {
        // Store apps are decided before the uninstall string is read; a package name failing the
        // pattern yields the None plan.
        if (app.IsStoreApp)
        {
            // Store apps are removed by their package name, once it passes the guard.
            return IsValidPackageName(app.PackageFullName)
                ? new UninstallPlan(UninstallKind.StorePackage, null,
                    $"Remove the Store app {app.Name} for your account.")
                : UninstallPlan.None;
        }

        var command = Parse(app.UninstallString, expand);
        // The file name is compared case-insensitively, with and without .exe, whatever directory
        // precedes it, so MsiExec.exe counts.
        var isMsiexec = command?.FileName.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase) == true
                     || command?.FileName.Equals("msiexec", StringComparison.OrdinalIgnoreCase) == true;

        // The key name is searched only for apps flagged as Windows Installer, and it takes
        // priority; the arguments are searched only when the command is msiexec. Example:
        // MsiExec.exe /I{GUID} with no flag takes the code from the argument.
        var code = ProductCode(app.WindowsInstaller ? app.KeyName : null)
                   ?? (isMsiexec ? ProductCode(command!.Arguments) : null);

        // The recorded msiexec switches are dropped, so an /I from the registry becomes /x plus
        // the code, run from the given system32 directory.
        if (code is not null && (app.WindowsInstaller || isMsiexec))
        {
            // Run the System32 msiexec by Product Code rather than the recorded command.
            return new UninstallPlan(UninstallKind.WindowsInstaller,
                new ParsedCommand(Path.Combine(system32, "msiexec.exe"), $"/x {code}"),
                $"Windows Installer removes {app.Name}.");
        }

        // msiexec without a findable Product Code is never run as recorded; it gets the None plan,
        // as does a missing or unparseable command.
        if (command is null || isMsiexec)
        {
            return UninstallPlan.None;
        }

        return new UninstallPlan(UninstallKind.Executable, command,
            $"{app.Name}'s own uninstaller will open. Follow its steps.");
    }
}
