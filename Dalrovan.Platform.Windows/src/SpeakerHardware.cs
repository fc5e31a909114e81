/*
 * Lists active render devices, reads and sets the default output's volume, and opens a tone on it,
 * with every check going through the default multimedia render endpoint. The class registers
 * itself with the enumerator when built, so added, removed, changed or newly default devices raise
 * OutputsChanged, and Dispose unregisters it. Volume calls and Start act only when the given id
 * matches the current default, so a stale id gives null or false instead of touching another
 * device. Start hands the device to a SpeakerPlayback, which then owns and disposes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Dalrovan.Core.Audio;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace Dalrovan.Platform.Windows;

public sealed record SpeakerOutput(string Id, string Name, int Channels, bool BuiltIn, bool Headphones);

/// <summary>
/// The machine's audio outputs as Windows lists them, the default output's volume, and a
/// tone played on it through WASAPI shared mode with event-driven streaming.
/// </summary>
public sealed partial class SpeakerHardware : IMMNotificationClient, IDisposable
{
    public event Action? OutputsChanged;

    /// <summary>
    /// One enumerator serves every lookup and the notification registration, and lives until
    /// Dispose.
    /// </summary>
    private readonly MMDeviceEnumerator _enumerator = new();

    public SpeakerHardware()
    {
        _enumerator.RegisterEndpointNotificationCallback(this);
    }

    public string? CurrentId()
    {
        using var device = Default();
        return device?.ID;
    }

    public SpeakerOutput? Current()
    {
        using var device = Default();
        return device == null ? null : Describe(device);
    }

    public IReadOnlyList<SpeakerOutput> Outputs()
    {
        var outputs = new List<SpeakerOutput>();
        foreach (var device in _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            // Each enumerated device is disposed right after it is described, so the returned list
            // holds no device objects.
            using (device)
            {
                var output = Describe(device);
                if (output != null)
                {
                    outputs.Add(output);
                }
            }
        }

        return outputs;
    }

    /// <summary>Null when the device is not the default or its level cannot be read.</summary>
    public float? ReadVolume(string id)
    {
        using var device = Default();
        // An id for an output that exists but is not the default also returns null.
        if (device == null || device.ID != id)
        {
            return null;
        }

        try
        {
            return device.AudioEndpointVolume.MasterVolumeLevelScalar;
        }
        catch (COMException)
        {
            return null;
        }
    }

    public bool WriteVolume(string id, float level)
    {
        using var device = Default();
        if (device == null || device.ID != id)
        {
            return false;
        }

        try
        {
            // The level is clamped before writing, so 1.4 becomes 1 and -0.2 becomes 0.
            device.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(level, 0f, 1f);
            return true;
        }
        catch (COMException)
        {
            return false;
        }
    }

    /// <summary>
    /// The tone, ready to play out of the chosen output until disposed. Null when there is no
    /// default output, it is not the chosen one or cannot play the tone, or the default
    /// changed while the stream was opening.
    /// </summary>
    public SpeakerPlayback? Start(string id, SpeakerChannel channel, bool water, bool boost, Action ended)
    {
        var device = Default();
        if (device == null)
        {
            return null;
        }

        // While kept is false, the finally disposes the device on every early return or exception,
        // including a throwing SpeakerPlayback constructor.
        bool kept = false;
        try
        {
            var output = Describe(device);
            if (output == null || output.Id != id || !SpeakerSignal.CanPlay(channel, water, output.Channels, output.BuiltIn))
            {
                return null;
            }

            // Boost reaches the playback only for a built-in output, so true with any other output
            // becomes false.
            var playback = new SpeakerPlayback(device, channel, water, boost && output.BuiltIn, ended);
            // The default is read again after the stream opens; if it moved meanwhile the playback
            // is dropped, and since its Dispose also disposes the device, kept is set so the
            // finally does not dispose it twice.
            if (CurrentId() != id)
            {
                playback.Dispose();
                kept = true;
                return null;
            }

            kept = true;
            return playback;
        }
        finally
        {
            if (!kept)
            {
                device.Dispose();
            }
        }
    }

    /// <summary>The default render device for the multimedia role.</summary>
    private MMDevice? Default()
    {
        try
        {
            // Any COM error from the lookup becomes null, which every caller treats as having no
            // default output.
            return _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>True when the device's single connector is connected to a physical internal one.</summary>
    private static bool IsInternal(MMDevice device)
    {
        try
        {
            var topology = device.DeviceTopology;
            return topology.ConnectorCount == 1 && topology.GetConnector(0) is { IsConnected: true, ConnectedTo: { } connected } && connected.Type == ConnectorType.PhysicalInternal;
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException)
        {
            return false;
        }
    }

    public void OnDeviceStateChanged(string deviceId, DeviceState newState) => OutputsChanged?.Invoke();

    public void OnDeviceAdded(string deviceId) => OutputsChanged?.Invoke();

    public void OnDeviceRemoved(string deviceId) => OutputsChanged?.Invoke();

    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string? defaultDeviceId)
    {
        // Only render changes for the multimedia role raise the event, the same flow and role
        // Default looks up.
        if (flow == DataFlow.Render && role == Role.Multimedia)
        {
            OutputsChanged?.Invoke();
        }
    }

    public void OnPropertyValueChanged(string deviceId, PropertyKey key)
    {
    }

    public void Dispose()
    {
        // Unregistering comes before disposing the enumerator, so the registration is removed
        // while the enumerator still exists.
        _enumerator.UnregisterEndpointNotificationCallback(this);
        _enumerator.Dispose();
    }
}

/// <summary>A tone playing out of one output device, until disposed.</summary>
public sealed class SpeakerPlayback : IDisposable
{
    private readonly MMDevice _device;
    private readonly WasapiOut _output;
    private readonly RawSourceWaveStream _stream;
    private readonly EventHandler<StoppedEventArgs> _onStopped;

    internal SpeakerPlayback(MMDevice device, SpeakerChannel channel, bool water, bool boost, Action ended)
    {
        _device = device;
        // The PCM bytes are read as 48 kHz, 16-bit stereo, so one second of tone is 48000 × 2
        // bytes × 2 channels = 192000 bytes.
        _stream = new RawSourceWaveStream(new MemoryStream(SpeakerSignal.Pcm(channel, water, boost), writable: false), new WaveFormat(48000, 16, 2));
        _output = new WasapiOut(device, AudioClientShareMode.Shared, useEventSync: true, latency: 80);
        // The handler is kept in a field so Dispose can remove this same delegate.
        _onStopped = (_, _) => ended();
        try
        {
            // Subscribing only after Init means a failed Init leaves no handler; the catch
            // disposes the output and stream but not the device, which the caller still owns at
            // that point.
            _output.Init(_stream);
            _output.PlaybackStopped += _onStopped;
        }
        catch
        {
            _output.Dispose();
            _stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Start returns the playback without playing it; sound begins only when Play is called.
    /// </summary>
    public void Play() => _output.Play();

    public void Dispose()
    {
        // Removing the handler before Stop keeps a stop caused by Dispose from calling ended.
        _output.PlaybackStopped -= _onStopped;
        _output.Stop();
        _output.Dispose();
        _stream.Dispose();
        // The device is disposed last, after the output that plays through it.
        _device.Dispose();
    }
}
