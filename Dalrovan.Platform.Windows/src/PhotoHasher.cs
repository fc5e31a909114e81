/*
 * Groups near-identical photos by perceptual hash. Find filters the records to photo-like files,
 * hashes them in parallel through Hash, and hands the record and hash pairs to
 * SimilarPhotos.Group. Each hash comes from the image decoded straight to a 9×8 grid, reduced to
 * 72 grayscale bytes and passed to SimilarPhotos.DHash.
 */
using Dalrovan.Core.Duplicates;
using Dalrovan.Core.Safety;
using Dalrovan.Core.Scan;
using Windows.Graphics.Imaging;

namespace Dalrovan.Platform.Windows;

/// <summary>
/// Perceptual hashes for photos: the Windows <see cref="BitmapDecoder"/> scales each image to 9×8 before it
/// is turned to grayscale. Always used through <see cref="Hash"/>, so every call site stays synchronous.
/// </summary>
public static class PhotoHasher
{
    public static ulong? Hash(string path)
    {
        // Blocks on the async decode; a file that can't be opened or decoded yields null and is
        // left out of grouping.
        try { return HashAsync(path).GetAwaiter().GetResult(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or ArgumentException or System.Runtime.InteropServices.COMException) { return null; }
    }

    private static async Task<ulong?> HashAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        using var ras = stream.AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(ras);
        var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            new BitmapTransform { ScaledWidth = 9, ScaledHeight = 8, InterpolationMode = BitmapInterpolationMode.Fant },
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        var rgba = pixels.DetachPixelData();
        // 9×8 pixels at 4 bytes each need 288 bytes; a shorter buffer gives no hash.
        if (rgba.Length < 9 * 8 * 4) return null;
        var gray = new byte[72];
        for (var i = 0; i < 72; i++)
            gray[i] = (byte)((rgba[i * 4 + 2] * 299 + rgba[i * 4 + 1] * 587 + rgba[i * 4] * 114) / 1000);
        return SimilarPhotos.DHash(gray);
    }

    /// <summary>Hash the photos and group the near-identical ones.</summary>
    public static List<SimilarGroup> Find(IEnumerable<FileRecord> records, UserFolders folders,
        ScanProgress progress, CancellationToken ct)
    {
        var photos = records.Where(r => SimilarPhotos.IsPhotoLike(r, folders)).ToList();
        var hashes = new System.Collections.Concurrent.ConcurrentBag<(FileRecord Photo, ulong Hash)>();
        // Workers update the shared counter only through Interlocked, so every count is unique and
        // progress is reported once per 20 photos.
        var done = 0;
        System.Threading.Tasks.Parallel.ForEach(photos,
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Workers.IoWidth, CancellationToken = ct },
            p =>
            {
                if (Hash(p.Path) is { } hash) hashes.Add((p, hash));
                var count = Interlocked.Increment(ref done);
                if (count % 20 == 0)
                    progress.SetDetail($"Looked at {count:N0} of {photos.Count:N0} photos",
                        (double)count / Math.Max(1, photos.Count));
            });
        // The bag returns its pairs in no fixed order.
        return SimilarPhotos.Group(hashes.ToList(), 6);
    }
}
