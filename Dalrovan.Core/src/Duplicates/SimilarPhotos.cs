/*
 * Gives photos a 64-bit difference hash, counts the bits two hashes differ by, and limits the
 * search to camera-style pictures above a size floor. Group takes hashes the caller computed for
 * photos that passed IsPhotoLike and orders them by modified time. It links any pair within the
 * time gap whose distance is at or below the threshold. A union-find merges the linked photos, so
 * two photos can share a group through a third one even when they differ more from each other.
 */
using System.Numerics;
using Dalrovan.Core.Scan;
using Dalrovan.Core.Safety;

namespace Dalrovan.Core.Duplicates;

/// <summary>
/// Burst shots and near-identical photos. Where exact duplicates find the same bytes, this finds
/// the same picture that was taken twice and has since been cropped, resized or shrunk.
///
/// dHash: shrink to 9x8, compare each pixel with its right-hand neighbour. Robust to resizing and
/// re-saving, and trivially cheap. Distance 0-4 is the same picture; 5-10 is usually the same
/// scene.
/// </summary>
public static class SimilarPhotos
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    { ".jpg", ".jpeg", ".png", ".heic", ".heif", ".webp" };

    /// <summary>64-bit difference hash over a 9x8 grayscale image.</summary>
    public static ulong DHash(ReadOnlySpan<byte> gray9x8)
    {
        // The 72 values form 9 columns by 8 rows in row-major order, and each row gives 8
        // left-to-right comparisons.
        if (gray9x8.Length != 72)
        {
            throw new ArgumentException("Needs 72 luminance values.", nameof(gray9x8));
        }

        ulong hash = 0;
        int bit = 0;
        for (int row = 0; row < 8; row++)
        {
            for (int col = 0; col < 8; col++)
            {
                // Bit row*8+col is set when a pixel is brighter than its right neighbour. For a
                // row starting 10, 20 the first bit stays 0, and equal values also leave a bit
                // clear.
                if (gray9x8[(row * 9) + col] > gray9x8[(row * 9) + col + 1])
                {
                    hash |= 1UL << bit;
                }
                bit++;
            }
        }
        return hash;
    }

    /// <summary>How many bits differ. 0 is the same picture; under 5 almost always is too.</summary>
    public static int Distance(ulong a, ulong b) => BitOperations.PopCount(a ^ b);

    /// <summary>
    /// Photos only, and only ones a person plausibly cares about. Tiny images are mostly icons and
    /// avatars, which all match everything and would flood the results.
    /// </summary>
    public static bool IsPhotoLike(FileRecord f, UserFolders folders)
    {
        // The 80,000-byte floor, cloud-only placeholders and app-data files are turned away before
        // any path test.
        if (!Extensions.Contains(Path.GetExtension(f.Path)) || f.Size < 80_000
            || f.IsCloudOnly || f.InsideAppData)
        {
            return false;
        }

        // Forward slashes become backslashes so the backslash patterns below match either
        // separator.
        string path = f.Path.Replace('/', '\\');
        // "\Screen" catches any folder or file name that begins with Screen.
        if (path.Contains("screenshot", StringComparison.OrdinalIgnoreCase) ||
            path.Contains(@"\Screen", StringComparison.OrdinalIgnoreCase))
        {
            return false; // screenshots match each other and nothing else
        }

        string pictures = WinPath.Normalize(folders.Pictures);
        // Accepted only inside the user's Pictures folder or on a path naming a camera or
        // messaging-app photo folder.
        return WinPath.IsInside(WinPath.Normalize(f.Path), pictures) ||
            path.Contains(@"\DCIM\", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("Camera Roll", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("WhatsApp Images", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Group photos whose hashes sit within a Hamming distance. This is O(n^2) in the worst case,
    /// so callers should only feed it photos that already pass <see cref="IsPhotoLike"/>.
    /// </summary>
    /// <param name="maxGap">
    /// Burst and HDR shots land within seconds of each other. Two different pictures that happen
    /// to look alike are usually days apart, so capping the gap stops the groups we show from
    /// sprawling into every beach landscape you own.
    /// </param>
    public static List<SimilarGroup> Group(
        IReadOnlyList<(FileRecord File, ulong Hash)> hashes,
        int threshold = 6,
        TimeSpan? maxGap = null)
    {
        TimeSpan gap = maxGap ?? TimeSpan.FromMinutes(30);

        var items = hashes.OrderBy(h => h.File.ModifiedUtc).ToList();
        int[] parent = [.. Enumerable.Range(0, items.Count)];

        int Find(int i)
        {
            while (parent[i] != i)
            {
                // Path halving points each visited node at its grandparent, which shortens later
                // lookups.
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        // Comparing in time order means we can stop as soon as the gap is exceeded.
        for (int i = 0; i < items.Count; i++)
        {
            for (int j = i + 1; j < items.Count; j++)
            {
                // Items are in time order, so once j is past the gap every later j is too. With
                // photos at 10:00, 10:05 and 10:40 and the 30-minute default, the first photo is
                // compared with the second but not the third.
                if (items[j].File.ModifiedUtc - items[i].File.ModifiedUtc > gap)
                {
                    break;
                }
                if (Distance(items[i].Hash, items[j].Hash) <= threshold)
                {
                    // Joins the two roots. Chains such as A-B and B-C put A and C in one group.
                    parent[Find(j)] = Find(i);
                }
            }
        }

        // Each item is labeled with its final root, and roots with one member are dropped.
        return items.Select((h, i) => (h.File, Root: Find(i)))
            .GroupBy(x => x.Root)
            .Where(g => g.Count() > 1)
            .Select(g =>
            {
                var files = g.Select(x => x.File).ToList();
                // The largest file is passed as the second SimilarGroup argument. Groups are then
                // ranked by Reclaimable, highest first.
                return new SimilarGroup(files, files.MaxBy(p => p.Size)!);
            })
            .OrderByDescending(g => g.Reclaimable)
            .ToList();
    }
}
