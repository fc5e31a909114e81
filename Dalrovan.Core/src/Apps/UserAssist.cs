/*
 * Turns raw UserAssist registry values into launch records, then totals them for one program.
 * Decode restores each value name with Rot13 and expands a leading braced GUID through the map
 * KnownFolderMap builds. It then reads the run count and last-run FILETIME from fixed offsets.
 * LastLaunch folds the decoded records that match a program's executable or folder into the newest
 * run time and the summed count.
 */
using System.Buffers.Binary;

namespace Dalrovan.Core.Apps;

/// <summary>
/// One record of launch evidence: what ran, and what Windows said about it.
/// </summary>
/// <param name="Target">Full path, or whatever identifier the source gives.</param>
/// <param name="Count">How many times it launched.</param>
/// <param name="LastRunUtc">When, when the source says.</param>
public sealed record LaunchRecord(string Target, int Count, DateTime? LastRunUtc);

/// <summary>
/// Decodes UserAssist — the <c>HKCU\...\Explorer\UserAssist</c> tree where Explorer keeps, for every
/// program it's been asked to start, a count and a timestamp under a ROT13-obfuscated name.
/// </summary>
public static class UserAssist
{
    /// <summary>
    /// Rotates only ASCII letters by 13 places; digits, braces, backslashes and other characters
    /// are left alone. Applying it twice returns the input.
    /// </summary>
    public static string Rot13(string s)
    {
        var c = s.ToCharArray();
        for (var i = 0; i < c.Length; i++)
        {
            var ch = c[i];
            if (ch is >= 'a' and <= 'z') c[i] = (char)('a' + (ch - 'a' + 13) % 26);
            else if (ch is >= 'A' and <= 'Z') c[i] = (char)('A' + (ch - 'A' + 13) % 26);
        }
        return new string(c);
    }

    /// <summary>
    /// Reads one value. <paramref name="knownFolders"/> maps GUID strings to real paths: UserAssist
    /// abbreviates install locations with Shell known-folder GUIDs, so
    /// <c>{1AC14E77-...}\cmd.exe</c> is really <c>C:\WINDOWS\System32\cmd.exe</c> and only
    /// decodes if that mapping is applied. Returns null for data too short to hold a record.
    /// </summary>
    public static LaunchRecord? Decode(string valueName, byte[]? data, IReadOnlyDictionary<string, string> knownFolders)
    {
        // Sixty-eight bytes is the minimum because the last field read is an 8-byte FILETIME at
        // offset 60.
        if (data is null || data.Length < 68) return null;

        var target = Rot13(valueName);
        // A braced GUID is 38 characters, "{" at index 0 and "}" at 37. Length must exceed 38 so a
        // path follows it. The folder's trailing backslash is trimmed because the remainder begins
        // with one.
        if (target.Length > 38 && target[0] == '{' && target[37] == '}'
            && knownFolders.TryGetValue(target[..38], out var folder))
            target = folder.TrimEnd('\\') + target[38..];

        // Run count at offset 4, last-run FILETIME at offset 60.
        var count = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
        var fileTime = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(60));
        DateTime? lastRun = null;
        // Zero or negative times mean no timestamp. FromFileTimeUtc throws for values beyond
        // DateTime's range, and that is caught and left as null.
        if (fileTime > 0)
        {
            try { lastRun = DateTime.FromFileTimeUtc(fileTime); }
            catch (ArgumentOutOfRangeException) { }
        }
        // A negative stored count is clamped to 0.
        return new LaunchRecord(target, Math.Max(0, count), lastRun);
    }

    /// <summary>
    /// The known-folder GUIDs UserAssist uses, mapped to the given paths.
    /// </summary>
    public static Dictionary<string, string> KnownFolderMap(string programFiles, string programFilesX86,
        string windows, string system32)
    {
        // Lookups ignore case, so GUID casing in value names doesn't matter. Two GUIDs both map to
        // system32.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["{6D809377-6AF0-444B-8957-A3773F02200E}"] = programFiles,
            ["{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}"] = programFilesX86,
            ["{F38BF404-1D43-42F2-9305-67DE0B28FC23}"] = windows,
            ["{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}"] = system32,
            ["{D65231B0-B2F1-4857-A4CE-A8E7C6EA7D27}"] = system32,
        };
    }

    /// <summary>
    /// The newest launch and the total count for one program: records that name the executable
    /// exactly, or lie inside its folder.
    /// </summary>
    public static (DateTime? LastRunUtc, int Count) LastLaunch(IEnumerable<LaunchRecord> records,
        string? folder, string? exe)
    {
        DateTime? last = null;
        var count = 0;
        // Folders of three characters or fewer, such as "C:\", are not used as prefixes. The
        // appended backslash keeps "C:\Foo" from matching "C:\Foobar\a.exe".
        var prefix = folder is { Length: > 3 } f ? f.TrimEnd('\\') + "\\" : null;

        foreach (var record in records)
        {
            var matches = (exe is not null && record.Target.Equals(exe, StringComparison.OrdinalIgnoreCase))
                || (prefix is not null && record.Target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (!matches) continue;

            // Each matching record counts once even if it matches both ways. Counts of 3 and 5 sum
            // to 8. With both exe and folder null, the result is (null, 0).
            count += record.Count;
            if (record.LastRunUtc is { } run && (last is null || run > last.Value))
                last = run;
        }

        return (last, count);
    }
}
