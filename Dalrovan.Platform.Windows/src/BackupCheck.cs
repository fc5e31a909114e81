/*
 * Builds the backup verdict. The FileHistoryCheck reading and the stored restore-test date and
 * outcome go to BackupHealth.Assess. The first Assess overload may also run a restore roundtrip,
 * record it and assess again.
 */
using Dalrovan.Core.Backup;
using Dalrovan.Core.Settings;

namespace Dalrovan.Platform.Windows;

/// <summary>
/// Reads what the platform can — History's registration, the target reachable, the newest version on it —
/// and folds in what the machine recorded about itself. The reading is the platform's; the judgement is
/// <see cref="BackupHealth"/>'s, so it is the same on every machine and the same in every test.
/// </summary>
public static class BackupCheck
{
    public static (FileHistoryCheck.Status Status, BackupHealth.Result Result) Assess(
        DalrovanServices services, bool testIfDue)
    {
        var status = FileHistoryCheck.Read(services.Folders);
        var result = Assess(status, services.Settings);

        // The roundtrip result is recorded in settings and folded back in, so it only runs when due.
        if (testIfDue && result.TestDue && status.Target is { } target)
        {
            // This runs only when the caller asks, BackupHealth reports a test as due, and a
            // target exists. Afterwards the settings are read again so the new test date and
            // result are counted.
            var (outcome, _) = FileHistoryCheck.TestRestore(target, DateTime.UtcNow, 5000);
            Record(services, outcome);
            result = Assess(status, services.Settings);
        }
        return (status, result);
    }

    public static BackupHealth.Result Assess(FileHistoryCheck.Status s, DalrovanSettings settings)
    {
        // Ages are fractional days clamped at zero, so a timestamp ahead of the clock reads as 0
        // days. With no test date, both the test age and the outcome are null.
        var now = DateTime.UtcNow;
        return BackupHealth.Assess(new(
            s.Configured,
            s.LastBackupUtc is { } last ? Math.Max(0, (now - last).TotalDays) : null,
            s.Reachable,
            settings.BackupTestUtc is { } tested ? Math.Max(0, (now - tested).TotalDays) : null,
            settings.BackupTestUtc is not null ? settings.BackupTestOK : null));
    }

    /// <summary>
    /// Only a roundtrip that actually ran. "NotTested" is not a result and must not make the menu claim
    /// a restore was verified.
    /// </summary>
    public static void Record(DalrovanServices services, FileHistoryCheck.Outcome outcome)
    {
        if (outcome == FileHistoryCheck.Outcome.NotTested) return;
        // A failed roundtrip is recorded too, with BackupTestOK false, so a failing restore is
        // reported rather than forgotten.
        services.UpdateSettings(services.Settings with
        {
            BackupTestUtc = DateTime.UtcNow,
            BackupTestOK = outcome == FileHistoryCheck.Outcome.Ok,
        });
    }
}
