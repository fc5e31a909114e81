/*
 * Maps an ordinary drive path into a volume snapshot by swapping the drive letter for the
 * snapshot's device path. It returns null whenever the device path or the original path cannot be
 * mapped.
 */
using System.Globalization;
using Dalrovan.Core.Safety;

namespace Dalrovan.Core.Recovery;

/// <param name="Volume">Drive root, for example <c>C:\</c>.</param>
/// <param name="Device">Path of the snapshot device,
/// <c>\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN</c>.</param>
/// <remarks>The device path is the whole point: a snapshot cannot be opened through the
/// drive letter, only through the device path it was assigned.</remarks>
public sealed record ShadowSnapshot(string Volume, string Device, DateTime CreatedUtc)
{
    private const string DevicePrefix = @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy";

    /// <summary>Where the same file lives inside the snapshot, or null if the device path or
    /// the original path cannot be used.</summary>
    public string? FilePath(string original)
    {
        if (!Device.StartsWith(DevicePrefix, StringComparison.OrdinalIgnoreCase)) return null;
        // The text after the prefix must be plain digits, with no sign or spaces, and the number
        // must be positive. For example, "...ShadowCopy3" gives 3, while "...ShadowCopy0" or a
        // bare prefix gives null.
        if (!int.TryParse(Device.AsSpan(DevicePrefix.Length), NumberStyles.None, null, out var n) || n <= 0) return null;
        // After normalising, the first two characters (drive letter and colon) are dropped. For
        // example, C:\Users\a.txt becomes Device + "\Users\a.txt".
        if (!WinPath.TryNormalize(original, out var normalised, out _)) return null;
        // UNC paths and a bare drive root have no file inside the snapshot.
        if (normalised.StartsWith(@"\\", StringComparison.Ordinal) || WinPath.IsRoot(normalised)) return null;
        // The drive letter and colon are replaced by the device path.
        return Device + normalised[2..];
    }
}
