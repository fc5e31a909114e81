/*
 * Decodes and builds the StartupApproved records that say whether an entry is switched off. Byte 0
 * holds the state and, for an off entry, bytes 4 to 11 hold a little-endian FILETIME. Encode
 * writes the same layout that IsEnabled and DisabledSince read back, so Encode(false, t) reads as
 * off since t. LooksLikeWindowsComponent and ExecutableOf feed the scan's flags.
 */
using System.Buffers.Binary;

namespace Dalrovan.Core.Startup;

/// <summary>
/// The undocumented part of Windows' startup. Every entry under Run, every shortcut in the Startup
/// folder and every service can carry a matching record here, and <b>it</b> is what Task Manager and
/// Settings read to decide whether the thing is switched off.
/// </summary>
public static class StartupApproved
{
    /// <summary>Enabled when the first byte is an even number, or when there is no record. 02 and 06
    /// mean on, 03 off, and something odd is treated as off rather than guessed.</summary>
    public static bool IsEnabled(byte[]? data)
        => data is not { Length: > 0 } || (data[0] & 1) == 0;

    /// <summary>When it was switched off: a 64-bit FILETIME after the first four bytes. Null when the
    /// entry is on, the record is too short, or the time is unreadable.</summary>
    public static DateTime? DisabledSince(byte[]? data)
    {
        // IsEnabled is true for null, so the null-forgiving access only runs on a real record; a
        // record under 12 bytes holds no full timestamp.
        if (IsEnabled(data) || data!.Length < 12) return null;
        var ticks = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(4));
        // Zero, as in an off record with no time written, means unknown rather than the FILETIME
        // epoch.
        if (ticks <= 0) return null;

        // Values past DateTime's range throw, and that is mapped to unreadable.
        try { return DateTime.FromFileTimeUtc(ticks); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>What Windows stores when toggling a startup entry: the state byte, then, when it is
    /// turned off, the time as a <i>64-bit FILETIME</i> at offset 4. Twelve bytes in all.</summary>
    public static byte[] Encode(bool enabled, DateTime nowUtc)
    {
        var data = new byte[12];
        // An on record leaves bytes 1 to 11 zero, so DisabledSince gives null for it.
        data[0] = enabled ? (byte)0x02 : (byte)0x03;
        if (!enabled)
            BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(4), nowUtc.ToFileTimeUtc());
        return data;
    }

    /// <summary>Windows' own entries: a known name, or a program under the Windows folder. We still
    /// list them.</summary>
    public static bool LooksLikeWindowsComponent(string name, string? executable, string windowsDir)
        => WindowsComponentNames.Contains(name, StringComparer.OrdinalIgnoreCase)
            || (executable is not null
                && executable.StartsWith(windowsDir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));

    /// <summary>The program a command would run, through the same parser everything else uses.</summary>
    public static string? ExecutableOf(string command)
        => Apps.CommandLine.Parse(command)?.Executable;

    /// <summary>
    /// Names are matched whole and ignoring case, so a name that merely contains SecurityHealth
    /// does not count.
    /// </summary>
    private static readonly string[] WindowsComponentNames =
    [
        "SecurityHealth", "WindowsDefender", "RtkAudUService", "Windows Security notification icon",
    ];
}
