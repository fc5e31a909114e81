/*
 * The one way Dalrovan removes anything: each path passes the safety validator, goes to the
 * Recycle Bin through the shell, and counts as removed only once its record is found in the bin.
 * Every run that removed something is appended to the audit log with where each item went, so
 * Restore can put it back from there.
 */
using Dalrovan.Core.Models;
using Dalrovan.Core.Safety;

namespace Dalrovan.Platform.Windows;

public enum RestoreOutcome { Restored, NotInBin, SomethingInTheWay, Failed }

public sealed class RemovalManager(FileSafetyValidator validator, RecycleBin bin, AuditLog log)
{
    public RemovalResult Remove(IReadOnlyList<RemovalRequest> requests, CleanupKind kind, string what,
        CancellationToken ct = default, bool allowAppDataFolders = false)
    {
        var removed = new List<RemovedItem>();
        var failures = new List<RemovalFailure>();
        foreach (var request in requests)
        {
            if (ct.IsCancellationRequested) break;
            try
            {
                var path = validator.Validate(request.Path, allowAppDataFolders);
                // Taken just before the move: only a record written from now on can be this one.
                var before = DateTime.UtcNow.AddSeconds(-1);
                int code = Native.Recycle(path);
                if (code != 0)
                {
                    failures.Add(new RemovalFailure(request.Path, $"Windows couldn't move it to the Recycle Bin (error {code}): {path}"));
                    continue;
                }
                var record = RecycleBinRecords.FindNewest(bin.Items(path), path, before);
                if (record is null)
                    failures.Add(new RemovalFailure(request.Path, $"It was removed but isn't in the Recycle Bin, so it can't be put back: {path}"));
                else
                    removed.Add(new RemovedItem(path, record.DataPath, request.Size));
            }
            catch (SafetyViolationException e) { failures.Add(new RemovalFailure(request.Path, e.Message)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                failures.Add(new RemovalFailure(request.Path, e.Message));
            }
        }

        var result = new RemovalResult(removed, failures);
        if (removed.Count > 0)
        {
            log.Append(new AuditEntry
            {
                Kind = kind, Summary = what, ItemCount = removed.Count, Bytes = result.Bytes,
                Items = removed, FailureCount = failures.Count,
            });
        }
        // What was already moved is logged before a cancellation is reported.
        ct.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>Moves an item back from the bin to where it was, and drops its bin record.</summary>
    public RestoreOutcome Restore(RemovedItem item)
    {
        bool isFolder = Directory.Exists(item.RecycledPath);
        if (!isFolder && !File.Exists(item.RecycledPath)) return RestoreOutcome.NotInBin;
        if (File.Exists(item.OriginalPath) || Directory.Exists(item.OriginalPath)) return RestoreOutcome.SomethingInTheWay;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(item.OriginalPath)!);
            if (isFolder) Directory.Move(item.RecycledPath, item.OriginalPath);
            else File.Move(item.RecycledPath, item.OriginalPath);
            File.Delete(RecycleBinRecords.InfoPathFor(item.RecycledPath));
            return RestoreOutcome.Restored;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return RestoreOutcome.Failed; }
    }

    public static string Describe(RestoreOutcome outcome) => outcome switch
    {
        RestoreOutcome.Restored => "Put back where it was.",
        RestoreOutcome.NotInBin => "It's no longer in the Recycle Bin, so it can't be put back.",
        RestoreOutcome.SomethingInTheWay => "Something else now stands where it was. Move that first, then try again.",
        _ => "Windows wouldn't let Dalrovan put it back.",
    };
}
