/*
 * Holds an item's attributes plus a link flag, with flag tests that Validate uses to refuse system
 * files and cloud placeholders.
 */
namespace Dalrovan.Core.Safety;

public readonly record struct ItemInfo(FileAttributes Attributes, bool IsLink)
{
    /// <summary>FILE_ATTRIBUTE_RECALL_ON_OPEN — cloud placeholder (partially or never local).</summary>
    public const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    /// <summary>FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS — cloud placeholder (content stays online).</summary>
    public const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    public bool IsDirectory => Attributes.HasFlag(FileAttributes.Directory);
    /// <summary>
    /// HasFlag requires every bit of its flag, whereas IsCloudOnly matches on any one of its three
    /// flags; Archive plus Offline, for example, counts as cloud-only.
    /// </summary>
    public bool IsSystem => Attributes.HasFlag(FileAttributes.System);
    /// <summary>True for OneDrive/cloud files that exist only online (no local copy to go to the bin).</summary>
    public bool IsCloudOnly => (Attributes & (RecallOnOpen | RecallOnDataAccess | FileAttributes.Offline)) != 0;
}
