/*
 * Collects readings for the daily brief, and each reader returns null when the machine will not
 * supply its value.
 */
using Dalrovan.Core.Activity;
using Dalrovan.Core.Backup;

namespace Dalrovan.Platform.Windows;

/// <summary>
/// Readings the brief is composed from, in one place. A signal the machine will not give is null and
/// drops its fragment; it is never guessed.
/// </summary>
public static class DailyFacts
{
    // The backup line of the brief in the brief's own tone; the restore roundtrip runs when it is due.
    static (string Text, BriefTone Tone)? Backup(DalrovanServices services)
    {
        try
        {
            // Passing true lets this call run the restore roundtrip when one is due. A verdict
            // lacking either its text or its tone yields no line. Any tone other than Attention or
            // Info maps to Good.
            var result = BackupCheck.Assess(services, true).Result;
            if (result.Brief is not { } text || result.BriefTone is not { } tone) return null;
            var briefTone = tone switch
            {
                BackupHealth.Tone.Attention => BriefTone.Attention,
                BackupHealth.Tone.Info => BriefTone.Info,
                _ => BriefTone.Good,
            };
            return (text, briefTone);
        }
        #pragma warning disable CA1031 // best-effort sensor: an unreadable target must not stop the brief
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        #pragma warning restore CA1031
    }
}
