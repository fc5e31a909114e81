namespace Dalrovan.Core.Safety;

public static partial class RecycleBinRecords
{
    /// <summary>
    ///     Reads one <c>$I…</c> file from disk and parses it. A file larger than any real record is
    ///     refused unread, so a planted file can't make Dalrovan allocate its size.
    /// </summary>
    public static (string OriginalPath, long Size, DateTime DeletedUtc)? Read(FileInfo info)
    {
        if (info.Length > MaxRecordBytes)
        {
            return null;
        }

        return Parse(File.ReadAllBytes(info.FullName));
    }
}
