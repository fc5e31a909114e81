/*
 * The one channel between the app and an elevated dalrovan-cli: the app opens a named pipe with a
 * fresh Dalrovan name, starts the CLI through the administrator prompt with that name, waits for it
 * to connect, and checks that the program on the other end really is dalrovan-cli.exe beside the
 * app. The helper connects first and then does its work, so a long install doesn't look like a
 * helper that never came. A one-shot report is one JSON document; the thermal helper sends one
 * JSON line per reading set. Either way the helper closing the pipe ends the message.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Dalrovan.Core.Activity;
using Microsoft.Win32.SafeHandles;

namespace Dalrovan.Platform.Windows;

/// <summary>What an elevated one-shot report reads: shadow copies, a driver install, SATA counters.</summary>
public enum ElevatedReportKind { Shadows, InstallDrivers, ReadSata }

public static class ElevatedReport
{
    /// <summary>The user declined the administrator prompt.</summary>
    private const int ElevationCancelled = 1223;

    private const string NoReport = "The helper ended without reporting any results.";

    /// <summary>The CLI the app starts elevated, beside the app's own files.</summary>
    internal static string CliPath => Path.Combine(AppContext.BaseDirectory, "dalrovan-cli.exe");

    /// <summary>
    /// The helper's side: connects to the app's pipe, runs the reader and sends its result as JSON.
    /// 0 when sent, 1 when the app wasn't there or went away, 2 for a pipe name that isn't Dalrovan's.
    /// The reader's own exceptions reach the caller.
    /// </summary>
    public static int Send<T>(string pipe, Func<T> read)
    {
        if (!Power.IsValidPipeName(pipe)) return 2;
        using var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out);
        try { client.Connect(10_000); }
        catch (TimeoutException) { return 1; }
        var json = JsonSerializer.SerializeToUtf8Bytes(read());
        try
        {
            client.Write(json);
            client.Flush();
            if (OperatingSystem.IsWindows()) client.WaitForPipeDrain();
            return 0;
        }
        catch (IOException) { return 1; }
    }

    /// <summary>
    /// The app's side: runs the matching CLI command elevated and reads its result back. The declined
    /// prompt surfaces as a <see cref="Win32Exception"/> with code 1223; a missing CLI, a foreign
    /// program on the pipe or a helper that ended without sending anything as an <see cref="IOException"/>.
    /// </summary>
    public static async Task<T> RequestAsync<T>(ElevatedReportKind kind, IEnumerable<string> args, CancellationToken ct = default)
    {
        var command = kind switch
        {
            ElevatedReportKind.Shadows => "shadow-copies",
            ElevatedReportKind.InstallDrivers => "driver-updates",
            _ => "drive-counters",
        };
        var (pipe, result) = await LaunchAsync([command, .. args], "--report-pipe", ct);
        switch (result)
        {
            case ElevatedThermal.StartResult.NotFound:
                throw new FileNotFoundException("dalrovan-cli.exe is missing next to Dalrovan.", CliPath);
            case ElevatedThermal.StartResult.IdentityMismatch:
                throw new IOException("An unexpected program connected instead of Dalrovan's helper.");
            case ElevatedThermal.StartResult.Refused:
                throw new Win32Exception(ElevationCancelled);
        }
        if (pipe is null) throw new IOException(NoReport);
        using (pipe)
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8);
            var text = await reader.ReadToEndAsync(ct);
            return (string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text)) ?? throw new IOException(NoReport);
        }
    }

    /// <summary>
    /// Starts the CLI elevated with args plus pipeFlag and a fresh pipe name, and returns the pipe
    /// once the genuine helper has connected. Started comes with the pipe; NotConnected when the
    /// helper exited or didn't connect within a minute of the prompt.
    /// </summary>
    internal static async Task<(NamedPipeServerStream? Pipe, ElevatedThermal.StartResult Result)> LaunchAsync(
        IEnumerable<string> args, string pipeFlag, CancellationToken ct)
    {
        var exe = CliPath;
        if (!OperatingSystem.IsWindows() || !File.Exists(exe)) return (null, ElevatedThermal.StartResult.NotFound);
        var name = Power.NewPipeName();
        var pipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        try
        {
            var info = new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            foreach (var a in args.Append(pipeFlag).Append(name)) info.ArgumentList.Add(a);
            Process? helper;
            // Off the calling thread: the shell call returns only once the prompt is answered.
            try { helper = await Task.Run(() => Process.Start(info), ct); }
            catch (Win32Exception e) when (e.NativeErrorCode == ElevationCancelled)
            {
                pipe.Dispose();
                return (null, ElevatedThermal.StartResult.Refused);
            }
            using (helper)
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                var connected = pipe.WaitForConnectionAsync(wait.Token);
                var exited = helper?.WaitForExitAsync(wait.Token) ?? Task.Delay(Timeout.Infinite, wait.Token);
                await Task.WhenAny(connected, exited, Task.Delay(TimeSpan.FromMinutes(1), wait.Token));
                wait.Cancel();
            }
            ct.ThrowIfCancellationRequested();
            if (!pipe.IsConnected) { pipe.Dispose(); return (null, ElevatedThermal.StartResult.NotConnected); }
            if (!ClientIs(pipe, exe)) { pipe.Dispose(); return (null, ElevatedThermal.StartResult.IdentityMismatch); }
            return (pipe, ElevatedThermal.StartResult.Started);
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out int processId);

    /// <summary>True when the program connected to the pipe is the expected executable.</summary>
    private static bool ClientIs(NamedPipeServerStream pipe, string exe) =>
        GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid)
        && ProcessNative.ImagePath(pid) is { } path
        && string.Equals(Path.GetFullPath(path), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase);
}
