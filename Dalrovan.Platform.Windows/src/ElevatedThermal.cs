/*
 * The app's end of the temperature helper: starts `dalrovan-cli thermal` elevated through
 * ElevatedReport's channel, with this process as its parent, and keeps the latest reading set it
 * sends (one JSON line every two seconds). The helper stops when this app exits or the pipe closes,
 * so disposing ends it too.
 */
using System.IO.Pipes;
using System.Text.Json;
using Dalrovan.Core.Activity;

namespace Dalrovan.Platform.Windows;

/// <summary>ACPI temperatures read by an elevated helper for this session.</summary>
public sealed class ElevatedThermal : IDisposable
{
    /// <summary>How a start went; NotConnected is a helper that never connected or exited first.</summary>
    public enum StartResult { Started, Refused, NotFound, IdentityMismatch, NotConnected }

    private readonly CancellationTokenSource _stop = new();
    private NamedPipeServerStream? _pipe;
    private Task? _reading;

    /// <summary>True while the helper is connected and sending.</summary>
    public bool Running => _reading is { IsCompleted: false };

    /// <summary>The helper's most recent readings; empty until the first arrives.</summary>
    public IReadOnlyList<TemperatureReading> Latest { get; private set; } = [];

    /// <summary>Starts the helper through the administrator prompt and waits for it to connect.</summary>
    public async Task<StartResult> StartAsync()
    {
        if (_reading is not null) return StartResult.Started;
        var (pipe, result) = await ElevatedReport.LaunchAsync(
            ["thermal", "--parent", Environment.ProcessId.ToString()], "--pipe", _stop.Token);
        if (pipe is null) return result;
        _pipe = pipe;
        _reading = Task.Run(() => ReadAsync(pipe));
        return result;
    }

    private async Task ReadAsync(NamedPipeServerStream pipe)
    {
        try
        {
            using var reader = new StreamReader(pipe);
            while (await reader.ReadLineAsync(_stop.Token) is { } line)
            {
                try { Latest = JsonSerializer.Deserialize<List<TemperatureReading>>(line) ?? []; }
                catch (JsonException) { /* a torn line; the next one replaces it */ }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException) { }
        Latest = [];
    }

    public void Dispose()
    {
        _stop.Cancel();
        _pipe?.Dispose();
        _stop.Dispose();
    }
}
