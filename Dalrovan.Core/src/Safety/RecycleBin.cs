using System.Buffers.Binary;
using System.Text;

namespace Dalrovan.Core.Safety;

/// <summary>
///     One recycled item, as the disk recorded it: where it came from, how big it was, and when it was thrown away.
/// </summary>
/// <remarks>
///     The name is shown too, because that is how people know what they're looking at — it is the last piece of the path.
///     Comparisons never use the name; two different files can share one.
/// </remarks>
public sealed record RecycleBinItem(
    string OriginalPath,
    long Size,
    DateTime DeletedUtc,
    string InfoFile,
    string DataPath)
{
    /// <summary>
    /// Takes the last non-empty segment after splitting on either separator, so
    /// "C:\docs\report.txt" gives "report.txt" and "C:\docs\" gives "docs". A path made only of
    /// separators falls back to the whole path.
    /// </summary>
    public string Name => OriginalPath.Split('\\', '/').LastOrDefault(s => s.Length > 0) ?? OriginalPath;
}

/// <summary>
///     What is in a drive's recycle bin: how many items, and how much space they hold.
/// </summary>
public sealed record RecycleBinSummary(long Bytes, long Items);

/// <summary>
///     A drive (or a folder) the operating system will not allow Dalrovan to remove.
/// </summary>
public sealed class RecycleRefusedException(string path, string reason) : Exception(reason)
{
    public string Path { get; } = path;
    /// <summary>
    /// Holds the same text that was passed to the base constructor as the exception message.
    /// </summary>
    public string Reason { get; } = reason;
}

/// <summary>
///     The single authority for everything known about the system's recycle bin.
///     Nothing else in Dalrovan knows what the bin folder looks like, what its metadata means, or how to confirm that an item
///     actually arrived — that knowledge lives exactly once, here.
/// </summary>
/// <remarks>
///     Windows writes one metadata record per recycled item into <c>$Recycle.Bin\&lt;sid&gt;\</c>:
///     <c>$I&lt;random&gt;.&lt;ext&gt;</c> holds where the file came from and how big it was, and <c>$R&lt;same&gt;.&lt;ext&gt;</c>
///     holds the file itself. The record layout:
///     8-byte version (1 = 520-byte name, 2 = 4-byte length + name), 8-byte size, 8-byte FILETIME, then the original path.
/// </remarks>
public static partial class RecycleBinRecords
{
    // A v2 record carries a 4-byte length, so a hand-built one could claim anything up to 4 GB.
    // Real paths top out around 32k characters; refusing anything bigger keeps one bad record from
    // buying Dalrovan a huge allocation. The cap sits just over the 32767-character path limit.
    private const int MaxRecordBytes = 70000;

    /// <summary>
    ///     Reads one metadata record, tolerating both layouts Windows has written. Returns null for anything that is not a
    ///     plausible record.
    /// </summary>
    public static (string OriginalPath, long Size, DateTime DeletedUtc)? Parse(ReadOnlySpan<byte> data)
    {
        // The three fixed 8-byte fields (version, size, FILETIME) take 24 bytes, so anything
        // shorter cannot hold a header.
        if (data.Length < 24)
        {
            return null;
        }

        long version = BinaryPrimitives.ReadInt64LittleEndian(data);
        long size = BinaryPrimitives.ReadInt64LittleEndian(data[8..]);
        long fileTime = BinaryPrimitives.ReadInt64LittleEndian(data[16..]);

        string path;
        if (version == 1)
        {
            // A version-1 record stores the path in a fixed 520-byte field, which is 260 UTF-16
            // characters padded with NULs, straight after the header.
            if (data.Length < 24 + 520)
            {
                return null;
            }

            path = Encoding.Unicode.GetString(data.Slice(24, 520));
        }
        else if (version == 2)
        {
            // The 4-byte length field occupies bytes 24 to 27.
            if (data.Length < 28)
            {
                return null;
            }

            // The length counts UTF-16 characters, not bytes, and includes the terminating NUL, so
            // the path occupies length * 2 bytes from offset 28. Capping it at 32768 also keeps
            // length * 2 from overflowing. For example, a length of 9 needs at least 46 bytes.
            var length = BinaryPrimitives.ReadInt32LittleEndian(data[24..]);
            if (length <= 0 || length > 32768 || data.Length < 28 + length * 2)
            {
                return null;
            }

            path = Encoding.Unicode.GetString(data.Slice(28, length * 2));
        }
        else
        {
            // An unknown layout is skipped rather than guessed at — a wrong size could make Dalrovan
            // free more than it said it would, which is the one thing a cleaner must never do.
            return null;
        }

        // Cuts the path at the first NUL, which removes both the padding of a version-1 field and
        // the terminator counted in a version-2 length.
        int terminator = path.IndexOf('\0');
        if (terminator >= 0)
        {
            path = path[..terminator];
        }

        // Rejects a record whose path was empty or all NULs, or whose size is negative.
        if (path.Length == 0 || size < 0)
        {
            return null;
        }

        try
        {
            // FromFileTimeUtc throws for negative values and for values beyond the DateTime range.
            return (path, size, DateTime.FromFileTimeUtc(fileTime));
        }
        catch (ArgumentOutOfRangeException)
        {
            // A FILETIME the calendar cannot hold — treat it as malformed rather than guess at a date.
            return null;
        }
    }

    /// <summary>
    ///     Builds a version-2 record, so the real parsing path can be exercised without needing Windows or the Recycle Bin
    ///     itself.
    /// </summary>
    public static byte[] BuildV2(string originalPath, long size, DateTime deletedUtc)
    {
        // One extra character is reserved for the terminator. The new array is zero-filled, so
        // those last two bytes stay NUL without being written. For "C:\a.txt" (8 characters) the
        // length is 9 and the record is 28 + 18 = 46 bytes.
        int length = originalPath.Length + 1;
        var data = new byte[28 + length * 2];
        BinaryPrimitives.WriteInt64LittleEndian(data, 2);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(8), size);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(16), deletedUtc.ToFileTimeUtc());
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(24), length);
        Encoding.Unicode.GetBytes(originalPath, data.AsSpan(28));
        return data;
    }

    /// <summary>
    ///     The items that exist on this drive's bin right now, each confirmed against the data file it points at.
    ///     A record whose data is gone (the user emptied the bin in Explorer while Dalrovan was working) is dropped rather than
    ///     reported: Dalrovan only ever acts on what can still be acted on.
    /// </summary>
    public static List<RecycleBinItem> List(string binFolder)
    {
        var items = new List<RecycleBinItem>();
        IEnumerable<string> infoFiles;
        try
        {
            // Default enumeration options skip hidden and system files, so AttributesToSkip is set
            // to None to let those records be seen. IgnoreInaccessible skips entries that deny
            // access instead of throwing.
            infoFiles = Directory.EnumerateFiles(
                binFolder,
                @"$I*",
                new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A bin folder that is missing or unreadable yields an empty list rather than an
            // error.
            return items;
        }

        foreach (string infoFile in infoFiles)
        {
            try
            {
                var info = new FileInfo(infoFile);
                // A null result means the record was not plausible, so the item is left out.
                var metadata = Read(info);
                if (metadata is null)
                {
                    continue;
                }

                // The data path is derived from the record's own name. Both a file and a directory
                // are accepted, because a recycled folder's data entry is itself a directory.
                string dataPath = DataPathFor(infoFile);

                // The record still counts only while the data it names is really sitting in the bin.
                if (!File.Exists(dataPath) && !Directory.Exists(dataPath))
                {
                    continue;
                }

                items.Add(new RecycleBinItem(metadata.Value.OriginalPath, metadata.Value.Size, metadata.Value.DeletedUtc,
                    infoFile, dataPath));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // One unreadable record must never hide the rest of the bin.
            }
        }

        return items;
    }

    /// <summary>
    ///     The record Dalrovan just caused to be written for this path — the newest one recorded at or after a
    ///     timestamp taken immediately before the delete, so a record left behind from an earlier deletion of
    ///     the same path is never mistaken for this one.
    /// </summary>
    public static RecycleBinItem? FindNewest(IEnumerable<RecycleBinItem> items, string originalPath, DateTime notBeforeUtc)
    {
        // Paths are matched ordinally, ignoring case. Only records at or after notBeforeUtc
        // qualify, and of those the latest DeletedUtc wins. MaxBy returns null when nothing
        // matches, so a missing record surfaces as null.
        return items
            .Where(i => i.OriginalPath.Equals(originalPath, StringComparison.OrdinalIgnoreCase) && i.DeletedUtc >= notBeforeUtc)
            .MaxBy(i => i.DeletedUtc);
    }

    /// <summary>The data file (<c>$R…</c>) a metadata file (<c>$I…</c>) describes — the same extension on both halves.</summary>
    public static string DataPathFor(string infoFile)
    {
        string name = Path.GetFileName(infoFile);
        // name[2..] drops the "$I" prefix and keeps the random part and the extension, so
        // "$IAB12CD.txt" becomes "$RAB12CD.txt" in the same folder. A name shorter than two
        // characters throws.
        return Path.Combine(Path.GetDirectoryName(infoFile) ?? "", "$R" + name[2..]);
    }

    /// <summary>Which metadata record describes a given data file — used when Dalrovan has to remove what it put there.</summary>
    public static string InfoPathFor(string dataPath)
    {
        string name = Path.GetFileName(dataPath);
        // Mirrors DataPathFor, so "$RAB12CD.txt" maps to "$IAB12CD.txt". The first two characters
        // are replaced without checking that they were "$R".
        return Path.Combine(Path.GetDirectoryName(dataPath) ?? "", "$I" + name[2..]);
    }

    /// <summary>
    ///     Is this path a data file (<c>$R…</c>) sitting in a folder directly under <c>$Recycle.Bin</c>?
    /// </summary>
    public static bool LooksLikeRecycledData(string path)
    {
        string name = Path.GetFileName(path);
        string? binFolder = Path.GetDirectoryName(path);

        // A recycled item is always exactly one level under a SID folder; anything deeper is out of reach by design.
        string? parent = binFolder is null ? null : Path.GetFileName(Path.GetDirectoryName(binFolder));
        // Checks the grandparent folder's name: for "C:\$Recycle.Bin\<sid>\$RAB12.txt" the bin
        // folder is the SID folder, and its parent is named "$Recycle.Bin". The length check
        // rejects a bare "$R". The folder name is compared ignoring case, while the prefix check
        // is case-sensitive.
        return name.StartsWith("$R", StringComparison.Ordinal)
               && name.Length > 2
               && string.Equals(parent, "$Recycle.Bin", StringComparison.OrdinalIgnoreCase);
    }
}
