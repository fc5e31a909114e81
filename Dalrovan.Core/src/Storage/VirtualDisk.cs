/*
 * Describes a Linux virtual disk file found on the drive, with its kind, display name, size, and
 * optional distribution and sparse flags.
 */
using Dalrovan.Core.Models;

namespace Dalrovan.Core.Storage;

public enum VirtualDiskKind { Wsl, Docker }

/// <summary>
/// A Linux disk file on the Windows drive. These usually hold the <i>only</i> copy of every file in
/// them, so size but never identity is what we can show — and the fix is almost always to run a command
/// <i>inside</i> WSL rather than touch the file.
/// </summary>
public sealed record VirtualDisk(string Path, VirtualDiskKind Kind, string Name, long Bytes)
{
    public string? Distro { get; init; }            // WSL only: the owning distribution
    public bool IsSparse { get; init; }             // WSL2: grows by the high-water mark, never shrinks itself
    /// <summary>
    /// The title depends on Kind; Distro and IsSparse do not affect it.
    /// </summary>
    public string Title => Kind == VirtualDiskKind.Docker ? $"Docker Desktop ({Name})" : $"Linux: {Name}";
}
