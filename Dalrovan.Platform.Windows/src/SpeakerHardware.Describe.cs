/*
 * The describing half of SpeakerHardware: turns one render endpoint into a SpeakerOutput with its
 * name, its shared-mode channel count, and whether it is the PC's own speaker or headphones, read
 * from the endpoint's form factor and connector.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace Dalrovan.Platform.Windows;

public sealed partial class SpeakerHardware
{
    // Values of PKEY_AudioEndpoint_FormFactor (EndpointFormFactor).
    private const int FormSpeakers = 1, FormHeadphones = 3, FormHeadset = 5;

    /// <summary>
    /// The output as the app lists it, or null when the endpoint can't be read (it went away meanwhile).
    /// Built-in means speakers wired to an internal connector, so a USB or HDMI speaker never is.
    /// </summary>
    private static SpeakerOutput? Describe(MMDevice device)
    {
        try
        {
            var properties = device.Properties;
            int? form = properties.Contains(PropertyKeys.PKEY_AudioEndpoint_FormFactor)
                ? Convert.ToInt32(properties[PropertyKeys.PKEY_AudioEndpoint_FormFactor].Value)
                : null;
            // Shared mode plays through the engine's mix format, so its channel count is what a tone gets.
            int channels;
            using (var client = device.AudioClient) channels = client.MixFormat.Channels;
            return new SpeakerOutput(device.ID, device.FriendlyName, channels,
                BuiltIn: form == FormSpeakers && IsInternal(device),
                Headphones: form is FormHeadphones or FormHeadset);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or FormatException or OverflowException)
        {
            return null;
        }
    }
}
