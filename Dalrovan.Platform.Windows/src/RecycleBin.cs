/*
 * This user's Recycle Bin across the fixed drives: each drive keeps it in $Recycle.Bin\<the user's
 * SID>, read through Core's RecycleBinRecords. Query totals it and ListItems lists what can still be
 * put back; Folder names the bin a given path goes to when it is recycled.
 */
using System.Security.Principal;
using Dalrovan.Core.Safety;

namespace Dalrovan.Platform.Windows;

public sealed class RecycleBin
{
    /// <summary>What the bins hold now.</summary>
    public RecycleBinSummary Query()
    {
        var items = ListItems();
        return new RecycleBinSummary(items.Sum(i => i.Size), items.Count);
    }

    /// <summary>Every item in this user's bins, newest first.</summary>
    public List<RecycleBinItem> ListItems() =>
        WindowsSystem.FixedDrives().SelectMany(d => Items(d.Root)).OrderByDescending(i => i.DeletedUtc).ToList();

    /// <summary>The items in the bin of the drive that holds a path.</summary>
    public List<RecycleBinItem> Items(string pathOnDrive) =>
        Folders(Path.GetPathRoot(pathOnDrive) ?? pathOnDrive).SelectMany(RecycleBinRecords.List).ToList();

    /// <summary>The bin folders of one drive that belong to this user: the one named by the user's SID on
    /// Windows, and wherever no SID can be read, every bin folder that can be opened.</summary>
    private static IEnumerable<string> Folders(string root)
    {
        var bin = Path.Combine(root, "$Recycle.Bin");
        if (OperatingSystem.IsWindows())
            return WindowsIdentity.GetCurrent().User?.Value is { } sid ? [Path.Combine(bin, sid)] : [];
        try
        {
            return Directory.Exists(bin)
                ? Directory.EnumerateDirectories(bin, "*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 }).ToList()
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }
}
