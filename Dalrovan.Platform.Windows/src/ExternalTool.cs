/*
 * Runs a console program (docker, wsl, diskpart) with no window and hands back its exit code and
 * everything it wrote. A program that can't be started, or that outlives its time limit, gives exit
 * code -1 with the reason as its output; cancelling kills it and throws.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace Dalrovan.Platform.Windows;

internal static class ExternalTool
{
    /// <summary>Runs <paramref name="file"/> to the end, or kills it after <paramref name="timeout"/>.</summary>
    public static async Task<(int Code, string Output)> RunAsync(string file, IEnumerable<string> args, TimeSpan timeout, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(file)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // wsl.exe writes its own messages as UTF-16 unless told otherwise.
        psi.Environment["WSL_UTF8"] = "1";
        Process? p;
        try { p = Process.Start(psi); }
        catch (Win32Exception e) { return (-1, e.Message); }
        if (p is null) return (-1, $"{Path.GetFileName(file)} didn't start.");
        using (p)
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(timeout);
            var stdout = p.StandardOutput.ReadToEndAsync(limit.Token);
            var stderr = p.StandardError.ReadToEndAsync(limit.Token);
            try { await p.WaitForExitAsync(limit.Token); }
            catch (OperationCanceledException)
            {
                try { p.Kill(entireProcessTree: true); }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
                ct.ThrowIfCancellationRequested();
                return (-1, $"{Path.GetFileName(file)} didn't finish within {timeout.TotalSeconds:0} seconds.");
            }
            var text = (await stdout + await stderr).Replace("\0", "").Trim();
            return (p.ExitCode, text);
        }
    }

    /// <summary>The same, waited for on the calling thread.</summary>
    public static (int Code, string Output) Run(string file, IEnumerable<string> args, TimeSpan timeout)
        => RunAsync(file, args, timeout, default).GetAwaiter().GetResult();

    /// <summary>A program in System32, by full path so a same-named file elsewhere on PATH isn't run.</summary>
    public static string System32(string exe) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), exe);
}
