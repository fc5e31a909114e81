/*
 * Finds sets of byte-identical files in narrowing passes. Records are filtered and bucketed by
 * size, and hard-linked paths are collapsed within each bucket. A quick head-and-tail hash then
 * splits the buckets, and only files larger than two chunks get a full SHA-256 before the final
 * grouping. HashAll runs both passes in parallel through the shared HashCache, which is saved once
 * after hashing; PartialHash and FullHash return null for unreadable files, which drops those
 * files from the results.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Dalrovan.Core.Models;
using Dalrovan.Core.Scan;

namespace Dalrovan.Core.Duplicates;

public sealed class DuplicateDetector(HashCache cache)
{
    public sealed record Options
    {
        /// <summary>
        /// Files below this many bytes (1,000,000 by default) are never considered.
        /// </summary>
        public long MinimumSize { get; init; } = 1_000_000;

        public IReadOnlySet<FileCategory> Categories { get; init; } =
            new HashSet<FileCategory> {
                FileCategory.Documents, FileCategory.Images, FileCategory.Videos,
                FileCategory.Audio, FileCategory.Archives, FileCategory.Other, FileCategory.Applications
            };

        public int Concurrency { get; init; } = Workers.IoWidth;

        /// Platform key for a path (FileId on Windows). Paths sharing a key are one
        /// file under hard links — hashing them adds no information.
        public Func<string, string>? FileIdentity { get; init; }
    }

    public List<DuplicateGroup> Find(IEnumerable<FileRecord> records, Options options,
        ScanProgress progress, CancellationToken ct)
    {
        progress.SetPhase("Grouping", "Grouping files by size");
        // Only sizes shared by two or more records can hold duplicates, so unique sizes are
        // dropped here before any file is opened.
        var candidates = records
            .Where(r => r.Size >= options.MinimumSize && !r.InsideAppData
                && !r.IsCloudOnly && options.Categories.Contains(r.Category))
            .GroupBy(r => r.Size)
            .Where(g => g.Count() > 1)
            .ToList();

        // A link to an already-seen file shares its content exactly; hashing it
        // again only re-reads the same bytes. Only one path per file is kept.
        var unique = new List<List<FileRecord>>();
        foreach (var group in candidates)
        {
            // The seen set is per size bucket, which is enough because linked paths to one file
            // always report the same size.
            var seen = new HashSet<string>();
            var files = group.Where(r =>
            {
                var id = options.FileIdentity?.Invoke(r.Path);
                // A null identity (no callback, or no key for this path) keeps the path; otherwise
                // only the first path with a given key survives.
                return id is null || seen.Add(id);
            }).ToList();
            if (files.Count > 1)
                unique.Add(files);
        }
        ct.ThrowIfCancellationRequested();

        // Every surviving path is quick-hashed in one parallel batch rather than bucket by bucket.
        var byPath = unique.SelectMany(g => g).ToList();
        progress.SetPhase("Comparing", $"Comparing {byPath.Count:N0} files");
        var partials = HashAll(byPath, full: false,
            options.Concurrency, progress, "Quick comparison", ct);

        var confirmed = new List<List<FileRecord>>();
        foreach (var group in unique)
        {
            // Files whose partial hash failed are skipped, and each size bucket is split by
            // partial hash, keeping only sub-groups with two or more members.
            confirmed.AddRange(group
                .Where(r => partials.ContainsKey(r.Path))
                .GroupBy(r => partials[r.Path])
                .Where(g => g.Count() > 1)
                .Select(g => g.ToList()));
        }

        // Files of 128 KiB or less were read completely by PartialHash, so only larger ones need
        // the full pass.
        var largeFiles = confirmed.SelectMany(g => g).Where(r => r.Size > 2 * PartialChunk).ToList();
        var fulls = HashAll(largeFiles, full: true,
            options.Concurrency, progress, "Verifying contents", ct);
        // A failed cache write is ignored, so the computed groups are still returned.
        try { cache.Save(); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        var result = new List<DuplicateGroup>();
        foreach (var group in confirmed)
        {
            // Small files are compared in full by the partial hash; large ones
            // only pass through the partial screen and still need verification.
            foreach (var sub in group.GroupBy(r =>
                r.Size > 2 * PartialChunk ? fulls.GetValueOrDefault(r.Path) : "p:" + partials[r.Path]))
            {
                // A null key means the full hash failed or was cancelled, so those files drop out;
                // the prefix keeps a partial-hash key from matching a full-hash key.
                if (sub.Key is not null && sub.Count() > 1)
                    result.Add(new DuplicateGroup(sub.Key, sub.First().Size,
                        [.. sub.OrderByDescending(r => r.ModifiedUtc)]));
            }
        }
        progress.SetPhase("Done", "");
        return [.. result.OrderByDescending(g => g.Reclaimable)];
    }

    private Dictionary<string, string> HashAll(List<FileRecord> records, bool full,
        int concurrency, ScanProgress progress, string label, CancellationToken ct)
    {
        // Paths are compared case-insensitively, both here and in the returned dictionary.
        var output = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Returning early skips starting the parallel loop when there is nothing to hash.
        if (records.Count == 0) return [];
        // Progress is weighted by bytes read: a 5 MB file counts 131,072 in the quick pass but its
        // full size in the full pass; Max keeps the divisor from being zero.
        var total = Math.Max(1L, records.Sum(r => full ? r.Size : Math.Min(2 * PartialChunk, r.Size)));
        long done = 0;
        Parallel.ForEach(records, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, concurrency),
            CancellationToken = ct
        }, r =>
        {
            // A cached value is used instead of reading the file; a new hash goes into the slot
            // for its pass, partial first and full second.
            var hash = cache.Lookup(r, full);
            if (hash is null)
            {
                hash = full ? FullHash(r.Path, ct) : PartialHash(r.Path, r.Size);
                if (hash is not null)
                {
                    if (full) cache.Store(r, null, hash);
                    else cache.Store(r, hash, null);
                }
            }
            if (hash is not null) output[r.Path] = hash;
            // Interlocked keeps the shared byte counter consistent across workers.
            var doneBytes = Interlocked.Add(ref done, full ? r.Size : Math.Min(2 * PartialChunk, r.Size));
            progress.SetDetail($"{label} — {output.Count:N0} of {records.Count:N0} files",
                (double)doneBytes / total);
        });
        return new Dictionary<string, string>(output, StringComparer.OrdinalIgnoreCase);
    }

    /// Shared read access wide enough for other processes to keep working.
    /// Sequential scan suits the read-through hashing.
    private static FileStream? Open(string path)
    {
        try
        {
            // The chunk size doubles as the stream buffer size.
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                PartialChunk, FileOptions.SequentialScan);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null; // open denied: treat as not hashable
        }
    }

    /// <summary>
    /// 64 KiB, read from each end of a large file by the quick hash.
    /// </summary>
    internal const int PartialChunk = 64 * 1024;

    internal static string? PartialHash(string path, long size)
    {
        using var fs = Open(path);
        if (fs is null) return null;
        try
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Mixing the size into the hash means files of different lengths never produce the
            // same partial value, even when their read bytes match.
            sha.AppendData(BitConverter.GetBytes(size));
            var buffer = new byte[PartialChunk];
            if (size <= 2 * PartialChunk)
            {
                int read;
                while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                    sha.AppendData(buffer, 0, read);
            }
            else
            {
                // For a 200 KiB file this hashes bytes 0 to 64 KiB, then seeks and hashes the last
                // 64 KiB (136 KiB to 200 KiB); ReadAtLeast returns the bytes it got instead of
                // throwing at end of stream.
                sha.AppendData(buffer, 0, fs.ReadAtLeast(buffer, PartialChunk, false));
                fs.Seek(-PartialChunk, SeekOrigin.End);
                sha.AppendData(buffer, 0, fs.ReadAtLeast(buffer, PartialChunk, false));
            }
            return Convert.ToHexStringLower(sha.GetHashAndReset());
        }
        catch (IOException) { return null; }
    }

    internal static string? FullHash(string path, CancellationToken ct)
    {
        using var fs = Open(path);
        if (fs is null) return null;
        try
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[1024 * 1024];
            int read;
            while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
            {
                // A cancelled read returns null, so the file gets no full hash and is neither
                // cached nor grouped.
                if (ct.IsCancellationRequested) return null;
                sha.AppendData(buffer, 0, read);
            }
            return Convert.ToHexStringLower(sha.GetHashAndReset());
        }
        catch (IOException) { return null; }
    }
}
