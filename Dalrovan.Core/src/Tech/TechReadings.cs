/*
 * Defines the data exchanged between a diagnosis engine and the machine it inspects: a readings
 * snapshot, findings, fix outcomes, and the host interface that supplies readings and carries out
 * actions. The engine gets a TechReadings from Read, turns it into Finding records keyed by
 * runbook, and acts through the host's async methods, which report back as FixOutcome or bool. The
 * records use init-only properties, so a snapshot cannot change once built.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrovan.Core.Tech
{
    /// <summary>One snapshot of everything the tech engine needs from the world. Fields are
    /// null when that thing genuinely couldn't be read - runbooks treat unknown as "say nothing".</summary>
    public sealed record TechReadings
    {
        /// <summary>
        /// Defaults to the moment the record is constructed, so a snapshot built without setting it
        /// is stamped with its creation time.
        /// </summary>
        public DateTime NowUtc { get; init; } = DateTime.UtcNow;
        public bool? NetworkConnected { get; init; }
        public bool? InternetReachable { get; init; }
        public DateTime? LastTimeSyncUtc { get; init; }

        public bool? DefenderActive { get; init; }
        public int? DefenderSignatureAgeDays { get; init; }
        public bool? SpoolerRunning { get; init; }
        /// <summary>
        /// Unlike the nullable fields above, these default to false and zero, so an unread value
        /// looks the same as a healthy one.
        /// </summary>
        public bool SpoolerDisabled { get; init; }
        public int StuckPrintJobs { get; init; }
        public int UpdateFailures7d { get; init; }
        public int AppCrashes7d { get; init; }
        /// <summary>
        /// Defaults to an empty array, so consumers can enumerate it without a null check.
        /// </summary>
        public IReadOnlyList<RunawayProcess> Runaway { get; init; } = Array.Empty<RunawayProcess>();
        public string? DriveWarning { get; init; }
        /// <summary>0..100 battery wear, null when the machine has no battery or it can't be read.</summary>
        public int? BatteryHealth { get; init; }
    }

    public sealed record Finding(string RunbookId, string Title, string Detail, string Evidence,
        string Key, IReadOnlyList<int> Pids)
    {
        /// <summary>
        /// Fills Pids with an empty array for findings not tied to processes, so Pids is never null
        /// on this path.
        /// </summary>
        public Finding(string runbookId, string title, string detail, string evidence, string key)
            : this(runbookId, title, detail, evidence, key, Array.Empty<int>()) { }
    }

    public sealed record FixOutcome(bool Done, string Message);

    /// <summary>How the engine gets information from the machine and takes action on it.</summary>
    public interface ITechHost
    {
        TechReadings Read();
        /// <summary>
        /// The two guided-assist members below have default bodies, so a host that doesn't
        /// implement them still compiles and gets false.
        /// </summary>
        Task<FixOutcome> RunMaintenanceAsync(string taskId, CancellationToken ct);
        Task<FixOutcome> QuitAsync(IReadOnlyList<int> pids, CancellationToken ct);
        Task<bool> CreateRestorePointAsync(string description, CancellationToken ct);

        // --- guided assist -----------------------------------------------------
        /// <summary>Shows one step of a guided fix; the default does nothing and returns false.</summary>
        Task<bool> InstructAsync(string text, int step, int of, CancellationToken ct)
            => Task.FromResult(false);

        /// <summary>Asks the user whether a fix worked; the default returns false.</summary>
        Task<bool> AskWorkedAsync(string title, CancellationToken ct)
            => Task.FromResult(false);
    }
}
