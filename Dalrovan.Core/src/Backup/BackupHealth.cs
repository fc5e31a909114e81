/*
 * Turns a few nullable numbers about a backup into a verdict and picks files for a read-back test,
 * reading no disk itself. Assess runs a fixed order of checks (set up at all, a recent failed
 * test, a known backup age) and returns at the first that decides the outcome. Otherwise the age
 * gives the status and tone, and the test's age and result add a sentence and decide whether a new
 * test is due. Pick is separate and keeps up to three recent, finished, mid-sized files.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrovan.Core.Backup;

/// <summary>
/// Turns the numbers the scheduled backup writes down into the one thing a
/// person reads — whether they're backed up, and if not, what to do.
///
/// It is pure: it reads no path or drive, only the numbers it is given, so a
/// backup drive that isn't connected still gets an answer.
/// </summary>
public static class BackupHealth
{
    /// <summary>
    /// Assess returns Failed ahead of any age-based status, so a recent failed test is shown even
    /// when the last backup is fresh.
    /// </summary>
    public enum Status
    {
        /// <summary>Nothing has been set up.</summary>
        None,

        /// <summary>There's a record of it, but nothing says when it last ran.</summary>
        Unknown,

        /// <summary>The last test found a file that didn't read back the same.</summary>
        Failed,

        /// <summary>Ran recently.</summary>
        Good,

        /// <summary>Running, but it's been a few days — the drive may be out.</summary>
        Due,

        /// <summary>It's been over a week. This is the one that needs doing.</summary>
        Overdue
    }

    /// <summary>
    /// Weight of the short Brief line: Good for Status.Good, Info for Due, Attention for None,
    /// Failed and Overdue, and no tone for Unknown.
    /// </summary>
    public enum Tone
    {
        Good,
        Info,
        Attention
    }

    /// <summary>
    /// Serves twice: a backup older than this is Overdue, and a passed test younger than this means
    /// no new test is due.
    /// </summary>
    public const double TestEveryDays = 7;

    // A test result only counts for this many days; after that it is treated
    // as if there were no recent test.
    private const double TestValidDays = 30;

    /// <summary>
    /// Floors the age, so 0.9 gives "today", 1.7 gives "yesterday" and 3.2 gives "3 days ago"; a
    /// negative age also reads "today".
    /// </summary>
    private static string When(double days)
    {
        var whole = (int)Math.Floor(days);
        return whole switch
        {
            <= 0 => "today",
            1 => "yesterday",
            _ => $"{whole} days ago"
        };
    }

    public static Result Assess(Input i)
    {
        // False when there is no test age or it is past 30 days, so stale results count as
        // untested.
        var testValid = i.TestAgeDays is { } t && t <= TestValidDays;

        if (i.Configured == false)
        {
            return new Result(
                Status.None,
                "No backup set up",
                "If this drive fails, its files are gone. Set up a backup to an external drive.",
                "No backup is set up.",
                Tone.Attention,
                TestDue: false);
        }

        // Only a null Configured gets here, and it is Unknown rather than None because nothing
        // says a backup is missing.
        if (i.Configured != true)
        {
            return new Result(
                Status.Unknown,
                "Backup not checked",
                "Dalrovan can't see a backup on this computer. If you use another backup app, check it there.",
                Brief: null, BriefTone: null, TestDue: false);
        }

        // A failed test older than 30 days is ignored and the backup's age decides instead.
        if (i.TestOK == false && testValid)
        {
            return new Result(
                Status.Failed,
                "The last backup test failed",
                "A file couldn't be read back from the backup the same as the original. Check the backup drive, then test again.",
                "The last backup test failed.",
                Tone.Attention,
                TestDue: false);
        }

        if (i.AgeDays is not { } age)
        {
            return new Result(
                Status.Unknown,
                "Backup set up",
                i.Reachable == false
                    ? "The backup drive isn't connected, so Dalrovan can't see when it last ran."
                    : "Dalrovan couldn't read when it last ran.",
                Brief: null, BriefTone: null, TestDue: false);
        }

        // For example, 1.5 days is Good, 1.6 is Due, 7.0 is still Due and 7.1 is Overdue.
        var status = age <= 1.5 ? Status.Good
            : age <= TestEveryDays ? Status.Due
            : Status.Overdue;

        var whole = (int)Math.Floor(age);

        // A Due status with Reachable unknown or true falls through to the last, generic sentence,
        // and Overdue with Reachable unknown gets the message that doesn't claim the drive is
        // connected.
        var detail = status == Status.Good
            ? "Backups run by themselves while the backup drive is connected."
            : i.Reachable == false
                ? "The backup drive isn't connected. Connect it and the backup runs by itself."
                : status == Status.Overdue
                    ? i.Reachable == true
                        ? $"The backup drive is connected but hasn't been backed up to for {whole} days. Start a backup now, and check it has room."
                        : "Start a backup now, and check the backup drive has room."
                    : "Backups run by themselves while the backup drive is connected.";

        var testSaysOk = i.TestOK == true && testValid;

        if (testSaysOk)
        {
            // The value is present here because testSaysOk needs testValid, which requires a test
            // age.
            detail += $" Last test: a file read back correctly {When(i.TestAgeDays!.Value)}.";
        }
        else
        {
            // A test age that exists but doesn't count here, being past 30 days or lacking a pass,
            // reads "Not tested recently".
            detail += i.TestAgeDays is null
                ? " Not tested yet."
                : " Not tested recently.";
        }

        // A test is due only while the drive is known to be connected, and not if a test passed
        // under seven days ago: a pass 3 days ago means no test, a pass 8 days ago means one.
        var testDue = i.Reachable == true
            && !(testSaysOk && i.TestAgeDays!.Value < TestEveryDays);

        var last = When(age);

        return new Result(
            status,
            $"Last backup {last}",
            detail,
            status == Status.Good ? $"Backed up {last}." : $"Last backup {last}.",
            status switch
            {
                Status.Good => Tone.Good,
                Status.Due => Tone.Info,
                _ => Tone.Attention
            },
            testDue);
    }

    /// <summary>
    /// Picks up to three files for the read-back test: between 1 KB and 20 MB,
    /// last modified at least an hour before the backup ran (so they were
    /// finished before it copied them), newest first.
    /// </summary>
    public static List<File> Pick(IEnumerable<File> files, DateTime backupAtUtc)
        => files
            .Where(f => f.Size >= 1024 && f.Size <= 20_000_000 && f.ModifiedUtc <= backupAtUtc.AddHours(-1))
            .OrderByDescending(f => f.ModifiedUtc)
            .ThenBy(f => f.Path, StringComparer.Ordinal)
            .Take(3)
            .ToList();

    /// <summary>
    /// Each null means the fact is unknown, which Assess keeps apart from false.
    /// </summary>
    public sealed record Input(
        bool? Configured,
        double? AgeDays,
        bool? Reachable,
        double? TestAgeDays,
        bool? TestOK);

    public sealed record Result(
        Status Status,
        string Title,
        string Detail,
        string? Brief,
        Tone? BriefTone,
        bool TestDue);

    public sealed record File(string Path, long Size, DateTime ModifiedUtc);
}
