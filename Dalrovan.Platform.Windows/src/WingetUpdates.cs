/*
 * App updates through Windows Package Manager. CheckAsync runs `winget upgrade` with its output
 * captured and reads the table with Core's WingetTable; a missing winget or a run that fails comes
 * back as Problem rather than an exception, and winget's own "nothing found" codes count as no
 * updates. StartUpdate opens winget in a window of its own for one package, so the person sees the
 * installer and anything it asks.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Dalrovan.Core.Apps;

namespace Dalrovan.Platform.Windows;

/// <summary>Lists installed apps with newer versions, and starts one update at a time.</summary>
public static class WingetUpdates
{
    /// <summary>The updates winget lists, or why it couldn't say.</summary>
    public sealed record CheckResult(IReadOnlyList<AppUpdate> Updates, string? Problem);

    /// <summary>APPINSTALLER_CLI_ERROR_NO_APPLICATIONS_FOUND and _UPDATE_NOT_APPLICABLE: nothing to update.</summary>
    static readonly int[] NothingFound = [unchecked((int)0x8A150014), unchecked((int)0x8A15002B)];

    /// <summary>Runs <c>winget upgrade --include-unknown --accept-source-agreements</c> and parses its table.</summary>
    public static async Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        var start = new ProcessStartInfo("winget.exe")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in new[] { "upgrade", "--include-unknown", "--accept-source-agreements" }) start.ArgumentList.Add(a);

        Process? process;
        try { process = Process.Start(start); }
        catch (Win32Exception) { process = null; }
        if (process is null)
            return new([], "Windows Package Manager (winget) isn't available. Install or update “App Installer” from the Microsoft Store.");

        using (process)
        {
            var output = process.StandardOutput.ReadToEndAsync(ct);
            var error = process.StandardError.ReadToEndAsync(ct);
            try { await process.WaitForExitAsync(ct); }
            catch (OperationCanceledException)
            {
                try { process.Kill(true); } catch (InvalidOperationException) { }
                throw;
            }
            var updates = WingetTable.Parse(await output);
            if (updates.Count > 0 || process.ExitCode == 0 || NothingFound.Contains(process.ExitCode))
                return new(updates, null);
            // The last line winget printed usually says what went wrong (a source that can't be
            // reached, an agreement refused); splitting on \r too drops its spinner frames.
            var said = (await error + "\n" + await output).Split('\n', '\r').Select(l => l.Trim())
                .LastOrDefault(l => l.Length > 0 && l.Any(char.IsLetter));
            return new([], $"winget couldn't check for updates (code 0x{process.ExitCode:X8}){(said is null ? "." : ": " + said)}");
        }
    }

    /// <summary>Starts <c>winget upgrade --id &lt;id&gt; -e</c> in a visible window. False when the id
    /// isn't one winget can be given safely or winget can't be started.</summary>
    public static bool StartUpdate(AppUpdate update)
    {
        if (!WingetTable.IsSafeId(update.Id)) return false;
        try
        {
            using var process = Process.Start(new ProcessStartInfo("winget.exe", $"upgrade --id {update.Id} -e")
            {
                UseShellExecute = true,
            });
            return process is not null;
        }
        catch (Win32Exception) { return false; }
    }
}
