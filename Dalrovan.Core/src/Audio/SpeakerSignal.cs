/*
 * Builds the speaker test note as pure arithmetic. Sample gives one amplitude for a point in time,
 * and Pcm steps it at SampleRate across Duration, writing 16-bit stereo frames. CanPlay,
 * CanContinue and VolumeMatches are the checks a player consults before and during playback.
 */
namespace Dalrovan.Core.Audio;

/// <summary>
/// The test note a speaker is asked to play, and the maths behind it. Nothing
/// here touches an audio API, so it can be checked without hardware: samples
/// on the channel that isn't played are zero, and the length is what was
/// promised.
/// </summary>
public static class SpeakerSignal
{
    /// <summary>
    /// Samples per second on each channel; with Duration this fixes the frame count at 96,000 for
    /// the ordinary note and 240,000 for the water note.
    /// </summary>
    public const int SampleRate = 48000;

    public static TimeSpan Duration(bool water) => TimeSpan.FromSeconds(water ? 5 : 2);

    /// <summary>
    /// Whether the note can be played at all right now. A single left or right
    /// channel needs a device with at least two channels; both channels can be
    /// played on any device that has one. The water note is only offered
    /// on a built-in speaker.
    /// </summary>
    public static bool CanPlay(SpeakerChannel channel, bool water, int channels, bool builtIn)
        => channels > 0 && (channel == SpeakerChannel.Both || channels >= 2) && (!water || builtIn);

    /// <summary>
    /// Whether a note should carry on being played: only while the output it
    /// started on is still the active one, and its time isn't up.
    /// </summary>
    public static bool CanContinue(string? playbackOutput, string? activeOutput, TimeSpan elapsed, TimeSpan duration)
        => playbackOutput == activeOutput && elapsed < duration;

    /// <summary>
    /// Whether a volume set on the endpoint has actually been applied, allowing for
    /// the conversion being rounded at the device.
    /// </summary>
    public static bool VolumeMatches(float current, float applied) => Math.Abs(current - applied) < 0.012;

    /// <summary>
    /// The note's waveform. The water note is a 170 Hz tone pulsed once a
    /// second, 0.55 s on and the rest off; the ordinary note is a 440 Hz tone
    /// for its whole two seconds. Each pulse rises over 40 ms and falls over
    /// 60 ms, so it doesn't click.
    ///
    /// The water note and a boosted note are played louder than the ordinary
    /// one, and every sample is kept within ±0.12.
    /// </summary>
    public static double Sample(double seconds, bool water, bool boost)
    {
        // Times before the start, or at or past the end, give silence.
        if (seconds < 0 || seconds >= Duration(water).TotalSeconds)
        {
            return 0;
        }

        // Where in the current one-second cycle the sample falls, and how long
        // the tone is on in each cycle.
        const double Cycle = 1;
        const double On = 0.55;
        const double Attack = 0.04;
        const double Release = 0.06;

        // Water pulses restart the envelope each second, so 1.02 s gives t = 0.02; the ordinary
        // note runs one envelope over its full two seconds.
        double t = water ? seconds % Cycle : seconds;
        double onSeconds = water ? On : Duration(false).TotalSeconds;

        // At t = 0.02 the attack term is 0.5 and the release term is (0.55 − 0.02) / 0.06 ≈ 8.8,
        // so the envelope is 0.5. Past 0.55 s the release term goes negative and clamps to 0,
        // giving the silent part of each cycle.
        double envelope = Math.Clamp(Math.Min(t / Attack, (onSeconds - t) / Release), 0, 1);

        const double BaseLevel = 0.065;
        double level = water || boost ? 0.100 : BaseLevel;

        const double Tone = 440;
        const double WaterTone = 170;

        // The phase uses absolute seconds, not t, so the sine carries on smoothly from one pulse
        // to the next.
        return Math.Clamp(Math.Sin(2 * Math.PI * (water ? WaterTone : Tone) * seconds)
            * envelope * level, -0.12, 0.12);
    }

    public static byte[] Pcm(SpeakerChannel channel, bool water, bool boost)
    {
        int frames = (int)(SampleRate * Duration(water).TotalSeconds);
        // Four bytes per frame, with the left sample at offset i*4 and the right at i*4+2. The
        // array starts zeroed, so the channel that is skipped stays silent.
        byte[] pcm = new byte[frames * 4];

        for (int i = 0; i < frames; i++)
        {
            // Scaling by short.MaxValue turns the 0.100 peak level into about 3,277; the cast
            // truncates toward zero.
            short value = (short)(Sample(i / (double)SampleRate, water, boost) * short.MaxValue);

            if (channel != SpeakerChannel.Right)
            {
                System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(
                    pcm.AsSpan(i * 4, 2), value);
            }

            if (channel != SpeakerChannel.Left)
            {
                System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(
                    pcm.AsSpan(i * 4 + 2, 2), value);
            }
        }

        return pcm;
    }
}
